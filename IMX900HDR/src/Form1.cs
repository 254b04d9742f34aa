/*
 * Opens an ic4 camera, either from saved device state or through the device dialog, and streams
 * Mono8 frames into a QueueSink. The sink callback runs off the UI thread: it keeps only the
 * newest buffer, passes it through Imx900HdrProcessor to build an ExposureFrameSet, and parks that
 * set in a single handoff slot. A 33 ms UI timer takes the set from the slot and shows it in the
 * six-panel preview, which holds it until the next one replaces it. Gain, exposure mode, exposure
 * and trigger controls write to the device property map and read back the value the camera
 * accepted. Dark-frame requests reach the sink thread through an interlocked command that the next
 * frame consumes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ic4;
using ic4.OpenCvSharp;
using OpenCvSharp;

namespace IMX900_HDR
{
    public partial class Form1 : Form
    {
        // ------------------------------------------------------------------
        // IMX900 Quad Individual Exposure facade
        // ------------------------------------------------------------------
        //
        // IMX900 provides:
        //   ExposureTimeSelector : Common | Individual
        //   ExposureTimeMode     : Common | Individual / 4系統個別
        //   ExposureTime         : current target exposure for the selected group
        //
        // In Individual mode the four GenICam targets are:
        //   EvenRowEvenColumn, EvenRowOddColumn, OddRowEvenColumn, OddRowOddColumn
        //
        // HDR mode captures a Mono8 frame and displays six separate Mono8 views:
        //   four individual exposures, the arithmetic mean, and the original RAW frame.
        //
        // Important:
        // In Individual mode the selected ExposureTime is the actual target row exposure.

        private readonly CameraParameterControl[] _individualExposureControls;

        /// <summary>
        /// Owns the open device and its stream; it is disposed last in Form1_FormClosing, after the
        /// sink and the processor.
        /// </summary>
        private readonly Grabber _grabber = new Grabber();
        private readonly Imx900HdrProcessor _hdrProcessor = new Imx900HdrProcessor();
        /// <summary>
        /// Created in the constructor and set to null on close; the sink callback checks for null
        /// and cancellation so it stops early during shutdown.
        /// </summary>
        private QueueSink _sink;

        /// <summary>
        /// A WinForms timer ticks on the UI thread, so PreviewTimer_Tick and DisplayFrames touch
        /// controls without marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer _previewTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// True while SetupCameraControls pushes camera values into the controls; the value-changed
        /// and mode handlers return early, so configuring the GUI never writes back to the camera.
        /// </summary>
        private bool _updatingControls = false;
        /// <summary>
        /// Set only after SetupCameraControls has read the gain, common and all four individual
        /// ranges; until then the mode radios and parameter controls stay disabled.
        /// </summary>
        private bool _cameraControlsReady = false;
        /// <summary>
        /// Mirrors whether the camera's ExposureTimeMode is Individual. It decides which exposure
        /// controls are enabled and whether WriteIndividualExposure does anything.
        /// </summary>
        private volatile bool _hdrEnabled = false;
        private volatile bool _darkFrameActive = false;
        /// <summary>
        /// Written on the UI thread and consumed on the sink thread, both with
        /// Interlocked.Exchange, so only the latest request counts. For example, Snap then Reset
        /// before any frame arrives leaves -1, and the next frame only resets.
        /// </summary>
        private int _darkFrameCommand = 0; // 0:none 1:snap -1:reset
        /// <summary>
        /// Owned by the UI thread. The set currently shown is disposed when DisplayFrames replaces
        /// it or when ClearPreview runs.
        /// </summary>
        private ExposureFrameSet _displayedFrames = null;
        /// <summary>
        /// While true the timer leaves the display frozen so the shown set can be saved;
        /// StartStreaming and ClearPreview clear it.
        /// </summary>
        private bool _snapshotMode = false;
        private string _imageSaveDirectory = null;
        private int _lastFrameErrorTick = 0;
        /// <summary>
        /// Single-slot handoff: the sink thread swaps in a new set and disposes the one it
        /// displaced, and the timer swaps in null and takes ownership, so each set has exactly one
        /// owner.
        /// </summary>
        private ExposureFrameSet _pendingFrames = null;
        /// <summary>
        /// Set first on close so the sink callback, status updates and dark-frame updates stop
        /// touching the form.
        /// </summary>
        private volatile bool _closing = false;

        /// <summary>
        /// Per-user file holding the last device state; written on close, after device selection
        /// and after the properties dialog, and read by TryRestoreDevice.
        /// </summary>
        private string DeviceStatePath
        {
            get { return Path.Combine(Application.UserAppDataPath, "imx900hdr.xml"); }
        }

        private string ImageSaveSettingsPath
        {
            get { return Path.Combine(Application.UserAppDataPath, "image-save-settings.xml"); }
        }

        public Form1()
        {
            // Controls must exist before the array below is built from them.
            InitializeComponent();

            // The index order must match ExposureSelectors and GetExposureDisplayName, because
            // index i picks both the control and the camera selector.
            _individualExposureControls = new CameraParameterControl[]
            {
                exposureEvenEven, exposureEvenOdd, exposureOddEven, exposureOddOdd
            };
            foreach (CameraParameterControl c in _individualExposureControls)
            {
                c.ValueChanged += new EventHandler(individualExposure_ValueChanged);
            }

            // The sink requests Mono8; StartStreaming also refuses to start unless the device
            // PixelFormat is Mono8.
            _sink = new QueueSink(PixelFormat.Mono8);
            _sink.FramesQueued += Sink_FramesQueued;
            _previewTimer.Interval = 33; // Snap固定表示をやめ、最新6枚で約25-30fps
            _previewTimer.Tick += new EventHandler(PreviewTimer_Tick);
        }

        /// <summary>
        /// Loads the save folder first (a failure only shows a status), starts the timer, restores
        /// the last camera or falls back to the device dialog, and streams only when a device ended
        /// up open.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try { _imageSaveDirectory = ImageSaveSettings.Load(ImageSaveSettingsPath); }
            catch (Exception ex) { setLabelstatus("保存先設定を読み込めませんでした: " + ex.Message); }

            _previewTimer.Start();

            if (!TryRestoreDevice())
                SelectDevice();

            if (_grabber.IsDeviceValid)
            {
                SetupCameraControls();
                StartStreaming();
            }

            UpdateGUIState();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Raised before anything is torn down so the sink thread bails out instead of handing
            // off frames or marshalling to a closing form.
            _closing = true;
            _previewTimer.Stop();
            _previewTimer.Dispose();
            // Drops any pending dark-frame request so the final frames do not act on it.
            Interlocked.Exchange(ref _darkFrameCommand, 0);
            // Streaming is stopped before the state is saved and the device closed; any error here
            // is ignored so the disposal below still runs.
            try
            {
                if (_grabber.IsDeviceValid)
                {
                    StopStreaming();
                    Directory.CreateDirectory(Path.GetDirectoryName(DeviceStatePath));
                    _grabber.DeviceSaveState(DeviceStatePath);
                    _grabber.DeviceClose();
                }
            }
            catch { }

            if (_sink != null)
            {
                // Unsubscribed before disposal so no callback fires on a disposed sink.
                _sink.FramesQueued -= Sink_FramesQueued;
                _sink.Dispose();
                _sink = null;
            }
            // Disposes both the pending and the displayed frame sets before the processor and
            // grabber go away.
            ClearPreview();
            _hdrProcessor.Dispose();
            _grabber.Dispose();
        }

        /// <summary>
        /// Returns false when no state file exists or opening fails, which makes Form1_Load show
        /// the device dialog instead.
        /// </summary>
        private bool TryRestoreDevice()
        {
            if (!File.Exists(DeviceStatePath)) return false;

            try
            {
                _grabber.DeviceOpenFromState(DeviceStatePath);
                if (_grabber.IsDeviceValid) this.Text = "IMX900 HDR - " + _grabber.DeviceInfo.ModelName;
                return _grabber.IsDeviceValid;
            }
            catch (Exception ex)
            {
                setLabelstatus("前回のカメラを開けませんでした: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops streaming, drops the preview and resets the dark frame, since those all belong to
        /// the current camera, then closes it before the dialog. Returns true only when a valid
        /// device is open afterwards; its state is then saved for the next start.
        /// </summary>
        private bool SelectDevice()
        {
            try
            {
                StopStreaming();
                ClearPreview();
                ResetDarkFrameImmediately();

                if (_grabber.IsDeviceValid) _grabber.DeviceClose();
                ic4.WinForms.Dialogs.ShowDeviceDialog(_grabber, this);

                if (!_grabber.IsDeviceValid) return false;

                Directory.CreateDirectory(Path.GetDirectoryName(DeviceStatePath));
                _grabber.DeviceSaveState(DeviceStatePath);
                this.Text = "IMX900 HDR - " + _grabber.DeviceInfo.ModelName;
                return true;
            }
            catch (Exception ex)
            {
                ShowError("カメラの選択に失敗しました。", ex);
                return false;
            }
        }

        /// <summary>
        /// Leaves snapshot mode in every case. If the stream is already running it only returns to
        /// live display, otherwise it checks for Mono8 and starts acquisition; a failure shows an
        /// error dialog.
        /// </summary>
        private void StartStreaming()
        {
            if (!_grabber.IsDeviceValid) return;
            _snapshotMode = false;
            if (_grabber.IsStreaming)
            {
                setLabelstatus("6画面ライブ表示に戻りました");
                UpdateGUIState();
                return;
            }

            try
            {
                if (_grabber.DevicePropertyMap.GetValueString(PropId.PixelFormat) != "Mono8")
                    throw new NotSupportedException("6画面表示はMono8専用です。PropertiesでPixel FormatをMono8にしてください。");
                _grabber.StreamSetup(_sink, StreamSetupOption.AcquisitionStart);
                setLabelstatus("6画面ライブ表示中: 個別露光4枚 / 平均 / RAW");
            }
            catch (Exception ex)
            {
                ShowError("ライブ表示を開始できませんでした。", ex);
            }

            UpdateGUIState();
        }

        /// <summary>
        /// Does nothing when no device is open or nothing is streaming; a stop error only goes to
        /// the status line.
        /// </summary>
        private void StopStreaming()
        {
            if (!_grabber.IsDeviceValid || !_grabber.IsStreaming) return;

            try { _grabber.StreamStop(); }
            catch (Exception ex) { setLabelstatus("ライブ停止エラー: " + ex.Message); }

            UpdateGUIState();
        }

        /// <summary>
        /// Runs on the sink's thread. The queue is drained so only the newest buffer is processed
        /// and older ones are disposed, which keeps processing from falling behind the camera. The
        /// finally block disposes the raw buffer in every case, and the frame set only if it was
        /// not handed off.
        /// </summary>
        private void Sink_FramesQueued(object sender, EventArgs e)
        {
            ImageBuffer buffer = null;
            ExposureFrameSet frames = null;
            try
            {
                ImageBuffer latest;
                while (_sink != null && !_sink.IsCancelRequested && _sink.TryPopOutputBuffer(out latest))
                {
                    buffer?.Dispose();
                    buffer = latest;
                }
                // Checked again after draining, because close or cancellation may have started
                // meanwhile.
                if (buffer == null || _sink == null || _sink.IsCancelRequested || _closing)
                    return;

                // Runs before Process so a requested dark frame is taken from, and applied to,
                // this same buffer.
                ApplyPendingDarkFrameCommand(buffer);
                frames = _hdrProcessor.Process(buffer);
                // Publishes the new set and disposes one the timer never picked up. The local is
                // cleared so the finally block does not dispose the published set.
                ExposureFrameSet replaced = Interlocked.Exchange(ref _pendingFrames, frames);
                frames = null;
                replaced?.Dispose();
            }
            catch (Exception ex)
            {
                SetFrameErrorStatusThrottled("画像処理エラー: " + ex.Message);
            }
            finally
            {
                frames?.Dispose();
                buffer?.Dispose();
            }
        }

        /// <summary>
        /// During a snapshot, new sets stay in the slot and the sink thread replaces them, so the
        /// frozen display never changes.
        /// </summary>
        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            if (_snapshotMode || _closing) return;

            ExposureFrameSet frames = Interlocked.Exchange(ref _pendingFrames, null);
            if (frames != null) DisplayFrames(frames);
        }

        /// <summary>
        /// Takes ownership of frames. The new set is shown before the old one is disposed, so the
        /// preview never refers to a disposed set. The full GUI refresh runs only when the first
        /// image appears, enabling Snap and Save without a refresh on every frame.
        /// </summary>
        private void DisplayFrames(ExposureFrameSet frames)
        {
            try
            {
                preview.ShowFrames(frames);
                ExposureFrameSet old = _displayedFrames;
                _displayedFrames = frames;
                old?.Dispose();
                if (old == null) UpdateGUIState();
            }
            catch (Exception ex)
            {
                // On a display error both sets are disposed and the preview is blanked, leaving no
                // displayed image.
                frames.Dispose();
                preview.ClearImages();
                _displayedFrames?.Dispose();
                _displayedFrames = null;
                SetFrameErrorStatusThrottled("表示エラー: " + ex.Message);
                UpdateGUIState();
            }
        }

        /// <summary>
        /// Pulls in the newest pending set before freezing, so the snapshot is as fresh as
        /// possible. The second null check catches a DisplayFrames failure that cleared the
        /// display.
        /// </summary>
        private void btnSnap_Click(object sender, EventArgs e)
        {
            if (_displayedFrames == null) return;
            _snapshotMode = true;
            ExposureFrameSet latest = Interlocked.Exchange(ref _pendingFrames, null);
            if (latest != null) DisplayFrames(latest);
            if (_displayedFrames == null) return;
            setLabelstatus("Snap: 6枚の静止画を表示中です。BMP保存、またはLive Startでライブ表示へ戻れます。");
            UpdateGUIState();
        }

        /// <summary>
        /// Empties the handoff slot as well as the display, so a stale set cannot appear after a
        /// device change or the properties dialog.
        /// </summary>
        private void ClearPreview()
        {
            Interlocked.Exchange(ref _pendingFrames, null)?.Dispose();
            preview.ClearImages();
            _displayedFrames?.Dispose();
            _displayedFrames = null;
            _snapshotMode = false;
            UpdateGUIState();
        }

        /// <summary>
        /// The exchange reads and clears the command in one step. A positive value stores this
        /// buffer as the dark frame, a negative value resets it, and 0 does nothing. Runs on the
        /// sink thread; SetDarkFrameState marshals to the UI.
        /// </summary>
        private void ApplyPendingDarkFrameCommand(ImageBuffer cameraImage)
        {
            int command = Interlocked.Exchange(ref _darkFrameCommand, 0);

            if (command > 0)
            {
                _hdrProcessor.SetDarkFrame(cameraImage);
                SetDarkFrameState(true, "Dark Frame: 取得済み");
                setLabelstatus("Dark Frameを取得しました");
            }
            else if (command < 0)
            {
                _hdrProcessor.ResetDarkFrame();
                SetDarkFrameState(false, "Dark Frame: なし");
                setLabelstatus("Dark Frameをリセットしました");
            }
        }

        // カメラの現在値をGUIへ反映する。
        // ラジオボタンの変更イベントでは露光モードを書き込まない。
        private bool SetupCameraControls()
        {
            // The camera exposes one ExposureTime per mode and selector, so each range is read by
            // switching the mode and selector in turn; the finally block puts the original mode
            // and selector back even if a read fails. Readiness is cleared first, so a failure
            // leaves the exposure controls disabled.
            _cameraControlsReady = false;
            if (!_grabber.IsDeviceValid) return false;

            _updatingControls = true;
            try
            {
                PropertyMap map = _grabber.DevicePropertyMap;

                string originalMode = map.GetValueString(PropId.ExposureTimeMode);
                string originalSelector = map.GetValueString(PropId.ExposureTimeSelector);

                try
                {
                    ConfigureParameter(gainControl, "Gain",
                        map.Find(PropId.Gain), false, false);

                    // The common range is read under Common mode and the Common selector.
                    map.SetValue(PropId.ExposureTimeMode, "Common");
                    map.SetValue(PropId.ExposureTimeSelector, "Common");
                    ConfigureParameter(commonExposureControl, "Common Exposure",
                        map.Find(PropId.ExposureTime), true, false);

                    map.SetValue(PropId.ExposureTimeMode, "Individual");
                    string[] labels = { "Even / Even", "Even / Odd", "Odd / Even", "Odd / Odd" };
                    // Each individual target's range is read under Individual mode with its own
                    // selector, as whole-number controls.
                    for (int i = 0; i < ExposureSelectors.Length; ++i)
                    {
                        map.SetValue(PropId.ExposureTimeSelector, ExposureSelectors[i]);
                        ConfigureParameter(_individualExposureControls[i], labels[i],
                            map.Find(PropId.ExposureTime), false, true);
                    }
                }
                finally
                {
                    map.SetValue(PropId.ExposureTimeMode, originalMode);
                    map.SetValue(PropId.ExposureTimeSelector, originalSelector);
                }

                // The radios are set while _updatingControls is still true, so their
                // CheckedChanged handlers do not write a mode back to the camera.
                _hdrEnabled = string.Equals(originalMode, "Individual",
                    StringComparison.OrdinalIgnoreCase);
                radioIndividual.Checked = _hdrEnabled;
                radioCommon.Checked = !_hdrEnabled;
                radioIndividual.Enabled = true;
                _cameraControlsReady = true;
            }
            catch (Exception ex)
            {
                // If reading fails, the Individual option stays disabled.
                radioIndividual.Enabled = false;
                setLabelstatus("露光設定を画面に読み込めませんでした: " + ex.Message);
            }
            finally
            {
                _updatingControls = false;
            }

            UpdateGUIState();
            return _cameraControlsReady;
        }

        /// <summary>
        /// Turns a PropFloat's limits, value, increment, precision and unit into the control's
        /// configuration. The step is 0 unless the increment mode is Increment. Precision is
        /// clamped to 0..6, or 0 when integers are forced.
        /// </summary>
        private static void ConfigureParameter(CameraParameterControl control, string title,
            PropFloat property, bool preferLogarithmic, bool forceInteger)
        {
            double minimum = property.Minimum;
            double maximum = property.Maximum;
            double value = property.Value;
            double step = property.IncrementMode == PropertyIncrementMode.Increment
                ? property.Increment : 0.0;
            int precision = forceInteger ? 0 : (int)Math.Max(
                0L, Math.Min(6L, property.DisplayPrecision));

            // Integer example: min 13.2, max 100.7, value 50.6, increment 0.3 gives min 14, max
            // 100, value 51 and step 1, since Round(0.3) is 0 and the step is floored at 1. If
            // rounding crosses the limits (min 10.2, max 10.8 gives 11 and 10), max is raised to
            // 11.
            if (forceInteger)
            {
                minimum = Math.Ceiling(minimum);
                maximum = Math.Floor(maximum);
                if (maximum < minimum) maximum = minimum;
                value = Math.Max(minimum, Math.Min(maximum, Math.Round(value)));
                step = Math.Max(1.0, Math.Round(step));
            }

            // A log scale is used when asked for or when the camera reports it, but never for
            // integer controls.
            bool logScale = !forceInteger && (preferLogarithmic ||
                property.Representation == FloatRepresentation.Logarithmic);
            string unit = string.IsNullOrWhiteSpace(property.Unit) ? string.Empty
                : " (" + property.Unit + ")";
            // A set of valid values is passed only for non-integer properties whose increment mode
            // is ValueSet; otherwise null.
            control.Configure(title + unit, minimum, maximum, value,
                step, logScale, precision,
                !forceInteger && property.IncrementMode == PropertyIncrementMode.ValueSet
                    ? property.ValidValueSet : null);
        }

        /// <summary>
        /// Called from the radio handlers. Switches the camera mode and pushes the matching control
        /// values, the four individual ones or the common one. _hdrEnabled is set before the
        /// individual writes, because WriteIndividualExposure returns at once while it is false.
        /// </summary>
        private void SetExposureMode(bool individual)
        {
            if (_updatingControls || !_grabber.IsDeviceValid) return;

            try
            {
                PropertyMap map = _grabber.DevicePropertyMap;
                // Auto exposure is turned off where the camera supports it; an error here is
                // ignored.
                try { map.SetValue(PropId.ExposureAuto, "Off"); } catch { }
                map.SetValue(PropId.ExposureTimeMode, individual ? "Individual" : "Common");
                _hdrEnabled = individual;
                // The first refused write's error stays in the status line.
                string failure = null;

                if (individual)
                {
                    for (int i = 0; i < ExposureSelectors.Length; ++i)
                    {
                        string error = WriteIndividualExposure(i);
                        failure = failure ?? error;
                    }
                }
                else
                {
                    map.SetValue(PropId.ExposureTimeSelector, "Common");
                    // The value is read back and shown because the camera may adjust it to its own
                    // range or increment.
                    map.SetValue(PropId.ExposureTime, commonExposureControl.Value);
                    PropFloat actual = map.Find(PropId.ExposureTime);
                    commonExposureControl.SetValueSilently(actual.Value);
                }
                setLabelstatus(failure ?? (individual
                    ? "Individual: 4系統の個別露光を6画面で表示"
                    : "Common: 共通露光の画像を6画面で表示"));
            }
            catch (Exception ex)
            {
                // Any exception leaves the form treating the camera as in Common mode.
                _hdrEnabled = false;
                setLabelstatus("露光モードの変更に失敗しました: " + ex.Message);
            }

            UpdateGUIState();
        }

        /// <summary>Returns the error shown in the status line, or null when nothing failed.</summary>
        private string WriteIndividualExposure(int index)
        {
            // Returns null without writing when no device is open, Individual mode is off, or the
            // index is out of range, so callers count these cases as no failure.
            if (!_grabber.IsDeviceValid || !_hdrEnabled ||
                index < 0 || index >= ExposureSelectors.Length) return null;

            try
            {
                PropertyMap map = _grabber.DevicePropertyMap;
                try { map.SetValue(PropId.ExposureAuto, "Off"); } catch { }
                // The mode is written again and read back, since the four selectors only apply in
                // Individual mode.
                map.SetValue(PropId.ExposureTimeMode, "Individual");
                if (!string.Equals(map.GetValueString(PropId.ExposureTimeMode),
                    "Individual", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "ExposureTimeModeをIndividualへ変更できませんでした。");

                map.SetValue(PropId.ExposureTimeSelector, ExposureSelectors[index]);
                // Requests whole units, e.g. a control value of 1234.6 asks for 1235.
                double requested = Math.Round(
                    _individualExposureControls[index].Value);
                PropFloat exposure = map.Find(PropId.ExposureTime);
                if (!exposure.IsAvailable)
                    throw new InvalidOperationException(
                        "選択した個別露光プロパティを利用できません。");
                if (exposure.IsReadonly || exposure.IsLocked)
                    throw new InvalidOperationException(
                        "選択した個別露光プロパティは現在変更できません。");
                // The value before the write is kept to tell a refused write from one the camera
                // clamped.
                double before = exposure.Value;
                exposure.Value = requested;
                double applied = exposure.Value;
                double rounded = Math.Round(applied);
                _individualExposureControls[index].SetValueSilently(rounded);
                // The requested and applied values are reported before the rejection check, so the
                // status shows them even when the write is then treated as refused.
                setLabelstatus(string.Format("{0}: 要求 {1:N0} → 適用 {2:N0} {3}",
                    GetExposureDisplayName(index), requested, applied,
                    string.IsNullOrWhiteSpace(exposure.Unit) ? "" : exposure.Unit));
                // With before 1000, requested 2000 and applied 1000, the request differs by more
                // than the 0.5 tolerance while the applied value did not move, so it throws. If
                // the camera clamps to 1800, or the request equals the current value, no error is
                // raised.
                double tolerance = Math.Max(0.5, Math.Abs(requested) * 1e-06);
                if (Math.Abs(requested - before) > tolerance &&
                    Math.Abs(applied - before) <= tolerance)
                    throw new InvalidOperationException(
                        "カメラが個別露光値の変更を受け付けませんでした。" +
                        "カメラ設定とPixelFormatを確認してください。");
                return null;
            }
            catch (Exception ex)
            {
                string message = "個別露光の設定に失敗しました: " + ex.Message;
                setLabelstatus(message);
                return message;
            }
        }

        /// <summary>
        /// May be called from the sink thread, for example through SetDarkFrameState; it then
        /// reposts itself to the UI thread and ignores the error raised when the form has no
        /// handle. Every enable flag is derived from device, stream, snapshot and display state.
        /// </summary>
        private void UpdateGUIState()
        {
            if (InvokeRequired)
            {
                try { BeginInvoke(new MethodInvoker(UpdateGUIState)); }
                catch (InvalidOperationException) { }
                return;
            }

            bool deviceValid = _grabber.IsDeviceValid;
            bool streaming = deviceValid && _grabber.IsStreaming;

            btnProperties.Enabled = deviceValid;
            btnSaveSettings.Enabled = deviceValid;
            btnSaveImage.Text = "Save All 6 BMP";
            labelCaptureState.Text = _displayedFrames == null ? "画像なし"
                : (_snapshotMode ? "SNAP：静止画を確認中" : (streaming ? "LIVE" : "STOP：静止画を確認中"));
            labelSaveFolder.Text = string.IsNullOrEmpty(_imageSaveDirectory)
                ? "保存先：未指定（初回保存時に選択）"
                : "保存先：" + _imageSaveDirectory;

            radioCommon.Enabled = deviceValid && _cameraControlsReady;
            radioIndividual.Enabled = deviceValid && _cameraControlsReady;

            // Live Start stays usable during a snapshot because StartStreaming is also how live
            // display resumes.
            btnLiveStart.Enabled = deviceValid && (!streaming || _snapshotMode);
            btnLiveStop.Enabled = streaming;
            UpdateTriggerButtons();
            btnSnap.Enabled = _displayedFrames != null && streaming;
            btnSaveImage.Enabled = _displayedFrames != null;
            btnSnapDarkFrame.Enabled = streaming && !_snapshotMode;
            // Reset is also enabled while a snap or reset request is still waiting for a frame.
            btnResetDarkFrame.Enabled = _darkFrameActive || Volatile.Read(ref _darkFrameCommand) != 0;
            gainControl.Enabled = deviceValid && _cameraControlsReady;
            commonExposureControl.Enabled = deviceValid && _cameraControlsReady && !_hdrEnabled;
            foreach (CameraParameterControl control in _individualExposureControls)
                control.Enabled = deviceValid && _cameraControlsReady && _hdrEnabled;
        }

        /// <summary>
        /// Starts from a disabled state and enables only what the property map supports. When the
        /// trigger selector is not FrameStart only the mode button is labelled; Software Trigger
        /// additionally needs the trigger on, streaming outside a snapshot, a Software or Any
        /// source and an available TriggerSoftware command.
        /// </summary>
        private void UpdateTriggerButtons()
        {
            btnTriggerMode.Enabled = false;
            btnSoftwareTrigger.Enabled = false;
            btnTriggerMode.Text = "Trigger: --";

            if (!_grabber.IsDeviceValid) return;
            try
            {
                PropertyMap map = _grabber.DevicePropertyMap;
                PropEnumeration modeProperty = map.Find(PropId.TriggerMode);
                if (!modeProperty.IsAvailable) return;

                btnTriggerMode.Enabled = !modeProperty.IsReadonly;
                if (map.GetValueString(PropId.TriggerSelector) != "FrameStart")
                {
                    btnTriggerMode.Text = "Trigger: 設定";
                    return;
                }

                bool enabled = map.GetValueString(PropId.TriggerMode) == "On";
                btnTriggerMode.Text = enabled ? "Trigger: ON" : "Trigger: OFF";
                string source = map.GetValueString(PropId.TriggerSource);
                btnSoftwareTrigger.Enabled = enabled && _grabber.IsStreaming && !_snapshotMode &&
                    (source == "Software" || source == "Any") &&
                    map.Find(PropId.TriggerSoftware).IsAvailable;
            }
            catch
            {
                btnTriggerMode.Enabled = false;
                btnSoftwareTrigger.Enabled = false;
                btnTriggerMode.Text = "Trigger: --";
            }
        }

        /// <summary>
        /// Toggles FrameStart TriggerMode with streaming stopped, and leaves the selector at
        /// FrameStart on success. Turning it on switches the source to Software unless it is
        /// already Software or Any. The new mode is read back to confirm it applied.
        /// </summary>
        private void btnTriggerMode_Click(object sender, EventArgs e)
        {
            if (!_grabber.IsDeviceValid) return;
            bool restart = _grabber.IsStreaming;
            string status = null;
            string originalSelector = null, triggerMode = null, triggerSource = null;
            PropertyMap map = _grabber.DevicePropertyMap;

            try
            {
                StopStreaming();
                if (_grabber.IsStreaming)
                    throw new InvalidOperationException("取得を停止できませんでした。");

                originalSelector = map.GetValueString(PropId.TriggerSelector);
                map.SetValue(PropId.TriggerSelector, "FrameStart");
                triggerMode = map.GetValueString(PropId.TriggerMode);
                triggerSource = map.GetValueString(PropId.TriggerSource);

                bool enable = triggerMode != "On";
                if (enable && triggerSource != "Software" && triggerSource != "Any")
                    map.SetValue(PropId.TriggerSource, "Software");
                map.SetValue(PropId.TriggerMode, enable ? "On" : "Off");

                if (map.GetValueString(PropId.TriggerMode) != (enable ? "On" : "Off"))
                    throw new InvalidOperationException("TriggerModeの変更が反映されませんでした。");

                status = enable
                    ? "Trigger ON：Live Start後、Software Triggerで撮影します。"
                    : "Trigger OFF：連続撮影に戻しました。停止中の場合はLive Startを押してください。";
            }
            catch (Exception ex)
            {
                status = "トリガー設定エラー: " + ex.Message;
                try
                {
                    // Restore order: the trigger is switched Off first so the source can be
                    // written, then the old source, mode and selector go back.
                    if (triggerMode != null) map.SetValue(PropId.TriggerMode, "Off");
                    if (triggerSource != null) map.SetValue(PropId.TriggerSource, triggerSource);
                    if (triggerMode != null) map.SetValue(PropId.TriggerMode, triggerMode);
                    if (originalSelector != null) map.SetValue(PropId.TriggerSelector, originalSelector);
                }
                catch (Exception restoreEx)
                {
                    status += " 設定復元エラー: " + restoreEx.Message;
                }
            }
            finally
            {
                // The stream is restarted if it was running. The toggle's status is shown only
                // when no restart was needed or the restart succeeded, so a failed restart keeps
                // its own error.
                if (restart) StartStreaming();
                UpdateGUIState();
                if (!restart || _grabber.IsStreaming) setLabelstatus(status);
            }
        }

        private void btnSoftwareTrigger_Click(object sender, EventArgs e)
        {
            // Button state is worked out again first, so a click on a button whose conditions have
            // since changed does not fire a trigger.
            UpdateTriggerButtons();
            if (!btnSoftwareTrigger.Enabled) return;

            try
            {
                _grabber.DevicePropertyMap.ExecuteCommand(PropId.TriggerSoftware);
                setLabelstatus("ソフトウェアトリガーを発行しました。画像の受信を待っています。");
            }
            catch (Exception ex)
            {
                setLabelstatus("ソフトウェアトリガー発行エラー: " + ex.Message);
            }
            finally
            {
                UpdateTriggerButtons();
            }
        }

        /// <summary>
        /// Controls are reloaded and streaming started only when a device was actually selected.
        /// </summary>
        private void btnDevice_Click(object sender, EventArgs e)
        {
            if (SelectDevice())
            {
                SetupCameraControls();
                StartStreaming();
            }
            UpdateGUIState();
        }

        /// <summary>
        /// The dialog runs with streaming stopped and the preview cleared; afterwards the controls
        /// are re-read because the dialog may have changed ranges or the exposure mode, and the
        /// state is saved. Streaming restarts in finally even after an error.
        /// </summary>
        private void btnProperties_Click(object sender, EventArgs e)
        {
            if (!_grabber.IsDeviceValid) return;
            bool restart = _grabber.IsStreaming;

            try
            {
                StopStreaming();
                if (_grabber.IsStreaming)
                    throw new InvalidOperationException("カメラの取得を停止できませんでした。");

                ClearPreview();
                ic4.WinForms.Dialogs.ShowDevicePropertyDialog(
                    _grabber, this, default(ic4.WinForms.PropertyDialogFlags),
                    "Root", "Properties", PropertyVisibility.Beginner,
                    null);

                SetupCameraControls();
                Directory.CreateDirectory(Path.GetDirectoryName(DeviceStatePath));
                _grabber.DeviceSaveState(DeviceStatePath);
            }
            catch (Exception ex)
            {
                ShowError("カメラプロパティを開けませんでした。", ex);
            }
            finally
            {
                if (restart) StartStreaming();
            }
        }

        private void btnSaveSettings_Click(object sender, EventArgs e)
        {
            if (!_grabber.IsDeviceValid) return;

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "カメラのプロパティ設定をXML保存";
                dialog.Filter = "Camera settings (*.xml)|*.xml";
                dialog.DefaultExt = "xml";
                dialog.AddExtension = true;
                dialog.FileName = "imx900_settings.xml";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // The device's whole current state is taken as bytes and written through
                    // CameraSettingsFile.
                    byte[] state = _grabber.DeviceSaveState();
                    CameraSettingsFile.Save(dialog.FileName, state);
                    setLabelstatus("カメラ設定を保存しました: " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    ShowError("XML設定を保存できませんでした。", ex);
                }
            }
        }

        private void btnLoadSettings_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "カメラのプロパティ設定をXML読込";
                dialog.Filter = "Camera settings (*.xml)|*.xml";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                byte[] state;
                // A file that cannot be read aborts before the camera is touched.
                try { state = CameraSettingsFile.Load(dialog.FileName); }
                catch (Exception ex)
                {
                    ShowError("XML設定を読み込めませんでした。現在の設定は変更していません。", ex);
                    return;
                }

                LoadCameraState(state);
            }
        }

        /// <summary>
        /// Replaces the open device with one opened from the given state, and rolls back to the
        /// previous state if that fails. SetupCameraControls failing counts as a load failure so
        /// the rollback runs. The dark frame is kept only when the same device (same UniqueName) is
        /// reopened.
        /// </summary>
        private void LoadCameraState(byte[] state)
        {
            bool wasStreaming = _grabber.IsDeviceValid && _grabber.IsStreaming;
            string oldDevice = _grabber.IsDeviceValid ? _grabber.DeviceInfo.UniqueName : null;
            byte[] oldState = null;
            bool oldDeviceClosed = false;

            try
            {
                StopStreaming();
                if (_grabber.IsStreaming)
                    throw new InvalidOperationException("カメラの取得を停止できませんでした。");

                // The current state is kept for rollback; with no device open it stays null, and a
                // failure then leaves no device open.
                if (_grabber.IsDeviceValid) oldState = _grabber.DeviceSaveState();
                ClearPreview();
                if (_grabber.IsDeviceValid) _grabber.DeviceClose();
                oldDeviceClosed = true;

                _grabber.DeviceOpenFromState(state);
                if (!SetupCameraControls())
                    throw new InvalidOperationException(
                        "読み込んだカメラ設定の露光値を確認できませんでした。");
                // With no previous device oldDevice is null, the names differ, and the dark frame
                // is reset.
                if (!string.Equals(oldDevice, _grabber.DeviceInfo.UniqueName,
                    StringComparison.Ordinal)) ResetDarkFrameImmediately();
                this.Text = "IMX900 HDR - " + _grabber.DeviceInfo.ModelName;

                if (wasStreaming) StartStreaming();
                setLabelstatus("XMLのカメラ設定を読み込みました。停止中の場合はLive Startで表示します。");
            }
            catch (Exception ex)
            {
                string message = "カメラ設定の読み込みに失敗しました。";
                // Rollback is tried only when the old device was actually closed; otherwise it is
                // still open and untouched.
                if (oldDeviceClosed)
                {
                    try
                    {
                        if (_grabber.IsDeviceValid) _grabber.DeviceClose();
                        if (oldState != null)
                        {
                            _grabber.DeviceOpenFromState(oldState);
                            SetupCameraControls();
                            this.Text = "IMX900 HDR - " + _grabber.DeviceInfo.ModelName;
                            message += " 元のカメラ設定へ戻しました。";
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        message += " 元の設定の復元にも失敗しました: " + restoreEx.Message;
                    }
                }
                if (wasStreaming && _grabber.IsDeviceValid) StartStreaming();
                ShowError(message, ex);
            }
            finally
            {
                UpdateGUIState();
            }
        }


        private void btnLiveStart_Click(object sender, EventArgs e)
        {
            StartStreaming();
        }

        private void btnLiveStop_Click(object sender, EventArgs e)
        {
            StopStreaming();
        }

        private void radioCommon_CheckedChanged(object sender, EventArgs e)
        {
            // Reacts only to the button that became checked, so one mode switch writes to the
            // camera once.
            if (radioCommon.Checked) SetExposureMode(false);
        }

        private void radioIndividual_CheckedChanged(object sender, EventArgs e)
        {
            if (radioIndividual.Checked) SetExposureMode(true);
        }

        /// <summary>
        /// Turns auto gain off where supported, writes the value and shows the gain the camera
        /// accepted.
        /// </summary>
        private void gainControl_ValueChanged(object sender, EventArgs e)
        {
            if (_updatingControls || !_grabber.IsDeviceValid) return;
            try
            {
                PropertyMap map = _grabber.DevicePropertyMap;
                try { map.SetValue(PropId.GainAuto, "Off"); } catch { }
                map.SetValue(PropId.Gain, gainControl.Value);
                PropFloat gain = map.Find(PropId.Gain);
                gainControl.SetValueSilently(gain.Value);
            }
            catch (Exception ex) { setLabelstatus("ゲイン設定エラー: " + ex.Message); }
        }

        private void commonExposureControl_ValueChanged(object sender, EventArgs e)
        {
            // Ignored in Individual mode, where this control is disabled and the write would move
            // the selector off the individual targets.
            if (_updatingControls || !_grabber.IsDeviceValid || _hdrEnabled) return;
            try
            {
                PropertyMap map = _grabber.DevicePropertyMap;
                try { map.SetValue(PropId.ExposureAuto, "Off"); } catch { }
                map.SetValue(PropId.ExposureTimeSelector, "Common");
                map.SetValue(PropId.ExposureTime, commonExposureControl.Value);
                PropFloat exp = map.Find(PropId.ExposureTime);
                commonExposureControl.SetValueSilently(exp.Value);
            }
            catch (Exception ex) { setLabelstatus("共通露光設定エラー: " + ex.Message); }
        }

        private void individualExposure_ValueChanged(object sender, EventArgs e)
        {
            if (_updatingControls || !_hdrEnabled) return;
            // The sender's position in the array picks the selector to write.
            int index = Array.IndexOf(_individualExposureControls, sender);
            if (index < 0) return;
            WriteIndividualExposure(index);
        }


        /// <summary>
        /// Only records the request; the next frame processed in Sink_FramesQueued becomes the dark
        /// frame. The button is enabled only while streaming outside a snapshot, so a frame will
        /// arrive.
        /// </summary>
        private void btnSnapDarkFrame_Click(object sender, EventArgs e)
        {
            Interlocked.Exchange(ref _darkFrameCommand, 1);
            labelDarkFrame.Text = "Dark Frame: 取得待ち";
            setLabelstatus("次のフレームをDark Frameとして取得します...");
            UpdateGUIState();
        }

        private void btnResetDarkFrame_Click(object sender, EventArgs e)
        {
            // While streaming the reset goes to the sink thread so it takes effect between frames;
            // otherwise there is no frame processing and it runs at once.
            if (_grabber.IsDeviceValid && _grabber.IsStreaming)
            {
                Interlocked.Exchange(ref _darkFrameCommand, -1);
                labelDarkFrame.Text = "Dark Frame: リセット待ち";
                setLabelstatus("次のフレームでDark Frameをリセットします...");
            }
            else
            {
                ResetDarkFrameImmediately();
                setLabelstatus("Dark Frameをリセットしました");
            }
            UpdateGUIState();
        }

        private void ResetDarkFrameImmediately()
        {
            // The pending command is cleared first so a queued snap cannot set a dark frame again
            // after this reset.
            Interlocked.Exchange(ref _darkFrameCommand, 0);
            _hdrProcessor.ResetDarkFrame();
            SetDarkFrameState(false, "Dark Frame: なし");
        }

        private void SetDarkFrameState(bool active, string text)
        {
            // The flag is stored before the close check so the state is kept even when the label
            // can no longer be updated; calls from the sink thread are reposted to the UI thread.
            _darkFrameActive = active;
            if (_closing || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new MethodInvoker(delegate { SetDarkFrameState(active, text); })); }
                catch (InvalidOperationException) { }
                return;
            }
            labelDarkFrame.Text = text;
            UpdateGUIState();
        }

        private void btnSaveImage_Click(object sender, EventArgs e)
        {
            // A first save with no folder set asks for one; the checks are repeated afterwards
            // because the modal dialog keeps the message loop and the timer running.
            if (_displayedFrames == null) return;
            if (string.IsNullOrEmpty(_imageSaveDirectory) && !ChooseImageSaveDirectory()) return;
            if (_displayedFrames == null || _closing) return;
            if (!Directory.Exists(_imageSaveDirectory))
            {
                setLabelstatus("保存先フォルダーが見つかりません。Save Folderで保存先を変更してください。");
                return;
            }

            UseWaitCursor = true;
            try
            {
                // Saves whichever set is displayed: the frozen one in a snapshot, otherwise the
                // last live set shown.
                string filenames = SixFrameExporter.Save(_imageSaveDirectory, _displayedFrames);
                setLabelstatus("確認中の6枚のBMPを保存しました: " + filenames);
            }
            catch (Exception ex)
            {
                setLabelstatus("BMP保存に失敗しました: " + ex.Message);
            }
            finally
            {
                UseWaitCursor = false;
                UpdateGUIState();
            }
        }

        private void btnSaveFolder_Click(object sender, EventArgs e)
        {
            ChooseImageSaveDirectory();
        }

        /// <summary>
        /// Opens at the current folder or at Pictures. Cancelling returns false and changes
        /// nothing. If the choice cannot be stored, it is still used for this session and the
        /// method returns true.
        /// </summary>
        private bool ChooseImageSaveDirectory()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "BMP画像の保存先を選択してください。次回以降はこの場所へ直接保存します。"
            })
            {
                dialog.SelectedPath = _imageSaveDirectory ??
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;

                _imageSaveDirectory = dialog.SelectedPath;
                try
                {
                    ImageSaveSettings.Save(ImageSaveSettingsPath, _imageSaveDirectory);
                    setLabelstatus("画像の保存先を記憶しました: " + _imageSaveDirectory);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "保存先は今回の起動中のみ使用します。設定の記憶に失敗しました。\n" + ex.Message,
                        "保存先の設定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                UpdateGUIState();
                return true;
            }
        }

        /// <summary>
        /// The elapsed time is computed unchecked, so it stays correct when Environment.TickCount
        /// wraps; at most one frame error per second reaches the status line.
        /// </summary>
        private void SetFrameErrorStatusThrottled(string message)
        {
            int now = Environment.TickCount;
            if (unchecked(now - _lastFrameErrorTick) < 1000) return;
            _lastFrameErrorTick = now;
            setLabelstatus(message);
        }

        /// <summary>
        /// Does nothing once closing or disposed, and reposts itself when called off the UI thread,
        /// as from the sink callback.
        /// </summary>
        private void setLabelstatus(string message)
        {
            if (_closing || IsDisposed || labelStatus == null) return;
            if (labelStatus.InvokeRequired)
            {
                try { BeginInvoke(new MethodInvoker(delegate { setLabelstatus(message); })); }
                catch (InvalidOperationException) { }
                return;
            }
            labelStatus.Text = message;
        }

        private void ShowError(string message, Exception ex)
        {
            MessageBox.Show(this, message + Environment.NewLine + ex.Message,
                "IMX900 HDR", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Names follow the same index order as ExposureSelectors; any other index gets a generic
        /// name.
        /// </summary>
        private static string GetExposureDisplayName(int index)
        {
            switch (index)
            {
                case 0: return "Even / Even";
                case 1: return "Even / Odd";
                case 2: return "Odd / Even";
                case 3: return "Odd / Odd";
                default: return "Exposure";
            }
        }

        /// <summary>
        /// GenICam ExposureTimeSelector values, indexed in the same order as
        /// _individualExposureControls.
        /// </summary>
        private static readonly string[] ExposureSelectors =
        {
            "EvenRowEvenColumn",
            "EvenRowOddColumn",
            "OddRowEvenColumn",
            "OddRowOddColumn"
        };
    }
}
