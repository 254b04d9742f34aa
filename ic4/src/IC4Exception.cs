using ic4.Internal;
using System;

namespace ic4
{
    /// <summary>
    /// Error reported by the library; ErrorCode holds the native error code.
    /// </summary>
    public class IC4Exception : Exception
    {
        public ErrorCode ErrorCode { get; private set; }

        public IC4Exception(ErrorCode code, string message)
            : base(message)
        {
            ErrorCode = code;
        }

        /// <summary>
        /// Throws the calling thread's last native error; a given message replaces the native one.
        /// </summary>
        internal static void ThrowLastError(string message = null)
        {
            if (!NativeInterface.GetLastError(out var code, out var nativeMessage))
            {
                throw new IC4Exception(ErrorCode.Internal, message ?? "Failed to query the last error");
            }
            throw new IC4Exception(code, message ?? StringHelper.PtrToStringUTF8(nativeMessage));
        }
    }
}
