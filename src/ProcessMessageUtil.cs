/*
 * Reads and writes one value of type T in named shared memory through a single static
 * ShareMemUtil. Both directions size the block with Marshal.SizeOf of T and convert between the
 * value and its bytes. On failure a read returns a fallback value and a write returns false.
 */
using System;
using System.Runtime.InteropServices;

    /**
     * 进程通信工具类
     */
public static class ProcessMessageUtil
{
    private static ShareMemUtil Data = new ShareMemUtil();

    /**
     * 从共享内存中读取数据
     * @param shareMemName
     * @return 获得的数据
     */
    public static T GetShareMem<T>(String shareMemName)
        where T : new()
    {
        // This is outside the try, so a type that Marshal.SizeOf rejects throws to the caller.
        int size = Marshal.SizeOf(typeof(T));
        if (Data.Init<T>(shareMemName, size) != 0) // 没有分配共享内存
        {
            // For a value type, default(T) is not null and is returned as is. For a reference type
            // it is null, so a new T is created instead.
            return default(T) != null ? default(T) : new T();//值类型返回默认值，引用类型创建新对象
        }

        byte[] bytes = new byte[size];
        try
        {
            // Reads exactly size bytes starting at offset 0.
            Data.Read(ref bytes, 0, bytes.Length);

            T instance = (T)DataAndMemConvertorUtil.BytesToStuct(bytes, typeof(T));
            return instance;
        }
        catch (Exception)
        {
            // A failed read or conversion gives the same fallback as a failed Init.
            return default(T) != null ? default(T) : new T();
        }
    }

    /**
     * 将数据保存到共享内存
     * @return 成功就为true
     */
    public static bool SetShareMem<T>(String shareMemName, T data)
        where T : new()
    {
        int size = Marshal.SizeOf(typeof(T));
        // Init runs again on every call, with the given name and the size of T.
        if (Data.Init<T>(shareMemName, size) != 0)
        {
            return false;
        }
        try
        {
            // A conversion or write exception is caught below and turned into false.
            Byte[] bytes = DataAndMemConvertorUtil.StructToBytes(data);
            Data.Write(bytes, 0, bytes.Length);
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }
}
