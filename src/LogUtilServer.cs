/*
 * Keeps a static registry of named LogHelperServer modules, along with the settings each module
 * gets: the log level, an optional log callback and the base path for log files. A module gets the
 * current settings when SetModule creates it. SetLogLevel and SetOnLogCallback push new values to
 * modules already registered, while the base path from Init reaches only modules created
 * afterwards. All and GameLogic create their module on first use, so a module first used before
 * Init gets a null base path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetMessageCommon;
public class LogUtilServer
{
    public static LogHelperServer All 
    {
        get
        {
            return GetOrSetModule(DefaultModuleName);
        }
    }
    public static LogHelperServer GameLogic
    {
        get
        {
            return GetOrSetModule(GameModuleName);
        }
    }
    /// <summary>
    /// Checks and creates under the dictionary's lock, so threads that log their first lines
    /// together create the module once.
    /// </summary>
    private static LogHelperServer GetOrSetModule(string moduleName)
    {
        // Monitor locks are reentrant, so SetModule's own lock on the same dictionary, taken
        // inside this one, does not deadlock.
        lock (m_logHelperServers)
        {
            LogHelperServer logger = GetModuleLogHelperServer(moduleName);
            if (logger == null)
            {
                logger = SetModule(moduleName);
            }
            return logger;
        }
    }
    public const string DefaultModuleName = "All";
    public const string GameModuleName = "GameLogic";
    static private LogLevel m_logLevelSetting = LogLevel.Info;

    static private Dictionary<string, LogHelperServer> m_logHelperServers = new Dictionary<string, LogHelperServer>();

    public static LogLevel LogLevelSetting
    {
        get
        {
            return m_logLevelSetting;
        }
    }


    static private LogFile.OnLogCallback m_onLogCallback = null;
    public static LogFile.OnLogCallback LogCallback
    {
        get
        {
            return m_onLogCallback;
        }
    }

    static private string m_logFileBasePath = null;
    public static string LogFileBasePath
    {
        get
        {
            return m_logFileBasePath;
        }
    }

	public static void Init(string logFileBasePath)
    {
      m_logFileBasePath = logFileBasePath;
    }



    public static void SetLogLevel(LogLevel logLevelSetting)
    {
        m_logLevelSetting = logLevelSetting;

        //change the setting in runtime.
        foreach (var iter in m_logHelperServers)
        {
            iter.Value.LogHelper.SetLogLevel(logLevelSetting);
        }
    }
    public static void SetOnLogCallback(LogFile.OnLogCallback handle)
    {
        m_onLogCallback = handle;

        //change the setting in runtime.
        foreach (var iter in m_logHelperServers)
        {
            // Passes the stored value, so a null handle is passed on as null, while SetModule sets
            // a callback only when one is stored.
            iter.Value.LogHelper.LogFile.SetOnLogCallback(LogCallback);
        }
    }


    /// <summary>
    /// Throws on a repeated name, so callers that may race should go through All or GameLogic,
    /// which check and create under the dictionary's lock.
    /// </summary>
    public static LogHelperServer SetModule(string moduleName)
    {
        if (m_logHelperServers.ContainsKey(moduleName))
        {
            throw new Exception("duplicate SetModule " + moduleName);
        }

        LogHelperServer logHelper = new LogHelperServer();
        // The base path is read at creation, so a later Init does not change where this module
        // writes.
        logHelper.LogHelper.Init(LogUtilServer.LogFileBasePath, moduleName,true);

        if (LogUtilServer.LogCallback != null)
        {
            logHelper.LogHelper.LogFile.SetOnLogCallback(LogUtilServer.LogCallback);
        }

        logHelper.LogHelper.SetLogLevel(m_logLevelSetting);
        lock (m_logHelperServers) { m_logHelperServers.Add(moduleName, logHelper); }

        return logHelper;
    }


    public static LogHelperServer GetModuleLogHelperServer(string moduleName)
    {
        // Null, empty and unregistered names all give null, which GetOrSetModule takes as the cue
        // to create the module.
        if (String.IsNullOrEmpty(moduleName) == true)
        {
            return null;
        }
        if (m_logHelperServers.ContainsKey(moduleName) == false)
        {
            return null;
        }


        return m_logHelperServers[moduleName];
    }

    public static void ResetLogFile() {
        foreach (var iter in m_logHelperServers)
        {
            iter.Value.LogHelper.LogFile.Reset();
        }
    }

    /// <summary>
    /// 检查是否需要重置日志
    /// </summary>
    /// <param name="now"></param>
    /// <returns></returns>
    public static bool IsNeedResetLogFile(DateTime now) {
        // The answer comes from the first module in the dictionary's enumeration order alone; with
        // no module registered, false is returned.
        if (m_logHelperServers.Count > 0)
        {
            var loghelpers = m_logHelperServers.ToArray();
            return loghelpers[0].Value.LogHelper.LogFile.IsNeedReset(now);
        }
        return false;

    }
}
