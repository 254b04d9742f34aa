/*
 * Owns one native grabber handle, created in the constructor and released through GrabberUnref,
 * and forwards each device and stream operation to the native library. Every call that returns a
 * success flag throws through IC4Exception.ThrowLastError when the flag is false, while
 * IsDeviceValid and IsStreaming return the native answer directly. DeviceInfo, DevicePropertyMap
 * and StreamStatistics build a new managed object on each get. Device state moves in or out as a
 * file, a pinned byte array or an array allocated by a native callback.
 */
using System;
using System.Runtime.InteropServices;

namespace ic4
{
    /// <summary>
    /// Opens a video capture device and streams its images into a sink.
    /// </summary>
    public class Grabber : HandleObject
    {
        /// <summary>
        /// The release function goes to the base before any handle exists; SetHandle attaches the
        /// handle only after GrabberCreate reported success, so on failure the exception leaves
        /// before a handle is set.
        /// </summary>
        public Grabber()
            : base(NativeInterface.GrabberUnref)
        {
            if (!NativeInterface.GrabberCreate(out var handle))
            {
                IC4Exception.ThrowLastError();
            }
            SetHandle(handle);
        }

        public bool IsDeviceValid => NativeInterface.GrabberIsDeviceValid(Handle);

        public bool IsStreaming => NativeInterface.GrabberIsStreaming(Handle);

        /// <summary>
        /// Each get asks the grabber for its device and wraps the returned handle in a new
        /// DeviceInfo, whose base receives DevinfoUnref.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get
            {
                if (!NativeInterface.GrabberGetDevice(Handle, out var deviceInfoHandle))
                {
                    IC4Exception.ThrowLastError();
                }
                return new DeviceInfo(deviceInfoHandle);
            }
        }

        public PropertyMap DevicePropertyMap
        {
            get
            {
                if (!NativeInterface.GrabberDeviceGetPropertyMap(Handle, out var propertyMapHandle))
                {
                    IC4Exception.ThrowLastError();
                }
                return new PropertyMap(propertyMapHandle);
            }
        }

        public StreamStatistics StreamStatistics
        {
            get
            {
                // A fresh zeroed struct is passed by ref for the native side to fill, and it is
                // converted only if the call reports success.
                var stats = new NativeInterface.IC4_STREAM_STATS_V2();
                if (!NativeInterface.GrabberGetStreamStats(Handle, ref stats))
                {
                    IC4Exception.ThrowLastError();
                }
                return StreamStatistics.FromNative(stats);
            }
        }

        public void DeviceOpenFromState(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            if (!NativeInterface.GrabberDeviceOpenFromStateFileX(Handle, fileName))
            {
                IC4Exception.ThrowLastError();
            }
        }

        public void DeviceOpenFromState(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // Pinning gives the native call a fixed address for the array; the finally block frees
            // the pin even when ThrowLastError throws.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (!NativeInterface.GrabberDeviceOpenFromState(Handle, pin.AddrOfPinnedObject(), (ulong)data.Length))
                {
                    IC4Exception.ThrowLastError();
                }
            }
            finally
            {
                pin.Free();
            }
        }

        public void DeviceSaveState(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            if (!NativeInterface.GrabberDeviceSaveStateToFileX(Handle, fileName))
            {
                IC4Exception.ThrowLastError();
            }
        }

        /// <summary>
        /// The native side asks the allocator once for the state's size; the array stays pinned
        /// until the call has written it.
        /// </summary>
        public byte[] DeviceSaveState()
        {
            byte[] arr = null;
            GCHandle pin = default;
            // The lambda captures arr and pin, so the array it allocates and its pin handle are
            // still reachable here after the native call returns.
            var allocator = new NativeInterface.SerializationAllocator(size =>
            {
                arr = new byte[size];
                pin = GCHandle.Alloc(arr, GCHandleType.Pinned);
                return pin.AddrOfPinnedObject();
            });
            try
            {
                // The native data pointer and size outputs are discarded, and the bytes are read
                // from arr instead.
                if (!NativeInterface.GrabberDeviceSaveState(Handle, allocator, out _, out _))
                {
                    IC4Exception.ThrowLastError();
                }
            }
            finally
            {
                // pin is allocated only if the allocator ran, so a call that fails before asking
                // for memory frees nothing.
                if (pin.IsAllocated)
                {
                    pin.Free();
                }
            }
            // arr is still null if the call succeeded without calling the allocator.
            return arr;
        }

        public void DeviceClose()
        {
            if (!NativeInterface.GrabberDeviceClose(Handle))
            {
                IC4Exception.ThrowLastError();
            }
        }

        public void StreamSetup(Sink sink, StreamSetupOption setupOption = StreamSetupOption.AcquisitionStart)
        {
            if (sink == null)
            {
                throw new ArgumentNullException(nameof(sink));
            }
            // No display is attached (IntPtr.Zero), and any option other than AcquisitionStart
            // passes false for start_acquisition.
            if (!NativeInterface.GrabberStreamSetup(Handle, sink.Handle, IntPtr.Zero, setupOption == StreamSetupOption.AcquisitionStart))
            {
                IC4Exception.ThrowLastError();
            }
        }

        public void StreamStop()
        {
            if (!NativeInterface.GrabberStreamStop(Handle))
            {
                IC4Exception.ThrowLastError();
            }
        }
    }
}
