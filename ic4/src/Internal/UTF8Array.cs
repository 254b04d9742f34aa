namespace ic4.Internal;

using System;
using System.Runtime.InteropServices;
using System.Text;

internal class UTF8Array : IDisposable
{
    public IntPtr Data { get; private set; }
    public int Length { get; private set; }

    public string String { get => StringHelper.PtrToStringUTF8(Data); }

    /// <summary>
    /// Creates an allocated array containing the UTF-8 encoded data of `value`, with a terminating null byte.
    /// </summary>
    public static UTF8Array FromString(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);

        // Length counts the terminating null: "abc" gives 3 bytes, so Length is 4.
        var len = bytes.Length + 1;
        var data = Marshal.AllocHGlobal(len);
        Marshal.Copy(bytes, 0, data, bytes.Length);
        Marshal.Copy(new byte[] { 0 }, 0, data + bytes.Length, 1);

        return new UTF8Array
        {
            Data = data,
            Length = len,
        };
    }

    /// <summary>
    /// Creates an allocated array containing `len` bytes.
    /// </summary>
    public static UTF8Array WithLength(int len)
    {
        // AllocHGlobal leaves these bytes uninitialized.
        return new UTF8Array
        {
            Data = Marshal.AllocHGlobal(len),
            Length = len,
        };
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Data != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(Data);
            // Zeroing lets a second Dispose or the finalizer skip the free instead of freeing
            // twice.
            Data = IntPtr.Zero;
        }
    }

    ~UTF8Array()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // The memory is already freed, so the finalizer need not run.
        GC.SuppressFinalize(this);
    }
}
