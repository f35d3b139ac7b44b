/*
 * Round-trips MD5 data through XML files in temp paths: a per-file list for a folder filtered by
 * extension, and a description with one hash. A fixed-string hash check sits beside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class MD5UtilTests
{
    [Fact]
    public void FolderListSavedToXmlLoadsBack()
    {
        string dir = Path.Combine(Path.GetTempPath(), "gamenet-md5-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "a.xml"), "abc");
        File.WriteAllText(Path.Combine(dir, "b.xml"), "other");
        File.WriteAllText(Path.Combine(dir, "c.txt"), "not listed");

        // The "xml" filter keeps a.xml and b.xml and skips c.txt; md5list.xml is written only
        // after listing, so it is not in the list.
        List<MD5Util.FileMD5Info> list = MD5Util.GenerateFileMD5InfoListOfDirectory(dir, "xml");
        string listPath = Path.Combine(dir, "md5list.xml");
        MD5Util.SaveFileMD5InfoListToXmlFile(listPath, list);
        List<MD5Util.FileMD5Info> loaded;
        MD5Util.LoadFileMD5InfoListFromXmlFile(listPath, out loaded);

        // Names are compared sorted here, but a later check expects the loaded order to equal the
        // saved order.
        Assert.Equal(new[] { "a.xml", "b.xml" }, loaded.Select(i => i.fileName).OrderBy(n => n));
        // The hash is lowercase hex of the three bytes written to a.xml.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", loaded.Single(i => i.fileName == "a.xml").md5);
        Assert.Equal(list.Select(i => i.fileName + i.md5), loaded.Select(i => i.fileName + i.md5));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void KnownStringGivesItsKnownHash()
    {
        Assert.Equal("9e107d9d372bb6826bd81d3542a419d6", MD5Util.GetMD5HashFromUTF8("The quick brown fox jumps over the lazy dog"));
    }

    [Fact]
    public void Md5OfTheListSavedToXmlLoadsBack()
    {
        string path = Path.Combine(Path.GetTempPath(), "gamenet-md5md5-" + Guid.NewGuid() + ".xml");

        MD5Util.SaveMd5OfFileMD5InfoListToXmlFile(path, "client files", "0123abcd");
        string desc, md5;
        MD5Util.LoadMd5OfFileMD5InfoListFromXmlFile(path, out desc, out md5);

        Assert.Equal("client files", desc);
        Assert.Equal("0123abcd", md5);
        File.Delete(path);
    }
}
