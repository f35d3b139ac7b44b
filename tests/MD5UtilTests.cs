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

        List<MD5Util.FileMD5Info> list = MD5Util.GenerateFileMD5InfoListOfDirectory(dir, "xml");
        string listPath = Path.Combine(dir, "md5list.xml");
        MD5Util.SaveFileMD5InfoListToXmlFile(listPath, list);
        List<MD5Util.FileMD5Info> loaded;
        MD5Util.LoadFileMD5InfoListFromXmlFile(listPath, out loaded);

        Assert.Equal(new[] { "a.xml", "b.xml" }, loaded.Select(i => i.fileName).OrderBy(n => n));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", loaded.Single(i => i.fileName == "a.xml").md5);
        Assert.Equal(list.Select(i => i.fileName + i.md5), loaded.Select(i => i.fileName + i.md5));
        Directory.Delete(dir, true);
    }
}
