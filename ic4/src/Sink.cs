/*
 * Base for the sink types. It gives HandleObject SinkUnref as the release function for the native
 * handle, which subclasses set through SetHandle after creating the sink. Mode reads and writes
 * the run or pause state through native calls, mapping between SinkMode and the native enum by
 * numeric cast, so both enums must keep matching values.
 */
using ic4.Internal;
using System;

namespace ic4
{
    public abstract class Sink : HandleObject
    {
        public abstract SinkType Type { get; }

        internal Sink()
            : base(NativeInterface.SinkUnref)
        {
        }

        public Boolean IsAttached => NativeInterface.SinkIsAttached(Handle);

        public SinkMode Mode
        {
            get
            {
                var mode = NativeInterface.SinkGetMode(Handle);
                // The native getter signals failure with its INVALID value rather than a boolean.
                if (mode == NativeInterface.IC4_SINK_MODE.IC4_SINK_MODE_INVALID)
                {
                    IC4Exception.ThrowLastError();
                }
                return (SinkMode)mode;
            }
            set
            {
                if (!NativeInterface.SinkSetMode(Handle, (NativeInterface.IC4_SINK_MODE)value))
                {
                    IC4Exception.ThrowLastError();
                }
            }
        }
    }

    // ReSharper disable once InconsistentNaming
	public enum SinkType
	{
		// ReSharper disable once InconsistentNaming
		SnapSink = 0,
		QueueSink = 1,
	};

    public enum SinkMode
    {
        Run = 0,
        Pause = 1,
    }
}
