/*
 * A form that shows a live camera inside mercurylivePanel, with the camera name and a collapsible
 * settings strip beneath it. Construction first reads the last used camera name from the user
 * preferences. ReplaceCameraControl then swaps the designer's placeholder panel for a
 * VideoCaptureControlEx, hooks its SizeChanged and Connected events, and writes the camera name
 * back to the preferences. Size changes run AdjustImageAspectRatio, which keeps the video at a
 * 0.75 height-to-width ratio and grows the outer panel by the same amount. A resize of the outer
 * panel then restacks the checkbox and the settings table below the video.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalroVex.Mercury;
using CalroVex.Utils;
using CalroVex.VideoCapture;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// Camera Widget
    /// </summary>
    public partial class CameraPanel : Form, IImageProvider
    {
        #region TypeDefs

        private delegate void UpdateUiCntrl();

        /// <summary>
        /// Camera name carried between control replacements and written to the "CameraName" user
        /// setting; SaveLayout writes nothing while it is null.
        /// </summary>
        private string _lastCameraName = null;

        #endregion TypeDefs

        #region Constructors

        /// <summary>
        /// Builds only the designer controls: no preferences are read and no video control is
        /// created, so _videoControl stays null and every null-guarded handler does nothing.
        /// </summary>
        public CameraPanel(int placeholder)
        {
            InitializeComponent();
        }

        public CameraPanel(VideoCaptureControlEx videoCaptureControl = null)
        {
            InitializeComponent();

            // Must run before ReplaceCameraControl, because with a null argument the new control
            // is created from _lastCameraName.
            LoadLayout();

            ReplaceCameraControl(videoCaptureControl);

            if (videoCaptureControl != null)
            {
                cameraName.Text = videoCaptureControl.CameraName;
                _lastCameraName = videoCaptureControl.CameraName;
                SaveLayout();
            }
        }

        /// <summary>
        /// Raised by the current control on connection; refreshes the label and stores the
        /// connected camera's name so the next construction starts with it.
        /// </summary>
        private void VideoControlConnected(object sender, EventArgs args)
        {
            cameraName.Text = _videoControl.CameraName;
            _lastCameraName = _videoControl.CameraName;
            SaveLayout();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The VideoCaptureControl that provides/displays the source images.
        /// </summary>
        public VideoCaptureControlEx VideoCaptureControl
        {
            get { return _videoControl; }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// With null, creates a control for _lastCameraName laid out like the placeholder;
        /// otherwise the supplied control is given the placeholder through SetupLivePanel. The
        /// previous control is then unhooked and removed, and the new one is added and subscribed.
        /// Passing the same control twice still leaves one subscription of each handler, because it
        /// is unhooked before it is hooked again.
        /// </summary>
        public void ReplaceCameraControl(VideoCaptureControlEx videoCaptureControl = null)
        {
            var previous = _videoControl;
            _videoControl = videoCaptureControl;

            if (_videoControl == null)
            {
                // Dock, location, size, tab index and anchor are copied from videoControlP so the
                // new control takes the placeholder's spot.
                _videoControl = new VideoCaptureControlEx(_lastCameraName)
                {
                    BorderStyle = BorderStyle.None,
                    Dock = videoControlP.Dock,
                    Location = videoControlP.Location,
                    Name = @"videoControl",
                    Size = videoControlP.Size,
                    TabIndex = videoControlP.TabIndex,
                    Anchor = videoControlP.Anchor
                };
            }
            else
            {
                _videoControl.SetupLivePanel(videoControlP);
            }

            // The placeholder, or the control that an earlier call put there, comes out and the
            // live control takes its place in the same panel.
            mercurylivePanel.Controls.Remove(videoControlP);
            if (previous != null)
            {
                mercurylivePanel.Controls.Remove(previous);
                // Unhooking keeps a replaced control from still rewriting the label and the
                // preferences, or from resizing this panel.
                previous.SizeChanged -= VideoControlSizeChanged;
                previous.Connected -= VideoControlConnected;
            }
            mercurylivePanel.Controls.Add(_videoControl);

            cameraName.Text = _videoControl.CameraName;
            _lastCameraName = _videoControl.CameraName;
            SaveLayout();

            _videoControl.SizeChanged += VideoControlSizeChanged;
            _videoControl.Connected += VideoControlConnected;
        }

        public Panel DisplayPanel
        {
            get { return mercurylivePanel; }
        }

        /// <summary>
        /// Example: width 640 gives a desired height of 480; at a height of 400 the difference of
        /// 80 exceeds 40, so the video becomes 480 high and the outer panel grows by 80. At a
        /// height of 460 the difference of 20 is left alone. Setting Size raises SizeChanged, which
        /// calls back here, so _adjusting stops the re-entry.
        /// </summary>
        private void AdjustImageAspectRatio()
        {
            if (_videoControl != null && _videoControl.Visible && !_adjusting)
            {
                _adjusting = true;
                var desiredHeight = (int)(_videoControl.Width * AspectRatio);
                var difference = desiredHeight - _videoControl.Height;
                if (Math.Abs(difference) > Threshold && desiredHeight > Threshold)
                {
                    _videoControl.Size = new Size(_videoControl.Width, desiredHeight);
                    mercurylivePanel.Size = new Size(mercurylivePanel.Width, mercurylivePanel.Height + difference);
                }

                // The settings table follows the video's width so the two stay aligned.
                if (_videoControl.Width != panelCameraSettings.Width)
                {
                    panelCameraSettings.Size = new Size(_videoControl.Width, panelCameraSettings.Height);
                }
                _adjusting = false;
            }
        }

        private void VideoControlSizeChanged(object sender, EventArgs e)
        {
            AdjustImageAspectRatio();
        }

        /// <summary>
        /// Sizes the form to the bounding box of its visible children plus 3 pixels; e.g. one child
        /// at (10,20) sized 100x50 gives right 110 and bottom 70, so the form becomes 113x73.
        /// </summary>
        protected virtual void SetGroupSize()
        {
            var groupSize = new Point(0, 0);
            foreach (Control ctrl in Controls)
            {
                if (ctrl.Visible)
                {
                    var right = ctrl.Location.X + ctrl.Size.Width;
                    var bottom = ctrl.Location.Y + ctrl.Size.Height;
                    if (groupSize.X < right)
                        groupSize.X = right;

                    if (groupSize.Y < bottom)
                        groupSize.Y = bottom;
                }
            }
            groupSize.Offset(3, 3);
            Size = new Size(groupSize);
        }

        protected void Initialize()
        {
            SetGroupSize();
            cameraName.Text = String.Empty;
            ShowPanels();
        }

        /// <summary>
        /// Always true, so ShowStoredData behaves exactly like ShowLiveData.
        /// </summary>
        public bool IsLiveData { get { return true; } }

        public void ShowLiveData()
        {
            ShowPanels();
        }

        public void ShowStoredData()
        {
            if (IsLiveData)
                ShowPanels();
        }

        /// <summary>
        /// Null while no video control exists.
        /// </summary>
        public Image CaptureImage
        {
            get
            {
                return _videoControl?.Image;
            }
        }

        /// <summary>
        /// The value is kept here and forwarded to the control only if one exists at the time it is
        /// set.
        /// </summary>
        public bool CaptureEnabled
        {
            get { return _captureOn; }
            set
            {
                _captureOn = value;
                if (_videoControl != null)
                    _videoControl.CaptureOn = _captureOn;
            }
        }

        private void SelectDeviceButtonClick(object sender, EventArgs e)
        {
            if (_videoControl != null)
                _videoControl.SelectCamera();
        }

        private void CameraSettingsButtonClick(object sender, EventArgs e)
        {
            if (_videoControl != null)
                _videoControl.ShowCameraProperties();
        }

        private void ShowPanels()
        {
        }

        protected void DisposeMain(bool disposing)
        {
            if (disposing)
            {
            }
        }

        #endregion Functions

        /// <summary>
        /// The height is read before the visibility flips. Example: a 60-pixel table gives +60 when
        /// checked and -60 when unchecked. BeginInvoke defers the visibility change until after
        /// this handler returns, while the outer panel is resized at once.
        /// </summary>
        private void CheckBoxShowSettingsCheckedChanged(object sender, EventArgs e)
        {
            var verticalChange = (checkBoxShowSettings.Checked ? 1 : -1) * panelCameraSettings.Height;
            panelCameraSettings.BeginInvoke(new MethodInvoker(() =>
            {
                panelCameraSettings.Visible = checkBoxShowSettings.Checked;
            }));
            mercurylivePanel.Size = new Size(mercurylivePanel.Width, mercurylivePanel.Height + verticalChange);
        }

        /// <summary>
        /// Stacks the checkbox 5 pixels under the video and the table 5 pixels under the checkbox;
        /// e.g. a video at Y 0 and 480 high puts the checkbox at 485, and a 20-pixel checkbox puts
        /// the table at 510.
        /// </summary>
        private void OnVideoPanelSizeChanged(object sender, EventArgs e)
        {
            if (_videoControl != null)
            {
                checkBoxShowSettings.Location = new Point(checkBoxShowSettings.Location.X, _videoControl.Location.Y + _videoControl.Height + 5);
                panelCameraSettings.Location = new Point(panelCameraSettings.Location.X, checkBoxShowSettings.Location.Y + checkBoxShowSettings.Height + 5);
            }
        }

        #region Camera Switching Menu Related

        public void SaveLayout()
        {
            if (_lastCameraName != null)
                MainApp.App.Prefs.SetUserSetting("CameraName", _lastCameraName);
        }

        /// <summary>
        /// A missing or empty setting becomes an empty string, so a control created afterwards is
        /// never given a null name.
        /// </summary>
        protected void LoadLayout()
        {
            var prefs = MainApp.App.Prefs;

            _lastCameraName = (string)prefs.GetUserSetting("CameraName");
            if (string.IsNullOrEmpty(_lastCameraName))
                _lastCameraName = string.Empty;
        }

        #endregion Camera Switching Menu Related


        /// <summary>
        /// Hidden controls are skipped by AdjustImageAspectRatio, so the ratio is rechecked when
        /// the panel becomes visible again.
        /// </summary>
        private void OnVisibleChanged(object sender, EventArgs e)
        {
            if (sender is Panel && (sender as Panel).Visible)
                AdjustImageAspectRatio();
        }

        #region IImageProvider Implementation

        public Panel ImageControlPanel
        {
            get { return DisplayPanel; }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Height per unit of width.
        /// </summary>
        private const float AspectRatio = 0.75f;
        /// <summary>
        /// Also used as the form's Name in InitializeComponent.
        /// </summary>
        public const string KeyStr = @"CameraPanel";
        /// <summary>
        /// Pixels: both the smallest height difference that triggers a resize and the smallest
        /// height that may be applied.
        /// </summary>
        private const int Threshold = 40;

        #endregion Constants

        #region Private Fields

        private VideoCaptureControlEx _videoControl;
        private bool _captureOn = false;
        /// <summary>
        /// True while AdjustImageAspectRatio is running, to block re-entry through SizeChanged.
        /// </summary>
        private bool _adjusting;

        #endregion Private Fields

        #region Others

        /// <summary>
        /// The designer components are disposed first, then DisposeMain runs, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            DisposeMain(disposing);
            base.Dispose(disposing);
        }

        #endregion Others
    }
}
