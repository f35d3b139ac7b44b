/// <summary>
/// 单件模式模板 
/// </summary>
/// <typeparam name="T"></typeparam>
public class Singleton<T> where T : new()
{

    private static T ms_singleton = default(T);

    public static T getSingleton()
    {
        if (ms_singleton == null)
        {
            lock (_syncLock)
            {
                if (ms_singleton == null)
                {
                    // For a reference type default(T) is null, so new T() runs. A value type never
                    // gets here, because its field never equals null and getSingleton returns
                    // default(T).
                    ms_singleton = ((default(T)) != null) ? default(T) : new T();
                }
            }
        }

        return ms_singleton;
    }

    public static void ForceDestory() {
        ms_singleton = default(T);
    }
    private static readonly object _syncLock = new object();
}
