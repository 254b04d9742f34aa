/*
 * Bridges an IBufferAllocator to the native allocator callback table. The adapter keeps its three
 * delegates in fields, and a GCHandle on the adapter keeps the adapter and those delegates alive
 * after Wrap returns, until native code calls release. Each successful allocation pins the
 * caller's tag in its own GCHandle and hands the handle's pointer over as user data. The matching
 * free turns that pointer back into the tag, frees the handle, and passes buffer and tag back to
 * the allocator.
 */
using System;
using System.Runtime.InteropServices;

namespace ic4.Internal
{
    class AllocatorAdapter
    {
        private IBufferAllocator allocator;

        private GCHandle self;

        private NativeInterface.IC4_ALLOCATOR_CALLBACKS.AllocateBufferDelegate allocateBufferDelegate;

        private NativeInterface.IC4_ALLOCATOR_CALLBACKS.FreeBufferDelegate freeBufferDelegate;

        private NativeInterface.IC4_ALLOCATOR_CALLBACKS.ReleaseDelegate releaseDelegate;

        private AllocatorAdapter(IBufferAllocator allocator)
        {
            this.allocator = allocator;
            allocateBufferDelegate = new NativeInterface.IC4_ALLOCATOR_CALLBACKS.AllocateBufferDelegate(AllocateBuffer);
            freeBufferDelegate = new NativeInterface.IC4_ALLOCATOR_CALLBACKS.FreeBufferDelegate(FreeBuffer);
            releaseDelegate = new NativeInterface.IC4_ALLOCATOR_CALLBACKS.ReleaseDelegate(Release);
            self = GCHandle.Alloc(this);
        }

        /// <summary>
        /// Only the callback table is returned, not the adapter, so the GCHandle taken in the
        /// constructor is what keeps the adapter reachable.
        /// </summary>
        public static NativeInterface.IC4_ALLOCATOR_CALLBACKS Wrap(IBufferAllocator allocator)
        {
            var adapter = new AllocatorAdapter(allocator);
            return adapter.Callbacks;
        }

        public NativeInterface.IC4_ALLOCATOR_CALLBACKS Callbacks
        {
            get => new NativeInterface.IC4_ALLOCATOR_CALLBACKS
            {
                allocate_buffer = allocateBufferDelegate,
                free_buffer = freeBufferDelegate,
                release = releaseDelegate
            };
        }

        /// <summary>
        /// If the allocator refuses, both outputs stay zero and false is returned, so no tag handle
        /// is created for a failed buffer.
        /// </summary>
        private bool AllocateBuffer(IntPtr context, ulong bufferSize, ulong alignment, out IntPtr buffer_ptr, out IntPtr user_data)
        {
            buffer_ptr = IntPtr.Zero;
            user_data = IntPtr.Zero;

            IntPtr bufferPtr;
            object tag;
            if (!allocator.Allocate(bufferSize, alignment, out bufferPtr, out tag))
            {
                return false;
            }

            buffer_ptr = bufferPtr;
            // The tag can be any managed object, so it is held in a GCHandle to give native code a
            // pointer-sized value to carry.
            var tagHandle = GCHandle.Alloc(tag);
            user_data = GCHandle.ToIntPtr(tagHandle);
            return true;
        }

        private void FreeBuffer(IntPtr context, IntPtr buffer_ptr, IntPtr user_data)
        {
            // user_data has to be a value produced by AllocateBuffer. The handle is freed before
            // the allocator is called, so the tag survives only through the local variable.
            var tagHandle = GCHandle.FromIntPtr(user_data);
            var tag = tagHandle.Target;
            tagHandle.Free();
            allocator.Free(buffer_ptr, tag);
        }

        private void Release(IntPtr context)
        {
            // Drops the one GCHandle this class holds on itself, which lets the adapter and its
            // delegates be collected.
            self.Free();
        }
    }
}
