/*
 * Keeps bytes in one array whose first DataCount bytes are the valid data. New data is appended at
 * the end, consumed data is dropped from the front by shifting the rest down, and the array grows
 * when an append does not fit. Capacity never shrinks.
 */
using System;

namespace IOCP.Server
{
    public class DynamicBufferManager
    {
        public byte[] Buffer { get; set; }

        public int DataCount { get; set; }

        public DynamicBufferManager(int bufferSize)
        {
            DataCount = 0;
            Buffer = new byte[bufferSize];
        }

        public int GetDataCount()
        {
            return DataCount;
        }

        public int GetReserveCount()
        {
            return Buffer.Length - DataCount;
        }

        public void Clear()
        {
            DataCount = 0;
        }

        // 从头部移除 count 个字节，剩余数据前移
        public void Clear(int count)
        {
            // Consuming as many bytes as are held, or more, just empties the buffer without
            // copying.
            if (count >= DataCount)
            {
                DataCount = 0;
                return;
            }

            // Shifts the unconsumed tail to index 0. With DataCount 10 and count 4, bytes 4..9
            // move to 0..5 and DataCount becomes 6.
            for (int index = 0; index < DataCount - count; index++)
            {
                Buffer[index] = Buffer[count + index];
            }
            DataCount -= count;
        }

        public void SetBufferSize(int size)
        {
            // The buffer only grows; a smaller size is ignored. When it grows, only the valid
            // prefix is carried into the new array.
            if (Buffer.Length < size)
            {
                byte[] newBuffer = new byte[size];
                Array.Copy(Buffer, 0, newBuffer, 0, DataCount);
                Buffer = newBuffer;
            }
        }

        public void WriteBuffer(byte[] buffer, int offset, int count)
        {
            if (GetReserveCount() >= count)
            {
                Array.Copy(buffer, offset, Buffer, DataCount, count);
                DataCount += count;
                return;
            }

            // 空间不够，扩展到刚好能放下所有数据
            int totalSize = Buffer.Length + count - GetReserveCount();
            byte[] newBuffer = new byte[totalSize];
            Array.Copy(Buffer, 0, newBuffer, 0, DataCount);
            Array.Copy(buffer, offset, newBuffer, DataCount, count);
            DataCount += count;
            Buffer = newBuffer;
        }
    }
}
