/*
 * Wraps one LogHelper and writes to its LogFile. Each method asks the LogHelper to format the
 * message at one level and writes the result only when it is not null, so a null from the
 * formatter drops the entry. The exception overloads put the exception type and message before the
 * given text and append the stack trace after the formatted entry. The array overloads log each
 * element as its own entry.
 */
using System;

public class LogHelperServer
{
    public LogHelper LogHelper
    {
        get
        {
            return m_logHelper;
        }
    }
    /// <summary>
    /// Created with the object and never replaced; LogUtilServer initializes it through the
    /// LogHelper property before any use.
    /// </summary>
    LogHelper m_logHelper = new LogHelper();


    public void DeepDebug(object message)
    {
        string messageFormated = m_logHelper.FormatDeepDebug(message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }
    public void DeepDebugFormat(string message, params object[] args)
    {
        string messageFormated = m_logHelper.FormatDeepDebug(message, args);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }

    public void Debug(object message)
    {
        string messageFormated = m_logHelper.Formatdebug(message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }
    public void DebugFormat(string message, params object[] args)
    {
        string messageFormated = m_logHelper.Formatdebug(message, args);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }
    public void Info(string message)
    {
        string messageFormated = m_logHelper.FormatInfo(message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }
    public void Error(string message, Exception ex)
    {
        // A null ex throws NullReferenceException here, before anything is formatted.
        string messageFormated = m_logHelper.FormatError("[ " + ex.GetType() + " ] " + ex.Message + "\n" + message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated + "\n" + ex.StackTrace);
        }
    }
     /// <summary>
     /// A call with no detail messages binds to the two-argument overload instead, because C#
     /// prefers the form without params expansion. Details are logged, one entry each, only when
     /// the main entry was written.
     /// </summary>
     public void Error(string message, Exception ex,params string[] detailMessages)
    {
        string messageFormated = m_logHelper.FormatError("[ " + ex.GetType() + " ] " + ex.Message + "\n" + message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated + "\n" + ex.StackTrace);
            this.ErrorWithoutStackTrace(detailMessages);
        }
    }

    public void Error(string message)
    {
        string messageFormated = m_logHelper.FormatError(message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }

    /// <summary>
    /// Uses FormatErrorWithoutStackTrace, and unlike the exception overloads it appends no stack
    /// trace.
    /// </summary>
    public void ErrorWithoutStackTrace(string message)
    {
        string messageFormated = m_logHelper.FormatErrorWithoutStackTrace(message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }

    public void ErrorFormat(string message, params object[] args)
    {
        string messageFormated = m_logHelper.FormatError(message, args);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }

    /// <summary>
    /// Each element is formatted and filtered on its own, so some may be written while others are
    /// dropped; a null array throws at messages.Length.
    /// </summary>
    public void Error(string[] messages)
    {
        for (int i = 0; i < messages.Length; i++)
        {
            Error(messages[i]);
        }
    }
    public void ErrorWithoutStackTrace(string[] messages)
    {
        for (int i = 0; i < messages.Length; i++)
        {
            ErrorWithoutStackTrace(messages[i]);
        }
    }
    public void InfoFormat(string message, params object[] args)
    {
        string messageFormated = m_logHelper.FormatInfo(message, args);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }
    public void Warning(string message)
    {
        string messageFormated = m_logHelper.FormatWarning(message);
        if (messageFormated != null)
        {
            m_logHelper.LogFile.Log(messageFormated);
        }
    }
}
