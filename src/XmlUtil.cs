///////////////////////////////////////////////////////////////////////
//XmlUtil是辅助文件
//提供对类的xml序列化和反序列化的支持
//当对某个类进行xml序列化时，这个类要有个默认构造函数，而且该类应被加上[Serializable]
//类成员变量可加上中文注释，然后生成xml文件是可自动加上xml注释，注意对字典、list的处理，要new出来，见NetMessageCommon类。
//////////////////////////////////////////////////////////////////////////

using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
public class XmlUtil
{
    public static byte[] serializeObject(object obj)
    {
        MemoryStream stream = new MemoryStream();
        // The serializer is built for the runtime type, so deserializeObject must be given that
        // same type to read the bytes back.
        XmlSerializer xml = new XmlSerializer(obj.GetType());
        // The output is UTF-8 XML collected in memory and returned as a byte array.
        System.Xml.XmlTextWriter xmlWriter = new System.Xml.XmlTextWriter(stream, Encoding.UTF8);
        xml.Serialize(xmlWriter, obj);
        return stream.ToArray();
    }
    public static object deserializeObject(Type type, byte[] data)
    {
        XmlSerializer xml = new XmlSerializer(type);
        MemoryStream stream = new MemoryStream(data);
        // Returns object, so callers cast the result to the type they passed in.
        return xml.Deserialize(stream);
    }
}
