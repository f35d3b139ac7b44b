using System.IO;

public class FileUtil
{
    /// <summary>
    /// The whole file. A missing file throws, unless returnNullIfMissing is set.
    /// </summary>
    public static byte[] LoadFile(string path, bool returnNullIfMissing)
    {
        if (returnNullIfMissing && !File.Exists(path))
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    public static void saveFile(string path, byte[] bytes)
    {
        File.WriteAllBytes(path, bytes);
    }
}
