/*
 * Turns messages into timestamped log lines for a module. Each line is filtered by a configurable
 * minimum level, and filtered messages return null instead of text. Init stores the base path and
 * module name and hands them to a fresh LogFile, and SetLogLevel sets the threshold. Every Format
 * method runs fitLevel before building its text. Each emitted line starts with the prefix "[time
 * elapsed] [thread id]" from GetTimeStamp. That call updates the last-log time, so the elapsed
 * column measures the gap since the previous line this instance produced at any level.
 */
using System;
using NetMessageCommon;

/// <summary>
/// 打印信息 级别约定
/// 语法跳转错误  BUG级、ERRORWITHOUT级、ERROR级 
/// 语法跳转警告  WARNING级
/// 非错误逻辑警告 RITICAL级
/// 所有方法入参、返回值 无脑INFO级
/// 开发、排错临时打印使用DEBUG级——正式发布应当删除该行代码
/// 关键帧过程型临时打印使用DEEPDEBUG级——正式发布应当删除该行代码
/// </summary>
public class LogHelper
{
    /// <summary>
    /// Created at field initialization, so LogFile is never null. Init replaces it with a newly
    /// initialized instance, and before Init the exposed object has not had its Init called.
    /// </summary>
    LogFile m_logFile = new LogFile();
    /// <summary>
    /// Until SetLogLevel is called, the threshold is default(LogLevel), the enum member whose value
    /// is zero.
    /// </summary>
    private LogLevel m_logLevelSetting;
    private string m_logFileBasePath;
    private string m_moduleName;
    ///上一次打印日志文件的时间点
    private DateTime m_lastLogTime;
    //获取打印等级
    public LogLevel LogLevelSetting
    {
        get
        {
            return this.m_logLevelSetting;
        }
    }

    public string LogFileBasePath
    {
        get
        {
            return this.m_logFileBasePath;
        }
    }

    public string ModuleName
    {
        get
        {
            return this.m_moduleName;
        }
    }

    public LogFile LogFile { get { return this.m_logFile; } }
    /// <summary>
    /// 日志信息 初始化
    /// </summary>
    /// <param name="logFileBasePath"></param>
    /// <param name="moduleName"></param>
    public void Init(string logFileBasePath, string moduleName,bool timeStampOnlyDate)
    {
        //目录定义
        this.m_logFileBasePath = logFileBasePath;
        this.m_moduleName = moduleName;
        //文件初始化
        m_logFile = new LogFile();
        // Reads the properties assigned just above, so those assignments must stay before this
        // call.
        m_logFile.Init(this.LogFileBasePath, this.ModuleName, timeStampOnlyDate);
    }


    /// <summary>
    /// 设定当前日志等级
    /// </summary>
    /// <param name="logLevelSetting"></param>
    public void SetLogLevel(LogLevel logLevelSetting)
    {
        this.m_logLevelSetting = logLevelSetting;
    }

    protected bool fitLevel(LogLevel logLevel)
    {
        // A message passes when its level is at or after the configured setting in LogLevel's
        // declared order, so raising the setting silences every level declared before it.
        return this.LogLevelSetting <= logLevel;
    }

    private string GetTimeStamp()
    {
        var timeNow = TimeUtil.NowDateTime().ToLocalTime();
        // Tick difference from the previous call. On the first call m_lastLogTime is still
        // DateTime.MinValue, so the elapsed figure is the whole time since that date.
        long span = (timeNow - m_lastLogTime).Ticks;

        m_lastLogTime = timeNow;
        return string.Format("{0:yyyy/MM/dd-HH:mm:ss-fffffff}", m_lastLogTime) + " " + string.Format("{0,10}", span / 10000f);
    }


    //DeepDebug日志打印，方法重载，集中处理数据容器中的数据
    public string FormatDeepDebug(System.Object message)
    {
        //在两个参数隔开的地方，必须用+，不能用逗号
        //逗号会有一个空格，而+不会
        //DEEPDEBUG在正式上线的时候必须没有，因此我们通过下面的方法给出DeepDebug日志输出等级进行取消
        if (this.fitLevel(LogLevel.DeepDebug) == true)
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + message;
        // Null, not an empty string, marks a filtered message, so callers test for null to skip
        // writing.
        return null;
    }

    /// <summary>
    /// The params overloads pass message.ToString() to String.Format, so braces in the message act
    /// as placeholders: literal braces must be doubled, and a null message throws. The
    /// single-argument overloads concatenate the message unchanged and print null as empty.
    /// </summary>
    public string FormatDeepDebug(System.Object message, params object[] args)
    {
        //DEEPDEBUG在正式上线的时候必须没有，因此我们通过下面的方法给出DeepDebug日志输出等级进行取消
        if (this.fitLevel(LogLevel.DeepDebug) == true)
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + String.Format(message.ToString(), args);
        return null;
    }
    //Debug日志打印，方法重载，集中处理数据容器中的数据
    public string Formatdebug(System.Object message)
    {
        //在两个参数隔开的地方，必须用+，不能用逗号
        //逗号会有一个空格，而+不会
        //debug在正式上线的时候必须没有，因此我们通过下面的方法给出debug日志输出等级进行取消
        if (this.fitLevel(LogLevel.Debug) == true)
            return "["+this.GetTimeStamp()+"] ["+ this.GetCurrentThreadId() + "]\t" + message;
        return null;
    }
    public string Formatdebug(System.Object message, params object[] args)
    {
        //debug在正式上线的时候必须没有，因此我们通过下面的方法给出debug日志输出等级进行取消
        if (this.fitLevel(LogLevel.Debug) == true)
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + String.Format(message.ToString(), args);
        return null;
    }

    public string FormatInfo(System.Object message)
    {
        if (this.fitLevel(LogLevel.Info) == true)
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + message;
        return null;
    }
    public string FormatInfo(System.Object message, params object[] args)
    {
        if (this.fitLevel(LogLevel.Info) == true)
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + String.Format(message.ToString(), args);
        return null;
    }

    //Error日志打印，方法重载，集中处理数据容器中的数据
    public string FormatErrorWithoutStack(System.Object message)
    {
        // Both ErrorWithoutStack overloads wrap the line in a <color=#FFFF00>...</color> rich-text
        // tag. This has the same <name=value>text</name> shape that
        // StringUtil.GetSubStringWithHtmlFormatTag splits into pieces.
        if (this.fitLevel(LogLevel.ErrorWithoutStack) == true)
            return "<color=#FFFF00>[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t[ERROR]  " + message+"</color>";
        return null;
    }
    public string FormatErrorWithoutStack(System.Object message, params object[] args)
    {
        if (this.fitLevel(LogLevel.ErrorWithoutStack) == true)
        {
            // The [ERROR] marker is part of the format string, so String.Format also reads it. It
            // has no braces and comes out unchanged.
            string src = "[ERROR]  " + message.ToString();
            return "<color=#FFFF00>[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + String.Format(src, args) + "</color>";
        }
        return null;
    }
    //Error日志打印，附带函数栈
    public string FormatError(System.Object message)
    {
        if (this.fitLevel(LogLevel.Error) == true)
        {
            //获取函数栈
            System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace(true);
                // message is declared as object, so += concatenates strings and turns it into a
                // string. The trace carries file and line information and starts at this method's
                // own frame before its callers.
                message += "\n";
                message += t.ToString();
                return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t[ERROR]  " + message;
        }
        return null;
    }

    /// <summary>
    /// Filtered by the Error level like FormatError, but the line has no stack trace.
    /// FormatErrorWithoutStack differs by using the ErrorWithoutStack level and the color tag.
    /// </summary>
    public string FormatErrorWithoutStackTrace(System.Object message)
    {
        if (this.fitLevel(LogLevel.Error) == true)
        { 
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t[ERROR]  " + message;
        }
        return null;
    }

    public string FormatError(System.Object message, params object[] args)
    {
        if (this.fitLevel(LogLevel.Error) == true)
        {
            string src = "[ERROR]  " + message.ToString();
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + String.Format(src, args);
        }
        return null;
    }

    //Warning日志打印，方法重载，集中处理数据容器中的数据
    public string FormatWarning(System.Object message)
    {
        //在两个参数隔开的地方，必须用+，不能用逗号
        //逗号会有一个空格，而+不会
        if (this.fitLevel(LogLevel.Warning) == true)
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t[WARNING]  " + message;
        return null;
    }
    public string FormatWarning(System.Object message, params object[] args)
    {
        if (this.fitLevel(LogLevel.Warning) == true)
        {
            string src = "[WARNING]  " + message.ToString();
            return "[" + this.GetTimeStamp() + "] [" + this.GetCurrentThreadId() + "]\t" + String.Format(src, args);
        }
        return null;
    }
    //获取当前线程ID
    private int GetCurrentThreadId()
    {
        // The managed thread id lets lines from different threads be told apart, even though all
        // threads share one elapsed-time counter.
        return System.Threading.Thread.CurrentThread.ManagedThreadId;
    }
}
