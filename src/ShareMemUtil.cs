using System;
using System.IO;
using System.IO.MemoryMappedFiles;

/// <summary>
/// A named region of memory shared between processes. .NET's named maps are Windows-only, so the
/// region is a file named after it (under /dev/shm where that exists) that every process opening
/// the same name maps.
/// </summary>
public class ShareMemUtil
{
    private string m_name;
    private long m_size;
    private MemoryMappedFile m_file;
    private MemoryMappedViewAccessor m_accessor;

    /// <summary>
    /// 0 once the region of that name and size is open, -1 when it can't be opened.
    /// </summary>
    public int Init<T>(string name, long size)
    {
        if (m_accessor != null && m_name == name && m_size == size)
        {
            return 0;
        }
        Close();
        try
        {
            string folder = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
            m_file = MemoryMappedFile.CreateFromFile(Path.Combine(folder, name), FileMode.OpenOrCreate, null, size, MemoryMappedFileAccess.ReadWrite);
            m_accessor = m_file.CreateViewAccessor(0, size);
        }
        catch (Exception ex)
        {
            LogUtilServer.All.Error("ShareMemUtil.Init failed. name = " + name, ex);
            Close();
            return -1;
        }
        m_name = name;
        m_size = size;
        return 0;
    }

    /// <summary>
    /// Reads length bytes from offset in the region into bytes.
    /// </summary>
    public void Read(ref byte[] bytes, int offset, int length)
    {
        m_accessor.ReadArray(offset, bytes, 0, length);
    }

    /// <summary>
    /// Writes length bytes of bytes into the region at offset.
    /// </summary>
    public void Write(byte[] bytes, int offset, int length)
    {
        m_accessor.WriteArray(offset, bytes, 0, length);
        m_accessor.Flush();
    }

    private void Close()
    {
        if (m_accessor != null)
        {
            m_accessor.Dispose();
            m_accessor = null;
        }
        if (m_file != null)
        {
            m_file.Dispose();
            m_file = null;
        }
        m_name = null;
    }
}
