/*
 * Checks that SetShareMem writes a struct into a named shared memory map and that a separate
 * ShareMemUtil, opened with the same name and struct size, reads back the same fields, as
 * GetShareMem<T> does. A new guid in the name keeps runs apart. The finally block removes the
 * backing file from /dev/shm or the temp folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public class ProcessMessageUtilTests
{
    /// <summary>
    /// Sequential layout fixes the field order, so Marshal.SizeOf and the byte conversion agree on
    /// both sides.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Shared
    {
        public int id;
        public long value;
    }

    [Fact]
    public void WhatSetShareMemWritesIsReadThroughAnotherMapOfTheSameName()
    {
        string name = "gamenet-test-" + Guid.NewGuid();
        try
        {
            Assert.True(ProcessMessageUtil.SetShareMem(name, new Shared() { id = 3, value = 1234567890123 }));

            ShareMemUtil other = new ShareMemUtil();
            int size = Marshal.SizeOf(typeof(Shared));
            Assert.Equal(0, other.Init<Shared>(name, size));
            byte[] bytes = new byte[size];
            other.Read(ref bytes, 0, size);
            Shared read = (Shared)DataAndMemConvertorUtil.BytesToStuct(bytes, typeof(Shared));

            Assert.Equal(3, read.id);
            Assert.Equal(1234567890123, read.value);
            Assert.Equal(read, ProcessMessageUtil.GetShareMem<Shared>(name));
        }
        finally
        {
            File.Delete(Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(), name));
        }
    }
}
