/*
 * Helpers for reading native strings. Get runs a getter and turns a null result into the library's
 * last error, while PtrToStringUTF8 decodes a zero-terminated UTF-8 buffer and returns null for a
 * zero pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ic4.Internal
{
    class StringHelper
    {
        internal delegate string GetStringDelegate(IntPtr handle);
        internal static string Get(IntPtr handle, GetStringDelegate func)
        {
            var value = func(handle);
            if (value == null)
            {
                IC4Exception.ThrowLastError();
            }
            return value;
        }

        internal static string PtrToStringUTF8(IntPtr nativeUtf8)
        {
            if (nativeUtf8 == IntPtr.Zero)
            {
                return null;
            }

            // Counts bytes up to the terminating zero. For a three-byte buffer whose last byte is
            // zero, len ends at 2, and only those two bytes are copied and decoded.
            int len = 0;
            while (Marshal.ReadByte(nativeUtf8, len) != 0) ++len;
            byte[] buffer = new byte[len];
            Marshal.Copy(nativeUtf8, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }

    }
}
