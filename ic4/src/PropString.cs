/*
 * Exposes a native string property as a .NET string, converting through UTF-8 buffers in both
 * directions. Reading first tries a 32-byte buffer; if that call fails, it retries once with a
 * buffer sized from the value the native call wrote back into length.
 */
using ic4.Internal;
using System;

namespace ic4
{
    public class PropString : Property
    {
        internal PropString(IntPtr handle) : base(handle) { }

        public UInt64 MaxLength => GetValue<UInt64>(this.Handle, NativeInterface.PropStringGetMaxLen);

        public string Value
        {
            get
            {
                // Example: for a 100-byte value the first call returns false, the second buffer is
                // sized from the length the call left behind, and a failure at that point throws.
                var length = (UInt64)32;

                using (var buffer = UTF8Array.WithLength((Int32)length))
                {
                    if (NativeInterface.PropStringGetValue(this.Handle, buffer.Data, ref length))
                    {
                        return buffer.String;
                    }
                }

                // length is cast to Int32 for the buffer size, so larger values are refused here
                // before the cast can wrap.
                if (length > Int32.MaxValue)
                {
                    throw new NotSupportedException("Large strings are not supported");
                }

                using (var buffer = UTF8Array.WithLength((Int32)length))
                {
                    if (!NativeInterface.PropStringGetValue(this.Handle, buffer.Data, ref length))
                    {
                        IC4Exception.ThrowLastError();
                    }

                    return buffer.String;
                }
            }

            set
            {
                // Null is rejected before any conversion; a native refusal of the new value
                // surfaces as the last error.
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                using (var utf8 = UTF8Array.FromString(value))
                {
                    if (!NativeInterface.PropStringSetValue(this.Handle, utf8.Data, (UInt64)utf8.Length))
                    {
                        IC4Exception.ThrowLastError();
                    }
                }
            }
        }
    }
}
