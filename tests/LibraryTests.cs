/*
 * Checks the camera library against the simulator through the CameraTest base, which supplies
 * Camera and Folder. It covers property access of every kind, locking while streaming, and
 * serialization of property maps and device states. It also covers queue and snap sinks, software
 * triggering with stream statistics, chunk data, buffer conversion and bitmap saving. Several
 * tests set the four per-group exposures and compare group means to show that the sensor's groups
 * follow them. Unmanaged memory handed to the library is freed through callbacks, and one test
 * counts allocations to check that every allocated buffer is freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ic4;
using Xunit;

namespace Tests
{
    public class LibraryTests : CameraTest
    {
        /// <summary>
        /// Counts the allocator calls a sink makes, so a test can compare allocations with frees
        /// once all buffers are released.
        /// </summary>
        private class CountingAllocator : IBufferAllocator
        {
            public int Allocated, Freed;

            /// <summary>
            /// Interlocked keeps both counts exact if the library calls in from several threads.
            /// </summary>
            public bool Allocate(ulong bufferSize, ulong alignment, out IntPtr buffer, out object tag)
            {
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                tag = bufferSize;
                Interlocked.Increment(ref Allocated);
                return true;
            }

            public void Free(IntPtr buffer, object tag)
            {
                Marshal.FreeHGlobal(buffer);
                Interlocked.Increment(ref Freed);
            }
        }

        [Fact]
        public void PropertiesOfEachKindAreReadAndWritten()
        {
            var map = Camera.DevicePropertyMap;
            PropFloat gain = map.Find(PropId.Gain);
            Assert.Equal("dB", gain.Unit);
            // Covers float, integer, enumeration, boolean, string, register and command
            // properties, each with a write followed by a read.
            gain.Value = 6.0;
            Assert.Equal(6.0, map.GetValueDouble(PropId.Gain), 6);
            Assert.Equal(FloatRepresentation.Logarithmic, map.Find(PropId.ExposureTime).Representation);

            PropInteger width = map.FindInteger("Width");
            // Width moves in steps of 16, so 128 is accepted while TrySetValue returns false for
            // 129 instead of throwing.
            Assert.Equal(16, width.Increment);
            width.Value = 128;
            Assert.Equal(128, map.GetValueLong("Width"));
            Assert.False(width.TrySetValue(129));

            // An enumeration can be set by its integer value and read back both as that value and
            // by name.
            map.SetValue(PropId.PixelFormat, PixelFormat.Mono16);
            Assert.Equal(PixelFormat.Mono16, map.GetValueLong(PropId.PixelFormat));
            Assert.Equal("Mono16", map.GetValueString(PropId.PixelFormat));

            map.SetValue("ChunkModeActive", true);
            Assert.True(map.GetValueBool("ChunkModeActive"));

            PropString userId = map.FindString("DeviceUserID");
            userId.Value = "left camera";
            Assert.Equal("left camera", map.GetValueString("DeviceUserID"));
            // A string one character longer than MaxLength is refused with IC4Exception.
            Assert.Throws<IC4Exception>(() => userId.Value = new string('x', (int)userId.MaxLength + 1));

            PropRegister register = map.FindRegister("DeviceUserData");
            // Fills the register with 1, 2, 3 and so on up to its size, so the read-back also
            // shows byte order.
            var bytes = Enumerable.Range(1, (int)register.Size).Select(i => (byte)i).ToArray();
            register.Value = bytes;
            Assert.Equal(bytes, register.Value);

            Assert.True(map.Find(PropId.TriggerSoftware).IsAvailable);
            map.ExecuteCommand(PropId.TriggerSoftware);
            Assert.Contains(map.All, p => p is PropEnumeration);

            // Looking up an unknown name and reading a property as the wrong type fail with
            // distinct error codes.
            var error = Assert.Throws<IC4Exception>(() => map.Find("NoSuchFeature"));
            Assert.Equal(ErrorCode.GenICamFeatureNotFound, error.ErrorCode);
            Assert.Equal(ErrorCode.GenICamTypeMismatch, Assert.Throws<IC4Exception>(() => map.FindFloat("Width")).ErrorCode);
        }

        [Fact]
        public void AStreamingCameraLocksItsSizeAndFormat()
        {
            using (var sink = new QueueSink(PixelFormat.Mono8))
            {
                Camera.StreamSetup(sink);
                var map = Camera.DevicePropertyMap;
                // While a stream is set up, Width is locked and writes fail with access denied;
                // after StreamStop the same write succeeds.
                Assert.True(map.FindInteger("Width").IsLocked);
                var error = Assert.Throws<IC4Exception>(() => map.SetValue("Width", 32));
                Assert.Equal(ErrorCode.GenICamAccessDenied, error.ErrorCode);
                Camera.StreamStop();
                map.SetValue("Width", 32);
            }
        }

        [Fact]
        public void PropertyMapsAndDeviceStatesRoundTrip()
        {
            var map = Camera.DevicePropertyMap;
            // Saves the map to bytes, to a stream after one leading byte, and to a file, and saves
            // the device state to bytes and to a file.
            TestCamera.SetExposures(map, 100, 200, 300, 400);
            map.SetValue("DeviceUserID", "saved");
            byte[] memory = map.Serialize();
            var stream = new MemoryStream();
            // The leading byte checks that DeSerialize reads from the stream's current position,
            // which is set to 1 below.
            stream.WriteByte(0);
            map.Serialize(stream);
            stream.Position = 1;
            string file = Path.Combine(Folder, "map.txt");
            map.Serialize(file);
            byte[] state = Camera.DeviceSaveState();
            string stateFile = Path.Combine(Folder, "state.txt");
            Camera.DeviceSaveState(stateFile);

            // Each load is preceded by a change, so its assertion can pass only if that load
            // restored the saved value.
            TestCamera.SetExposures(map, 900, 900, 900, 900);
            map.SetValue("DeviceUserID", "changed");
            map.DeSerialize(memory);
            Assert.Equal(400.0, map.GetValueDouble(PropId.ExposureTime));
            map.SetValue("DeviceUserID", "changed");
            map.DeSerialize(file);
            Assert.Equal("saved", map.GetValueString("DeviceUserID"));
            map.SetValue("DeviceUserID", "changed");
            map.DeSerialize(stream);
            Assert.Equal("saved", map.GetValueString("DeviceUserID"));
            // Three arbitrary bytes are not a valid map and give ParseError.
            Assert.Equal(ErrorCode.ParseError, Assert.Throws<IC4Exception>(() => map.DeSerialize(new byte[] { 1, 2, 3 })).ErrorCode);

            // Both the in-memory state and the file state reopen the device with the saved
            // per-group exposure, the saved user ID and a width of 64.
            foreach (Action open in new Action[] { () => Camera.DeviceOpenFromState(state), () => Camera.DeviceOpenFromState(stateFile) })
            {
                Camera.DeviceClose();
                open();
                var reopened = Camera.DevicePropertyMap;
                reopened.SetValue(PropId.ExposureTimeSelector, "EvenRowOddColumn");
                Assert.Equal(200.0, reopened.GetValueDouble(PropId.ExposureTime));
                Assert.Equal("saved", reopened.GetValueString("DeviceUserID"));
                Assert.Equal(64, reopened.GetValueLong("Width"));
            }
        }

        [Fact]
        public void QueueSinkFramesFollowTheFourExposures()
        {
            var map = Camera.DevicePropertyMap;
            // A frame exposed at 20 for every group serves as the dark reference subtracted below.
            TestCamera.SetExposures(map, 20, 20, 20, 20);
            var dark = SnapOne();
            TestCamera.SetExposures(map, 2000, 4000, 6000, 8000);
            var allocator = new CountingAllocator();
            var frames = new List<ImageBuffer>();
            using (var sink = new QueueSink(PixelFormat.Mono8, allocator))
            {
                ImageType connected = null;
                sink.SinkConnected += (s, e) => connected = e.ImageType;
                // The handler drains every buffer the sink has queued, under a lock because the
                // test thread reads frames at the same time.
                sink.FramesQueued += (s, e) =>
                {
                    lock (frames)
                    {
                        while (sink.TryPopOutputBuffer(out var buffer)) frames.Add(buffer);
                    }
                };
                Camera.StreamSetup(sink);
                TestCamera.WaitFor(() => { lock (frames) return frames.Count >= 3; }, "frames");
                Camera.StreamStop();
                Assert.Equal(64, connected.Width);
                Assert.True(allocator.Allocated > 0);
                ImageBuffer frame = frames[2];
                double[] signal = new double[4];
                // Computes each group's signal per unit exposure: mean minus dark mean, divided by
                // 2000, 4000, 6000 or 8000. For example, group 2 divides by 6000. All four ratios
                // must agree within 10%, and group 0's must be clearly above zero.
                for (int g = 0; g < 4; ++g)
                    signal[g] = (TestCamera.GroupMean(frame, g / 2, g % 2) - TestCamera.GroupMean(dark, g / 2, g % 2)) / ((g + 1) * 2000);
                Assert.True(signal[0] > 0.001);
                for (int g = 1; g < 4; ++g) Assert.InRange(signal[g] / signal[0], 0.9, 1.1);
                // The popped buffers are disposed here and the sink at the end of the using block,
                // before allocations and frees are compared.
                frames.ForEach(f => f.Dispose());
            }
            dark.Dispose();
            Assert.Equal(allocator.Allocated, allocator.Freed);
        }

        /// <summary>
        /// Snaps one Mono8 frame with a temporary SnapSink and stops the stream in finally, even
        /// when the snap throws; the caller disposes the returned buffer.
        /// </summary>
        private ImageBuffer SnapOne()
        {
            using (var sink = new SnapSink(PixelFormat.Mono8))
            {
                Camera.StreamSetup(sink);
                try
                {
                    return sink.SnapSingle(TimeSpan.FromSeconds(5));
                }
                finally
                {
                    Camera.StreamStop();
                }
            }
        }

        [Fact]
        public void SnapSinkSnapsSinglesAndSequencesAndTimesOut()
        {
            // A Mono16 sink that allocates 2 buffers when connected and at most 4 in total.
            using (var sink = new SnapSink(new[] { PixelFormat.Mono16 }, new SnapSinkAllocationStrategy { NumBuffersToAllocateOnConnect = 2, NumBuffersMax = 4 }))
            {
                Camera.StreamSetup(sink);
                using (var single = sink.SnapSingle(TimeSpan.FromSeconds(5)))
                {
                    Assert.Equal(PixelFormat.Mono16, single.ImageType.PixelFormat);
                }
                var sequence = sink.SnapSequence(3, TimeSpan.FromSeconds(5));
                Assert.Equal(3, sequence.Count);
                foreach (var buffer in sequence) buffer.Dispose();
                Camera.StreamStop();

                var map = Camera.DevicePropertyMap;
                // With trigger mode on and no trigger sent, nothing arrives, so a 200 ms snap on
                // the reused sink fails with Timeout.
                map.SetValue(PropId.TriggerMode, "On");
                Camera.StreamSetup(sink);
                var error = Assert.Throws<IC4Exception>(() => sink.SnapSingle(TimeSpan.FromMilliseconds(200)));
                Assert.Equal(ErrorCode.Timeout, error.ErrorCode);
                Camera.StreamStop();
            }
        }

        [Fact]
        public void EachSoftwareTriggerDeliversOneCountedFrame()
        {
            var map = Camera.DevicePropertyMap;
            map.SetValue(PropId.TriggerSelector, "FrameStart");
            map.SetValue(PropId.TriggerSource, "Software");
            map.SetValue(PropId.TriggerMode, "On");
            int queued = 0;
            using (var sink = new QueueSink(PixelFormat.Mono8))
            {
                sink.FramesQueued += (s, e) => Interlocked.Increment(ref queued);
                Camera.StreamSetup(sink);
                // No frame may be queued during a 200 ms pause before the first trigger.
                Thread.Sleep(200);
                Assert.Equal(0, Volatile.Read(ref queued));
                for (int i = 1; i <= 2; ++i)
                {
                    map.ExecuteCommand(PropId.TriggerSoftware);
                    // After trigger i, waits for the count to reach exactly i.
                    TestCamera.WaitFor(() => Volatile.Read(ref queued) == i, "triggered frame");
                }
                // A final pause lets any extra frame arrive before the statistics are read.
                Thread.Sleep(200);
                var stats = Camera.StreamStatistics;
                Camera.StreamStop();
                Assert.Equal(2, Volatile.Read(ref queued));
                Assert.Equal(2UL, stats.DeviceDelivered);
                Assert.Equal(2UL, stats.SinkDelivered);
                // The test never pops a buffer, so both delivered frames are still in the output
                // queue.
                Assert.Equal(2, sink.QueueSizes.OutputQueueLength);
            }
        }

        [Fact]
        public void ChunkDataIsReadFromTheConnectedBuffer()
        {
            var map = Camera.DevicePropertyMap;
            map.SetValue("ChunkModeActive", true);
            map.SetValue(PropId.ExposureTime, 5000.0);
            using (var frame = SnapOne())
            {
                // Chunk values cannot be read before a buffer is connected.
                var error = Assert.Throws<IC4Exception>(() => map.GetValueDouble("ChunkExposureTime"));
                Assert.Equal(ErrorCode.GenICamChunkDataNotConnected, error.ErrorCode);
                // The exposure is changed to 7000 before connecting, so reading 5000 shows the
                // value comes from the frame's chunk data, not from the current setting.
                map.SetValue(PropId.ExposureTime, 7000.0);
                map.ConnectChunkData(frame);
                Assert.Equal(5000.0, map.GetValueDouble("ChunkExposureTime"));
            }
        }

        [Fact]
        public void BuffersConvertAndSaveAsGreyBitmaps()
        {
            using (var frame = SnapOne())
            using (var wide = new ImageBufferHolder(PixelFormat.Mono16, 64, 48))
            using (var back = new ImageBufferHolder(PixelFormat.Mono8, 64, 48))
            {
                // Converting Mono8 to Mono16 and back leaves the group mean unchanged.
                wide.Buffer.CopyFrom(frame);
                back.Buffer.CopyFrom(wide.Buffer);
                Assert.Equal(TestCamera.GroupMean(frame, 0, 0), TestCamera.GroupMean(back.Buffer, 0, 0));
                string path = Path.Combine(Folder, "f.bmp");
                frame.SaveAsBitmap(path, false);
                byte[] bmp = File.ReadAllBytes(path);
                // Bytes 28 to 29 of the BMP header hold bits per pixel, which is 8 for a grey
                // bitmap.
                Assert.Equal(8, BitConverter.ToInt16(bmp, 28));
                int offset = BitConverter.ToInt32(bmp, 10);
                // Rows are stored bottom-up: the file's first row is the image's last.
                Assert.Equal(Marshal.ReadByte(frame.Ptr, (int)(47 * frame.Pitch + 5)), bmp[offset + 5]);
                using (var colour = new ImageBufferHolder(PixelFormat.BGR8, 64, 48))
                {
                    // Copying a BGR8 buffer into a Mono8 one is refused with
                    // ConversionNotSupported.
                    Assert.Equal(ErrorCode.ConversionNotSupported, Assert.Throws<IC4Exception>(() => frame.CopyFrom(colour.Buffer)).ErrorCode);
                }
            }
        }

        /// <summary>
        /// Unmanaged memory wrapped as an image buffer; the memory is freed when the library releases it.
        /// </summary>
        private sealed class ImageBufferHolder : IDisposable
        {
            public readonly ImageBuffer Buffer;

            public ImageBufferHolder(PixelFormat format, int width, int height)
            {
                // Pitch is width times bytes per pixel: 2 for Mono16, 3 for BGR8, otherwise 1. For
                // example, 64 wide in BGR8 gives 192. Rows are unpadded, and the callback frees
                // the memory when the buffer is released.
                int pitch = width * (format == PixelFormat.Mono16 ? 2 : format == PixelFormat.BGR8 ? 3 : 1);
                IntPtr memory = Marshal.AllocHGlobal(pitch * height);
                Buffer = ImageBuffer.FromMemory(memory, (ulong)(pitch * height), pitch, new ImageType(format, width, height), () => Marshal.FreeHGlobal(memory));
            }

            public void Dispose()
            {
                Buffer.Dispose();
            }
        }
    }
}
