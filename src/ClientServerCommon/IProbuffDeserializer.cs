/*
 * Turns received bytes back into a message object; the reverse of IProbuffSerializer.
 */
using System;

namespace ClientServerCommon
{
    public interface IProbuffDeserializer
    {
        Object deserialize(byte[] bytes);
    }
}
