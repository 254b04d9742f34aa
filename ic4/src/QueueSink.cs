/*
 * Wraps a native queue sink, turning its three native callbacks into .NET events and exposing the
 * buffer queue operations. The constructor validates its arguments and keeps the callback
 * delegates in readonly fields, so they stay reachable as long as the sink object. It then fills a
 * native config with the delegates, an optional wrapped allocator and a marshalled pixel-format
 * list, creates the native sink, and frees the list. SinkConnected handlers can veto the
 * connection through AbortConnect. Buffers are taken with PopOutputBuffer or TryPopOutputBuffer,
 * each wrapped in a new ImageBuffer.
 */
using ic4.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ic4
{
    public class QueueSink : Sink
    {
        public event EventHandler<QueueSinkConnectedEventArgs> SinkConnected;
        public event EventHandler<QueueSinkEventArgs> FramesQueued;
        public event EventHandler<QueueSinkEventArgs> SinkDisconnected;

        private readonly NativeInterface.IC4_QUEUESINK_CALLBACKS.SinkConnectedDelegate sinkConnectedDelegate;
        private readonly NativeInterface.IC4_QUEUESINK_CALLBACKS.FramesQueuedDelegate framesQueuedDelegate;
        private readonly NativeInterface.IC4_QUEUESINK_CALLBACKS.SinkDisconnectedDelegate sinkDisconnectedDelegate;

        private Boolean HandleSinkConnected(IntPtr sinkHandle, IntPtr context, ref NativeInterface.IC4_IMAGE_TYPE imageType, UInt64 minBuffersRequired)
        {
            // minBuffersRequired is narrowed from UInt64 to Int32 for the event args.
            var eventArgs = new QueueSinkConnectedEventArgs(this, ImageType.FromNative(imageType), (Int32)minBuffersRequired);
            SinkConnected?.Invoke(this, eventArgs);

            // Returning false refuses the connection, so any handler that sets AbortConnect to
            // true stops it. With no handler, AbortConnect stays false and the connection goes
            // ahead.
            return !eventArgs.AbortConnect;
        }

        private void HandleFramesQueued(IntPtr sinkHandle, IntPtr context)
        {
            var eventArgs = new QueueSinkEventArgs(this);
            FramesQueued?.Invoke(this, eventArgs);
        }

        private void HandleSinkDisconnected(IntPtr sinkHandle, IntPtr context)
        {
            var eventArgs = new QueueSinkEventArgs(this);
            SinkDisconnected?.Invoke(this, eventArgs);
        }

        public override SinkType Type => SinkType.QueueSink;

        public QueueSink(IEnumerable<PixelFormat> acceptedPixelFormats = null, IBufferAllocator customAllocator = null, int maxOutputBuffers = 0)
        {
            // Checked before the cast to UInt64 below, where a negative would wrap to a huge
            // count. 0 is passed through unchanged.
            if (maxOutputBuffers < 0)
            {
                throw new ArgumentException("maxOutputBuffers cannot be less than 0", nameof(maxOutputBuffers));
            }

            sinkConnectedDelegate = new NativeInterface.IC4_QUEUESINK_CALLBACKS.SinkConnectedDelegate(HandleSinkConnected);
            framesQueuedDelegate = new NativeInterface.IC4_QUEUESINK_CALLBACKS.FramesQueuedDelegate(HandleFramesQueued);
            sinkDisconnectedDelegate = new NativeInterface.IC4_QUEUESINK_CALLBACKS.SinkDisconnectedDelegate(HandleSinkDisconnected);

            var config = new NativeInterface.IC4_QUEUESINK_CONFIG();
            config.callbacks.sink_connected = sinkConnectedDelegate;
            config.callbacks.frames_queued = framesQueuedDelegate;
            config.callbacks.sink_disconnected = sinkDisconnectedDelegate;
            // Without a custom allocator, config.allocator keeps its default value.
            if (customAllocator != null)
            {
                config.allocator = AllocatorAdapter.Wrap(customAllocator);
            }
            (config.pixel_formats, config.num_pixel_formats) = MarshalHelper.AllocArray(acceptedPixelFormats?.Select(fmt => (int)fmt));
            config.max_output_buffers = (UInt64)maxOutputBuffers;

            try
            {
                if (!NativeInterface.QueuesinkCreate(out var handle, ref config))
                {
                    IC4Exception.ThrowLastError();
                }
                SetHandle(handle);
            }
            finally
            {
                // Runs whether creation succeeds or throws. With no accepted formats the pointer
                // is zero, and freeing it does nothing.
                MarshalHelper.FreeArray(config.pixel_formats);
            }
        }

        /// <summary>
        /// Single-format overload that passes a one-element list to the main constructor.
        /// </summary>
        public QueueSink(PixelFormat acceptedPixelFormat, IBufferAllocator customAllocator = null, int maxOutputBuffers = 0)
            : this(new[] { acceptedPixelFormat }, customAllocator, maxOutputBuffers)
        {
        }

        public void AllocAndQueueBuffers(Int32 count)
        {
            if (!NativeInterface.QueuesinkAllocAndQueueBuffers(this.Handle, (UInt64)count))
            {
                IC4Exception.ThrowLastError();
            }
        }

        public ImageBuffer PopOutputBuffer()
        {
            if (!NativeInterface.QueuesinkPopOutputBuffer(this.Handle, out var handle))
            {
                IC4Exception.ThrowLastError();
            }
            return new ImageBuffer(handle);
        }

        /// <summary>
        /// Uses the same native call as PopOutputBuffer, but a failure returns false with a null
        /// buffer instead of throwing, and the error reason is left unread.
        /// </summary>
        public Boolean TryPopOutputBuffer(out ImageBuffer buffer)
        {
            if (!NativeInterface.QueuesinkPopOutputBuffer(this.Handle, out var handle))
            {
                buffer = null;
                return false;
            }
            buffer = new ImageBuffer(handle);
            return true;
        }

        public Boolean IsCancelRequested
        {
            get
            {
                if (!NativeInterface.QueuesinkIsCancelRequested(this.Handle, out var isCancelRequested))
                {
                    IC4Exception.ThrowLastError();
                }

                return isCancelRequested;
            }
        }

        /// <summary>
        /// Each read queries native code again and returns a new snapshot object; the two native
        /// counts are narrowed to Int32.
        /// </summary>
        public QueueSinkQueueSizes QueueSizes
        {
            get
            {
                var queueSizes = new NativeInterface.IC4_QUEUESINK_QUEUE_SIZES();

                if (!NativeInterface.QueuesinkGetQueueSizes(this.Handle, ref queueSizes))
                {
                    IC4Exception.ThrowLastError();
                }

                return new QueueSinkQueueSizes
                {
                    FreeQueueLength = (Int32)queueSizes.free_queue_length,
                    OutputQueueLength = (Int32)queueSizes.output_queue_length,
                };
            }
        }

        public ImageType OutputImageType
        {
            get
            {
                var nativeImageType = new NativeInterface.IC4_IMAGE_TYPE();
                if (!NativeInterface.QueuesinkGetOutputImageType(this.Handle, ref nativeImageType))
                {
                    IC4Exception.ThrowLastError();
                }
                return ImageType.FromNative(nativeImageType);
            }
        }
    }

	/// <summary>
	/// AbortConnect is the only settable member. HandleSinkConnected reads it back after all
	/// handlers have run.
	/// </summary>
	public class QueueSinkConnectedEventArgs : EventArgs
	{
		public QueueSink Sink {get; private set;}

		public ImageType ImageType { get; private set; }

		public Int32 MinBuffersRequired { get; private set; }

		public Boolean AbortConnect { get; set; }

		internal QueueSinkConnectedEventArgs(QueueSink sink, ImageType imageType, Int32 minBuffersRequired)
		{
			this.Sink = sink;
			this.ImageType = imageType;
			this.MinBuffersRequired = minBuffersRequired;
		}
	}

	public class QueueSinkEventArgs : EventArgs
	{
		public QueueSink Sink {get; private set;}

		internal QueueSinkEventArgs(QueueSink sink)
		{
			this.Sink = sink;
		}
	}

    /// <summary>
    /// Values are set only inside the assembly, by the QueueSizes getter.
    /// </summary>
    public class QueueSinkQueueSizes
    {
        public Int32 FreeQueueLength { get; internal set; }

        public Int32 OutputQueueLength { get; internal set; }
    }
}
