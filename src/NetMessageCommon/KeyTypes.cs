namespace NetMessageCommon
{
    /// <summary>
    /// Keys and kinds carried by the KeyValue, reporter and notification messages. Nothing names
    /// their members yet; each holds the default value its message starts with.
    /// </summary>
    public enum ActionRecordKey
    {
        None = 0,
    }

    public enum AwardKey
    {
        None = 0,
    }

    public enum PlayerAttributeKey
    {
        None = 0,
    }

    public enum RankingKey
    {
        None = 0,
    }

    public enum MtaReporterType
    {
        None = 0,
    }

    public enum SystemNotificationType
    {
        None = 0,
    }
}
