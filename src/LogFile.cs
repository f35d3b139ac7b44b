using System;
using System.IO;

/// <summary>
/// One log file per module under the base path, named after the module and the date it was
/// opened. Without a base path (LogUtilServer.Init never called) lines go to the console. Every
/// call takes the same lock, so many threads may log at once.
/// </summary>
public class LogFile
{
    public delegate void OnLogCallback(string line);

    private object m_lock = new object();
    private string m_basePath;
    private string m_moduleName;
    private bool m_timeStampOnlyDate;
    private OnLogCallback m_onLogCallback;
    private DateTime m_fileTime;
    private StreamWriter m_writer;

    public void Init(string basePath, string moduleName, bool timeStampOnlyDate)
    {
        lock (m_lock)
        {
            m_basePath = basePath;
            m_moduleName = moduleName;
            m_timeStampOnlyDate = timeStampOnlyDate;
            Close();
        }
    }

    public void SetOnLogCallback(OnLogCallback onLogCallback)
    {
        m_onLogCallback = onLogCallback;
    }

    public void Log(string line)
    {
        lock (m_lock)
        {
            if (m_basePath == null)
            {
                Console.WriteLine(line);
            }
            else
            {
                if (m_writer == null)
                {
                    Open();
                }
                m_writer.WriteLine(line);
            }
        }
        OnLogCallback onLogCallback = m_onLogCallback;
        if (onLogCallback != null)
        {
            onLogCallback(line);
        }
    }

    /// <summary>
    /// True once the date has moved past that of the open file.
    /// </summary>
    public bool IsNeedReset(DateTime now)
    {
        lock (m_lock)
        {
            return m_writer != null && now.Date > m_fileTime.Date;
        }
    }

    /// <summary>
    /// Closes the open file; the next line starts the file for the current date.
    /// </summary>
    public void Reset()
    {
        lock (m_lock)
        {
            Close();
        }
    }

    private void Open()
    {
        m_fileTime = TimeUtil.NowDateTime();
        string timeStamp = m_timeStampOnlyDate ? m_fileTime.ToString("yyyyMMdd") : m_fileTime.ToString("yyyyMMdd_HHmmss");
        Directory.CreateDirectory(m_basePath);
        m_writer = new StreamWriter(Path.Combine(m_basePath, m_moduleName + "_" + timeStamp + ".log"), true);
        m_writer.AutoFlush = true;
    }

    private void Close()
    {
        if (m_writer != null)
        {
            m_writer.Dispose();
            m_writer = null;
        }
    }
}
