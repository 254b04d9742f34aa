/*
 * Snapshot of stream counters copied from the native V2 statistics struct, grouped by stage:
 * device, transform and sink. The setters are private, so FromNative is the only way values are
 * filled, and a later state of the stream needs a new snapshot.
 */
using System;

namespace ic4
{
    public class StreamStatistics
    {
        public UInt64 DeviceDelivered { get; private set; }

        public UInt64 DeviceTransmissionError { get; private set; }

        public UInt64 DeviceTransformUnderrun { get; private set; }

        public UInt64 DeviceUnderrun { get; private set; }

        public UInt64 TransformDelivered { get; private set; }

        public UInt64 TransformUnderrun { get; private set; }

        public UInt64 SinkDelivered { get; private set; }

        public UInt64 SinkUnderrun { get; private set; }

        public UInt64 SinkIgnored { get; private set; }

        /// <summary>
        /// Copies each field one to one with no conversion, so every counter stays unsigned 64-bit.
        /// </summary>
        internal static StreamStatistics FromNative(NativeInterface.IC4_STREAM_STATS_V2 stats)
        {
            return new StreamStatistics
            {
                DeviceDelivered = stats.device_delivered,
                DeviceTransmissionError = stats.device_transmission_error,
                DeviceTransformUnderrun = stats.device_transform_underrun,
                DeviceUnderrun = stats.device_underrun,
                TransformDelivered = stats.transform_delivered,
                TransformUnderrun = stats.transform_underrun,
                SinkDelivered = stats.sink_delivered,
                SinkUnderrun = stats.sink_underrun,
                SinkIgnored = stats.sink_ignored,
            };
        }
    }
}
