/*
 * Exercises the main window end to end against a simulated camera. Each test starts with no saved
 * camera state and no remembered folder, may write a fresh camera state, then builds and shows
 * Form1. It then clicks buttons and reads the labels and the frame set the window displays.
 * Form1's private fields for the grabber and the displayed set are read by reflection, so the
 * tests depend on those field names. A new frame set is detected by comparing references, and
 * Dispose closes any open window before removing the per-test temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ic4;
using IMX900_HDR;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the window as a user would: show it, click its buttons, read its labels and the
    /// images it shows.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// The window restores this camera state on start and writes it again on close or reopen,
        /// which ClosingSavesTheStateThatTheNextStartRestores and
        /// SelectAndPropertiesReopenTheCameraAndResume check.
        /// </summary>
        private static readonly string StatePath = Path.Combine(Application.UserAppDataPath, "imx900hdr.xml");
        /// <summary>
        /// Holds the remembered save folder; SaveAllWritesTheSixShownImagesIntoTheRememberedFolder
        /// writes it with ImageSaveSettings.Save before the window starts and reads it.
        /// </summary>
        private static readonly string FolderSettingsPath = Path.Combine(Application.UserAppDataPath, "image-save-settings.xml");
        /// <summary>
        /// Each test instance gets a new uniquely named folder under the temp path for saved images
        /// and settings files; Dispose deletes it recursively together with anything written into
        /// it.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private Form1 _form;

        public Form1Tests()
        {
            // Deleting both files makes Start behave as on a first run unless the test writes one
            // of them again.
            File.Delete(StatePath);
            File.Delete(FolderSettingsPath);
        }

        public void Dispose()
        {
            // Closes any window still open, including when a test failed mid-way, before the
            // temporary folder and everything saved into it is removed.
            CloseForm();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Leaves a small camera state for the window to restore.
        /// </summary>
        private static void SaveState(Action<PropertyMap> change = null)
        {
            // The test camera is opened with 128 and 96. Later tests rely on these numbers: a
            // restored RAW width of 128, and dark-frame loops over 96 rows of 128 pixels. The
            // using block closes the device again before Form1 opens it.
            using (var grabber = TestCamera.Open(128, 96))
            {
                // The change runs before the state is saved, so it becomes part of what the window
                // restores; LiveStartRefusesAMono16Camera uses it to store a Mono16 pixel format.
                change?.Invoke(grabber.DevicePropertyMap);
                grabber.DeviceSaveState(StatePath);
            }
        }

        /// <summary>
        /// waitForFrames is false only where the window is expected never to display frames, as
        /// with a Mono16 state, where waiting would time out.
        /// </summary>
        private void Start(bool waitForFrames = true)
        {
            _form = new Form1();
            _form.Show();
            // Blocks until Form1 has displayed its first frame set, so every test that waits
            // starts from a live window.
            if (waitForFrames) TestCamera.WaitFor(() => Displayed != null, "first frames", 20000);
        }

        private void CloseForm()
        {
            // Setting _form to null below makes a second call, such as from Dispose after a test
            // already closed the window, do nothing.
            _form?.Close();
            _form?.Dispose();
            _form = null;
        }

        /// <summary>
        /// Searches all nested controls by name; Single throws when the name matches none or more
        /// than one, so a renamed control fails the test immediately.
        /// </summary>
        private T Get<T>(string name) where T : Control => (T)_form.Controls.Find(name, true).Single();

        /// <summary>
        /// Reads a private instance field by reflection; an unknown name makes GetField return
        /// null, and the GetValue call then throws NullReferenceException.
        /// </summary>
        private T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);

        /// <summary>
        /// The set currently on screen, compared by reference to detect new sets; it is null right
        /// after the camera is reopened.
        /// </summary>
        private ExposureFrameSet Displayed => Field<ExposureFrameSet>("_displayedFrames");

        private Grabber Camera => Field<Grabber>("_grabber");

        private string Label(string name) => Get<Label>(name).Text;

        private void Click(string name)
        {
            var button = Get<Button>(name);
            // PerformClick does nothing on a disabled button, so without this assertion a test
            // would continue as if the click had happened.
            Assert.True(button.Enabled, name + " is enabled");
            button.PerformClick();
        }

        private ExposureFrameSet NextSet()
        {
            // The set already on screen before the call never counts, so calling this twice in a
            // row skips a set that may have been exposed before a settings change.
            var old = Displayed;
            TestCamera.WaitFor(() => Displayed != null && Displayed != old, "new frames");
            return Displayed;
        }

        private void Settle(int ms = 300)
        {
            // Waits until the clock passes a deadline ms from now; tests use this to give a frame
            // that should not come time to appear before they compare sets by reference.
            var until = DateTime.Now.AddMilliseconds(ms);
            TestCamera.WaitFor(() => DateTime.Now > until, "settle");
        }

        private static void SetValue(CameraParameterControl control, decimal value)
        {
            // Sets the value through the control's inner NumericUpDown, as a user edit would, so
            // the change passes through the control before reaching the camera.
            CameraParameterControlTests.Child<NumericUpDown>(control).Value = value;
        }

        private static byte Pixel(ImageBuffer image, int row, int column)
        {
            // Rows are stepped by Pitch, not width, because rows may be padded; e.g. row 2, column
            // 3 with pitch 128 reads offset 259.
            return System.Runtime.InteropServices.Marshal.ReadByte(image.Ptr, (int)(row * image.Pitch + column));
        }

        [X64Fact]
        public void StartOpensTheCameraShowsItsRangesAndGoesLive()
        {
            Start();
            Assert.Equal("IMX900 HDR - IMX900 Simulator", _form.Text);
            var gain = Camera.DevicePropertyMap.Find(PropId.Gain);
            var gainControl = Get<CameraParameterControl>("gainControl");
            Assert.Equal(gain.Minimum, gainControl.MinimumValue);
            Assert.Equal(gain.Maximum, gainControl.MaximumValue);
            Assert.Equal(gain.Value, gainControl.Value);
            var exposure = Camera.DevicePropertyMap.Find(PropId.ExposureTime);
            // The common control and the four per-group controls all take ExposureTime's range and
            // current value.
            foreach (var name in new[] { "commonExposureControl", "exposureEvenEven", "exposureEvenOdd", "exposureOddEven", "exposureOddOdd" })
            {
                var control = Get<CameraParameterControl>(name);
                Assert.Equal(exposure.Minimum, control.MinimumValue);
                Assert.Equal(exposure.Maximum, control.MaximumValue);
                Assert.Equal(exposure.Value, control.Value);
            }
            Assert.Equal("6画面ライブ表示中: 個別露光4枚 / 平均 / RAW", Label("labelStatus"));
            Assert.Equal("LIVE", Label("labelCaptureState"));
            // Image 5 is the RAW frame at the device width; image 0 is the first group, which
            // takes every other column and so has half that width.
            var raw = Displayed.Images[5].ImageType;
            Assert.Equal((int)Camera.DevicePropertyMap.GetValueLong("Width"), raw.Width);
            Assert.Equal(raw.Width / 2, Displayed.Images[0].ImageType.Width);
        }

        [X64Fact]
        public void ClosingSavesTheStateThatTheNextStartRestores()
        {
            SaveState();
            Start();
            // The value entered on the control must reach the device, and closing the window must
            // then write it to StatePath.
            SetValue(Get<CameraParameterControl>("gainControl"), 12.5m);
            Assert.Equal(12.5, Camera.DevicePropertyMap.GetValueDouble(PropId.Gain), 6);
            CloseForm();
            // A second session sets gain to 3.0 outside the window, so a restart that kept the
            // device's current value would show 3 instead of 12.5.
            using (var other = TestCamera.Open())
            {
                other.DevicePropertyMap.SetValue(PropId.Gain, 3.0);
            }
            Start();
            Assert.Equal(12.5, Camera.DevicePropertyMap.GetValueDouble(PropId.Gain), 6);
            Assert.Equal(12.5, Get<CameraParameterControl>("gainControl").Value);
            // The width of 128 from SaveState is restored along with the gain.
            Assert.Equal(128, Displayed.Images[5].ImageType.Width);
        }

        [X64Fact]
        public void SelectAndPropertiesReopenTheCameraAndResume()
        {
            SaveState();
            Start();
            // A dark frame is captured first so the test can see that reopening the device drops
            // it.
            Click("btnSnapDarkFrame");
            TestCamera.WaitFor(() => Label("labelDarkFrame") == "Dark Frame: 取得済み", "dark frame");
            // btnDevice reopens the camera. Afterwards the displayed set is cleared, the
            // dark-frame label is back to its initial text, the state file exists and streaming
            // has resumed.
            Click("btnDevice");
            Assert.Null(Displayed);
            Assert.Equal("Dark Frame: なし", Label("labelDarkFrame"));
            Assert.True(Camera.IsStreaming);
            Assert.True(File.Exists(StatePath));
            NextSet();

            // Deleting the file first shows that btnProperties writes it again.
            File.Delete(StatePath);
            Click("btnProperties");
            Assert.Null(Displayed);
            Assert.True(File.Exists(StatePath));
            Assert.True(Camera.IsStreaming);
            NextSet();
            Assert.Equal("LIVE", Label("labelCaptureState"));
        }

        [X64Fact]
        public void LiveStopAndLiveStartFollowTheAcquisition()
        {
            SaveState();
            Start();
            // Live Start is disabled while live; Live Stop ends streaming and swaps which button
            // is enabled.
            Assert.False(Get<Button>("btnLiveStart").Enabled);
            Click("btnLiveStop");
            Assert.False(Camera.IsStreaming);
            Assert.False(Get<Button>("btnLiveStop").Enabled);
            Assert.Equal("STOP：静止画を確認中", Label("labelCaptureState"));
            Click("btnLiveStart");
            Assert.True(Camera.IsStreaming);
            Assert.True(Get<Button>("btnLiveStop").Enabled);
            NextSet();
            Assert.Equal("LIVE", Label("labelCaptureState"));
        }

        [X64Fact]
        public void IndividualExposuresShowInTheirGroupPanels()
        {
            SaveState();
            Start();
            // Individual mode lets each of the four pixel groups take its own exposure.
            Get<RadioButton>("radioIndividual").Checked = true;
            string[] names = { "exposureEvenEven", "exposureEvenOdd", "exposureOddEven", "exposureOddOdd" };
            string[] selectors = { "EvenRowEvenColumn", "EvenRowOddColumn", "OddRowEvenColumn", "OddRowOddColumn" };
            // Sets 2000, 4000, 6000 and 8000 for the four groups, in the same order as the
            // selector names.
            for (int i = 0; i < 4; ++i) SetValue(Get<CameraParameterControl>(names[i]), 2000 * (i + 1));
            var map = Camera.DevicePropertyMap;
            Assert.Equal("Individual", map.GetValueString(PropId.ExposureTimeMode));
            for (int i = 0; i < 4; ++i)
            {
                // The device keeps one ExposureTime per selector value, so switching the selector
                // reads back each group's own value.
                map.SetValue(PropId.ExposureTimeSelector, selectors[i]);
                Assert.Equal(2000.0 * (i + 1), map.GetValueDouble(PropId.ExposureTime));
            }
            // The first new set may have been exposed before the change, so the second one is
            // measured.
            NextSet();
            var set = NextSet();
            double[] means = set.Images.Take(4).Select(image => TestCamera.GroupMean(image, 0, 0) + TestCamera.GroupMean(image, 1, 1)).ToArray();
            for (int i = 1; i < 4; ++i) Assert.True(means[i] > means[i - 1]);
            // Brightness must grow linearly with exposure: with exposures of 2000 to 8000, the gap
            // from group 0 to group 3 is three times the gap to group 1, within 10% either way.
            Assert.InRange((means[3] - means[0]) / (means[1] - means[0]), 2.7, 3.3);
            var raw = set.Images[5];
            // Group i holds RAW pixels at row offset i/2 and column offset i%2, so group pixel
            // (5,10) comes from RAW (10 + i/2, 20 + i%2); e.g. group 3 reads RAW (11,21).
            for (int i = 0; i < 4; ++i)
                Assert.Equal(Pixel(raw, 10 + i / 2, 20 + i % 2), Pixel(set.Images[i], 5, 10));
            // The average image holds the mean of the four groups, rounded either way; e.g. a sum
            // of 403 allows 100 or 101.
            int sum = Enumerable.Range(0, 4).Sum(i => Pixel(set.Images[i], 7, 9));
            Assert.InRange(Pixel(set.Images[4], 7, 9), sum / 4, (sum + 3) / 4);

            // Back in common mode, one exposure of 5000 applies to all groups, so their means may
            // differ by at most 5% of the largest plus 2.
            Get<RadioButton>("radioCommon").Checked = true;
            Assert.Equal("Common", map.GetValueString(PropId.ExposureTimeMode));
            SetValue(Get<CameraParameterControl>("commonExposureControl"), 5000);
            Assert.Equal(5000.0, map.GetValueDouble(PropId.ExposureTime));
            NextSet();
            set = NextSet();
            means = set.Images.Take(4).Select(image => TestCamera.GroupMean(image, 0, 0)).ToArray();
            Assert.InRange(means.Max() - means.Min(), 0.0, 0.05 * means.Max() + 2);
        }

        [X64Fact]
        public void EachSoftwareTriggerShowsExactlyOneNewSet()
        {
            SaveState();
            Start();
            // With trigger mode on, no new sets may arrive without a trigger.
            Click("btnTriggerMode");
            Assert.Equal("Trigger: ON", Get<Button>("btnTriggerMode").Text);
            Assert.Equal("On", Camera.DevicePropertyMap.GetValueString(PropId.TriggerMode));
            // The first settle lets any frame already in flight before the mode change arrive; the
            // second checks that nothing more comes.
            Settle();
            var before = Displayed;
            Settle();
            Assert.Same(before, Displayed);
            // One software trigger yields exactly one new set, and nothing further arrives during
            // the following settle.
            Click("btnSoftwareTrigger");
            var triggered = NextSet();
            Settle();
            Assert.Same(triggered, Displayed);
            // Turning the mode off disables the trigger button and live frames resume.
            Click("btnTriggerMode");
            Assert.Equal("Trigger: OFF", Get<Button>("btnTriggerMode").Text);
            Assert.False(Get<Button>("btnSoftwareTrigger").Enabled);
            NextSet();
        }

        [X64Fact]
        public void TheDarkFrameIsSubtractedUntilItIsReset()
        {
            SaveState();
            Start();
            // Trigger mode makes the dark capture use one known frame, the one produced by the
            // next trigger.
            Click("btnTriggerMode");
            Settle();
            // The dark frame is taken from the next frame, so until a trigger arrives the label
            // shows it as pending.
            Click("btnSnapDarkFrame");
            Assert.Equal("Dark Frame: 取得待ち", Label("labelDarkFrame"));
            Click("btnSoftwareTrigger");
            var darkSet = NextSet();
            TestCamera.WaitFor(() => Label("labelDarkFrame") == "Dark Frame: 取得済み", "dark frame");
            // The set that supplied the dark frame is shown with that frame already subtracted, so
            // its average reads zero.
            Assert.Equal(0.0, TestCamera.GroupMean(darkSet.Images[4], 0, 0));
            // Copies the 96 by 128 RAW image row by row; RAW is never corrected, so this copy is
            // the dark frame itself.
            byte[] dark = Enumerable.Range(0, 96).SelectMany(r => Enumerable.Range(0, 128).Select(c => Pixel(darkSet.Images[5], r, c))).ToArray();

            Click("btnSoftwareTrigger");
            var set = NextSet();
            // Samples every seventh row and fifth column. Each group pixel must equal RAW minus
            // dark, clamped at 0. RAW (r,c) lies in group (r%2)*2 + c%2 at (r/2, c/2); e.g. (7,5)
            // is in group 3 at (3,2).
            for (int r = 0; r < 96; r += 7)
                for (int c = 0; c < 128; c += 5)
                    Assert.Equal(Math.Max(0, Pixel(set.Images[5], r, c) - dark[r * 128 + c]), Pixel(set.Images[(r % 2) * 2 + c % 2], r / 2, c / 2));

            // A reset also waits for the next frame; after it, group 3 pixel (1,1) equals RAW
            // (3,3) with nothing subtracted.
            Click("btnResetDarkFrame");
            Assert.Equal("Dark Frame: リセット待ち", Label("labelDarkFrame"));
            Click("btnSoftwareTrigger");
            set = NextSet();
            TestCamera.WaitFor(() => Label("labelDarkFrame") == "Dark Frame: なし", "reset");
            Assert.Equal(Pixel(set.Images[5], 3, 3), Pixel(set.Images[3], 1, 1));
        }

        [X64Fact]
        public void SnapFreezesTheImagesUntilLiveStart()
        {
            SaveState();
            Start();
            // Snap freezes the display: the same set stays on screen until Live Start.
            Click("btnSnap");
            var frozen = Displayed;
            Assert.Equal("SNAP：静止画を確認中", Label("labelCaptureState"));
            Settle();
            Assert.Same(frozen, Displayed);
            Click("btnLiveStart");
            NextSet();
            Assert.Equal("LIVE", Label("labelCaptureState"));
        }

        [X64Fact]
        public void SaveAllWritesTheSixShownImagesIntoTheRememberedFolder()
        {
            // Stores the temp folder as the remembered save folder before the window reads it on
            // start.
            ImageSaveSettings.Save(FolderSettingsPath, _dir);
            SaveState();
            Start();
            Assert.Equal("保存先：" + _dir, Label("labelSaveFolder"));
            // Snap freezes the set first, so the saved files match what Displayed returns
            // afterwards.
            Click("btnSnap");
            Click("btnSaveImage");
            // Saving creates one imx900_* subfolder holding six images, whose sorted names follow
            // the image order 0 to 5.
            string folder = Directory.GetDirectories(_dir, "imx900_*").Single();
            string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "01_EvenRowEvenColumn.bmp", "02_EvenRowOddColumn.bmp", "03_OddRowEvenColumn.bmp", "04_OddRowOddColumn.bmp", "05_Average.bmp", "06_RAW.bmp" }, files);
            for (int i = 0; i < 6; ++i)
            {
                var image = Displayed.Images[i];
                byte[] bmp = File.ReadAllBytes(Path.Combine(folder, files[i]));
                int width = image.ImageType.Width, height = image.ImageType.Height;
                // Reads the 8-bit BMP layout: pixel data offset at byte 10, width at byte 18, and
                // rows padded to a multiple of 4; e.g. width 64 keeps stride 64, while width 66
                // would give 68.
                int offset = BitConverter.ToInt32(bmp, 10), stride = (width + 3) & ~3;
                Assert.Equal(width, BitConverter.ToInt32(bmp, 18));
                // Compares every third pixel in each direction; BMP rows are stored bottom-up, so
                // image row r is file row height-1-r.
                for (int r = 0; r < height; r += 3)
                    for (int c = 0; c < width; c += 3)
                        Assert.Equal(Pixel(image, r, c), bmp[offset + (height - 1 - r) * stride + c]);
            }
        }

        [X64Fact]
        public void SettingsSavedAsXmlReopenTheCameraWithTheirValues()
        {
            SaveState();
            Start();
            string file = Path.Combine(_dir, "imx900_settings.xml");
            // Saves a state with gain 7 and then sets gain to 1, so only a real load can bring 7
            // back.
            Camera.DevicePropertyMap.SetValue(PropId.Gain, 7.0);
            CameraSettingsFile.Save(file, Camera.DeviceSaveState());
            Camera.DevicePropertyMap.SetValue(PropId.Gain, 1.0);
            string other = Path.Combine(_dir, "other.xml");
            // An XML file of a different kind is rejected with InvalidDataException rather than
            // being applied.
            File.WriteAllText(other, "<ImageSaveSettings><Directory>/tmp</Directory></ImageSaveSettings>");
            Assert.Throws<InvalidDataException>(() => CameraSettingsFile.Load(other));

            // LoadCameraState is private, so it is invoked by reflection with the loaded state;
            // the device, the gain control and streaming must all reflect the load afterwards.
            typeof(Form1).GetMethod("LoadCameraState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { CameraSettingsFile.Load(file) });
            Assert.Equal(7.0, Camera.DevicePropertyMap.GetValueDouble(PropId.Gain), 6);
            Assert.Equal(7.0, Get<CameraParameterControl>("gainControl").Value);
            Assert.True(Camera.IsStreaming);
        }

        [X64Fact]
        public void LiveStartRefusesAMono16Camera()
        {
            // Stores a Mono16 pixel format, so the window starts with a camera it refuses to
            // stream.
            SaveState(map => map.SetValue(PropId.PixelFormat, "Mono16"));
            string message = null;
            // A Windows Forms timer ticks on the UI thread while the modal box runs its message
            // loop, so it can read and close the box that blocks Start.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Reads and closes the error box that Form1 shows modally.
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
                    {
                        // Joins all private string fields of the box, so the assertion finds the
                        // message whichever field holds it.
                        message = string.Join("\n", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                            .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)));
                        box.Close();
                    }
                };
                timer.Start();
                // Does not wait for frames, because none will arrive.
                Start(false);
                TestCamera.WaitFor(() => message != null, "error message");
            }
            Assert.Contains("Mono8専用", message);
            // After the box is closed, the camera is not streaming and Live Start remains
            // available.
            Assert.False(Camera.IsStreaming);
            Assert.True(Get<Button>("btnLiveStart").Enabled);
        }
    }
}
