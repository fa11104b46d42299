/*
 * Tests the example instrument's camera panel, the default views of its experiment and calibration
 * documents, the view-settings serialization, the Mercury variables, and the instrument's command
 * proxy. Each test builds a new ExampleHost in a GUID-named temp folder; the camera tests also
 * share the app's user preferences and VideoCaptureControlEx's static CameraToSelect, so they set
 * and reset these themselves. Layout checks depend on Pump, which gives deferred window messages
 * time to run before later assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Example;
using CalroVex.Mercury.General.Transformations;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.ThermalCommon;
using CalroVex.Utils;
using CalroVex.VideoCapture;
using Xunit;

namespace CalroVex.Mercury.General.Tests
{
    // J25 camera panel, J26 experiment and calibration documents, J27 Mercury variables, J28 script control proxy.
    public class UiAndResourcesTests
    {
        private static ExampleHost NewHost() => ExampleHost.Create(Path.Combine(Path.GetTempPath(), "ui-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// Controls.Find searches all descendants; Single makes the test fail unless exactly one
        /// control has the name.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

        /// <summary>
        /// Processes pending window messages ten times, 20 ms apart (about 200 ms), so deferred
        /// layout and visibility changes apply before the next assertion.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void CameraPanelShowsTheInstrumentsCameraWithItsLayoutAndKeepsTheAspectRatio()
        {
            var host = NewHost();
            Assert.True(host.Instrument.Connect());
            MainApp.App.Prefs.SetUserSetting("CameraName", "USB Cam 2");
            Panel panel = host.Instrument.ImageControlPanel;
            // The instrument hands out one panel instance, not a new one per call.
            Assert.Same(panel, host.Instrument.ImageControlPanel);
            var form = (CameraPanel)panel.FindForm();
            form.Show();
            Pump();

            // The layout, texts and tool tips come from CameraPanel.resx.
            var video = form.VideoCaptureControl;
            var check = Find<CheckBox>(panel, "checkBoxShowSettings");
            var settings = Find<TableLayoutPanel>(panel, "panelCameraSettings");
            var select = Find<Button>(panel, "buttonSelectCamera");
            Assert.Equal("Camera", form.Text);
            Assert.Equal("Show camera settings", check.Text);
            Assert.Equal("Camera Settings", Find<Button>(panel, "buttonConfigureCamera").Text);
            Assert.Equal("Choose the camera that shows the sample", ((ToolTip)form.GetType().GetField("toolTip1", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form)).GetToolTip(select));
            Assert.Same(panel, video.Parent);
            Assert.Equal(new System.Drawing.Rectangle(0, 0, 480, 360), video.Bounds);
            Assert.True(settings.Visible);
            // The captured image matches the 480×360 video control.
            Assert.Equal(new System.Drawing.Size(480, 360), host.Instrument.CaptureImage.Size);
            Assert.Equal("USB Cam 2", MainApp.App.Prefs.GetUserSetting("CameraName")); // the instrument's unnamed camera keeps it

            // Widening the picture keeps height = 0.75 × width and grows the panel by the same amount; the check box
            // and the settings follow below it.
            int height = panel.Height;
            // 640 wide gives height 480 (0.75 × 640), 120 more than the 360 before, so the panel
            // grows by 120 and the check box sits at 485, a 5-pixel gap below the picture.
            video.Width = 640;
            Assert.Equal(480, video.Height);
            Assert.Equal(height + 120, panel.Height);
            Assert.Equal(485, check.Top);
            Assert.Equal(check.Bottom + 5, settings.Top);
            Assert.Equal(640, settings.Width);
            Pump();
            height = panel.Height;
            // A further widening to 680 leaves the height at 480 and the panel height unchanged.
            video.Width = 680;
            Assert.Equal(480, video.Height);
            Assert.Equal(height, panel.Height);

            // The check box hides the settings (after the resize) and shrinks the panel by their height, and back.
            Pump();
            height = panel.Height;
            // The panel shrinks as soon as the box is unchecked, but the settings become hidden
            // only after pending messages are pumped.
            check.Checked = false;
            Assert.Equal(height - settings.Height, panel.Height);
            Pump();
            Assert.False(settings.Visible);
            check.Checked = true;
            Pump();
            Assert.True(settings.Visible);
            Assert.Equal(height, panel.Height);
            form.Close();
        }

        [Fact]
        public void CameraPanelRemembersTheSelectedCameraInThePrefs()
        {
            NewHost();
            // CameraToSelect is static: null makes the select button keep the current camera, and
            // a name makes it pick that camera. It is reset to null at the end so other tests
            // start clean.
            VideoCaptureControlEx.CameraToSelect = null;
            Assert.Equal("", new CameraPanel().VideoCaptureControl.CameraName);

            MainApp.App.Prefs.SetUserSetting("CameraName", "USB Cam 2");
            var form = new CameraPanel();
            form.Show();
            Assert.Equal("USB Cam 2", form.VideoCaptureControl.CameraName);
            Assert.Equal("USB Cam 2", Find<Label>(form, "cameraName").Text);

            // With no camera to select, the click leaves the saved preference as it was.
            Find<Button>(form, "buttonSelectCamera").PerformClick();
            Assert.Equal("USB Cam 2", MainApp.App.Prefs.GetUserSetting("CameraName"));
            VideoCaptureControlEx.CameraToSelect = "USB Cam 3";
            Find<Button>(form, "buttonSelectCamera").PerformClick();
            Assert.Equal("USB Cam 3", MainApp.App.Prefs.GetUserSetting("CameraName"));
            Assert.Equal("USB Cam 3", Find<Label>(form, "cameraName").Text);
            // The configure button opens the camera's property dialog once, as the PropertiesShown
            // counter records.
            Find<Button>(form, "buttonConfigureCamera").PerformClick();
            Assert.Equal(1, form.VideoCaptureControl.PropertiesShown);
            VideoCaptureControlEx.CameraToSelect = null;
            form.Close();

            // A panel built without a video control captures nothing rather than failing.
            var bare = new CameraPanel(0);
            // The int constructor builds a panel without a video control; enabling capture on it
            // gives a null image.
            bare.CaptureEnabled = true;
            Assert.Null(bare.CaptureImage);
        }

        [Fact]
        public void DocumentsHoldTheirDefaultViewsFromTheUiHandlersFactory()
        {
            var host = NewHost();
            // Requesting the UI opens an experiments document and makes it the app's active
            // document.
            host.Instrument.GetUIRequest();
            var experiments = Assert.IsType<MercuryExperimentsDoc>(((IDocViewApp)MainApp.App).ActiveDoc);
            Assert.IsType<MercuryExperimentsViewSettings>(Assert.Single(experiments.Views));
            Assert.Same(experiments.Views[0], experiments.ActiveView);

            var calibration = new MercuryCalibrationDoc(host.Instrument);
            Assert.IsType<MercuryCalibrationViewSettings>(Assert.Single(calibration.Views));
            Assert.Same(calibration.Views[0], calibration.ActiveView);
            Assert.True(calibration.HideSingleTab);
        }

        [Fact]
        public void ViewSettingsRoundTripAndRefuseEachOthersData()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            new MercuryExperimentsViewSettings().FastWrite(writer, null);
            new MercuryCalibrationViewSettings().FastWrite(writer, null);
            stream.Position = 0;
            var reader = new BinaryReader(stream);

            // Reading experiments data as calibration settings fails and leaves the stream at 0,
            // so the right reader can start over. The reads must follow the write order for each
            // to succeed.
            Assert.False(new MercuryCalibrationViewSettings().FastRead(reader, null, null));
            Assert.Equal(0, stream.Position);
            Assert.True(new MercuryExperimentsViewSettings().FastRead(reader, null, null));
            Assert.False(new MercuryExperimentsViewSettings().FastRead(reader, null, null));
            Assert.True(new MercuryCalibrationViewSettings().FastRead(reader, null, null));
            Assert.Equal(stream.Length, stream.Position);
        }

        /// <summary>
        /// A subclass that adds nothing, so the test can observe the base class defaults.
        /// </summary>
        private class PlainAssociations : MercuryVariableAssociations
        {
            public PlainAssociations(int signal) : base(signal) { }
        }

        [Fact]
        public void VariablesLoadFromTheEmbeddedFileAndNameMissingVariables()
        {
            var host = NewHost();
            Variable weight = VariablesManager.Instance.FindVariable(ThermalVariableConstants.Weight);
            Assert.Equal("Weight", weight.Name);
            Assert.Equal("mg", weight.Units);
            Assert.Equal("°C", VariablesManager.Instance.FindVariable(VariableConstants.Temperature).Units);
            Assert.Null(VariablesManager.Instance.FindVariable(Guid.NewGuid()));

            Assert.True(host.Instrument.Connect());
            var results = host.LoadResults(host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1"));
            // HasVariables is false because one variable is missing. The text lists each missing
            // one by name, or as UNKNOWN for an unregistered id; Temperature is present in the
            // run, so it is not listed.
            Assert.False(MercuryTransformationBase.HasVariables(results, new List<Guid> { VariableConstants.Temperature, ThermalVariableConstants.Weight, Guid.NewGuid() }, 0, out StringBuilder text));
            var lines = text.ToString().Split('\n').Select(l => l.Trim()).ToList();
            // The first line of the text is skipped; only the missing-variable lines after it are
            // compared.
            Assert.Equal(new[] { "Weight", "UNKNOWN" }, lines.Skip(1));

            var associations = new PlainAssociations(7);
            Assert.Equal(MercuryNodeRole.Internal, associations.Node);
            Assert.False(associations.NormalUserPermitted || associations.IsRequired || associations.IsModulation || associations.IsRaw || associations.IsServiceDiagnostic);
            Assert.Empty(associations.CalibrationTypes);
            Assert.Empty(associations.InstrumentTypes);
        }

        [Fact]
        public void CommandProxyAnswersForTheInstrument()
        {
            var host = NewHost();
            // Before connecting, the proxy reports offline and Equilibrate returns false, well
            // within a second, instead of waiting out the hour.
            var proxy = Assert.IsType<TriosMercuryCommonInstrument.MercuryInstrRunProxy>(host.Instrument.command_proxy);
            Assert.IsAssignableFrom<ILimitsPool>(host.Instrument.limits_proxy);
            Assert.False(proxy.IsOnline);
            var watch = Stopwatch.StartNew();
            Assert.False(proxy.Equilibrate(1, TimeUnits.Hours));
            Assert.True(watch.ElapsedMilliseconds < 1000);

            Assert.True(host.Instrument.Connect());
            Assert.True(proxy.IsOnline);
            watch.Restart();
            // Online, 0.005 minutes is 300 ms, so the call must wait about that long; the range
            // allows 10 ms early and slow machines up to 3 s.
            Assert.True(proxy.Equilibrate(0.005, TimeUnits.Minutes));
            Assert.InRange(watch.ElapsedMilliseconds, 290, 3000);
        }
    }
}
