/*
 * Converts between a struct and its marshalled byte layout. Both directions go through a temporary
 * unmanaged buffer of Marshal.SizeOf bytes, which is freed in finally even when marshalling
 * throws.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// A struct to and from its marshalled bytes.
/// </summary>
public class DataAndMemConvertorUtil
{
    public static byte[] StructToBytes(object structure)
    {
        int size = Marshal.SizeOf(structure);
        byte[] bytes = new byte[size];
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(structure, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
        return bytes;
    }

    public static object BytesToStuct(byte[] bytes, Type type)
    {
        int size = Marshal.SizeOf(type);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            // Reads exactly SizeOf(type) bytes from the start of the array: a shorter array makes
            // Marshal.Copy throw, and extra bytes are ignored.
            Marshal.Copy(bytes, 0, ptr, size);
            return Marshal.PtrToStructure(ptr, type);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}
