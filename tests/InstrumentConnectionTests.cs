/*
 * Tests how the example instrument connects to a simulated Mercury device, records a run, resumes
 * a run and closes the connection. Each test builds an ExampleHost over its own temporary folder.
 * A second host given the first host's Device acts as a later session against the same instrument,
 * so anything the first host stored on the Cortex is still there. Runs are driven through the
 * host's execution service, which raises the start, record and cancel events. The assertions then
 * read the ResultsFileMercury, its scalar pool and the files written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.Mercury.Example;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.ThermalCommon;
using CalroVex.Utils;
using Xunit;

namespace CalroVex.Mercury.General.Tests
{
    // J1-J4: the example's instrument connects to the device, records a run, resumes a run and closes the connection.
    public class InstrumentConnectionTests
    {
        /// <summary>
        /// The notice list is a shared static and is read from more than one thread, so it is
        /// cleared under its lock. The GUID-named folder keeps each host's files apart from every
        /// other test's files.
        /// </summary>
        private static ExampleHost NewHost(bool offline = false, string address = null, SimulatedMercuryInstrument device = null)
        {
            lock (MainAppNotify.Notices) MainAppNotify.Notices.Clear();
            return ExampleHost.Create(Path.Combine(Path.GetTempPath(), "conn-" + Guid.NewGuid().ToString("N")), offline, address, device);
        }

        /// <summary>
        /// Pan i is described as "pan i", so a check of Tray[51] against "pan 51" proves that the
        /// pans came back in order.
        /// </summary>
        private static List<IThermalPan> Tray(int count)
        {
            return Enumerable.Range(0, count).Select(i => (IThermalPan)new ThermalPan { PanNumber = i, UserDescription = "pan " + i }).ToList();
        }

        private static ExampleCalibrationSummary Summary(ExampleHost host, CalibrationTypes type, Guid guid)
        {
            return new ExampleCalibrationSummary(host.Device, new MercuryCalibration(type, guid)) { Name = type + " " + guid, Description = "" };
        }

        /// <summary>
        /// This scalar holds how far into the instrument's data file the results have got. Tests
        /// compare it with the summed Length of the records that were handled.
        /// </summary>
        private static int Offset(ResultsFileMercury results) => results.ScalarPool[ThermalScalarIds.InstrumentDataFileOffset].GetInt();

        // J1
        [Fact]
        public void ConnectSyncsTrayCalibrationsAndCalibrationSetsFromTheInstrument()
        {
            // A previous session left the tray and the calibration summaries on the instrument.
            var before = NewHost();
            Assert.True(before.Instrument.Connect());
            // "applied" gets a summary and is set on the Cortex, "older" only gets a summary, and
            // "onInstrumentOnly" is only set on the Cortex, which covers the three ways a
            // calibration can be known.
            Guid applied = Guid.NewGuid(), older = Guid.NewGuid(), onInstrumentOnly = Guid.NewGuid();
            Assert.True(before.Instrument.SaveTray(Tray(52)));
            Assert.True(before.Instrument.SaveCalibrationSummaries(new List<ICalibrationSummaryBase>
                { Summary(before, CalibrationTypes.KCell, applied), Summary(before, CalibrationTypes.KCell, older) }));
            before.Device.Cortex.Calibrations[CalibrationTypes.KCell] = new MercuryCalibration(CalibrationTypes.KCell, applied);
            before.Device.Cortex.Calibrations[CalibrationTypes.Temperature] = new MercuryCalibration(CalibrationTypes.Temperature, onInstrumentOnly);

            var host = NewHost(device: before.Device);
            var calibration = (CalibrationService)host.Bootstrapper.CalibrationService;
            Directory.CreateDirectory(calibration.CalibrationSetFolder);
            // Current.calset holds a name line and then a type=GUID line. The assertions show it
            // becomes the default set, while Auto.calset becomes the auto set.
            File.WriteAllLines(Path.Combine(calibration.CalibrationSetFolder, "Current.calset"), new[] { "Lab set", "KCell=" + applied });
            File.WriteAllLines(Path.Combine(calibration.CalibrationSetFolder, "Auto.calset"), new[] { "Auto set" });

            Assert.True(host.Instrument.Connect());

            Assert.Equal(ConnectAs.Controller, host.Device.ConnectedAs);
            Assert.Equal("pan 51", host.Tests.Tray[51].UserDescription);
            var all = calibration.AllCalibrations;
            // Three calibrations are expected: the two stored summaries plus one built for the
            // Temperature calibration that has no summary. IsApplied follows what the Cortex
            // holds, not what was stored.
            Assert.Equal(3, all.Count);
            Assert.True(all.Single(c => c.InstrumentResponse.GUID == applied).IsApplied);
            Assert.False(all.Single(c => c.InstrumentResponse.GUID == older).IsApplied);
            Assert.True(all.Single(c => c.InstrumentResponse.GUID == onInstrumentOnly).IsApplied);
            Assert.Equal("Lab set", calibration.DefaultCalibrationSet.Name);
            Assert.Equal(applied, calibration.DefaultCalibrationSet.Calibrations[CalibrationTypes.KCell]);
            Assert.Equal("Auto set", calibration.AutoCalibrationSet.Name);
        }

        [Fact]
        public void ConnectFallsBackToTheDefaultTrayForTgaAndWhenTheInstrumentHasNoTray()
        {
            // With nothing stored on the instrument, Connect still yields 52 pans with empty
            // descriptions.
            var noTray = NewHost();
            Assert.True(noTray.Instrument.Connect());
            Assert.Equal(52, noTray.Tests.Tray.Count);
            Assert.All(noTray.Tests.Tray, p => Assert.Equal("", p.UserDescription));

            var before = NewHost();
            Assert.True(before.Instrument.Connect());
            Assert.True(before.Instrument.SaveTray(Tray(52)));
            // The tray saved above is still on the Cortex, yet once the type is Tga the stored
            // tray is ignored in favour of blank pans.
            before.Device.GetInstrumentType = MercuryInstrumentTypes.Tga;
            var tga = NewHost(device: before.Device);
            Assert.True(tga.Instrument.Connect());
            Assert.Equal(52, tga.Tests.Tray.Count);
            Assert.All(tga.Tests.Tray, p => Assert.Equal("", p.UserDescription));
        }

        [Fact]
        public void OfflineConnectSetsUpTheSimulatedInstrument()
        {
            var host = NewHost(offline: true);
            host.Device.Cortex.Model = MercuryInstrumentModels.Unknown;
            host.Device.AutoSampler.IsOnline = false;

            // Even though Connect returns false, the checks below show that the tray, the
            // autosampler and the model are still set up.
            Assert.False(host.Instrument.Connect()); // offline, the rest of the connect is skipped

            Assert.False(host.Device.IsConnected);
            Assert.Equal(52, host.Tests.Tray.Count);
            Assert.True(host.Device.AutoSampler.IsAvailable);
            Assert.Equal(MercuryInstrumentModels.DSC2500, host.Device.Cortex.Model); // from the "MercuryDSC" type
        }

        [Fact]
        public void ConnectIsRefusedForLocalhostAnUnreachableAddressAndAMismatchedOfflineInstrument()
        {
            // The address and the device both say localhost. The tests show this is refused even
            // though a device is supplied.
            var local = NewHost(address: "localhost", device: new SimulatedMercuryInstrument("localhost", "L1", ExampleHost.DeviceType, MercuryInstrumentModels.DSC250));
            Assert.False(local.Instrument.Connect());
            Assert.False(local.Device.IsConnected);

            var away = NewHost(address: "127.0.0.2");
            Assert.False(away.Instrument.Connect());
            Assert.False(away.Device.IsConnected);
            // An unreachable address leaves the tray empty, unlike offline mode, which fills in
            // the default 52 pans.
            Assert.Empty(away.Tests.Tray);

            var tgaModel = NewHost(offline: true);
            // Offline with this model, no tray is set up and the autosampler override stays off.
            tgaModel.Device.Cortex.Model = MercuryInstrumentModels.TH1;
            tgaModel.Instrument.Connect();
            Assert.Empty(tgaModel.Tests.Tray);
            Assert.False(tgaModel.Device.AutoSampler.OverrideIsAvailable);

            var otherType = NewHost(offline: true);
            var tga = new SimulatedMercuryInstrument(ExampleHost.ConfiguredAddress, "T1", MercuryInstrumentTypes.Tga, MercuryInstrumentModels.TGA550);
            // This instrument is built straight over a Tga device while the host itself is
            // offline. The empty tray shows the type mismatch stops the offline setup.
            new ExampleInstrument(otherType.UI, otherType.Access, tga).Connect();
            Assert.Empty(otherType.Tests.Tray);
            Assert.False(tga.AutoSampler.OverrideIsAvailable);
        }

        // J2
        [Fact]
        public void RecordedRunBecomesASavedResultsFile()
        {
            var host = NewHost();
            Assert.True(host.Instrument.Connect());
            var signals = (SignalsService)host.Bootstrapper.SignalsService;
            var temperature = signals.Find(ExampleHost.DeviceType, SimulatedMercuryInstrument.TemperatureSignal);
            // The conversion adds 273.15 to the temperature, and the point check below expects
            // exactly 40 + 273.15.
            signals.Converter.SetConversion(temperature, 1.0, 273.15);

            string file = host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1");

            var results = (ResultsFileMercury)host.Instrument.Results;
            var data = host.Device.Cortex.DataFile;
            // This counts the DATA records between the first SGMT record and the next one, which
            // are the points of the first segment and so of zone 0.
            int firstSegmentPoints = data.SkipWhile(r => r.Tag != "SGMT").Skip(1).TakeWhile(r => r.Tag != "SGMT").Count(r => r.Tag == "DATA");
            Assert.Equal(2, results.ZoneIds.Count);
            Assert.Equal(firstSegmentPoints, results[0].Matrix.PointCount);
            Assert.Equal(40 + 273.15, results[0].Matrix.GetDouble(temperature.VariableDisplay.Id, 0), 3);
            // Only DATA records become matrix points, so every other record is kept in Records.
            // The offset must equal the byte length of all records, showing none were skipped.
            Assert.Equal(data.Count - data.Count(r => r.Tag == "DATA"), results.Records.Count);
            Assert.Equal(data.Sum(r => r.Length), Offset(results));
            var bucket = results.ScalarPool.MainBucket;
            Assert.Equal("TempCalKCell", bucket[ThermalScalarIds.TestType].GetString());
            Assert.Equal(host.Tests.Current.Standard.Standard.ToString(), bucket[ThermalScalarIds.Standard].GetString());
            Assert.Equal(host.Bootstrapper.CalibrationService.DefaultCalibrationSet.Name, bucket[ThermalScalarIds.CalSetId].GetString());
            Assert.Equal("Indium", results.Sample.Name);
            Assert.Equal(file, results.ProcedurePreamble.AbsoluteFilePath);
            Assert.NotNull(results.ProcedureEpilogue);
            Assert.Equal(MercuryProcedureEndStatus.Completed, ((MercuryProcedureStatus)results.MetadataEx["MercuryProcedureStatus"]).ProcedureEndStatus);
            Assert.Equal(RunState.Idle, host.Instrument.RunState);
            // MainApp.App records each save, and the run's end must have produced an autosave.
            var app = (MainApplication)MainApp.App;
            Assert.Contains(app.Saves, s => s.AutoSave);
            Assert.Equal(2, host.ReadResults(file).ZoneIds.Count);

            // The preamble carries the test serialised into Test_TestBytes. Reading those bytes
            // into a fresh test must give back the sample name.
            var preamble = (MercuryProcedurePreamble)host.Instrument.ProcedurePreambleFromTest(host.Tests.Current);
            var copy = host.Tests.CreateNew(null);
            copy.FastRead(new BinaryReader(new MemoryStream(preamble.Test_TestBytes.ToArray())));
            Assert.Equal("Indium", copy.SampleName);
            Assert.Equal(file, preamble.AbsoluteFilePath);
        }

        // J3: a previous session recorded part of a run; the run ended on the instrument while no client was there.
        [Fact]
        public void ApplicationInitializedResumesTheRunFromTheSavedOffset()
        {
            var before = NewHost();
            Assert.True(before.Instrument.Connect());
            var procedure = ExampleHost.CalibrationProcedure();
            var test = before.CreateTest(procedure, "Indium", "run1");
            // The run is driven by hand, with the start events before any records, so that the
            // session stops part way through.
            before.Execution.RaiseAboutToStartTest(test);
            before.Execution.RaiseProcedureStart(procedure, false);
            var preamble = (MercuryProcedurePreamble)before.Instrument.ProcedurePreambleFromTest(test);
            var records = before.Device.Cortex.RunProcedure(procedure, before.PreambleBytes(preamble));
            // The cut keeps the last SGMT record and the four records after it. For example, if
            // the last SGMT is at index 30, cut is 35 and records 0 to 34 are delivered. The
            // resumed run must then supply the rest of zone 1.
            int cut = records.FindLastIndex(r => r.Tag == "SGMT") + 5;
            foreach (var record in records.Take(cut))
                before.Execution.RaiseNewRecord(record);
            var partial = (ResultsFileMercury)before.Instrument.Results;
            int saved = records.Take(cut).Sum(r => r.Length);
            // Records are handled off the test thread, so the test waits up to 10 s for the offset
            // to reach the delivered bytes before saving.
            SpinWait.SpinUntil(() => Offset(partial) == saved, 10000);
            ((MainApplication)MainApp.App).SaveFile(partial.Doc, true);
            before.Execution.RaiseCancelTest();
            // The status says the run finished on the instrument while no client was there. This
            // is the state the next session must resume from.
            before.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.CompleteNotWaiting;

            var host = NewHost(device: before.Device);
            Assert.True(host.Instrument.Connect());
            // Setting ApplicationInitialized is what starts the resume. FinishRun then plays out
            // the remaining records.
            host.Application.ApplicationInitialized = true;
            host.FinishRun();

            Assert.Equal(saved, host.Execution.ResumeOffset);
            var results = (ResultsFileMercury)host.Instrument.Results;
            Assert.Equal(test.AbsoluteFilePath, results.FullFileName);
            Assert.Equal(2, results.ZoneIds.Count);
            // Zone 1 must hold every DATA point after the last SGMT exactly once, both those saved
            // before the cut and those replayed, so none are lost or doubled.
            Assert.Equal(records.SkipWhile(r => r != records.FindLast(x => x.Tag == "SGMT")).Count(r => r.Tag == "DATA"), results[1].Matrix.PointCount);
            Assert.Equal(records.Sum(r => r.Length), Offset(host.ReadResults(test.AbsoluteFilePath)));
            Assert.True(host.Application.ResumeCompleted);
        }

        [Fact]
        public void ResumeSettlesAPausedRunLocallyWhenNothingIsLeftToReplay()
        {
            var before = NewHost();
            Assert.True(before.Instrument.Connect());
            string file = before.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1");
            // Paused after a finished recording leaves nothing to replay. The run is settled
            // locally, shown by the null ResumedProcedure and the Stopped state.
            before.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Paused;

            var host = NewHost(device: before.Device);
            Assert.True(host.Instrument.Connect());
            host.Application.ApplicationInitialized = true;

            Assert.Null(host.Execution.ResumedProcedure);
            Assert.Equal(file, host.Instrument.Results.FullFileName);
            Assert.Equal(RunState.Stopped, host.Instrument.RunState);
        }

        [Fact]
        public void RemoteStartReplaysTheInstrumentsRunFromTheStart()
        {
            var host = NewHost();
            Assert.True(host.Instrument.Connect());
            var procedure = ExampleHost.CalibrationProcedure();
            var test = host.CreateTest(procedure, "Remote", "remote1");
            var preamble = (MercuryProcedurePreamble)host.Instrument.ProcedurePreambleFromTest(test);
            // No start events are raised here. The run exists only on the instrument, as if it had
            // been started remotely.
            var records = host.Device.Cortex.RunProcedure(procedure, host.PreambleBytes(preamble));

            host.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.CompleteWaiting;
            host.FinishRun();

            // CompleteWaiting makes the client replay from offset 0. The test and sample name are
            // rebuilt from the preamble bytes the run was given.
            Assert.Equal(0, host.Execution.ResumeOffset);
            Assert.NotNull(host.Execution.ResumedProcedure);
            var saved = host.ReadResults(test.AbsoluteFilePath);
            Assert.Equal(2, saved.ZoneIds.Count);
            Assert.Equal(records.Count(r => r.Tag == "DATA"), saved[0].Matrix.PointCount + saved[1].Matrix.PointCount);
            Assert.Equal("Remote", saved.Sample.Name);
        }

        // J4
        [Fact]
        public void CloseConnectionSavesTheTrayAndTheFirmwareLogsThenDisconnects()
        {
            var host = NewHost();
            Assert.True(host.Instrument.Connect());
            host.Tests.Tray[3].UserDescription = "Indium";

            // Closing must first store the tray, including the edited pan 3 description, and the
            // firmware logs, and only then disconnect.
            host.Instrument.CloseConnection();

            Assert.False(host.Device.IsConnected);
            Assert.True(host.Execution.AppClosing);
            // The stored tray starts with an Int32 pan count followed by the pan records. Only the
            // first four pans are read back.
            var stored = new BinaryReader(new MemoryStream(host.Device.Cortex.GetStoredFile(MercuryKnownFileType.CTSTrayFile.ToString())));
            Assert.Equal(52, stored.ReadInt32());
            var pans = Enumerable.Range(0, 4).Select(i => { var p = new ThermalPan(); p.FastRead(stored, null, null); return p; }).ToList();
            Assert.Equal("Indium", pans[3].UserDescription);
            string logs = host.Application.FirmwareLogPath;
            Assert.Equal("InstrumentStartupLog of DSC250-0001" + Environment.NewLine, File.ReadAllText(Path.Combine(logs, "InstrumentStartupLog.txt")));
            // The firmware logs are written as 14 text files. The startup log's text is checked
            // exactly, including its trailing newline.
            Assert.Equal(14, Directory.GetFiles(logs, "*.txt").Length);
        }
    }
}
