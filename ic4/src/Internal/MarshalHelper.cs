/*
 * Copies a sequence of structs into one COM task-memory block so it can be passed to native code.
 * The pointer and element count come back as an ArrayInfo, whose Deconstruct allows tuple
 * assignment. Callers release the block with FreeArray once the native call has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ic4.Internal
{
    static class MarshalHelper
    {
        public struct ArrayInfo
        {
            public IntPtr Pointer;
            public UInt64 Length;

            public void Deconstruct(out IntPtr pointer, out UInt64 length)
            {
                pointer = this.Pointer;
                length = this.Length;
            }
        }

        public static ArrayInfo AllocArray<TStruct>(IEnumerable<TStruct> items)
            where TStruct : struct
        {
            // A null sequence gives a zero pointer and zero length. FreeCoTaskMem ignores a zero
            // pointer, so callers can free either result the same way.
            if (items == null)
            {
                return new ArrayInfo()
                {
                    Pointer = IntPtr.Zero,
                    Length = 0
                };
            }

            var array = items.ToArray();
            // Example: three ints give an itemSize of 4 and a 12-byte block, with elements written
            // at offsets 0, 4 and 8.
            var itemSize = Marshal.SizeOf(typeof(TStruct));

            var basePointer = Marshal.AllocCoTaskMem(itemSize * array.Length);
            for (var i = 0; i < array.Length; ++i)
            {
                // false is passed for fDeleteOld because the block is freshly allocated and holds
                // no earlier structure to release.
                Marshal.StructureToPtr(array[i], basePointer + i * itemSize, false);
            }

            return new ArrayInfo()
            {
                Pointer = basePointer,
                Length = (ulong)array.Length
            };
        }

        public static void FreeArray(IntPtr arr)
        {
            Marshal.FreeCoTaskMem(arr);
        }
    }

}
