/*
 * Wraps a native snap sink that grabs single images or sequences on request. An optional
 * SnapSinkAllocationStrategy is checked and copied into a native config marked custom; without
 * one, the config's strategy fields keep their defaults. As in QueueSink, an optional allocator is
 * wrapped and the accepted pixel formats are marshalled, then freed in finally once the native
 * create call returns.
 */
using ic4.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ic4
{
    /// <summary>
    /// Plain settings holder. All four counts must be zero or more, which the SnapSink constructor
    /// enforces.
    /// </summary>
    public class SnapSinkAllocationStrategy
    {
        public Int32 NumBuffersToAllocateOnConnect { get; set; }

        public Int32 NumBuffersAllocationThreshold { get; set; }

        public Int32 NumBuffersFreeThreshold { get; set; }

        public Int32 NumBuffersMax { get; set; }
    }

    public class SnapSink : Sink
    {
        public override SinkType Type => SinkType.SnapSink;

        public SnapSink(IEnumerable<PixelFormat> acceptedPixelFormats = null, SnapSinkAllocationStrategy strategy = null, IBufferAllocator customAllocator = null)
        {
            var config = new NativeInterface.IC4_SNAPSINK_CONFIG();
            if (strategy != null)
            {
                // Each count is checked because the casts to UInt64 below would wrap negatives: -1
                // would become 18446744073709551615.
                if (strategy.NumBuffersToAllocateOnConnect < 0)
                {
                    throw new ArgumentException("strategy.NumBuffersToAllocateOnConnect cannot be less than 0", nameof(strategy));
                }

                if (strategy.NumBuffersAllocationThreshold < 0)
                {
                    throw new ArgumentException("strategy.NumBuffersAllocationThreshold cannot be less than 0", nameof(strategy));
                }

                if (strategy.NumBuffersFreeThreshold < 0)
                {
                    throw new ArgumentException("strategy.NumBuffersFreeThreshold cannot be less than 0", nameof(strategy));
                }

                if (strategy.NumBuffersMax < 0)
                {
                    throw new ArgumentException("strategy.NumBuffersMax cannot be less than 0", nameof(strategy));
                }

                // The strategy field leaves its default only when a strategy object is given.
                config.strategy = NativeInterface.IC4_SNAPSINK_ALLOCATION_STRATEGY.IC4_SNAPSINK_ALLOCATION_STRATEGY_CUSTOM;
                config.num_buffers_alloc_on_connect = (UInt64)strategy.NumBuffersToAllocateOnConnect;
                config.num_buffers_allocation_threshold = (UInt64)strategy.NumBuffersAllocationThreshold;
                config.num_buffers_free_threshold = (UInt64)strategy.NumBuffersFreeThreshold;
                config.num_buffers_max = (UInt64)strategy.NumBuffersMax;
            }
            if (customAllocator != null)
            {
                config.allocator = AllocatorAdapter.Wrap(customAllocator);
            }
            // Allocated after the checks above, so a refused strategy leaves nothing to free.
            (config.pixel_formats, config.num_pixel_formats) = MarshalHelper.AllocArray(acceptedPixelFormats?.Select(fmt => (int)fmt));
            try
            {
                if (!NativeInterface.SnapsinkCreate(out var handle, ref config))
                {
                    IC4Exception.ThrowLastError();
                }
                SetHandle(handle);
            }
            finally
            {
                MarshalHelper.FreeArray(config.pixel_formats);
            }
        }

        public SnapSink(PixelFormat acceptedPixelFormat, SnapSinkAllocationStrategy strategy = null, IBufferAllocator customAllocator = null)
            : this(new[] { acceptedPixelFormat }, strategy, customAllocator)
        {
        }

        public ImageType OutputImageType
        {
            get
            {
                var nativeImageType = new NativeInterface.IC4_IMAGE_TYPE();
                if (!NativeInterface.SnapsinkGetOutputImageType(Handle, ref nativeImageType))
                {
                    IC4Exception.ThrowLastError();
                }
                return ImageType.FromNative(nativeImageType);
            }
        }

        /// <summary>
        /// The timeout is truncated to whole milliseconds, so 1.9 ms becomes 1 and any timeout
        /// under a millisecond becomes 0.
        /// </summary>
        public ImageBuffer SnapSingle(TimeSpan timeout)
        {
            if (!NativeInterface.SnapsinkSnapSingle(Handle, out var handle, (long)timeout.TotalMilliseconds))
            {
                IC4Exception.ThrowLastError();
            }
            return new ImageBuffer(handle);
        }

        /// <summary>
        /// A failure returns false and a null buffer instead of throwing.
        /// </summary>
        public Boolean TrySnapSingle(out ImageBuffer buffer, TimeSpan timeout)
        {
            if (!NativeInterface.SnapsinkSnapSingle(Handle, out var handle, (long)timeout.TotalMilliseconds))
            {
                buffer = null;
                return false;
            }
            buffer = new ImageBuffer(handle);
            return true;
        }

        /// <summary>
        /// Handles are collected in an array sized to count. The native call returns how many
        /// entries it filled, and zero is treated as failure.
        /// </summary>
        public IReadOnlyList<ImageBuffer> SnapSequence(Int32 count, TimeSpan timeout)
        {
            var arr = new IntPtr[count];
            var resultCount = NativeInterface.SnapsinkSnapSequence(this.Handle, arr, (UInt64)count, (Int64)timeout.TotalMilliseconds);
            if (resultCount == 0)
            {
                IC4Exception.ThrowLastError();
            }

            var bufferList = new List<ImageBuffer>();
            // Only the first resultCount entries are wrapped, so the list can be shorter than
            // count. For example, count 5 with 3 returned gives three buffers.
            for (UInt64 i = 0; i < resultCount; ++i)
            {
                bufferList.Add(new ImageBuffer(arr[i]));
            }
            return bufferList;
        }
    }
}
