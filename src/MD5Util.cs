/*
 * Computes lowercase hex MD5 digests of strings and files, and keeps the digests of the files in a
 * directory in XML. GenerateFileMD5InfoListOfDirectory hashes the matching files,
 * SaveFileMD5InfoListToXmlFile writes them as an Md5List document, and
 * LoadFileMD5InfoListFromXmlFile reads them back. GenerateMd5OfFileMD5InfoListForDirectory then
 * hashes the saved md5list.xml itself, and that single digest is stored with a description in a
 * FileMD5MD5 document and read back from it. Writes go through SaveXmlToFile and
 * FileUtil.saveFile; reads go through FileUtil.LoadFile or XmlDocument.Load with external
 * resolution turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml;

/// <summary>
/// 对文件名和md5进行全部复制再读入就容易了
/// </summary>
public class MD5Util
{
    public static string GetMD5HashFromUTF8(string sourceString)
    {
        try
        {
            MD5 md5 = new MD5CryptoServiceProvider();

            // The string is encoded as UTF-8 before hashing, so the digest depends on that
            // encoding.
            byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(sourceString));
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Each of the 16 digest bytes becomes two lowercase hex digits, giving 32
                // characters; byte 0x0A becomes "0a".
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }
        catch (Exception ex)
        {
            // Any failure is rethrown as a plain Exception that carries only the original message.
            throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
        }
    }
        
    public static string GetMD5HashFromFile(string fileName)
    {
        try
        {

            MD5 md5 = new MD5CryptoServiceProvider();
            
            // The whole file is loaded into memory through FileUtil.LoadFile before it is hashed.
            byte[] data = md5.ComputeHash(FileUtil.LoadFile(fileName, false));
            StringBuilder sBuilder = new StringBuilder();
            for(int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }
        catch (Exception ex)
        {
            throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
        }
    }
    /// <summary>
    /// One entry per file: its name relative to the directory and its hex MD5.
    /// </summary>
    public class FileMD5Info
    {
        public string fileName;
        public string md5;
    }
    /// <summary>
    /// 获得某一文件夹内的md5信息列表，包含文件名和那个文件的md5编码
    /// </summary>
    /// <param name="dirPath"></param>
    /// <returns></returns>
    public static List<FileMD5Info> GenerateFileMD5InfoListOfDirectory(string dirPath, string fileExtension) // 只获得当前文件夹的files，不包含sub文件夹的。
    {
        List<FileMD5Info> fileMd5InfoList = new List<FileMD5Info>();
        // Directory.GetFiles lists only the top folder, so files in subfolders are not included.
        string[] names = Directory.GetFiles(dirPath);
        foreach (string filePath in names)
        {
            // The extension is passed without its dot and matched case-sensitively, so "xml"
            // matches a.xml but not a.XML.
            if (Path.GetExtension(filePath).Equals(@"." + fileExtension))
            {
                FileMD5Info info = new FileMD5Info();

                // The name is the part after dirPath, with leading and trailing slashes trimmed;
                // for dirPath "res" and the path "res/a.xml" this gives "/a.xml" and then "a.xml".
                int posLeft = (filePath.IndexOf(dirPath) + dirPath.Length);
                info.fileName = filePath.Substring(posLeft);
                info.fileName = info.fileName.Trim(new char[] { '\\', '/' });
                info.md5 = GetMD5HashFromFile(filePath);
                fileMd5InfoList.Add(info);
            }
        }
        return fileMd5InfoList;
    }

    /// <summary>
    /// 保存文件的md5列表至Xml文件
    /// xmlFilePath完整路径
    /// </summary>
    /// <param name="xmlFilePath"></param>
    /// <param name="fileMd5InfoList"></param>
    /// <returns></returns>
    public static bool SaveFileMD5InfoListToXmlFile(string xmlFilePath, List<FileMD5Info> fileMd5InfoList)
    {
        //创建XML文件
        XmlDocument xmlDoc = new XmlDocument();

        //写入<?xml version="1.0" encoding="utf-8"?>
        XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
        xmlDoc.AppendChild(xmldecl);

        XmlElement rootElement = xmlDoc.CreateElement("Md5List");
        xmlDoc.AppendChild(rootElement);

        foreach (FileMD5Info info in fileMd5InfoList)
        {
            XmlElement fileElement = xmlDoc.CreateElement("file");
            // Each file becomes a file element with name and md5 attributes, the shape that
            // LoadFileMD5InfoListFromXmlFile reads back.
            XmlAttribute nameAttr = GetXmlAttribute(xmlDoc, "name", info.fileName);
            XmlAttribute md5Attr = GetXmlAttribute(xmlDoc, "md5", info.md5);
            fileElement.SetAttributeNode(nameAttr);
            fileElement.SetAttributeNode(md5Attr);

            rootElement.AppendChild(fileElement);
        }
        SaveXmlToFile(xmlFilePath, xmlDoc);

        return true;
    }
    /// <summary>
    /// 把FileMD5Info信息列表从Xml文件读出来
    /// xmlFilePath是完整路径
    /// </summary>
    /// <param name="xmlFilePath"></param>
    /// <param name="fileMd5InfoList"></param>
    /// <returns></returns>
    public static bool LoadFileMD5InfoListFromXmlFile(string xmlFilePath, out List<FileMD5Info> fileMd5InfoList)
    {
        XmlDocument doc = new XmlDocument();
        // A null resolver keeps Load from fetching external DTDs or entities.
        doc.XmlResolver = null;

        //加载XML文件
        doc.Load(xmlFilePath);

        XmlNodeList oNodeList = doc.DocumentElement.ChildNodes;

        fileMd5InfoList = new List<FileMD5Info>();
        // Each child of the root is cast to XmlElement, and only elements named file are read;
        // both the name and md5 attributes are expected on them.
        foreach (XmlElement element in oNodeList)
        {
            if (element.Name.Equals("file"))
            {
                FileMD5Info info = new FileMD5Info();
                info.fileName = element.Attributes["name"].Value;
                info.md5 = element.Attributes["md5"].Value;
                fileMd5InfoList.Add(info);
            }
        }
        return true;
    }
    /// <summary>
    /// 将文件的FileMD5Info信息列表xml化，然后md5编码，结果用作对比客户端的文件列表是否完整。
    /// </summary>
    /// <param name="dirPath"></param>
    /// <returns></returns>
    public static string GenerateMd5OfFileMD5InfoListForDirectory(string dirPath)
    {
        // Hashes md5list.xml inside dirPath, so that file must be written before this is called;
        // any change to the list changes this digest.
        return GetMD5HashFromFile(dirPath + @"/md5list.xml");
    }

    public static bool SaveMd5OfFileMD5InfoListToXmlFile(string xmlFilePath, string descString, string md5String)
    {
        //创建XML文件
        XmlDocument xmlDoc = new XmlDocument();

        //写入<?xml version="1.0" encoding="utf-8"?>
        XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
        xmlDoc.AppendChild(xmldecl);

        // The root element carries the description and the digest as attributes, which is what
        // LoadMd5OfFileMD5InfoListFromXmlFile reads.
        XmlElement rootElement = xmlDoc.CreateElement("FileMD5MD5");
        xmlDoc.AppendChild(rootElement);

        XmlAttribute descAttr = GetXmlAttribute(xmlDoc, "desc", descString);
        XmlAttribute md5Attr = GetXmlAttribute(xmlDoc, "md5", md5String);
        rootElement.SetAttributeNode(descAttr);
        rootElement.SetAttributeNode(md5Attr);
        
        SaveXmlToFile(xmlFilePath, xmlDoc);

        return true;
    }
    public static bool LoadMd5OfFileMD5InfoListFromXmlFile(byte[] fileBytes, out string descString, out string md5String)
    {
        MemoryStream ms = new MemoryStream(fileBytes);
        ms.Position = 0;

        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;

        //加载XML文件
        doc.Load(ms);

        // Both attributes are read from the root element, whatever that element is named.
        descString = doc.DocumentElement.Attributes["desc"].Value;
        md5String = doc.DocumentElement.Attributes["md5"].Value;
        
        return true;
    }
    public static bool LoadMd5OfFileMD5InfoListFromXmlFile(string xmlFilePath, out string descString, out string md5String)
    {
        // Reads the file into bytes and parses them with the overload above.
        return LoadMd5OfFileMD5InfoListFromXmlFile(
            FileUtil.LoadFile(xmlFilePath, false),
            out descString, out md5String);
    }


    private static bool SaveXmlToFile(string xmlFilePath, XmlDocument xmlDoc)
    {
        //必须先保存在内存里，再写入文件。直接保存在文件里Xml的注释写入会有问题。
        MemoryStream stream = new MemoryStream();
        xmlDoc.Save(stream);
        stream.Position = 0;
        FileUtil.saveFile(xmlFilePath, stream.ToArray());
        return true;
    }

    private static XmlElement GetXmlElement(XmlDocument doc, string elementName, string value)
    {
        XmlElement element = doc.CreateElement(elementName);
        {
            element.InnerText = value;
        }
        return element;
    }
    private static XmlAttribute GetXmlAttribute(XmlDocument doc, string attributeName, string value)
    {
        // InnerText sets the attribute value, and XmlDocument escapes special characters when the
        // document is saved.
        XmlAttribute attribute = doc.CreateAttribute(attributeName);
        {
            attribute.InnerText = value;
        }
        return attribute;
    }
}
