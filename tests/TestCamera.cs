using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ic4;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Opens the simulated camera as the program does and waits for conditions with a bound.
    /// </summary>
    internal static class TestCamera
    {
        static TestCamera()
        {
            Library.Init();
        }

        public static Grabber Open(int width = 64, int height = 48)
        {
            var grabber = new Grabber();
            Assert.True(ic4.WinForms.Dialogs.ShowDeviceDialog(grabber, null));
            var map = grabber.DevicePropertyMap;
            map.SetValue("Width", width);
            map.SetValue("Height", height);
            map.SetValue("AcquisitionFrameRate", 60.0);
            return grabber;
        }

        public static void SetExposures(PropertyMap map, params double[] exposures)
        {
            string[] selectors = { "EvenRowEvenColumn", "EvenRowOddColumn", "OddRowEvenColumn", "OddRowOddColumn" };
            map.SetValue(PropId.ExposureTimeMode, "Individual");
            for (int i = 0; i < 4; ++i)
            {
                map.SetValue(PropId.ExposureTimeSelector, selectors[i]);
                map.SetValue(PropId.ExposureTime, exposures[i]);
            }
        }

        /// <summary>
        /// Pumps window messages until the condition holds; fails after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Mean of the pixels of pixel group (r0, c0) of a Mono8 image.
        /// </summary>
        public static unsafe double GroupMean(ImageBuffer image, int r0, int c0)
        {
            var type = image.ImageType;
            byte* data = (byte*)image.Ptr;
            double sum = 0;
            for (int r = r0; r < type.Height; r += 2)
                for (int c = c0; c < type.Width; c += 2)
                    sum += data[r * image.Pitch + c];
            return sum / (type.Width * type.Height / 4);
        }
    }

    /// <summary>
    /// A test with the simulated camera open and a temporary folder of its own.
    /// </summary>
    public abstract class CameraTest : IDisposable
    {
        protected readonly Grabber Camera = TestCamera.Open();
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Camera.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
