namespace IMX900_HDR
{
    partial class Form1
    {
        System.ComponentModel.IContainer components = null;

        System.Windows.Forms.TableLayoutPanel rootLayout;
        SixPanelView preview;

        System.Windows.Forms.FlowLayoutPanel controlPanel;

        System.Windows.Forms.GroupBox groupDevice;
        System.Windows.Forms.TableLayoutPanel deviceButtons;
        System.Windows.Forms.Button btnDevice;
        System.Windows.Forms.Button btnProperties;
        System.Windows.Forms.Button btnLiveStart;
        System.Windows.Forms.Button btnLiveStop;
        System.Windows.Forms.Button btnTriggerMode;
        System.Windows.Forms.Button btnSoftwareTrigger;
        System.Windows.Forms.Button btnLoadSettings;
        System.Windows.Forms.Button btnSaveSettings;

        System.Windows.Forms.GroupBox groupMode;
        System.Windows.Forms.RadioButton radioCommon;
        System.Windows.Forms.RadioButton radioIndividual;

        System.Windows.Forms.GroupBox groupCommon;
        System.Windows.Forms.FlowLayoutPanel commonFlow;
        CameraParameterControl gainControl;
        CameraParameterControl commonExposureControl;

        System.Windows.Forms.GroupBox groupIndividual;
        System.Windows.Forms.FlowLayoutPanel individualFlow;
        CameraParameterControl exposureEvenEven;
        CameraParameterControl exposureEvenOdd;
        CameraParameterControl exposureOddEven;
        CameraParameterControl exposureOddOdd;

        System.Windows.Forms.GroupBox groupDarkFrame;
        System.Windows.Forms.TableLayoutPanel darkFrameLayout;
        System.Windows.Forms.Button btnSnapDarkFrame;
        System.Windows.Forms.Button btnResetDarkFrame;
        System.Windows.Forms.Label labelDarkFrame;

        System.Windows.Forms.Button btnSaveImage;

        System.Windows.Forms.GroupBox groupCapture;
        System.Windows.Forms.TableLayoutPanel captureLayout;
        System.Windows.Forms.Button btnSnap;
        System.Windows.Forms.Button btnSaveFolder;
        System.Windows.Forms.Label labelSaveFolder;
        System.Windows.Forms.Label labelCaptureState;

        System.Windows.Forms.Label labelStatus;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.rootLayout = new System.Windows.Forms.TableLayoutPanel();
            this.preview = new IMX900_HDR.SixPanelView();
            this.controlPanel = new System.Windows.Forms.FlowLayoutPanel();

            this.groupDevice = new System.Windows.Forms.GroupBox();
            this.deviceButtons = new System.Windows.Forms.TableLayoutPanel();
            this.btnDevice = new System.Windows.Forms.Button();
            this.btnProperties = new System.Windows.Forms.Button();
            this.btnLiveStart = new System.Windows.Forms.Button();
            this.btnLiveStop = new System.Windows.Forms.Button();
            this.btnLoadSettings = new System.Windows.Forms.Button();
            this.btnSaveSettings = new System.Windows.Forms.Button();
            this.btnTriggerMode = new System.Windows.Forms.Button();
            this.btnSoftwareTrigger = new System.Windows.Forms.Button();

            this.groupCapture = new System.Windows.Forms.GroupBox();
            this.captureLayout = new System.Windows.Forms.TableLayoutPanel();
            this.btnSnap = new System.Windows.Forms.Button();
            this.btnSaveImage = new System.Windows.Forms.Button();
            this.btnSaveFolder = new System.Windows.Forms.Button();
            this.labelCaptureState = new System.Windows.Forms.Label();
            this.labelSaveFolder = new System.Windows.Forms.Label();

            this.groupMode = new System.Windows.Forms.GroupBox();
            this.radioCommon = new System.Windows.Forms.RadioButton();
            this.radioIndividual = new System.Windows.Forms.RadioButton();

            this.groupCommon = new System.Windows.Forms.GroupBox();
            this.commonFlow = new System.Windows.Forms.FlowLayoutPanel();
            this.gainControl = new IMX900_HDR.CameraParameterControl();
            this.commonExposureControl = new IMX900_HDR.CameraParameterControl();

            this.groupIndividual = new System.Windows.Forms.GroupBox();
            this.individualFlow = new System.Windows.Forms.FlowLayoutPanel();
            this.exposureEvenEven = new IMX900_HDR.CameraParameterControl();
            this.exposureEvenOdd = new IMX900_HDR.CameraParameterControl();
            this.exposureOddEven = new IMX900_HDR.CameraParameterControl();
            this.exposureOddOdd = new IMX900_HDR.CameraParameterControl();

            this.groupDarkFrame = new System.Windows.Forms.GroupBox();
            this.darkFrameLayout = new System.Windows.Forms.TableLayoutPanel();
            this.btnSnapDarkFrame = new System.Windows.Forms.Button();
            this.btnResetDarkFrame = new System.Windows.Forms.Button();
            this.labelDarkFrame = new System.Windows.Forms.Label();

            this.labelStatus = new System.Windows.Forms.Label();

            this.rootLayout.SuspendLayout();
            this.controlPanel.SuspendLayout();
            this.groupDevice.SuspendLayout();
            this.deviceButtons.SuspendLayout();
            this.groupCapture.SuspendLayout();
            this.captureLayout.SuspendLayout();
            this.groupMode.SuspendLayout();
            this.groupCommon.SuspendLayout();
            this.commonFlow.SuspendLayout();
            this.groupIndividual.SuspendLayout();
            this.individualFlow.SuspendLayout();
            this.groupDarkFrame.SuspendLayout();
            this.darkFrameLayout.SuspendLayout();
            this.SuspendLayout();

            // rootLayout
            this.rootLayout.ColumnCount = 2;
            this.rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 380F));
            this.rootLayout.Controls.Add(this.preview, 0, 0);
            this.rootLayout.Controls.Add(this.controlPanel, 1, 0);
            this.rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rootLayout.Location = new System.Drawing.Point(0, 0);
            this.rootLayout.Name = "rootLayout";
            this.rootLayout.RowCount = 1;
            this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rootLayout.Size = new System.Drawing.Size(1924, 1018);
            this.rootLayout.TabIndex = 0;

            // preview
            this.preview.BackColor = System.Drawing.Color.Black;
            this.preview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.preview.Location = new System.Drawing.Point(5, 4);
            this.preview.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.preview.Name = "preview";
            this.preview.Size = new System.Drawing.Size(1534, 1010);
            this.preview.TabIndex = 0;

            // controlPanel
            this.controlPanel.AutoScroll = true;
            this.controlPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.controlPanel.WrapContents = false;
            this.controlPanel.Padding = new System.Windows.Forms.Padding(8);
            this.controlPanel.Location = new System.Drawing.Point(1547, 3);
            this.controlPanel.Name = "controlPanel";
            this.controlPanel.Size = new System.Drawing.Size(374, 1012);
            this.controlPanel.TabIndex = 1;
            this.controlPanel.Controls.Add(this.groupDevice);
            this.controlPanel.Controls.Add(this.groupCapture);
            this.controlPanel.Controls.Add(this.groupMode);
            this.controlPanel.Controls.Add(this.groupCommon);
            this.controlPanel.Controls.Add(this.groupIndividual);
            this.controlPanel.Controls.Add(this.groupDarkFrame);
            this.controlPanel.Controls.Add(this.labelStatus);

            // groupDevice
            this.groupDevice.Controls.Add(this.deviceButtons);
            this.groupDevice.Text = "Device";
            this.groupDevice.Location = new System.Drawing.Point(11, 11);
            this.groupDevice.Name = "groupDevice";
            this.groupDevice.Size = new System.Drawing.Size(348, 188);
            this.groupDevice.TabIndex = 0;
            this.groupDevice.TabStop = false;
            this.groupDevice.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);

            this.deviceButtons.ColumnCount = 2;
            this.deviceButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.deviceButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.deviceButtons.Controls.Add(this.btnDevice, 0, 0);
            this.deviceButtons.Controls.Add(this.btnProperties, 1, 0);
            this.deviceButtons.Controls.Add(this.btnLiveStart, 0, 1);
            this.deviceButtons.Controls.Add(this.btnLiveStop, 1, 1);
            this.deviceButtons.Controls.Add(this.btnLoadSettings, 0, 2);
            this.deviceButtons.Controls.Add(this.btnSaveSettings, 1, 2);
            this.deviceButtons.Controls.Add(this.btnTriggerMode, 0, 3);
            this.deviceButtons.Controls.Add(this.btnSoftwareTrigger, 1, 3);

            this.deviceButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.deviceButtons.Location = new System.Drawing.Point(3, 15);
            this.deviceButtons.Name = "deviceButtons";
            this.deviceButtons.RowCount = 4;
            this.deviceButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.deviceButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.deviceButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.deviceButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.deviceButtons.Padding = new System.Windows.Forms.Padding(5);
            this.deviceButtons.Size = new System.Drawing.Size(342, 170);
            this.deviceButtons.TabIndex = 0;

            this.btnDevice.Text = "Select...";
            this.btnDevice.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnDevice.Location = new System.Drawing.Point(8, 8);
            this.btnDevice.Name = "btnDevice";
            this.btnDevice.Size = new System.Drawing.Size(160, 34);
            this.btnDevice.TabIndex = 0;
            this.btnDevice.Click += new System.EventHandler(this.btnDevice_Click);

            this.btnProperties.Text = "Properties...";
            this.btnProperties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnProperties.Location = new System.Drawing.Point(174, 8);
            this.btnProperties.Name = "btnProperties";
            this.btnProperties.Size = new System.Drawing.Size(160, 34);
            this.btnProperties.TabIndex = 1;
            this.btnProperties.Click += new System.EventHandler(this.btnProperties_Click);

            this.btnLiveStart.Text = "Live Start";
            this.btnLiveStart.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnLiveStart.Location = new System.Drawing.Point(8, 48);
            this.btnLiveStart.Name = "btnLiveStart";
            this.btnLiveStart.Size = new System.Drawing.Size(160, 34);
            this.btnLiveStart.TabIndex = 2;
            this.btnLiveStart.Click += new System.EventHandler(this.btnLiveStart_Click);

            this.btnLiveStop.Text = "Live Stop";
            this.btnLiveStop.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnLiveStop.Location = new System.Drawing.Point(174, 48);
            this.btnLiveStop.Name = "btnLiveStop";
            this.btnLiveStop.Size = new System.Drawing.Size(160, 34);
            this.btnLiveStop.TabIndex = 3;
            this.btnLiveStop.Click += new System.EventHandler(this.btnLiveStop_Click);

            this.btnLoadSettings.Text = "Load XML...";
            this.btnLoadSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnLoadSettings.Location = new System.Drawing.Point(8, 88);
            this.btnLoadSettings.Name = "btnLoadSettings";
            this.btnLoadSettings.Size = new System.Drawing.Size(160, 34);
            this.btnLoadSettings.TabIndex = 4;
            this.btnLoadSettings.Click += new System.EventHandler(this.btnLoadSettings_Click);

            this.btnSaveSettings.Text = "Save XML...";
            this.btnSaveSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnSaveSettings.Location = new System.Drawing.Point(174, 88);
            this.btnSaveSettings.Name = "btnSaveSettings";
            this.btnSaveSettings.Size = new System.Drawing.Size(160, 34);
            this.btnSaveSettings.TabIndex = 5;
            this.btnSaveSettings.Click += new System.EventHandler(this.btnSaveSettings_Click);

            this.btnTriggerMode.Text = "Trigger: --";
            this.btnTriggerMode.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnTriggerMode.Enabled = false;
            this.btnTriggerMode.Location = new System.Drawing.Point(8, 128);
            this.btnTriggerMode.Name = "btnTriggerMode";
            this.btnTriggerMode.Size = new System.Drawing.Size(160, 34);
            this.btnTriggerMode.TabIndex = 6;
            this.btnTriggerMode.Click += new System.EventHandler(this.btnTriggerMode_Click);

            this.btnSoftwareTrigger.Text = "Software Trigger";
            this.btnSoftwareTrigger.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnSoftwareTrigger.Enabled = false;
            this.btnSoftwareTrigger.Location = new System.Drawing.Point(174, 128);
            this.btnSoftwareTrigger.Name = "btnSoftwareTrigger";
            this.btnSoftwareTrigger.Size = new System.Drawing.Size(160, 34);
            this.btnSoftwareTrigger.TabIndex = 7;
            this.btnSoftwareTrigger.Click += new System.EventHandler(this.btnSoftwareTrigger_Click);

            // groupCapture
            this.groupCapture.Controls.Add(this.captureLayout);
            this.groupCapture.Text = "Snap / BMP Save";
            this.groupCapture.Location = new System.Drawing.Point(11, 208);
            this.groupCapture.Name = "groupCapture";
            this.groupCapture.Size = new System.Drawing.Size(348, 154);
            this.groupCapture.TabIndex = 1;
            this.groupCapture.TabStop = false;
            this.groupCapture.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);

            this.captureLayout.ColumnCount = 2;
            this.captureLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.captureLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.captureLayout.Controls.Add(this.btnSnap, 0, 0);
            this.captureLayout.Controls.Add(this.btnSaveImage, 1, 0);
            this.captureLayout.Controls.Add(this.btnSaveFolder, 0, 1);
            this.captureLayout.Controls.Add(this.labelCaptureState, 1, 1);
            this.captureLayout.Controls.Add(this.labelSaveFolder, 0, 2);
            this.captureLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.captureLayout.Location = new System.Drawing.Point(3, 15);
            this.captureLayout.Margin = new System.Windows.Forms.Padding(1, 2, 1, 2);
            this.captureLayout.Name = "captureLayout";
            this.captureLayout.RowCount = 3;
            this.captureLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F / 3F));
            this.captureLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F / 3F));
            this.captureLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F / 3F));
            this.captureLayout.Padding = new System.Windows.Forms.Padding(5);
            this.captureLayout.Size = new System.Drawing.Size(342, 136);
            this.captureLayout.TabIndex = 0;

            this.btnSnap.Text = "Snap";
            this.btnSnap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnSnap.Location = new System.Drawing.Point(8, 8);
            this.btnSnap.Name = "btnSnap";
            this.btnSnap.Size = new System.Drawing.Size(160, 36);
            this.btnSnap.TabIndex = 0;
            this.btnSnap.Click += new System.EventHandler(this.btnSnap_Click);

            this.btnSaveImage.Text = "Save All 6 BMP";
            this.btnSaveImage.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.btnSaveImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnSaveImage.Location = new System.Drawing.Point(174, 8);
            this.btnSaveImage.Name = "btnSaveImage";
            this.btnSaveImage.Size = new System.Drawing.Size(160, 33);
            this.btnSaveImage.TabIndex = 6;
            this.btnSaveImage.Click += new System.EventHandler(this.btnSaveImage_Click);

            this.btnSaveFolder.Text = "Save Folder...";
            this.btnSaveFolder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnSaveFolder.Location = new System.Drawing.Point(8, 50);
            this.btnSaveFolder.Name = "btnSaveFolder";
            this.btnSaveFolder.Size = new System.Drawing.Size(160, 36);
            this.btnSaveFolder.TabIndex = 7;
            this.btnSaveFolder.Click += new System.EventHandler(this.btnSaveFolder_Click);

            this.labelCaptureState.Text = "画像なし";
            this.labelCaptureState.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelCaptureState.Location = new System.Drawing.Point(172, 47);
            this.labelCaptureState.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.labelCaptureState.Name = "labelCaptureState";
            this.labelCaptureState.Size = new System.Drawing.Size(164, 42);
            this.labelCaptureState.TabIndex = 8;
            this.labelCaptureState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.labelSaveFolder.Text = "保存先：未指定（初回保存時に選択）";
            this.labelSaveFolder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelSaveFolder.AutoEllipsis = true;
            this.labelSaveFolder.Location = new System.Drawing.Point(6, 89);
            this.labelSaveFolder.Margin = new System.Windows.Forms.Padding(1, 0, 1, 0);
            this.labelSaveFolder.Name = "labelSaveFolder";
            this.labelSaveFolder.Size = new System.Drawing.Size(330, 42);
            this.labelSaveFolder.TabIndex = 9;
            this.labelSaveFolder.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.captureLayout.SetColumnSpan(this.labelSaveFolder, 2);

            // groupMode
            this.groupMode.Controls.Add(this.radioCommon);
            this.groupMode.Controls.Add(this.radioIndividual);
            this.groupMode.Text = "Exposure Mode";
            this.groupMode.Location = new System.Drawing.Point(11, 371);
            this.groupMode.Name = "groupMode";
            this.groupMode.Size = new System.Drawing.Size(348, 68);
            this.groupMode.TabIndex = 1;
            this.groupMode.TabStop = false;
            this.groupMode.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);

            this.radioCommon.Text = "Common";
            this.radioCommon.AutoSize = true;
            this.radioCommon.Location = new System.Drawing.Point(16, 28);
            this.radioCommon.Name = "radioCommon";
            this.radioCommon.Size = new System.Drawing.Size(67, 16);
            this.radioCommon.TabIndex = 0;
            this.radioCommon.TabStop = true;
            this.radioCommon.Checked = true;
            this.radioCommon.CheckedChanged += new System.EventHandler(this.radioCommon_CheckedChanged);

            this.radioIndividual.Text = "Individual (Quad HDR)";
            this.radioIndividual.AutoSize = true;
            this.radioIndividual.Location = new System.Drawing.Point(180, 28);
            this.radioIndividual.Name = "radioIndividual";
            this.radioIndividual.Size = new System.Drawing.Size(137, 16);
            this.radioIndividual.TabIndex = 1;
            this.radioIndividual.CheckedChanged += new System.EventHandler(this.radioIndividual_CheckedChanged);

            // groupCommon
            this.groupCommon.Controls.Add(this.commonFlow);
            this.groupCommon.Text = "Common Settings";
            this.groupCommon.Location = new System.Drawing.Point(11, 448);
            this.groupCommon.Name = "groupCommon";
            this.groupCommon.Size = new System.Drawing.Size(348, 198);
            this.groupCommon.TabIndex = 3;
            this.groupCommon.TabStop = false;
            this.groupCommon.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);

            this.commonFlow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.commonFlow.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.commonFlow.WrapContents = false;
            this.commonFlow.Location = new System.Drawing.Point(3, 15);
            this.commonFlow.Name = "commonFlow";
            this.commonFlow.Padding = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.commonFlow.Size = new System.Drawing.Size(342, 180);
            this.commonFlow.TabIndex = 0;
            this.commonFlow.Controls.Add(this.gainControl);
            this.commonFlow.Controls.Add(this.commonExposureControl);

            this.gainControl.Location = new System.Drawing.Point(5, 2);
            this.gainControl.Margin = new System.Windows.Forms.Padding(0);
            this.gainControl.MinimumSize = new System.Drawing.Size(250, 82);
            this.gainControl.Name = "gainControl";
            this.gainControl.Size = new System.Drawing.Size(326, 82);
            this.gainControl.TabIndex = 0;
            this.gainControl.ValueChanged += new System.EventHandler(this.gainControl_ValueChanged);

            this.commonExposureControl.Location = new System.Drawing.Point(5, 84);
            this.commonExposureControl.Margin = new System.Windows.Forms.Padding(0);
            this.commonExposureControl.MinimumSize = new System.Drawing.Size(250, 82);
            this.commonExposureControl.Name = "commonExposureControl";
            this.commonExposureControl.Size = new System.Drawing.Size(326, 82);
            this.commonExposureControl.TabIndex = 1;
            this.commonExposureControl.ValueChanged += new System.EventHandler(this.commonExposureControl_ValueChanged);

            // groupIndividual
            this.groupIndividual.Controls.Add(this.individualFlow);
            this.groupIndividual.Text = "Individual Settings";
            this.groupIndividual.Location = new System.Drawing.Point(11, 655);
            this.groupIndividual.Name = "groupIndividual";
            this.groupIndividual.Size = new System.Drawing.Size(348, 362);
            this.groupIndividual.TabIndex = 4;
            this.groupIndividual.TabStop = false;
            this.groupIndividual.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);

            this.individualFlow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.individualFlow.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.individualFlow.WrapContents = false;
            this.individualFlow.Location = new System.Drawing.Point(3, 15);
            this.individualFlow.Name = "individualFlow";
            this.individualFlow.Padding = new System.Windows.Forms.Padding(5, 2, 5, 2);
            this.individualFlow.Size = new System.Drawing.Size(342, 344);
            this.individualFlow.TabIndex = 0;
            this.individualFlow.Controls.Add(this.exposureEvenEven);
            this.individualFlow.Controls.Add(this.exposureEvenOdd);
            this.individualFlow.Controls.Add(this.exposureOddEven);
            this.individualFlow.Controls.Add(this.exposureOddOdd);

            this.exposureEvenEven.Location = new System.Drawing.Point(8, 5);
            this.exposureEvenEven.MinimumSize = new System.Drawing.Size(250, 82);
            this.exposureEvenEven.Name = "exposureEvenEven";
            this.exposureEvenEven.Size = new System.Drawing.Size(326, 82);
            this.exposureEvenEven.TabIndex = 0;

            this.exposureEvenOdd.Location = new System.Drawing.Point(8, 93);
            this.exposureEvenOdd.MinimumSize = new System.Drawing.Size(250, 82);
            this.exposureEvenOdd.Name = "exposureEvenOdd";
            this.exposureEvenOdd.Size = new System.Drawing.Size(326, 82);
            this.exposureEvenOdd.TabIndex = 1;

            this.exposureOddEven.Location = new System.Drawing.Point(8, 181);
            this.exposureOddEven.MinimumSize = new System.Drawing.Size(250, 82);
            this.exposureOddEven.Name = "exposureOddEven";
            this.exposureOddEven.Size = new System.Drawing.Size(326, 82);
            this.exposureOddEven.TabIndex = 2;

            this.exposureOddOdd.Location = new System.Drawing.Point(8, 269);
            this.exposureOddOdd.MinimumSize = new System.Drawing.Size(250, 82);
            this.exposureOddOdd.Name = "exposureOddOdd";
            this.exposureOddOdd.Size = new System.Drawing.Size(326, 82);
            this.exposureOddOdd.TabIndex = 3;

            // groupDarkFrame
            this.groupDarkFrame.Controls.Add(this.darkFrameLayout);
            this.groupDarkFrame.Text = "Dark Frame Correction";
            this.groupDarkFrame.Location = new System.Drawing.Point(11, 1026);
            this.groupDarkFrame.Name = "groupDarkFrame";
            this.groupDarkFrame.Size = new System.Drawing.Size(348, 102);
            this.groupDarkFrame.TabIndex = 5;
            this.groupDarkFrame.TabStop = false;
            this.groupDarkFrame.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);

            this.darkFrameLayout.ColumnCount = 2;
            this.darkFrameLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.darkFrameLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.darkFrameLayout.Controls.Add(this.btnSnapDarkFrame, 0, 0);
            this.darkFrameLayout.Controls.Add(this.btnResetDarkFrame, 1, 0);
            this.darkFrameLayout.Controls.Add(this.labelDarkFrame, 0, 1);
            this.darkFrameLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.darkFrameLayout.Location = new System.Drawing.Point(3, 15);
            this.darkFrameLayout.Name = "darkFrameLayout";
            this.darkFrameLayout.RowCount = 2;
            this.darkFrameLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.darkFrameLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.darkFrameLayout.Padding = new System.Windows.Forms.Padding(5);
            this.darkFrameLayout.Size = new System.Drawing.Size(342, 84);
            this.darkFrameLayout.TabIndex = 0;

            this.btnSnapDarkFrame.Text = "Snap Dark Frame";
            this.btnSnapDarkFrame.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnSnapDarkFrame.Location = new System.Drawing.Point(8, 8);
            this.btnSnapDarkFrame.Name = "btnSnapDarkFrame";
            this.btnSnapDarkFrame.Size = new System.Drawing.Size(160, 32);
            this.btnSnapDarkFrame.TabIndex = 0;
            this.btnSnapDarkFrame.Click += new System.EventHandler(this.btnSnapDarkFrame_Click);

            this.btnResetDarkFrame.Text = "Reset Dark Frame";
            this.btnResetDarkFrame.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnResetDarkFrame.Location = new System.Drawing.Point(174, 8);
            this.btnResetDarkFrame.Name = "btnResetDarkFrame";
            this.btnResetDarkFrame.Size = new System.Drawing.Size(160, 32);
            this.btnResetDarkFrame.TabIndex = 1;
            this.btnResetDarkFrame.Click += new System.EventHandler(this.btnResetDarkFrame_Click);

            this.labelDarkFrame.Text = "Dark Frame: なし";
            this.labelDarkFrame.AutoSize = true;
            this.labelDarkFrame.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.darkFrameLayout.SetColumnSpan(this.labelDarkFrame, 2);
            this.labelDarkFrame.ForeColor = System.Drawing.Color.DimGray;
            this.labelDarkFrame.Location = new System.Drawing.Point(8, 55);
            this.labelDarkFrame.Name = "labelDarkFrame";
            this.labelDarkFrame.Size = new System.Drawing.Size(90, 12);
            this.labelDarkFrame.TabIndex = 2;

            // labelStatus
            this.labelStatus.Text = "カメラを選択してください";
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(11, 1134);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Padding = new System.Windows.Forms.Padding(4, 8, 4, 8);
            this.labelStatus.MaximumSize = new System.Drawing.Size(345, 0);
            this.labelStatus.Size = new System.Drawing.Size(122, 28);
            this.labelStatus.TabIndex = 7;

            // Form1
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ClientSize = new System.Drawing.Size(1924, 1018);
            this.Controls.Add(this.rootLayout);
            this.MinimumSize = new System.Drawing.Size(894, 535);
            this.Name = "Form1";
            this.Text = "IMX900 HDR";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);

            this.rootLayout.ResumeLayout(false);
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.groupDevice.ResumeLayout(false);
            this.deviceButtons.ResumeLayout(false);
            this.groupCapture.ResumeLayout(false);
            this.captureLayout.ResumeLayout(false);
            this.groupMode.ResumeLayout(false);
            this.groupMode.PerformLayout();
            this.groupCommon.ResumeLayout(false);
            this.commonFlow.ResumeLayout(false);
            this.groupIndividual.ResumeLayout(false);
            this.individualFlow.ResumeLayout(false);
            this.groupDarkFrame.ResumeLayout(false);
            this.darkFrameLayout.ResumeLayout(false);
            this.darkFrameLayout.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
