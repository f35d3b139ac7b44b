/*
 * Turns a message object into bytes; IProbuffDeserializer reverses it.
 */
using System;

namespace ClientServerCommon
{
    public interface IProbuffSerializer
    {
        byte[] serialize(Object message);
    }
}
