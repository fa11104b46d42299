/*
 * Runs xUnit tests against an ExampleHost whose instrument is connected. The tests cover history
 * open and copy, sending a results file to the test queue, sequence automation, how the instrument
 * describes itself, contexts and closing documents, the end-of-file task, notifications and syslog
 * statuses, camera attachments, and loading the syslog message database. All tests share static
 * state: the application from MainApp.App, the TAMessageBox log, the TAFolderBrowser answer and
 * folder, and MainAppNotify.Notices. Every test starts with Connected, which resets that state
 * before the test asserts anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Example;
using CalroVex.MercuryCommonHistoryService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PublicInterfaces.Guardian;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.UIComponents;
using CalroVex.Utils;
using Xunit;
using R = CalroVex.ThermalResources.Properties.Resources;
using HistorySvc = CalroVex.MercuryCommonHistoryService.HistoryService;
using Record = CalroVex.MercuryDeviceSupport.Record;

namespace CalroVex.Mercury.General.Tests
{
    // J12 history actions, J13 automation, J14 description and notices of the instrument.
    public class InstrumentServicesTests
    {
        /// <summary>
        /// The application is a process-wide static, so documents, guardian settings and the
        /// current context that one test leaves behind remain visible to later tests.
        /// </summary>
        private static MainApplication App => (MainApplication)MainApp.App;

        /// <summary>
        /// Clears the message box log and sets the folder browser to answer Cancel, so a dialog
        /// only succeeds where a test sets OK. Creates the host in a fresh temporary folder and
        /// asserts that Connect succeeds. Notices are cleared last so that anything raised while
        /// connecting is not counted by later assertions.
        /// </summary>
        private static ExampleHost Connected()
        {
            TAMessageBox.Shown.Clear();
            TAFolderBrowser.Answer = DialogResult.Cancel;
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N")));
            Assert.True(host.Instrument.Connect());
            MainAppNotify.Notices.Clear();
            return host;
        }

        /// <summary>
        /// Polls at most 150 times, 20 ms apart, which is about 3 seconds. It returns without error
        /// on timeout, so the caller's next assertion is what reports the failure.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 150 && !done(); i++)
                Thread.Sleep(20);
        }

        /// <summary>
        /// Locks the shared notice list while taking a filtered snapshot, then waits until at least
        /// count notices match. The list it returns can hold fewer than count if the wait timed
        /// out.
        /// </summary>
        private static List<Notice> Notices(Func<Notice, bool> match, int count = 1)
        {
            Func<List<Notice>> found = () => { lock (MainAppNotify.Notices) return MainAppNotify.Notices.Where(match).ToList(); };
            WaitFor(() => found().Count >= count);
            return found();
        }

        /// <summary>
        /// Wraps each path in a Record with only ItemPath set and raises the event directly on the
        /// concrete HistoryService.
        /// </summary>
        private static void History(ExampleHost host, Actions action, params string[] files)
            => ((HistorySvc)host.Bootstrapper.HistoryService).RaiseHistoryEvent(action, files.Select(f => new Record { ItemPath = f }).ToList());

        // J12
        [Fact]
        public void HistoryOpensAndCopiesRecordedResults()
        {
            var host = Connected();
            // RecordRun returns the path of the results file that the run wrote.
            string file = host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            int before = App.DocumentManager.Documents.Count;

            // Opening from history adds exactly one document, and it is the last one in the list.
            History(host, Actions.Open, file);
            Assert.Equal(before + 1, App.DocumentManager.Documents.Count);
            var opened = (ResultsDoc)App.DocumentManager.Documents.Last();
            Assert.Equal(file, opened.FileName);
            Assert.Equal("Indium", ((ResultsFileMercury)opened.Results).TestObject.SampleName);

            // The folder browser is stubbed to return the copies folder with OK, so the copy below
            // goes there without a dialog.
            TAFolderBrowser.Directory = Directory.CreateDirectory(Path.Combine(host.Folder, "copies")).FullName;
            TAFolderBrowser.Answer = DialogResult.OK;
            History(host, Actions.Copy, file);
            // The copy keeps the file name run1.tri and is byte-for-byte identical to the source.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(TAFolderBrowser.Directory, "run1.tri")));
        }

        [Fact]
        public void HistoryCopyCancelledOrOntoAnExistingFile()
        {
            var host = Connected();
            string a = Path.Combine(host.Folder, "a.tri"), b = Path.Combine(host.Folder, "b.tri");
            // The copies folder already holds an a.tri, so the copy below meets a file of the same
            // name.
            string target = TAFolderBrowser.Directory = Directory.CreateDirectory(Path.Combine(host.Folder, "copies")).FullName;
            File.WriteAllText(a, "A");
            File.WriteAllText(b, "B");
            File.WriteAllText(Path.Combine(target, "a.tri"), "old");

            // The answer is still Cancel from Connected, so nothing is copied and the folder holds
            // only the existing a.tri.
            History(host, Actions.Copy, a, b);
            Assert.Single(Directory.GetFiles(target));

            TAFolderBrowser.Answer = DialogResult.OK;
            // With OK, the existing a.tri is left unchanged while b.tri is copied, and exactly one
            // dialog notice, number 10450, is raised.
            History(host, Actions.Copy, a, b);
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "a.tri")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(target, "b.tri")));
            Assert.Equal(10450, MainAppNotify.Notices.Single(n => n.Dialog).Number);
        }

        [Fact]
        public void SendsAResultsFileTestToTheQueue()
        {
            var host = Connected();
            var results = host.LoadResults(host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1"));
            // The default save path and tokens are what a queued test receives when its own file
            // location is not kept.
            host.Application.DefaultSavePath = Path.Combine(host.Folder, "default");
            host.Application.DefaultTokens = "<SampleName>";

            // With false as the third argument, the queued copy has an empty sample name, keeps
            // both procedure segments, and is queued to start and selected. It takes the default
            // tokens and folder, and the test list filter switches to Queued.
            Assert.True(host.Instrument.SendToQueue(MercuryTestStatus.QueuedToStart, results, false));
            var cleared = host.Tests.Tests.Last();
            Assert.Equal(("", 2, MercuryTestStatus.QueuedToStart, true), (cleared.SampleName, cleared.Procedure.Segments.Count, cleared.Status, cleared.IsSelected));
            Assert.Equal(("<SampleName>", host.Application.DefaultSavePath), (cleared.Tokens, cleared.FileDirectory));
            Assert.Equal(FilterType.Queued, host.Tests.FilterType);

            // With this user setting enabled and true passed, the queued copy keeps the sample
            // name and the results file's folder. The filter follows the status and becomes
            // Completed.
            App.Guardian.User.EnabledSettings.Add(SettingConstants.SetFilePathInExperimentFormSettingGuid);
            Assert.True(host.Instrument.SendToQueue(MercuryTestStatus.Complete, results, true));
            var kept = host.Tests.Tests.Last();
            Assert.Equal(("Indium", host.Folder), (kept.SampleName, kept.FileDirectory));
            Assert.Equal(FilterType.Completed, host.Tests.FilterType);

            // Refused: a test with a deprecated segment, a file without a test.
            int count = host.Tests.Tests.Count;
            // Adding a deprecated segment makes SendToQueue return false and show the skip message
            // in a message box.
            results.OriginalTestObject.Procedure.Segments.Add(new CalroVex.MercuryCommonTestService.Model.EquilibratePressureSegment());
            Assert.False(host.Instrument.SendToQueue(MercuryTestStatus.QueuedToStart, results, true));
            Assert.Equal(Resources.SkipCopyingDueToDeprecatedSegments, TAMessageBox.Shown.Single().Text);
            var empty = new ExampleResultsFile();
            // The constructed ResultsDoc is not kept; it only attaches a document to the results
            // file, which carries no test.
            new ResultsDoc(empty, host.Instrument);
            Assert.False(host.Instrument.SendToQueue(MercuryTestStatus.QueuedToStart, empty, true));
            // Neither refused call adds a test to the list.
            Assert.Equal(count, host.Tests.Tests.Count);
        }

        // J13
        private static string WriteSequence(ExampleHost host, params string[] samples)
        {
            // Each sample is written back to back into one stream: first the instrument binary of
            // its procedure, then the test's FastWrite data.
            string file = Path.Combine(host.Folder, "sequence.seq");
            // Disposing the writer closes the file before the path is returned, so the automation
            // can open it.
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                foreach (string sample in samples)
                {
                    // Each test comes from the host's test list and is filled from the calibration
                    // procedure before its sample name is set.
                    var test = host.Tests.CreateNew(null);
                    test.FromInstrument(ExampleHost.CalibrationProcedure(), host.Device);
                    test.SampleName = sample;
                    MercuryInstrumentItemBinaryWriter.WriteToBinary(test.ToInstrument(), writer);
                    test.FastWrite(writer);
                }
            }
            return file;
        }

        [Fact]
        public void AutomationLoadsAndStartsASequence()
        {
            var host = Connected();
            var command = new AutomationCommand("ProcedureSequence", WriteSequence(host, "Indium", "Zinc"));

            // A readable ProcedureSequence file passes validation with an empty error string.
            Assert.True(host.Instrument.ValidateAutomation(command, null, out string error));
            Assert.Equal("", error);
            // Handling returns an empty string and reset false, and switches the application to
            // the Experiments context.
            Assert.Equal("", host.Instrument.HandleAutomation(command, null, out bool reset));

            Assert.False(reset);
            Assert.Equal("Experiments", App.CurrentContext);
            // The tests appear in file order, all in Sequence status, and the instrument has
            // started execution on the first one.
            Assert.Equal(new[] { "Indium", "Zinc" }, host.Tests.Tests.Select(t => t.SampleName));
            Assert.All(host.Tests.Tests, t => Assert.Equal(MercuryTestStatus.Sequence, t.Status));
            Assert.Same(host.Instrument, host.Execution.StartedBy);
            Assert.Equal("Indium", host.Execution.CurrentTest.SampleName);
            // Cancelling leaves execution idle, so it does not carry into later tests.
            host.Execution.RaiseCancelTest();
        }

        [Fact]
        public void AutomationChecksCommandFileIdleAndOnline()
        {
            var host = Connected();
            var other = new AutomationCommand("OpenFile", "x");
            // Any command other than ProcedureSequence fails validation, and handling it returns
            // an empty string with reset true.
            Assert.False(host.Instrument.ValidateAutomation(other, null, out string error));
            Assert.Equal("", host.Instrument.HandleAutomation(other, null, out bool reset));
            Assert.True(reset);

            string missing = Path.Combine(host.Folder, "none.seq");
            // A missing file still validates as true but sets the error text, so callers must
            // check the error string as well as the result.
            Assert.True(host.Instrument.ValidateAutomation(new AutomationCommand("ProcedureSequence", missing), null, out error));
            Assert.Equal($"The sequence file {missing} does not exist.", error);

            const string notIdle = "Instrument must be online and idle to load and run sequence";
            var sequence = new AutomationCommand("ProcedureSequence", WriteSequence(host, "Indium"));
            // A test about to start means the instrument is busy, which gives the not-idle error.
            host.Execution.RaiseAboutToStartTest(host.CreateTest(ExampleHost.CalibrationProcedure(), "Indium", "run1"));
            Assert.True(host.Instrument.ValidateAutomation(sequence, null, out error));
            Assert.Equal(notIdle, error);

            host.Execution.RaiseCancelTest();
            // After the test is cancelled, disconnecting gives the same error, because the check
            // needs the instrument both online and idle.
            host.Device.Disconnect();
            Assert.True(host.Instrument.ValidateAutomation(sequence, null, out error));
            Assert.Equal(notIdle, error);
        }

        // J14
        [Fact]
        public void DescribesTheInstrument()
        {
            var host = Connected();
            var instrument = host.Instrument;
            var cortex = host.Device.Cortex;

            Assert.Equal(InstrumentModels.DSC250, instrument.Model);
            Assert.Equal("DSC250", instrument.InstrumentTypeName);
            // The name joins the device name with the address in parentheses.
            Assert.Equal("Example DSC (127.0.0.1)", instrument.Name);
            Assert.Equal("DSC250-0001", instrument.SerialNumber);

            // In Progress state, RealTimeStatus shows ProgressMode. Test state shows the Running
            // resource, and CompleteWaiting falls through to "Unknown".
            cortex.ProgressMode = "Equilibrating";
            cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Progress;
            Assert.Equal("Equilibrating", instrument.RealTimeStatus);
            cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Test;
            Assert.Equal(R.Running, instrument.RealTimeStatus);
            cortex.ProcedureRunStatus = MercuryProcedureRunStatus.CompleteWaiting;
            Assert.Equal("Unknown", instrument.RealTimeStatus);

            ((UnitsService)host.Bootstrapper.UnitsService).SetDisplayUnits(VariableConstants.Temperature, "°F", 1.8, 32);
            Assert.Equal("104.00 °F", instrument.TempReading);

            // The runNumber preference becomes the run number token as plain text, here "12".
            App.Settings.SetPreferenceValue("runNumber", 12);
            Assert.Equal("12", instrument.GetRunNumberToken());
            var preferences = new VariablePreferences();
            instrument.SetInstrumentVariablePreferences(preferences);
            Assert.Equal("minutes", preferences["Time"]);
            Assert.Contains(FileTokenHelper.RunNumberToken, instrument.TokenHelper.Tokens);
            // "GrpDscFCM" maps to the FCM module name, and an unrecognised group maps to Unknown.
            Assert.Equal((Resources.FCM, Resources.Unknown), (instrument.GetSysLogModule("GrpDscFCM"), instrument.GetSysLogModule("Grp")));
        }

        [Fact]
        public void ModelAndNamesFallBackToTheConfiguredAccess()
        {
            var host = Connected();
            var cortex = host.Device.Cortex;

            // A device model that is not one of the DSC models gives Unknown instead of falling
            // back.
            cortex.Model = MercuryInstrumentModels.DH1000;
            Assert.Equal(InstrumentModels.Unknown, host.Instrument.Model);
            // When the device reports Unknown, the model comes from the configured access type.
            // The default access gives DSC2500, "X3DSC" gives DSC2500M, and a null type gives
            // Unknown.
            cortex.Model = MercuryInstrumentModels.Unknown;
            Assert.Equal(InstrumentModels.DSC2500, host.Instrument.Model);
            host.Access.type = "X3DSC";
            Assert.Equal(InstrumentModels.DSC2500M, host.Instrument.Model);
            host.Access.type = null;
            Assert.Equal(InstrumentModels.Unknown, host.Instrument.Model);

            // With the device model None, the type name is taken from the access type as given.
            cortex.Model = MercuryInstrumentModels.None;
            host.Access.type = "MercuryDSC";
            Assert.Equal("MercuryDSC", host.Instrument.InstrumentTypeName);
            // An empty device name falls back to the access name, still followed by the address.
            cortex.Name = "";
            host.Access.name = "Lab DSC";
            Assert.Equal("Lab DSC (127.0.0.1)", host.Instrument.Name);
        }

        [Fact]
        public void ContextsAndClosingDocuments()
        {
            var host = Connected();
            var instrument = host.Instrument;
            // History is shown and Tools is hidden. The Calibration pane is owner drawn only once
            // the calibrate setting is enabled.
            Assert.True(instrument.ShouldShowContext("History"));
            Assert.False(instrument.ShouldShowContext("Tools"));
            Assert.False(instrument.IsPaneOwnerDrawn("Calibration"));
            App.Guardian.User.EnabledSettings.Add(SettingConstants.CalibrateInstrumentSetting);
            Assert.True(instrument.IsPaneOwnerDrawn("Calibration"));
            // An offline instrument hides Calibration, unless the access user level is SuperUser.
            host.Access.offline = true;
            Assert.False(instrument.ShouldShowContext("Calibration"));
            host.Access.userLevel = "SuperUser";
            Assert.True(instrument.ShouldShowContext("Calibration"));

            // The experiment's document refuses to close while it runs, and never closes as a document.
            var procedure = ExampleHost.CalibrationProcedure();
            var test = host.CreateTest(procedure, "Indium", "run1");
            host.Execution.RaiseAboutToStartTest(test);
            host.Execution.RaiseProcedureStart(procedure, false);
            // The records that the simulated run produces are fed to execution one by one, as the
            // device would send them.
            host.Device.Cortex.RunProcedure(procedure).ForEach(host.Execution.RaiseNewRecord);
            // The results document for the running experiment appears asynchronously, so it is
            // waited for.
            WaitFor(() => instrument.Results.Doc != null);
            var experiment = (ResultsDoc)instrument.Results.Doc;
            // BeforeCloseDocument refuses while the run is in progress and allows closing after
            // final results. AllowCloseDocument refuses the experiment document even then.
            Assert.False(instrument.BeforeCloseDocument(experiment));
            host.Execution.RaiseFinalResults(null, host.CurrentStatus());
            Assert.True(instrument.BeforeCloseDocument(experiment));
            Assert.False(instrument.AllowCloseDocument(experiment));

            // A document loaded from the finished run's file may close. Setting DeferDispose on it
            // makes BeforeCloseDocument refuse.
            var loaded = (ResultsDoc)host.LoadResults(test.AbsoluteFilePath).Doc;
            Assert.True(instrument.AllowCloseDocument(loaded));
            loaded.DeferDispose = true;
            Assert.False(instrument.BeforeCloseDocument(loaded));
        }

        [Fact]
        public void EndOfResultFileTaskAppliesBatchSelections()
        {
            var host = Connected();
            // With no results file the task reports false.
            Assert.False(host.Instrument.PerformEndResultFileTask());

            host.Instrument.Results = new ExampleResultsFile();
            new ResultsDoc(host.Instrument.Results, host.Instrument);
            // An empty results file that has a document reports true, but no document is
            // batch-applied.
            Assert.True(host.Instrument.PerformEndResultFileTask());
            Assert.Empty(App.BatchAppliedDocs);

            host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            // After a recorded run, the task applies batch selections to exactly the current
            // results document.
            Assert.True(host.Instrument.PerformEndResultFileTask());
            Assert.Same(host.Instrument.Results.Doc, App.BatchAppliedDocs.Single());
        }

        [Fact]
        public void NotificationsAndSyslogStatusesReachTheAppNotices()
        {
            var host = Connected();
            // A second Connect on an already connected host also succeeds.
            Assert.True(host.Instrument.Connect());
            var notifications = (NotificationService)host.Bootstrapper.NotificationService;
            // A warning logged with true becomes a dialog notice at Warning level with its number.
            // A plain Info message is not a dialog.
            notifications.LogWarningMessage(7, "door open", true);
            notifications.LogMessage(NotificationLevel.Info, 8, "ready");
            var warning = MainAppNotify.Notices.Single(n => n.Message == "door open");
            Assert.Equal((NotificationLevel.Warning, 7, true), (warning.Level.Value, warning.Number, warning.Dialog));
            Assert.False(MainAppNotify.Notices.Single(n => n.Message == "ready").Dialog);

            // Statuses carry only UserNumber 501. The text comes from the device's
            // SystemLogMessages table, so the entry must be there first.
            host.Device.SystemLogMessages.Add(new MessageInfo { Number = 501, Text = "Furnace fault" });
            void Syslog(SystemLogLevelEnum level, bool clear = false, bool ignore = false)
                => host.Device.RaiseStatusChanged(new MercurySyslogNotificationStatus(host.Device) { Level = level, UserNumber = 501, ErrClr = clear, ErrIgnore = ignore });

            // An Error status becomes an Error dialog notice with the looked-up text.
            Syslog(SystemLogLevelEnum.Error);
            var error = Notices(n => n.Number == 501).Single();
            Assert.Equal((NotificationLevel.Error, "Furnace fault", true), (error.Level.Value, error.Message, error.Dialog));

            // Clear, ignore, Debug and Info statuses together produce three Info notices: the
            // plain text, one prefixed "Clear Sent:  ", and one prefixed with the ignore message.
            Syslog(SystemLogLevelEnum.Error, clear: true);
            Syslog(SystemLogLevelEnum.Warning, ignore: true);
            Syslog(SystemLogLevelEnum.Debug);
            Syslog(SystemLogLevelEnum.Info);
            var infos = Notices(n => n.Number == 501 && n.Level == NotificationLevel.Info, 3);
            Assert.Contains(infos, n => n.Message == "Furnace fault");
            Assert.Contains(infos, n => n.Message == "Clear Sent:  Furnace fault");
            Assert.Contains(infos, n => n.Message == R.IgnoreMessage + ": Furnace fault");

            // While the application is upgrading, a syslog Error adds no notice. The sleep gives
            // the asynchronous handler time before the count is checked: the first error plus the
            // three Info notices is 4.
            host.Application.Upgrading = true;
            Syslog(SystemLogLevelEnum.Error);
            Thread.Sleep(200);
            Assert.Equal(4, Notices(n => n.Number == 501).Count);
        }

        [Fact]
        public void CameraFramesBecomePointAttachments()
        {
            var host = Connected();
            host.Application.ApplicationInitialized = true; // nothing on the instrument to resume
            // The local starts as null so the recursive lambda can call itself, flattening the
            // whole control tree under the image panel.
            Func<Control, IEnumerable<Control>> all = null;
            all = parent => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c)));
            var video = all(host.Instrument.ImageControlPanel).OfType<CalroVex.VideoCapture.VideoCaptureControlEx>().Single();
            var procedure = ExampleHost.CalibrationProcedure();
            var test = host.CreateTest(procedure, "Indium", "camera");
            host.Execution.RaiseAboutToStartTest(test);
            host.Execution.RaiseProcedureStart(procedure, false);
            // The simulated run is started with the preamble bytes built from this test's
            // preamble.
            var records = host.Device.Cortex.RunProcedure(procedure, host.PreambleBytes((MercuryProcedurePreamble)host.Instrument.ProcedurePreambleFromTest(test)));

            // A camera image status with video capture on names the dynamic video after the
            // results file.
            host.Device.RaiseStatusChanged(new CameraStatus { CameraImageState = true, CameraImageId = 7, DynVideoOn = true, VideoCaptureOn = true });
            WaitFor(() => video.DynVideoFile != null);
            Assert.Equal(host.Instrument.Results.FullFileName, video.DynVideoFile);

            // An event record for image 7 is inserted before the last DATA record, and the final
            // zone shows exactly one attachment, on its last point.
            records.Insert(records.FindLastIndex(r => r.Tag == "DATA"), new MercuryEventRecord(1, 7));
            records.ForEach(host.Execution.RaiseNewRecord);
            host.Execution.RaiseFinalResults(null, host.CurrentStatus());
            var zone = host.Instrument.Results[host.Instrument.Results.Count - 1];
            Assert.Equal(zone.Matrix.PointCount - 1, zone.Matrix.PointsWithAttachments.Single());

            // A status with video capture off pauses the video control.
            host.Device.RaiseStatusChanged(new CameraStatus { DynVideoOn = true, VideoCaptureOn = false });
            WaitFor(() => video.Paused);
            Assert.True(video.Paused);
        }

        [Fact]
        public void SyslogDatabaseLoadsBesideTheExecutable()
        {
            var host = Connected();
            // The message files are written beside the executable, and a culture-named subfolder
            // holds the localised file.
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string german = Path.Combine(dir, "de-DE", "LogMessageDB_de-DE.xml"), english = Path.Combine(dir, "LogMessageDB_en-US.xml");
            void Write(string path, string text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "<ArrayOfMessageInfo><MessageInfo><Number>501</Number><Text>" + text + "</Text></MessageInfo></ArrayOfMessageInfo>");
            }
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under de-DE, the German file in the de-DE folder is loaded ahead of the English
                // one.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Write(german, "Ofenfehler");
                host.Instrument.LoadSystemLogMessages();
                Assert.Equal("Ofenfehler", host.Device.SystemLogMessages.Single().Text);

                // A German file that cannot be parsed falls back to the English file and raises an
                // Info notice numbered 2022.
                File.WriteAllText(german, "<broken");
                Write(english, "Furnace fault");
                host.Instrument.LoadSystemLogMessages();
                Assert.Equal("Furnace fault", host.Device.SystemLogMessages.Single().Text);
                Assert.Equal(NotificationLevel.Info, MainAppNotify.Notices.Single(n => n.Number == 2022).Level);

                File.Delete(german);
                // With the German file gone and the table reset to null, the English file is
                // loaded, and one notice numbered 10000 is raised.
                host.Device.SystemLogMessages = null;
                host.Instrument.LoadSystemLogMessages();
                Assert.Equal("Furnace fault", host.Device.SystemLogMessages.Single().Text);
                Assert.Single(MainAppNotify.Notices, n => n.Number == 10000);

                // With neither file present, loading ends with an Error notice numbered 2022.
                File.Delete(english);
                host.Instrument.LoadSystemLogMessages();
                Assert.Equal((NotificationLevel.Error, 2022), (MainAppNotify.Notices.Last().Level.Value, MainAppNotify.Notices.Last().Number));
            }
            finally
            {
                // Restores the thread culture and removes the files and culture folder written
                // beside the executable, since they would affect later runs.
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(german);
                File.Delete(english);
                if (Directory.Exists(Path.GetDirectoryName(german)))
                    Directory.Delete(Path.GetDirectoryName(german));
            }
        }
    }
}
