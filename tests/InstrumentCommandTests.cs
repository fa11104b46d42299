/*
 * Drives the example instrument through ribbon commands, sequence control and the status bar, and
 * asserts what it changes in the example host and the shared application. Each test builds a fresh
 * host in a temp folder, connected unless asked otherwise. Tweak hands TweakMenuItem a menu item
 * preset to the opposite of the expected state, so the assertion proves the instrument set it. Cmd
 * routes a command through HandleCmd, and WaitFor polls for effects that finish after a call
 * returns. App and Labels read global application state that every test shares.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Example;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryDeviceSupport;
using CalroVex.Utils;
using Prism.Regions;
using Prism.Unity;
using RequestCenter;
using Xunit;

namespace CalroVex.Mercury.General.Tests
{
    // J9 ribbon commands, J10 sequence control, J11 status bar and node errors, on the example's instrument.
    public class InstrumentCommandTests
    {
        /// <summary>
        /// offline is passed through to ExampleHost.Create. With offline set, no status bar items
        /// are built later.
        /// </summary>
        private static ExampleHost Host(bool connect = true, bool offline = false)
        {
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "mercury-cmd-" + Guid.NewGuid().ToString("N")), offline);
            if (connect)
                Assert.True(host.Instrument.Connect());
            return host;
        }

        private static MainApplication App => (MainApplication)MainApp.App;

        /// <summary>
        /// Tests pass a preset opposite to the expected result, so an unchanged item would fail the
        /// assertion. TweakMenuItem must also return true, meaning the instrument handled this
        /// command.
        /// </summary>
        private static MenuItemWrapper Tweak(ExampleHost host, string cmd, bool preset)
        {
            var mi = new MenuItemWrapper(cmd) { Enabled = preset, Visible = preset };
            Assert.True(host.Instrument.TweakMenuItem(mi));
            return mi;
        }

        /// <summary>
        /// parameter carries the command argument, for example the options page. check sets the
        /// item's Checked state, which DebugViewMode reads.
        /// </summary>
        private static bool Cmd(ExampleHost host, string cmd, string parameter = null, bool check = false)
        {
            return host.Instrument.HandleCmd(new MenuItemWrapper(cmd, parameter) { Checked = check });
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for at most 10 s, then asserts once more so that a timeout fails
            // on the condition's final value.
            while (!condition() && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        // ---- J9 ribbon commands ----

        [Fact]
        public void RibbonStartsAndStopsARunFromTheCurrentTest()
        {
            var host = Host();
            var procedure = ExampleHost.CalibrationProcedure();
            host.CreateTest(procedure, "Indium", "run1");
            Assert.True(Tweak(host, "ControlStart", false).Enabled);
            Assert.False(Tweak(host, "ControlStop", true).Enabled);
            Assert.Equal("Online", Tweak(host, "ConnectInstrumentChunk", true).Text);
            // Commands the instrument does not own are left to others and return false.
            Assert.False(host.Instrument.TweakMenuItem(new MenuItemWrapper("FileOpen")));

            Assert.True(Cmd(host, "ControlStart"));
            // Starting goes through the execution service, which records the instrument as its
            // starter.
            Assert.Same(host.Instrument, host.Execution.StartedBy);
            Assert.True(Tweak(host, "ControlStop", false).Enabled);
            Assert.True(Cmd(host, "ControlStop"));
            Assert.True(host.Execution.StopRequested);

            // The instrument ends the run it was asked to start.
            host.Execution.RaiseProcedureStart(procedure, false);
            foreach (var record in host.Device.Cortex.RunProcedure(procedure))
                host.Execution.RaiseNewRecord(record);
            host.FinishRun();
            Assert.True(File.Exists(host.Tests.Current.AbsoluteFilePath));
        }

        [Fact]
        public void RibbonTweaksFollowUserLevelAutosamplerAndRunStatus()
        {
            var host = Host(connect: false);
            Assert.False(Tweak(host, "AutoCalTestButton", true).Visible);
            // AutoCalTestButton is shown only at the Developer user level.
            host.Instrument.UserLevel = UserLevels.Developer;
            Assert.True(Tweak(host, "AutoCalTestButton", false).Visible);

            Assert.True(Tweak(host, "TrayConfigButton", false).Enabled);
            Assert.True(Tweak(host, "TrayConfigChunk", false).Visible);
            // With the autosampler offline, the tray button is disabled and its chunk hidden.
            host.Device.AutoSampler.IsOnline = false;
            Assert.False(Tweak(host, "TrayConfigButton", true).Enabled);
            Assert.False(Tweak(host, "TrayConfigChunk", true).Visible);

            Assert.True(Tweak(host, "InstrumentShutdown", false).Enabled);
            // While a test is running, shutdown is disabled.
            host.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Test;
            Assert.False(Tweak(host, "InstrumentShutdown", true).Enabled);
        }

        [Fact]
        public void ControlStartAsksWhenATemplatePathIsInvalid()
        {
            var host = Host(connect: false);
            var test = host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            test.Templates.ApplyReportTemplate = true;
            test.Templates.ReportTemplatePath = Path.Combine(host.Folder, "missing.rpt");
            // The missing report template raises one question. With the default answer the run is
            // not started, yet the command still counts as handled.
            Assert.True(Cmd(host, "ControlStart"));
            Assert.Single(host.Application.PostedMessages);
            Assert.False(host.Execution.Started);

            // Answering yes starts the run despite the invalid path, after a second message.
            host.Application.YesNoAnswer = true;
            Assert.True(Cmd(host, "ControlStart"));
            Assert.Equal(2, host.Application.PostedMessages.Count);
            Assert.True(host.Execution.Started);
        }

        [Fact]
        public void DebugViewModeSwapsTheRegionsViews()
        {
            var host = Host(connect: false);
            var regions = (RegionManager)host.Bootstrapper.Container.TryResolve<IRegionManager>();
            // Checked switches the status and running-table regions to their debug views.
            // Unchecked restores the status view and shows the debug form.
            Assert.True(Cmd(host, "DebugViewMode", check: true));
            Assert.Equal("DebugStatusView", regions.CurrentViews["StatusRegion"]);
            Assert.Equal("MultiDscRunningTableView", regions.CurrentViews["RunningTableRegion"]);

            Assert.True(Cmd(host, "DebugViewMode"));
            Assert.Equal("StatusView", regions.CurrentViews["StatusRegion"]);
            Assert.Equal("DebugFormView", regions.CurrentViews["FormRegion"]);
            // All 11 navigations across both switches are counted.
            Assert.Equal(11, regions.Navigations.Count);
        }

        [Fact]
        public void ToolsTrayPreweighAndShutdownReachTheApplication()
        {
            var host = Host();
            // While connected, the options command is refused.
            Assert.False(Cmd(host, "ToolsOptions", "OptionsInformation"));
            host.Device.Disconnect();
            // Even when disconnected, only the OptionsInformation parameter is accepted, and only
            // that call reaches App.Commands.
            Assert.False(Cmd(host, "ToolsOptions", "Other"));
            Assert.True(Cmd(host, "ToolsOptions", "OptionsInformation"));
            Assert.Equal(new[] { "ToolsOptions" }, App.Commands);

            Assert.True(Cmd(host, "TrayConfigButton"));
            Assert.Equal(1, host.Application.TrayConfigDisplayCount);
            Assert.True(Cmd(host, "PreweighButton"));
            Assert.Equal(CalroVex.MercuryCommonApplicationService.TarePreweigh.SinglePreweigh, host.Application.TarePreweighShown);

            // Answering No leaves the instrument running and the application open. Yes shuts the
            // cortex down and asks the application to close.
            host.Application.MessageBoxAnswer = DialogResult.No;
            Assert.True(Cmd(host, "InstrumentShutdown"));
            Assert.False(host.Device.Cortex.IsShutDown || host.Application.CloseRequested);
            host.Application.MessageBoxAnswer = DialogResult.Yes;
            Assert.True(Cmd(host, "InstrumentShutdown"));
            Assert.True(host.Device.Cortex.IsShutDown && host.Application.CloseRequested);
        }

        private static void SelectRun(ExampleHost host, MercuryProcedureType type, Guid guid)
        {
            var test = host.Tests.CreateNew(null);
            test.TestType = type;
            test.AutoCalibrationGuid = guid;
            // The preamble comes from the test, so the selected doc carries the test's procedure
            // type and auto-cal GUID.
            var results = new ExampleResultsFile { ProcedurePreamble = (MercuryProcedurePreamble)host.Instrument.ProcedurePreambleFromTest(test) };
            App.DocumentManager.Selected.Add(new ResultsDoc(results, host.Instrument));
        }

        private static string AutoCalRefusal(ExampleHost host, params (MercuryProcedureType Type, Guid Guid)[] runs)
        {
            foreach (var run in runs)
                SelectRun(host, run.Type, run.Guid);
            // Old messages are cleared first and the selection afterwards, so each call judges
            // only its own runs and sees exactly one error message.
            host.Application.PostedMessages.Clear();
            Assert.True(Cmd(host, "AutoCalTestButton"));
            App.DocumentManager.Selected.Clear();
            Assert.Equal("Error", host.Application.PostedMessages.Single().Title);
            return host.Application.PostedMessages.Single().Text;
        }

        [Fact]
        public void AutoCalTestCalibratesOrValidatesFromTheSelectedRuns()
        {
            var host = Host(connect: false);
            var notices = (CalroVex.MercuryCommonNotificationService.NotificationService)host.Bootstrapper.NotificationService;
            Guid guid = Guid.NewGuid();
            // Two calibration runs sharing one GUID are calibrated together, and no message is
            // posted.
            SelectRun(host, MercuryProcedureType.TempCalKCell, guid);
            SelectRun(host, MercuryProcedureType.TempCalKCell, guid);
            Assert.True(Cmd(host, "AutoCalTestButton"));
            Assert.Empty(host.Application.PostedMessages);
            Assert.Contains(notices.Messages, m => m.Message == "Calibrated from 2 runs");

            App.DocumentManager.Selected.Clear();
            // A validation-type run on its own is validated instead.
            SelectRun(host, MercuryProcedureType.MidRangeDSC_Validation, guid);
            Assert.True(Cmd(host, "AutoCalTestButton"));
            Assert.Contains(notices.Messages, m => m.Message == "Validated from 1 runs");
        }

        [Fact]
        public void AutoCalTestRefusesMixedOrUnsupportedSelections()
        {
            var host = Host(connect: false);
            Guid guid = Guid.NewGuid();
            var cal = MercuryProcedureType.TempCalKCell;
            Assert.Equal("No result files are selected", AutoCalRefusal(host));
            // A run with an empty GUID is refused.
            Assert.StartsWith("Selected doc had an empty autocal GUID", AutoCalRefusal(host, (cal, Guid.Empty)));
            // Calibration runs under different GUIDs are refused.
            Assert.StartsWith("Result doc had a different autocal GUID", AutoCalRefusal(host, (cal, guid), (cal, Guid.NewGuid())));
            // Mixed procedure types are refused before the GUIDs are compared.
            Assert.StartsWith("Selected Files Procedure Types do not match", AutoCalRefusal(host, (cal, guid), (MercuryProcedureType.CommonDSCParameter, Guid.NewGuid())));
            // ThermalLag gets its own refusal.
            Assert.StartsWith("Cannot perform autocal", AutoCalRefusal(host, (MercuryProcedureType.ThermalLag, Guid.Empty)));
            // The selection holds an experiments doc rather than a results doc, so the cast to
            // IResults fails.
            App.DocumentManager.Selected.Add(App.ActiveDoc = new MercuryExperimentsDoc(host.Instrument));
            Assert.StartsWith("Selected doc was null when casting to IResults", AutoCalRefusal(host));
        }

        // ---- J10 sequence control ----

        [Fact]
        public void PauseRequestHoldsOneContinuationAndResumeRequestResumes()
        {
            var host = Host();
            var test = host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            var requests = RequestCenter.RequestCenter.Manager;
            // A pause request holds back exactly one continuation; the call after it passes again.
            Assert.True(host.Instrument.ContinueSequence(test));
            Assert.True(requests.Send(new Request("PauseSequence")));
            Assert.False(host.Instrument.ContinueSequence(test));
            Assert.True(host.Instrument.ContinueSequence(test));

            Assert.True(requests.Send(new Request("ResumeSequence")));
            Assert.True(host.Execution.SequenceResumed);
            // The StopSequence request is not accepted and returns false.
            Assert.False(requests.Send(new Request("StopSequence")));
        }

        [Fact]
        public void ContinueSequenceRefusesAnExistingRunFile()
        {
            var host = Host();
            var test = host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            // Any file already at the run's path, even an empty one, makes ContinueSequence
            // refuse.
            File.WriteAllText(test.AbsoluteFilePath, "");
            // The notice list is cleared under a lock, because the refusal's follow-up work is
            // only awaited afterwards through WaitFor.
            lock (MainAppNotify.Notices) MainAppNotify.Notices.Clear();
            Assert.False(host.Instrument.ContinueSequence(test));
            // The sequence is marked not resumed only after ContinueSequence has returned, so the
            // test polls for it.
            WaitFor(() => host.Execution.SequenceResumed == false);
            Assert.Equal(MercuryTestStatus.Incomplete, test.Status);
            // The refusal is shown as a dialog notice naming the existing file.
            var notice = MainAppNotify.Notices.Single(n => n.Dialog);
            Assert.Contains(test.AbsoluteFilePath, notice.Message);
        }

        [Fact]
        public void InitialTemperatureSegmentPausesTheAutosamplerUntilDismissed()
        {
            var host = Host();
            var test = host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            var segment = new AutosamplerSegment();
            // Starting the segment makes it the one the instrument pauses.
            host.Execution.RaiseSegmentStart(segment);
            lock (TAMessageBox.Shown) TAMessageBox.Shown.Clear();
            host.Instrument.InitialTemperatureSegmentEncountered(test);
            // The instrument shows a message box and then reports the dismissal for this test to
            // execution; both happen after the call returns.
            WaitFor(() => host.Execution.InitialTemperatureDismissedFor == test);
            Assert.True(segment.IsPaused);
            Assert.Equal("Initial temperature segment", TAMessageBox.Shown.Single().Caption);
        }

        [Fact]
        public void StopTestStopsTheTestOrOnErrorTheSequence()
        {
            var host = Host(connect: false);
            host.Execution.RaiseAboutToStartTest(host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1"));
            // stopOnError asks the execution service to stop the whole sequence, not the test, and
            // returns false.
            Assert.False(host.Instrument.StopTest(stopOnError: true));
            Assert.True(host.Execution.SequenceStopRequested);
            Assert.False(host.Execution.StopRequested);
            // Without stopOnError, only the test is stopped and true is returned.
            Assert.True(host.Instrument.StopTest());
            Assert.True(host.Execution.StopRequested);
        }

        // ---- J11 status bar and node errors ----

        private static IStatusBarLabel[] Labels => App.StatusBarItems.Cast<IStatusBarLabel>().ToArray();

        [Fact]
        public void StatusBarShowsNodesAndFollowsTheInstrument()
        {
            var host = Host();
            // The first UI request activates an experiments doc and builds the status labels.
            host.Instrument.GetUIRequest();
            Assert.IsType<MercuryExperimentsDoc>(App.ActiveDoc);
            var labels = Labels;
            // The labels are, in order, run status, end status, then the Cortex, Transducer and
            // Autosampler nodes, with "Ready:" last.
            Assert.Equal(new[] { "Run Status:Idle", "End Status:InProgress", "Cortex", "Transducer", "Autosampler" }, labels.Take(5).Select(l => l.Text));
            Assert.Equal("Ready:", labels.Last().Text);
            Assert.All(labels.Skip(2).Take(3), l => Assert.Equal("nav_plain_green", l.Image.Tag));
            Assert.Single(labels[2].ContextMenu.MenuItems);

            // Node images follow device state live: red when not ready or when an error is logged,
            // blue-inactive and hidden when offline.
            host.Device.Transducer.IsReadyForExperiment = false;
            Assert.Equal("nav_plain_red", labels[3].Image.Tag);
            host.Device.AutoSampler.IsOnline = false;
            Assert.Equal("nav_plain_blue_inactive", labels[4].Image.Tag);
            Assert.False(labels[4].Visible);
            host.Device.Cortex.AddError(new MercurySyslogNotificationStatus(host.Device) { Level = SystemLogLevelEnum.Error, Message = "Furnace fault" });
            Assert.Equal("nav_plain_red", labels[2].Image.Tag);

            // The status texts follow the cortex, showing "Complete" for Completed and "Pre-test"
            // for PreTest.
            host.Device.Cortex.ProcedureEndStatus = MercuryProcedureEndStatus.Completed;
            host.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.PreTest;
            Assert.Equal("End Status:Complete", labels[1].Text);
            Assert.Equal("Run Status:Pre-test", labels[0].Text);

            Assert.Equal(new object[] { "Platform errors", "Error:Furnace fault" }, ErrorList(labels[2]));

            // ApplicationInitialized is still false after the first UI request and is set by the
            // second.
            Assert.False(host.Application.ApplicationInitialized);
            host.Instrument.GetUIRequest();
            Assert.True(host.Application.ApplicationInitialized);
        }

        // The node's "Show errors..." window: its title and lines; then it is closed.
        private static object[] ErrorList(IStatusBarLabel label)
        {
            // Clicks the first context item, takes the newest open form, reads its title and list
            // box lines, then closes it so the next call finds its own form.
            label.ContextMenu.MenuItems[0].PerformClick();
            var form = Application.OpenForms.Cast<Form>().Last();
            Assert.True(form.Visible);
            var lines = new object[] { form.Text }.Concat(form.Controls.OfType<ListBox>().Single().Items.Cast<object>()).ToArray();
            form.Close();
            return lines;
        }

        [Fact]
        public void StatusBarOnlineOnlyGoesToTheRunningDocAndListsNotReadyNodes()
        {
            // An offline host still activates a doc but adds no status bar items.
            Host(connect: false, offline: true).Instrument.GetUIRequest();
            Assert.IsType<MercuryExperimentsDoc>(App.ActiveDoc);
            Assert.Empty(App.StatusBarItems);

            var host = Host(connect: false);
            host.Instrument.UserLevel = UserLevels.Developer;
            // A test about to start plus a set RunningDoc make the UI request go to the running
            // doc through GotoActiveDocument.
            host.Execution.RaiseAboutToStartTest(host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1"));
            App.RunningDoc = new MercuryExperimentsDoc(host.Instrument);
            host.Device.Transducer.IsReadyForExperiment = false;
            host.Device.Cortex.AddError(new MercurySyslogNotificationStatus(host.Device) { Level = SystemLogLevelEnum.Error, Message = "Furnace fault" });
            host.Instrument.GetUIRequest();
            Assert.Same(App.RunningDoc, App.ActiveDoc);
            Assert.Equal("nav_plain_red", Labels[2].Image.Tag); // online and ready, but with an active error
            Assert.Contains("GotoActiveDocument", App.Commands);
            // Here the Cortex node's context menu holds two items.
            Assert.Equal(2, Labels[2].ContextMenu.MenuItems.Count);
            Assert.Equal("nav_plain_red", Labels[3].Image.Tag);
            // The transducer's list says it is not ready. The autosampler's list reports "None
            // found" when it has nothing to show.
            Assert.Equal(new object[] { "ControlLink errors", "Instrument not ready" }, ErrorList(Labels[3]));
            Assert.Equal(new object[] { "Internal errors", "None found" }, ErrorList(Labels[4]));

            // A temperature signal update is published to the notification center under
            // II_CURRENTTEMPERATURE as the text "120".
            host.Device.Cortex.SetSignals(new System.Collections.Generic.Dictionary<int, double> { { SimulatedMercuryInstrument.TemperatureSignal, 120 } });
            Assert.Equal("120", TANotificationCenter.NotificationCenter.Manager.Last["II_CURRENTTEMPERATURE"].info["current_temperature"]);
        }
    }
}
