/*
 * Wraps the byte array in a MemoryStream and decodes it with protobuf-net as type T, returning the
 * result as object.
 */
using System;
using ProtoBuf;
using System.IO;

namespace ClientServerCommon
{
    public class ProbuffDeserializer<T> : IProbuffDeserializer
    {
        public Object deserialize(byte[] bytes)
        {
            MemoryStream memoryStream = new MemoryStream(bytes);
            memoryStream.Position = 0;

            return ProtoBuf.Serializer.Deserialize<T>(memoryStream);
        }
    }
}
