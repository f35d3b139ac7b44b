/*
 * Encodes the given object with protobuf-net into a new MemoryStream and returns a copy of the
 * written bytes through ToArray.
 */
using System;
using ProtoBuf;
using System.IO;

namespace ClientServerCommon
{
    public class ProbuffSerializer<T> : IProbuffSerializer
    {
        public byte[] serialize(Object message)
        {
            MemoryStream memoryStream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(memoryStream, message);
            memoryStream.Position = 0;
            return memoryStream.ToArray();
        }
    }
}
