/*
 * Lets callers supply their own image buffer memory and a tag that comes back when that memory is
 * freed.
 */
using System;

namespace ic4
{
    public interface IBufferAllocator
    {
        Boolean Allocate(UInt64 bufferSize, UInt64 alignment, out IntPtr buffer, out Object tag);

        void Free(IntPtr buffer, Object tag);
    }
}
