namespace NetMessageCommon
{
    /// <summary>
    /// In rising order: LogHelper.fitLevel passes a message whose level is not below the setting.
    /// </summary>
    public enum LogLevel
    {
        DeepDebug = 0,
        Trace = 1,
        Debug = 2,
        Info = 3,
        Warning = 4,
        Error = 5,
        ErrorWithoutStack = 6,
    }
}
