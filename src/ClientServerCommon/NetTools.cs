/*
 * Frames and unframes batches of NetMessage for socket traffic. getBytes writes each message as
 * one record: big-endian message id, guid length, guid, UTC binary time, source channel and mark,
 * target channel and mark, serial number, content length, then the content.
 * encodeNetMessage2StreamSendPackage puts a 4-byte big-endian body length in front of a batch of
 * records. writeTempReceiveBuff rebuilds such frames from socket reads of any size and carries
 * leftover bytes between calls in tempReceiveStream. It decodes each complete frame through
 * decodeStream2NetMessageReceviePackage and GetNetMessage, while serializeNetMessagesToBytes and
 * deserializeNetMessagesFromBytes handle the same records without the frame prefix.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using NetMessageCommon;
using ClientServerCommon;
using System.Linq;


namespace ClientServerCommon
{
    public class NetTools
    {
        /// <summary>
        /// Reads 4 bytes as a big-endian int, so bytes 00 00 01 02 give 258. If fewer than 4 bytes
        /// remain, the bytes not read stay zero.
        /// </summary>
        public static int readIntFromMemoryStream(MemoryStream memoryStream)
        {
            byte[] intBytes = new byte[4] {0, 0, 0, 0};
            memoryStream.Read(intBytes, 0, 4);

            int value = BitConverter.ToInt32(intBytes, 0);
            // BitConverter uses machine byte order, so this swap is what gives a big-endian
            // reading on little-endian hosts.
            value = IPAddress.NetworkToHostOrder(value);

            return value;
        }

        public static short readShortFromMemoryStream(MemoryStream memoryStream)
        {
            byte[] shortBytes = new byte[2] { 0, 0 };
            memoryStream.Read(shortBytes, 0, 2);

            short value = BitConverter.ToInt16(shortBytes, 0);
            value = IPAddress.NetworkToHostOrder(value);

            return value;
        }

        public static long readLongFromMemoryStream(MemoryStream memoryStream)
        {
            byte[] longBytes = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
            memoryStream.Read(longBytes, 0, 8);

            long value = BitConverter.ToInt64(longBytes, 0);
            value = IPAddress.NetworkToHostOrder(value);

            return value;
        }

        public static byte[] readBytesFromMemoryStream(MemoryStream memoryStream, int readLength)
        {
            byte[] readBytes = new byte[readLength];
            memoryStream.Read(readBytes, 0, readLength);
            return readBytes;
        }


        /// <summary>
        /// Writes the value as 4 big-endian bytes, the inverse of readIntFromMemoryStream: 258
        /// becomes 00 00 01 02.
        /// </summary>
        public static void writeIntToMemoryStream(MemoryStream memoryStream, int value)
        {
            byte[] intBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
            memoryStream.Write(intBytes, 0, intBytes.Length);
        }

        public static void writeShortToMemoryStream(MemoryStream memoryStream, short value)
        {
            byte[] shortBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
            memoryStream.Write(shortBytes, 0, shortBytes.Length);
        }

        public static void writeLongToMemoryStream(MemoryStream memoryStream, long value)
        {
            byte[] longBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
            memoryStream.Write(longBytes, 0, longBytes.Length);
        }

        public static void writeBytesToMemoryStream(MemoryStream memoryStream, byte[] value)
        {
            memoryStream.Write(value, 0, value.Length);
        }



        /// <summary>
        /// Writes the per-message records (getBytes) back to back with no outer length prefix;
        /// deserializeNetMessagesFromBytes reads the same layout.
        /// </summary>
        public static byte[] serializeNetMessagesToBytes(List<NetMessage> allNetMessages, ProbuffRegister probuffRegister)
        {
            MemoryStream memoryStream = new MemoryStream();
            foreach (NetMessage netMessage in allNetMessages)
            {
                byte[] probuffContent;
                // A message without bytes is encoded with the serializer registered for its
                // MessageId; if none exists, getProbuffSerializer returns null and the next line
                // throws NullReferenceException.
                if (netMessage.MessageContentBuff == null)
                {
                    IProbuffSerializer probuffSerializer = probuffRegister.getProbuffSerializer(netMessage.MessageId);
                    probuffContent = probuffSerializer.serialize(netMessage.ProbuffObject);
                }
                else
                {
                    probuffContent = netMessage.MessageContentBuff;
                }

                writeBytesToMemoryStream(memoryStream, getBytes(netMessage.MessageId, 
                    netMessage.Guid, netMessage.GenerateTime, netMessage.SerialNumber,
                    netMessage.SourceNetChannel, netMessage.SourceNetContextMark,
                    netMessage.TargetNetChannel, netMessage.TargetNetContextMark,
                    probuffContent, probuffRegister));
            }

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Reads the records serializeNetMessagesToBytes writes, each as GetNetMessage reads it. Any
        /// error is printed and the messages decoded so far are returned, so a bad packet gives a
        /// partial list, not an exception.
        /// </summary>
        public static List<NetMessage> deserializeNetMessagesFromBytes(byte[] allBytes, ProbuffRegister probuffRegister)
        {
            List<NetMessage> allNetMessages = new List<NetMessage>();

            try
            {
                MemoryStream memoryStream = new MemoryStream(allBytes);
                memoryStream.Position = 0;

                while (memoryStream.Position < memoryStream.Length)
                {
                    int messageContentLength;
                    allNetMessages.Add(GetNetMessage(memoryStream, probuffRegister, out messageContentLength));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return allNetMessages;
        }




        /// <summary>
        /// Size of the frame prefix, a big-endian int that holds the body length.
        /// </summary>
        private static int bufferHeadSize = 4;
        /// <summary>
        /// Fixed bytes of one record apart from guid and content: id 2, guid length 2, time 8,
        /// source channel 4 and mark 8, target channel 4 and mark 8, serial 4, content length 4, 44
        /// in all. With a 16-byte guid a record is 60 bytes plus its content.
        /// </summary>
        private static int messageHeadSize = 2 + 2 + 8 + 4 + 8 + 4 + 8 + 4 + 4;

        /// <summary>
        /// Appends receiveNumber new bytes to any leftover in tempReceiveStream and returns every
        /// message from the complete frames. On return tempReceiveStream is null when all bytes
        /// were used, or holds the unfinished tail (a partial head or body), which the next call
        /// puts in front of its new bytes.
        /// </summary>
        public static List<NetMessage> writeTempReceiveBuff(byte[] receiveBytes, int receiveNumber, ref MemoryStream tempReceiveStream, 
            String socketflag, ProbuffRegister probuffRegister)
        {
            List<NetMessage> readNetMessages = new List<NetMessage>();

            int wantToRecevieBodyLength = 0;

            if (tempReceiveStream != null)
            {
                int oldLength = (int)tempReceiveStream.Length;
                byte[] oldPartBytes = new byte[oldLength];
                tempReceiveStream.Position = 0;
                tempReceiveStream.Read(oldPartBytes, 0, oldLength);
                oldPartBytes = oldPartBytes.Concat(receiveBytes).ToArray();

                // Concat takes all of receiveBytes, but the stream below is limited to oldLength +
                // receiveNumber bytes, so unused space at the end of the receive buffer is
                // ignored. Example: 3 leftover bytes plus 10 received into a 1024-byte buffer give
                // a 13-byte stream.
                receiveNumber = receiveNumber + oldLength;

                tempReceiveStream = new MemoryStream(oldPartBytes, 0, receiveNumber);
                // With still fewer than 4 bytes, the combined stream is kept for the next call and
                // nothing is returned.
                if (!parseMessageHead(ref tempReceiveStream, ref wantToRecevieBodyLength))
                {
                    return readNetMessages;
                }
            }
            else
            {
                tempReceiveStream = new MemoryStream(receiveBytes, 0, receiveNumber);
            }
            
            // parseMessageHead rewinds to position 0 on each pass, so after each frame the
            // remaining bytes are moved into a new stream that starts at the next frame's head.
            while (parseMessageHead(ref tempReceiveStream, ref wantToRecevieBodyLength))
            {
                // A zero body length is a heartbeat. When it ends the buffer the stream is
                // dropped; bytes after it are parsed on by the branch below like any packet.
                if (wantToRecevieBodyLength == 0 && tempReceiveStream.Length == bufferHeadSize)
                {
                    // heartbeat
                    tempReceiveStream.Dispose();
                    tempReceiveStream = null;
                    break;
                }
                else if (tempReceiveStream.Length >= (bufferHeadSize + wantToRecevieBodyLength))
                {
                    List<NetMessage> readNetMessage = decodeStream2NetMessageReceviePackage(tempReceiveStream, ref wantToRecevieBodyLength, probuffRegister);
                    readNetMessages.AddRange(readNetMessage);

                    // Bytes past this frame start the next one and are copied from the current
                    // position, which decoding leaves at 4 + body length. Example: a 300-byte
                    // stream whose first frame has a 200-byte body leaves 96 bytes for the next
                    // pass.
                    if (tempReceiveStream.Length > bufferHeadSize + wantToRecevieBodyLength)
                    {
                        byte[] remainingBytes = new byte[tempReceiveStream.Length - tempReceiveStream.Position];
                        tempReceiveStream.Read(remainingBytes, 0, remainingBytes.Length);
                        tempReceiveStream = new MemoryStream(remainingBytes);
                    }
                    else
                    {
                        // The frame ended exactly at the end of the buffer, so no leftover is
                        // kept.
                        tempReceiveStream.Dispose();
                        tempReceiveStream = null;
                        break;
                    }
                }
                else if (tempReceiveStream.Length < bufferHeadSize + wantToRecevieBodyLength)
                {
                    // The body is incomplete; the whole frame, head included, stays in
                    // tempReceiveStream for the next call to complete.
                    LogUtilServer.All.DebugFormat("read partial message body.   {0}/{1}.  from: {2}", tempReceiveStream.Length - bufferHeadSize, wantToRecevieBodyLength, socketflag);
                    break;
                }
                else
                {
                    LogUtilServer.All.Error("------------------   ??????       ------------");
                }
            }

            return readNetMessages;
        }

        // wantToRecevieBodyLength
        private static Boolean parseMessageHead(ref MemoryStream tempReceiveStream, ref int wantToRecevieBodyLength)
        {
            // Fewer than 4 bytes cannot hold the length prefix; returning false leaves the stream
            // as it is.
            if (tempReceiveStream.Length < bufferHeadSize)
            {
                LogUtilServer.All.Info("message head only read partial");
                return false;
            }

            // begin parsing
            tempReceiveStream.Position = 0;
            int x = 0;
            Byte[] bufferHeadBytes = BitConverter.GetBytes(x);
            x = tempReceiveStream.Read(bufferHeadBytes, 0, bufferHeadBytes.Length);
            x = BitConverter.ToInt32(bufferHeadBytes, 0);
            wantToRecevieBodyLength = IPAddress.NetworkToHostOrder(x);
            // The upper bound keeps bufferHeadSize + body length from overflowing int in the
            // caller's comparisons. A corrupt prefix throws InvalidDataException out of
            // writeTempReceiveBuff.
            if (wantToRecevieBodyLength < 0 || wantToRecevieBodyLength > int.MaxValue - bufferHeadSize)
            {
                throw new InvalidDataException("Invalid message body length " + wantToRecevieBodyLength);
            }
            return true;
        }

        // parse
        public static List<NetMessage> decodeStream2NetMessageReceviePackage(MemoryStream memoryStream, ref int wantToRecevieBodyLength, ProbuffRegister probuffRegister)
        {
            List<NetMessage> allNetMessage = new List<NetMessage>();

            // Skips the 4-byte prefix, since records start right after it.
            memoryStream.Position = bufferHeadSize;

            long totalLoadTestLength = 0;

            // Compares the absolute position, which starts at 4, with the body length. Because
            // each record is at least 44 bytes, the loop still stops at the end of the frame.
            // Example: a 200-byte body of two 100-byte records moves the position 4, 104, 204,
            // then stops.
            while (memoryStream.Position < wantToRecevieBodyLength)
            {
                int messageContentLength;
                NetMessage netMessage = GetNetMessage(memoryStream, probuffRegister, out messageContentLength);
                allNetMessage.Add(netMessage);

                totalLoadTestLength += messageContentLength;
            }

            return allNetMessage;
        }

        /// <summary>
        /// Reads one record in the order getBytes writes it; the guid with the fixed fields after
        /// it, and then the content, are checked against the bytes left before anything is
        /// allocated, so a cut record throws.
        /// </summary>
        public static NetMessage GetNetMessage(MemoryStream memoryStream, ProbuffRegister probuffRegister, out int messageContentLength)
        {
            MessageType messageId = (MessageType)readShortFromMemoryStream(memoryStream);

            short guidLength = readShortFromMemoryStream(memoryStream);
            // The bound keeps room for the 40 fixed bytes that follow the guid (time 8, channels
            // and marks 24, serial 4, content length 4), which is messageHeadSize less the two
            // shorts already read.
            if (guidLength < 0 || guidLength > memoryStream.Length - memoryStream.Position - (messageHeadSize - 2 - 2))
            {
                throw new InvalidDataException("Invalid guid length " + guidLength);
            }
            byte[] guidBytes = readBytesFromMemoryStream(memoryStream, guidLength);
            long longDateTime = readLongFromMemoryStream(memoryStream);
            // getBytes stores UTC through ToBinary; the value is turned back into local time here.
            DateTime dateTime = DateTime.FromBinary(longDateTime).ToLocalTime();

            int sourceNetChannelInt = readIntFromMemoryStream(memoryStream);
            long sourceNetContextMark = readLongFromMemoryStream(memoryStream);
            int targetNetChannelInt = readIntFromMemoryStream(memoryStream);
            long targetNetContextMark = readLongFromMemoryStream(memoryStream);
            int serialNumber = readIntFromMemoryStream(memoryStream);
            int contentLength = readIntFromMemoryStream(memoryStream);
            if (contentLength < 0 || contentLength > memoryStream.Length - memoryStream.Position)
            {
                throw new InvalidDataException("Invalid message content length " + contentLength);
            }
            byte[] messageContentBuf = new byte[contentLength];
            messageContentLength = messageContentBuf.Length;
            if (contentLength > 0)
            {
                memoryStream.Read(messageContentBuf, 0, contentLength);
            }

            // Keeping the register lets ProbuffObject decode the content later; nothing is decoded
            // here.
            NetMessage netMessage = new NetMessage(messageId, messageContentBuf, probuffRegister, serialNumber);
            // Throws ArgumentException unless guidLength was exactly 16.
            netMessage.SetGuid(guidBytes);
            netMessage.SetGenerateTime(dateTime);
            // The message is new, so its marks are still ConstantUtil.IntInvalid and these calls
            // never reach the already-set check. A mark on the wire equal to that value leaves
            // that end reported as unappointed.
            netMessage.SetSource((NetChannel)sourceNetChannelInt, sourceNetContextMark);
            netMessage.SetTarget((NetChannel)targetNetChannelInt, targetNetContextMark);

            return netMessage;
        }

        // serialize
        public static MemoryStream encodeNetMessage2StreamSendPackage(List<NetMessage> allNetMessage, ProbuffRegister probuffRegister)
        {
            MemoryStream memoryStreamCache = new MemoryStream();

            foreach (NetMessage netMessage in allNetMessage)
            {
                byte[] probuffContent;
                if (netMessage.MessageContentBuff == null)
                {
                    IProbuffSerializer probuffSerializer = probuffRegister.getProbuffSerializer(netMessage.MessageId);
                    probuffContent = probuffSerializer.serialize(netMessage.ProbuffObject);
                }
                else
                {
                    probuffContent = netMessage.MessageContentBuff;
                }

                writeBytesToMemoryStream(memoryStreamCache, getBytes(netMessage.MessageId, 
                    netMessage.Guid, netMessage.GenerateTime, netMessage.SerialNumber,
                    netMessage.SourceNetChannel, netMessage.SourceNetContextMark,
                    netMessage.TargetNetChannel, netMessage.TargetNetContextMark,
                    probuffContent, probuffRegister));
            }

            MemoryStream memoryStream = new MemoryStream();
            Int32 x = (int)memoryStreamCache.Length;
            x = IPAddress.HostToNetworkOrder(x);
            Byte[] bufferHeadBytes = BitConverter.GetBytes(x);
            memoryStream.Write(bufferHeadBytes, 0, bufferHeadBytes.Length);

            // GetBuffer can be longer than the data written, so only Length bytes are copied.
            memoryStream.Write(memoryStreamCache.GetBuffer(), 0, (int)memoryStreamCache.Length);

            return memoryStream;
        }

        /// <summary>
        /// Builds one record of exactly messageHeadSize + guid length + content length bytes; a
        /// 16-byte guid and 10 bytes of content give 44 + 16 + 10 = 70. The stream wraps a fixed
        /// array, so a miscounted size would make a write throw instead of growing the buffer.
        /// </summary>
        public static Byte[] getBytes(MessageType messageId, Guid guid, DateTime dateTime, int serialNumber,
            NetChannel sourceNetChannel, long sourceNetContextMark, NetChannel targetNetChannel, long targetNetContextMark, 
            Byte[] probuffContent, ProbuffRegister probuffRegister)
        {
            byte[] guidBytes = guid.ToByteArray();
            long longTime = dateTime.ToUniversalTime().ToBinary();

            int size = messageHeadSize + guidBytes.Length + probuffContent.Length;
            byte[] sendBuffer = new byte[size];
            MemoryStream memoryStream = new MemoryStream(sendBuffer);

            // MessageType is cast to short, so its values must fit in 16 bits to survive the round
            // trip.
            writeShortToMemoryStream(memoryStream, (short)messageId);
            writeShortToMemoryStream(memoryStream, (short)guidBytes.Length);
            writeBytesToMemoryStream(memoryStream, guid.ToByteArray());
            writeLongToMemoryStream(memoryStream, longTime);
            writeIntToMemoryStream(memoryStream, (int)sourceNetChannel);
            writeLongToMemoryStream(memoryStream, sourceNetContextMark);
            writeIntToMemoryStream(memoryStream, (int)targetNetChannel);
            writeLongToMemoryStream(memoryStream, targetNetContextMark);
            writeIntToMemoryStream(memoryStream, serialNumber);
            writeIntToMemoryStream(memoryStream, probuffContent.Length);
            writeBytesToMemoryStream(memoryStream, probuffContent);
            memoryStream.Position = 0;

            memoryStream.Read(sendBuffer, 0, size);
            memoryStream.Dispose();
            return sendBuffer;
        }
    }
}
