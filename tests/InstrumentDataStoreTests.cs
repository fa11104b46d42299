/*
 * Tests the instrument's persistent data through the example host: trays, calibration summaries,
 * applying calibrations, and the temperature and CTE standards tables. The tray and summaries go
 * either to the Cortex's stored files or to a local file path. Each test checks both the round
 * trip and the fallback on missing, short or unreadable data. Failures are checked through return
 * values and through the shared MainAppNotify notice list. Most tests start from Connected(),
 * which clears the notices raised during connect, so later checks see only the test's own notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.Mercury.Example;
using CalroVex.Mercury.General.CalibrationSummary;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.Utils;
using Xunit;

namespace CalroVex.Mercury.General.Tests
{
    // J5-J8: the tray, the calibration summaries, applying calibrations and the standards tables, stored on the
    // instrument's Cortex and in local files through the example's instrument.
    public class InstrumentDataStoreTests
    {
        private static ExampleHost Connected()
        {
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "mercury-store-" + Guid.NewGuid().ToString("N")));
            Assert.True(host.Instrument.Connect());
            // The notices are cleared after Connect so that anything Connect reported does not
            // satisfy a later Noticed check.
            lock (MainAppNotify.Notices) MainAppNotify.Notices.Clear();
            return host;
        }

        /// <summary>
        /// With the default empty text, Contains always matches, so the check reduces to whether
        /// any notice of that level was posted.
        /// </summary>
        private static bool Noticed(NotificationLevel level, string text = "")
        {
            lock (MainAppNotify.Notices) return MainAppNotify.Notices.Any(n => n.Level == level && n.Message.Contains(text));
        }

        private static List<IThermalPan> Tray(int count)
        {
            return Enumerable.Range(0, count).Select(i => (IThermalPan)new ThermalPan { PanNumber = i, UserDescription = "pan " + i }).ToList();
        }

        // J5
        [Fact]
        public void TrayIsSavedToTheInstrumentAndToAFileAndReadBack()
        {
            var host = Connected();
            // The Trays folder does not exist yet, so SaveTray to a path must create it.
            string file = Path.Combine(host.Folder, "Trays", "tray.bin");

            Assert.True(host.Instrument.SaveTray(Tray(52)));
            Assert.True(host.Instrument.LoadTray(out var fromInstrument));
            Assert.True(host.Instrument.SaveTray(Tray(52), file));
            Assert.True(host.Instrument.LoadTray(out var fromFile, file));

            Assert.Equal("pan 51", fromInstrument[51].UserDescription);
            Assert.Equal(Enumerable.Range(0, 52), fromFile.Select(p => p.PanNumber));
        }

        [Fact]
        public void TrayPanCountDependsOnTheInstrumentType()
        {
            var host = Connected();
            Assert.True(host.Instrument.SaveTray(Tray(51)));

            // A 51-pan tray fails to load for the DSC type yet still comes back with 51 pans. The
            // same stored data loads cleanly for the Powder type.
            Assert.False(host.Instrument.LoadTray(out var dscTray));
            host.Device.GetInstrumentType = MercuryInstrumentTypes.Powder;
            Assert.True(host.Instrument.LoadTray(out var powderTray));

            Assert.Equal(51, dscTray.Count);
            Assert.Equal(51, powderTray.Count);
        }

        [Fact]
        public void TrayFallsBackOrRefusesOnBadInput()
        {
            var host = Connected();
            // With no stored tray, LoadTray returns false, an empty list and an error notice. A
            // missing file also returns false.
            Assert.False(host.Instrument.LoadTray(out var none));
            Assert.Empty(none);
            Assert.True(Noticed(NotificationLevel.Error));
            Assert.False(host.Instrument.LoadTray(out none, Path.Combine(host.Folder, "missing.bin")));

            var bytes = new MemoryStream();
            var writer = new BinaryWriter(bytes);
            // The header count is 52, but only one pan follows before extra bytes. The load fails,
            // yet it still returns 52 pans with blank descriptions, which is the default tray.
            writer.Write(52);
            Tray(1)[0].FastWrite(writer, null);
            writer.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7 });
            host.Device.Cortex.StoreFile(MercuryKnownFileType.CTSTrayFile, bytes.ToArray());
            Assert.False(host.Instrument.LoadTray(out var badPan));
            Assert.Equal(52, badPan.Count);
            Assert.Equal("", badPan[0].UserDescription);

            // Once disconnected, saving to the instrument fails but saving to a file works.
            // Loading from the instrument still returns true with 52 pans.
            host.Device.Disconnect();
            string file = Path.Combine(host.Folder, "offline.bin");
            Assert.False(host.Instrument.SaveTray(Tray(52)));
            Assert.True(host.Instrument.SaveTray(Tray(52), file));
            Assert.True(host.Instrument.LoadTray(out var saved, file));
            Assert.True(host.Instrument.LoadTray(out var offline));
            Assert.Equal(52, offline.Count);
        }

        /// <summary>
        /// Each response gets a fresh GUID, so summaries can be told apart through Guids.
        /// </summary>
        private static MercuryCalibration Response(CalibrationTypes type) => new MercuryCalibration(type, Guid.NewGuid(), new[] { 1.5f });

        private static List<Guid> Guids(IEnumerable<ICalibrationSummaryBase> summaries) => summaries.Select(s => s.InstrumentResponse.GUID).ToList();

        // J6
        [Fact]
        public void CalibrationSummariesAreSavedReadBackAndCleared()
        {
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "mercury-store-" + Guid.NewGuid().ToString("N")));
            // The calibrations are placed on the Cortex before Connect so that
            // GetAppliedCalibrations finds them as the applied pair.
            host.Device.Cortex.Calibrations[CalibrationTypes.Temperature] = Response(CalibrationTypes.Temperature);
            host.Device.Cortex.Calibrations[CalibrationTypes.KCell] = Response(CalibrationTypes.KCell);
            Assert.True(host.Instrument.Connect());
            var summaries = host.Instrument.GetAppliedCalibrations();
            // Each date is derived from the calibration type so the two summaries differ. The
            // Distinct check then shows that both the instrument copy and the file copy keep each
            // date, in order.
            summaries.ForEach(s => s.Date = new DateTime(2024, 5, 1 + (int)s.InstrumentResponse.CalibrationType));
            string file = Path.Combine(host.Folder, "Cal", "summaries.bin");

            Assert.True(host.Instrument.SaveCalibrationSummaries(summaries));
            var fromInstrument = host.Instrument.LoadCalibrationSummaries();
            Assert.True(host.Instrument.SaveCalibrationSummaries(summaries, file));
            var fromFile = host.Instrument.LoadCalibrationSummaries(file);

            Assert.Equal(2, summaries.Count);
            Assert.Equal(Guids(summaries), Guids(fromInstrument));
            Assert.Equal(Guids(summaries), Guids(fromFile));
            // Summaries read from the instrument are marked CreatedFromInstrument.
            Assert.All(fromInstrument, s => Assert.True(((CalibrationSummaryBase)s).CreatedFromInstrument));
            Assert.Equal(summaries.Select(s => s.Date), fromInstrument.Concat(fromFile).Select(s => s.Date).Distinct());

            Assert.True(host.Instrument.AppServiceClearCalibrationSummaries());
            // Clearing stores four zero bytes, an Int32 count of zero in the count-prefixed layout
            // this file writes by hand below. It also empties the service's calibrations and the
            // applied list.
            Assert.Equal(new byte[4], host.Device.Cortex.GetStoredFile(MercuryKnownFileType.CalibrationSummaries.ToString()));
            Assert.Empty(host.Bootstrapper.CalibrationService.AllCalibrations);
            Assert.Empty(host.Instrument.GetAppliedCalibrations());
        }

        [Fact]
        public void CalibrationSummaryLoadCopesWithMissingShortAndUnreadableData()
        {
            var host = Connected();
            // Nothing stored gives null plus an error notice. A missing file gives an empty list
            // instead, and two bytes, too short for the count, also give an empty list.
            Assert.Null(host.Instrument.LoadCalibrationSummaries());
            Assert.True(Noticed(NotificationLevel.Error));
            Assert.Empty(host.Instrument.LoadCalibrationSummaries(Path.Combine(host.Folder, "missing.bin")));
            host.Device.Cortex.StoreFile(MercuryKnownFileType.CalibrationSummaries, new byte[] { 1, 0 });
            Assert.Empty(host.Instrument.LoadCalibrationSummaries());

            // A record the plug-in cannot read is rebuilt from the calibration the instrument holds.
            var held = Response(CalibrationTypes.KCell);
            host.Device.Cortex.Calibrations[CalibrationTypes.KCell] = held;
            var bytes = new MemoryStream();
            var writer = new BinaryWriter(bytes);
            // The record is a count of 1, then the type, then nine bytes the plug-in cannot read.
            // The loader rebuilds the summary from the KCell calibration the Cortex holds.
            writer.Write(1);
            writer.Write((int)CalibrationTypes.KCell);
            writer.Write(new byte[] { 9, 9, 9, 9, 9, 9, 9, 9, 9 });
            host.Device.Cortex.StoreFile(MercuryKnownFileType.CalibrationSummaries, bytes.ToArray());
            Assert.Equal(new[] { held.GUID }, Guids(host.Instrument.LoadCalibrationSummaries()));

            // Records after a damaged one are lost, those before it kept.
            var good = new ExampleCalibrationSummary(host.Device, Response(CalibrationTypes.Temperature));
            Assert.True(host.Instrument.SaveCalibrationSummaries(new List<ICalibrationSummaryBase> { good, good }));
            var stored = host.Device.Cortex.GetStoredFile(MercuryKnownFileType.CalibrationSummaries.ToString());
            // Dropping the last ten bytes damages the second record. Only the first record
            // survives the load.
            host.Device.Cortex.StoreFile(MercuryKnownFileType.CalibrationSummaries, stored.Take(stored.Length - 10).ToArray());
            Assert.Single(host.Instrument.LoadCalibrationSummaries());
        }

        // J7
        [Fact]
        public void AppliedCalibrationGoesToTheInstrumentAndIntoTheSavedHistory()
        {
            var host = Connected();
            var summary = new ExampleCalibrationSummary(host.Device, Response(CalibrationTypes.Temperature));
            var imaging = new ThermalImaginingCalibrationSummary(Response(CalibrationTypes.ThermalImaging));

            // Apply takes either one summary or a list. The Temperature calibration goes to the
            // Cortex and the thermal imaging one goes to the Transducer.
            Assert.True(host.Instrument.ApplyCalibration(summary));
            Assert.True(host.Instrument.ApplyCalibration(new List<ICalibrationSummaryBase> { imaging }));

            var instrument = host.Device.Cortex.Calibrations[CalibrationTypes.Temperature];
            Assert.Equal(summary.InstrumentResponse.GUID, instrument.GUID);
            // The Cortex copy takes the summary's Date as TimeApplied. The imaging response is
            // handed over as the same object, not a copy.
            Assert.Equal(summary.Date, instrument.TimeApplied);
            Assert.Same(imaging.InstrumentResponse, host.Device.Transducer.Calibrations[CalibrationTypes.ThermalImaging]);
            Assert.True(summary.IsApplied);
            Assert.Equal(summary.InstrumentResponse.GUID, host.Bootstrapper.CalibrationService.DefaultCalibrationSet.Calibrations[CalibrationTypes.Temperature]);
            // The saved summaries list both applied calibrations in the order they were applied.
            Assert.Equal(Guids(new ICalibrationSummaryBase[] { summary, imaging }), Guids(host.Instrument.LoadCalibrationSummaries()));
        }

        [Fact]
        public void ApplyPrunesTheHistoryPerTypeAndResetsAppliedFlags()
        {
            var host = Connected();
            var service = host.Bootstrapper.CalibrationService;
            // Ten summaries per type, dated from 20 to 11 days ago, all marked applied. Applying
            // one more must push out the one at index 0.
            List<ICalibrationSummaryBase> History(CalibrationTypes type) => Enumerable.Range(0, 10).Select(i => new BaseCalibrationSummary(Response(type))
                { Date = DateTime.Now.AddDays(i - 20), IsApplied = true }).ToList<ICalibrationSummaryBase>();
            var old = History(CalibrationTypes.Temperature);
            var oldDeadTimes = History(CalibrationTypes.KCellEvaporationDeadTime);
            var oldConstants = new IntegrationConstantCalibrationSummary(Response(CalibrationTypes.IntegrationConstants));
            // The K history stays; only the dead time whose K has left the history goes.
            var kCell = new KConstantCalibrationSummary { InstrumentResponse = Response(CalibrationTypes.KCell) };
            var kDeadTime = new KCellPlumbingDeadTimeCalibrationSummary { InstrumentResponse = Response(CalibrationTypes.KCellPlumbingDeadTime) };
            kDeadTime.Dependencies[CalibrationTypes.KCell] = kCell.InstrumentResponse.GUID;
            var orphan = new KCellPlumbingDeadTimeCalibrationSummary { InstrumentResponse = Response(CalibrationTypes.KCellPlumbingDeadTime) };
            orphan.Dependencies[CalibrationTypes.KCell] = Guid.NewGuid();
            // The service starts with both histories, one old integration constants summary, and
            // the KCell chain. The orphan's KCell GUID is not in the history, so the orphan is
            // removed.
            service.AllCalibrations = old.Concat(oldDeadTimes).Concat(new ICalibrationSummaryBase[] { oldConstants, kCell, kDeadTime, orphan }).ToList();
            var temperature = new BaseCalibrationSummary(Response(CalibrationTypes.Temperature));
            var deadTime = new BaseCalibrationSummary(Response(CalibrationTypes.KCellEvaporationDeadTime));
            var constants = new IntegrationConstantCalibrationSummary(Response(CalibrationTypes.IntegrationConstants));

            Assert.True(host.Instrument.ApplyCalibration(new List<ICalibrationSummaryBase> { temperature, deadTime, constants }));

            // Each history keeps its 10 newest: the oldest makes room for the new one.
            Assert.Equal(Guids(old.Skip(1)).Concat(Guids(oldDeadTimes.Skip(1))).Concat(Guids(new ICalibrationSummaryBase[] { kCell, kDeadTime, temperature, deadTime, constants })),
                Guids(service.AllCalibrations));
            // Only the three new summaries remain applied, so the IsApplied flags of all the older
            // ones were reset.
            Assert.Equal(new ICalibrationSummaryBase[] { temperature, deadTime, constants }, host.Instrument.GetAppliedCalibrations());
        }

        [Fact]
        public void ApplyIsRefusedWhileRunningForBadDataAndWhenTheNodeFails()
        {
            var host = Connected();
            var summary = new ExampleCalibrationSummary(host.Device, Response(CalibrationTypes.Temperature));
            host.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Test;
            // While the Cortex status is Test, apply is refused.
            Assert.False(host.Instrument.ApplyCalibration(summary, false));
            host.Device.Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Idle;

            var invalid = new ExampleCalibrationSummary(host.Device, new MercuryCalibration { CalibrationType = CalibrationTypes.KCell });
            // The invalid summary has a type but no GUID or data. Its presence refuses the whole
            // list, so even the valid summary never reaches the Cortex.
            Assert.False(host.Instrument.ApplyCalibration(new List<ICalibrationSummaryBase> { summary, invalid }, false));
            Assert.False(host.Instrument.ApplyCalibration(new List<ICalibrationSummaryBase> { summary, invalid }));
            Assert.Empty(host.Device.Cortex.Calibrations);
            // The alert is posted off the test thread. After it appears, a short sleep lets any
            // late second copy arrive, and then the test requires that only one of the two refused
            // calls posted it.
            System.Threading.SpinWait.SpinUntil(() => Noticed(NotificationLevel.Alert, Resources.CalibrationContainsBadData), 3000);
            System.Threading.Thread.Sleep(100);
            lock (MainAppNotify.Notices) Assert.Single(MainAppNotify.Notices, n => n.Message == Resources.CalibrationContainsBadData);

            // With the Transducer offline, applying the imaging calibration fails before anything
            // is recorded: no Cortex entry, no service entry, no stored summaries file.
            host.Device.Transducer.IsOnline = false;
            var imaging = new ThermalImaginingCalibrationSummary(Response(CalibrationTypes.ThermalImaging));
            Assert.False(host.Instrument.ApplyCalibration(imaging));
            Assert.Empty(host.Device.Cortex.Calibrations);
            Assert.Empty(host.Bootstrapper.CalibrationService.AllCalibrations);
            Assert.Null(host.Device.Cortex.GetStoredFile(MercuryKnownFileType.CalibrationSummaries.ToString()));
            Assert.True(Noticed(NotificationLevel.Alert, "Thermal Imaging"));
        }

        // J8
        [Fact]
        public void StandardsTablesAreSavedAndReadBackMergedWithDefaults()
        {
            var host = Connected();
            // The standards are saved under AllUsersInstrumentPath. The restarted host is pointed
            // at the same path so that it reads the files just written.
            host.Application.AllUsersInstrumentPath = Path.Combine(host.Folder, "Instrument data"); // not the prefs' folder
            host.Instrument.TemperatureStandardsList = new List<MercuryTemperatureKCellStandard>
                { new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Indium, "Indium (lab)", 156.4f, 28.5f) };
            host.Instrument.CTEStandardList = new List<MercuryCTEStandard>
                { new MercuryCTEStandard(DefaultStandardsEnum.Copper, "Copper (lab)", 17f, 20f, 200f) };

            Assert.True(host.Instrument.SaveTempStandardTableToFile());
            Assert.True(host.Instrument.SaveCTEStandardTableToFile());
            var restarted = ExampleHost.Create(host.Folder);
            restarted.Application.AllUsersInstrumentPath = host.Application.AllUsersInstrumentPath;
            var temperatures = restarted.Instrument.TemperatureStandardsList;
            var cte = restarted.Instrument.CTEStandardList;

            // The lab entries replace the matching defaults, while the other defaults are still
            // listed: 8 temperature standards and 3 CTE standards.
            Assert.Equal(8, temperatures.Count);
            Assert.Equal(156.4f, temperatures.Single(s => s.Standard == DefaultStandardsEnum.Indium).UserTemperature);
            Assert.Equal(3, cte.Count);
            Assert.Equal("Copper (lab)", cte.Single(s => s.Standard == DefaultStandardsEnum.Copper).UserName);
        }

        [Fact]
        public void StandardsTablesFilterCurieAndFallBackToDefaults()
        {
            var host = Connected();
            // The tables live under Misc in AllUsersInstrumentPath. The path is built with Windows
            // separators.
            string misc = host.Application.AllUsersInstrumentPath + @"\Misc\";
            Assert.True(host.Instrument.SaveTempStandardTableToFile());
            host.Device.GetInstrumentType = MercuryInstrumentTypes.Multi_Quad;
            // For Multi_Quad only the 4 Curie standards are offered. With DTA enabled, all 8 are
            // offered.
            Assert.All(host.Instrument.GetTemperatureStandardTable(), s => Assert.True(s.IsCurie));
            Assert.Equal(4, host.Instrument.GetTemperatureStandardTable().Count);
            host.Device.Cortex.IsDtaEnabled = true;
            Assert.Equal(8, host.Instrument.GetTemperatureStandardTable().Count);

            // These bytes do not form a readable table. The asserts show the Curie defaults still
            // come back and an error notice is posted. The CTE file is handled the same way,
            // giving the 3 defaults.
            File.WriteAllBytes(misc + "TemperatureStandards.std", new byte[] { 3, 0, 0, 0, 1 });
            host.Device.Cortex.IsDtaEnabled = false;
            Assert.Equal(4, host.Instrument.GetTemperatureStandardTable().Count(s => s.IsCurie));
            Assert.Equal(4, host.Instrument.GetTemperatureStandardTable().Count);
            Assert.True(Noticed(NotificationLevel.Error));
            File.WriteAllBytes(misc + "CTEStandards.std", new byte[] { 3, 0, 0, 0, 1 });
            Assert.Equal(3, host.Instrument.CTEStandardList.Count);

            host.Application.AllUsersInstrumentPath = Path.Combine(host.Folder, "Blocked");
            Directory.CreateDirectory(host.Application.AllUsersInstrumentPath);
            // A file named Misc stands where the folder must go, so saving the table fails and
            // posts a warning.
            File.WriteAllText(Path.Combine(host.Application.AllUsersInstrumentPath, "Misc"), "a file where the folder belongs");
            Assert.False(host.Instrument.SaveTempStandardTableToFile());
            Assert.True(Noticed(NotificationLevel.Warning));
        }
    }
}
