/*
 * Tests how a recorded Mercury results file is written to bytes and read back, how adding records
 * updates its scalars, segments and last status, and how the file lists its parameters and prints
 * its test. Most tests start from Recorded, which connects a fresh example host in its own temp
 * folder, records a calibration run on Indium and loads the results. Written and Read round-trip a
 * file through memory streams, and ContentStart finds where the records begin so a test can
 * corrupt a record length or rebuild the older version-4 layout. The printing tests share
 * TaListPrinter's static lists and counter, so they clear them or take a baseline first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalroVex.AliasService.Interfaces;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Example;
using CalroVex.MercuryDeviceSupport;
using CalroVex.ThermalCommon;
using CalroVex.Utils;
using Xunit;

namespace CalroVex.Mercury.General.Tests
{
    // J15 save and reload a results file, J16 its parameters, J18 printing its test: all on a recorded run's file.
    public class ResultsFileTests
    {
        /// <summary>
        /// Each call uses a new GUID-named temp folder, so runs never share files; beforeRun runs
        /// after Connect and before the run is recorded, so settings it changes end up in the
        /// recording.
        /// </summary>
        private static ExampleResultsFile Recorded(out ExampleHost host, Action<ExampleHost> beforeRun = null)
        {
            host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "rf-" + Guid.NewGuid().ToString("N")));
            Assert.True(host.Instrument.Connect());
            beforeRun?.Invoke(host);
            return host.LoadResults(host.RecordRun(ExampleHost.CalibrationProcedure(), "Indium", "run1"));
        }

        /// <summary>
        /// Serializes the whole file into a new memory stream and returns every byte written, for
        /// Read or for tests that patch the bytes.
        /// </summary>
        private static byte[] Written(ResultsFileMercury file)
        {
            var stream = new MemoryStream();
            file.FastWrite(new BinaryWriter(stream), null);
            return stream.ToArray();
        }

        /// <summary>
        /// FastRead must return true; unread is what is left in the stream afterwards, so 0 means
        /// the reader consumed exactly the bytes the writer produced.
        /// </summary>
        private static ExampleResultsFile Read(byte[] bytes, out long unread)
        {
            var file = new ExampleResultsFile();
            var stream = new MemoryStream(bytes);
            Assert.True(file.FastRead(new BinaryReader(stream), new FastSerializationLog(), null));
            unread = stream.Length - stream.Position;
            return file;
        }

        // End of the Mercury content header (type 13728, version 1, length 0) that the records follow.
        private static int ContentStart(byte[] bytes)
        {
            var header = new byte[] { 0xA0, 0x35, 1, 0, 0, 0, 0 };
            // Candidate starts run from 0 to Length−8; Last picks the final match, so any earlier
            // identical byte run is ignored, and the result is the index just past the 7 header
            // bytes. Last throws if the header is absent.
            return Enumerable.Range(0, bytes.Length - 7).Last(i => bytes.Skip(i).Take(7).SequenceEqual(header)) + 7;
        }

        /// <summary>
        /// Tags come back in record order, so comparing two sequences checks both the set of
        /// records and their order.
        /// </summary>
        private static IEnumerable<string> Tags(ResultsFileMercury file) => file.Records.Select(r => r.Tag);

        // ---- J15 ----

        [Fact]
        public void RecordedRunSavesAndReloadsWithItsRecordsProcedureAndTests()
        {
            var recorded = Recorded(out var host);
            var copy = Read(Written(recorded), out long unread);
            // Attaching the copy to a ResultsDoc is what lets TestObject and OriginalTestObject
            // resolve; without it both are null, as TestObjectIsMissingWithoutDocumentOrStoredTest
            // shows.
            new ResultsDoc(copy, host.Instrument);

            Assert.Equal(0, unread);
            Assert.Equal(2, copy.Count);
            Assert.Equal(recorded[1].Matrix.PointCount, copy[1].Matrix.PointCount);
            Assert.True(copy[1].Matrix.PointCount > 400);
            Assert.Equal(Tags(recorded), Tags(copy));
            // The recorded calibration procedure has two segments, so two SGMT records survive the
            // round trip.
            Assert.Equal(2, copy.Records.Count(r => r.Tag == "SGMT"));
            Assert.Equal("DSC250-0001", copy.ScalarPool[ScalarIds.InstrumentSerialNumber].GetString());
            Assert.Equal(1.0, copy.ScalarPool[ThermalScalarIds.DefaultSamplingRate].GetNumericValue());
            Assert.Equal(103, copy.InstrumentProtocolVersion);
            Assert.Equal(7, copy.InstrumentCommonIDDVersion);
            Assert.Equal(MercuryProcedureEndStatus.Completed, copy.LastStatusInFile.ProcedureEndStatus);
            Assert.Equal(recorded.InstrumentLayerProcedure.Segments.Select(s => s.ToString()), copy.InstrumentLayerProcedure.Segments.Select(s => s.ToString()));
            Assert.Equal(2, copy.OriginalInstrumentLayerProcedure.Segments.Count);
            Assert.Equal("Temperature and cell constant", copy.ProcedurePreamble.Test_ProcedureName);
            Assert.Equal("Indium", copy.TestObject.SampleName);
            Assert.Equal(2, copy.TestObject.Procedure.Segments.Count);
            Assert.Equal("Indium", copy.OriginalTestObject.SampleName);

            // The clone must be deep: equal tags but distinct record and preamble objects, so
            // editing one file cannot change the other.
            var clone = (ExampleResultsFile)copy.Clone();
            Assert.Equal(Tags(copy), Tags(clone));
            Assert.NotSame(copy.Records[0], clone.Records[0]);
            Assert.NotSame(copy.ProcedurePreamble, clone.ProcedurePreamble);
            Assert.Equal("Indium", clone.ProcedurePreamble.Test_SampleName);
            Assert.Equal(2, clone.InstrumentLayerProcedure.Segments.Count);
        }

        [Fact]
        public void AddRecordFillsScalarsKeepsTheLatestSegmentAndTheLastStatus()
        {
            // The returned host is discarded; the file here is built by hand, not from a
            // recording.
            ExampleHost.Create(Path.Combine(Path.GetTempPath(), "rf-" + Guid.NewGuid().ToString("N")));
            var file = new ExampleResultsFile();
            var factory = new MercuryInstrumentItemSegmentFactory();
            file.AddRecord(new MercuryVersionRecord(1, 103));
            file.AddRecord(new MercuryGetRecord(MercuryStatusGet.GetSerialNumberResponse, new MercuryGetSerialNumberResponse { SerialNumber = "AB/12" }, 103));
            file.AddRecord(new MercurySgmtRecord(factory, new MercuryRampSegment(10, 100) { UniqueTag = 5 }, 103));
            file.AddRecord(new MercurySgmtRecord(factory, new MercuryRampSegment(20, 200) { UniqueTag = 6 }, 103));
            // This reuses UniqueTag 5, so it replaces the first tag-5 segment instead of adding a
            // third. The survivors are 6 then 5, and the tag-5 record now holds the final
            // temperature 150.
            file.AddRecord(new MercurySgmtRecord(factory, new MercuryRampSegment(5, 150) { UniqueTag = 5 }, 103));
            var status = new MercuryProcedureStatus { ProcedureRunStatus = MercuryProcedureRunStatus.Test, ProcedureEndStatus = MercuryProcedureEndStatus.InProgress, SegmentUniqueTag = 5 };
            // The segment-changed status is stored in MetadataEx under "MercuryProcedureStatus"
            // and also becomes LastStatusInFile.
            file.AddRecord(new MercuryStatRecord(MercuryStatusPost.ProcedureSegmentChanged, status, 103));

            // The serial "AB/12" is stored as "AB12", in both the instrument and the transducer
            // serial scalars.
            Assert.Equal("AB12", file.ScalarPool[ScalarIds.InstrumentSerialNumber].GetString());
            Assert.Equal("AB12", file.ScalarPool[ThermalScalarIds.TransducerSerialNumber].GetString());
            var segments = file.Records.OfType<MercurySgmtRecord>().ToList();
            Assert.Equal(new uint[] { 6, 5 }, segments.Select(s => s.UniqueTag));
            Assert.Equal(150f, ((MercuryRampSegment)segments[1].Segment).FinalTemperature);
            Assert.Equal(5u, ((MercuryProcedureStatus)file.MetadataEx["MercuryProcedureStatus"]).SegmentUniqueTag);
            Assert.Equal(MercuryProcedureRunStatus.Test, file.LastStatusInFile.ProcedureRunStatus);

            // A syslog status after the segment change leaves it the last status in the file.
            file.AddRecord(new MercuryStatRecord(MercuryStatusPost.SyslogMessageNotification, new MercurySyslogNotificationStatus { ErrSet = true }, 103));
            Assert.Equal(MercuryProcedureRunStatus.Test, file.LastStatusInFile.ProcedureRunStatus);
        }

        [Fact]
        public void ForeignObjectsAndBlockLengthsPastTheEndAreRefused()
        {
            var recorded = Recorded(out var host);
            byte[] bytes = Written(recorded);

            var foreign = (byte[])bytes.Clone();
            // Bumping the first byte changes the leading type value, so the reader refuses the
            // data and logs a message containing "expected".
            foreign[0]++;
            var log = new FastSerializationLog();
            Assert.False(new ExampleResultsFile().FastRead(new BinaryReader(new MemoryStream(foreign)), log, null));
            Assert.Contains(log.Messages, m => m.Contains("expected"));

            // After the record count comes the first record: tag "VER " and its Length.
            int content = ContentStart(bytes);
            // One length runs past the end of the data and the other is 4. In both cases FastRead
            // must throw InvalidDataException rather than return.
            foreach (int length in new[] { bytes.Length, 4 })
            {
                var bad = (byte[])bytes.Clone();
                // The offset skips the 4-byte record count and the 5 bytes in front of the first
                // record's Length field.
                BitConverter.GetBytes(length).CopyTo(bad, content + 4 + 5);
                Assert.Throws<InvalidDataException>(() => new ExampleResultsFile().FastRead(new BinaryReader(new MemoryStream(bad)), null, null));
            }
        }

        [Fact]
        public void Version4FileHasTheOlderPreambleAndNoOriginalProcedure()
        {
            var recorded = Recorded(out var host);
            byte[] bytes = Written(recorded);
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // A 7-byte outer header: a 2-byte type, a version byte of 4, and a 4-byte length that
            // is patched once the body is written.
            writer.Write((short)13729);
            writer.Write((byte)4);
            writer.Write(0);
            // Copies everything between the written file's own 7-byte outer header and the end of
            // the content header, so the older file carries the same content header.
            writer.Write(bytes, 7, ContentStart(bytes) - 7);
            recorded.WriteRecords(writer);
            // The version-4 body is the records, then the length-prefixed procedure bytes, then
            // preamble and epilogue written at version 4, with no separate original procedure.
            byte[] procedure = recorded.InstrumentLayerProcedure.ToBinary(103).ToArray();
            writer.Write(procedure.Length);
            writer.Write(procedure);
            recorded.ProcedurePreamble.WriteToBinary(writer, 4);
            recorded.ProcedureEpilogue.WriteToBinary(writer, 4);
            writer.Flush();
            // The length at offset 3 counts everything after the 7 header bytes, so it is patched
            // in the stream's buffer only after the body is flushed.
            BitConverter.GetBytes((int)stream.Length - 7).CopyTo(stream.GetBuffer(), 3);

            var old = Read(stream.ToArray(), out long unread);

            Assert.Equal(0, unread);
            Assert.Equal(Tags(recorded), Tags(old));
            Assert.Equal("Indium", old.ProcedurePreamble.Test_SampleName);
            Assert.Equal(2, old.InstrumentLayerProcedure.Segments.Count);
            // With no original procedure stored, the reader reuses the current procedure object
            // for OriginalInstrumentLayerProcedure.
            Assert.Same(old.InstrumentLayerProcedure, old.OriginalInstrumentLayerProcedure);
        }

        [Fact]
        public void TestObjectIsMissingWithoutDocumentOrStoredTest()
        {
            var recorded = Recorded(out var host);
            var copy = Read(Written(recorded), out _);
            // A freshly read file with no ResultsDoc yields neither a test nor an original test.
            Assert.Null(copy.TestObject);
            Assert.Null(copy.OriginalTestObject);

            new ResultsDoc(copy, host.Instrument);
            // With the stored test bytes cleared, TestObject is null, but OriginalTestObject still
            // reports Indium once the document is attached.
            copy.ProcedurePreamble.Test_TestBytes.Clear();
            Assert.Null(copy.TestObject);
            Assert.Equal("Indium", copy.OriginalTestObject.SampleName);

            // Bytes that fail to read give no test, on the second call as on the first.
            copy.ProcedurePreamble.Test_TestBytes.AddRange(new byte[] { 1, 2 });
            Assert.Null(copy.TestObject);
            Assert.Null(copy.TestObject);
        }

        // ---- J16 ----

        [Fact]
        public void ParametersListTheRunsOwnRecordsLocalised()
        {
            // The location is set before the run is recorded, so "Lab 2" comes from the run's own
            // records.
            var file = Recorded(out var host, h => h.Device.Location = "Lab 2");
            file.AddRecord(new MercuryStatRecord(MercuryStatusPost.SyslogMessageNotification, new MercurySyslogNotificationStatus { Module = "Cell", Message = "info" }, 103));
            // Only this error entry (ErrSet) appears in the log rows, as "Module: Message"; the
            // info entry above is left out, so there is no ExperimentLogEntry2.
            file.AddRecord(new MercuryStatRecord(MercuryStatusPost.SyslogMessageNotification, new MercurySyslogNotificationStatus { ErrSet = true, Module = "Cell", Message = "overheat" }, 103));
            // The BuildEngineer level exposes rows that the Standard level hides, such as
            // MethodLogEntry, CalSetDebugging and CommonIDDVersion.
            MainApp.App.UserLevel = UserLevels.BuildEngineer;

            var rows = file.GetListOfParameters(file.Doc);
            // Each row is a string array: index 0 the display label, 1 the value, 2 the key, 3 the
            // alias-service text and 4 a flag that is "H" on the Configuration and MethodLog rows.
            string Value(string key) => rows.Single(r => r[2] == key)[1];

            Assert.Equal("DSC250-0001", Value("InstrumentSerialNumber"));
            Assert.Equal("Example DSC", Value("InstrumentName"));
            Assert.Equal("DSC250-0001", Value("SerialNumber"));
            Assert.Equal("127.0.0.1", Value("IP"));
            Assert.Equal("Lab 2", Value("InstrumentLocation"));
            Assert.StartsWith((1.0).ToString(), Value("SamplingRate"));
            Assert.Equal("7", Value("CommonIDDVersion"));
            Assert.Equal("1.103", Value("CortexVersion"));
            Assert.Equal("Cell: overheat", Value("ExperimentLogEntry1"));
            Assert.DoesNotContain(rows, r => r[2] == "ExperimentLogEntry2" || r[2] == "NoneFound");
            // MethodLogEntry2 is the procedure's second segment, formatted as rate then target
            // temperature.
            Assert.Equal("Ramp 10.00 °C/min to 180.00 °C", Value("MethodLogEntry2"));
            Assert.Contains(rows, r => r[0] == "Cal Set Name");
            var aliases = (IAliasService)CalroVex.AliasService.Classes.Factory.Resolve<IAliasService>();
            Assert.Equal(aliases.Get("mercury", "SerialNumber").ToString(), rows.Single(r => r[2] == "SerialNumber")[3]);
            Assert.Equal(new[] { "H", "H" }, rows.Where(r => r[2] == "Configuration" || r[2] == "MethodLog").Select(r => r[4]));

            // Signal 999 is inserted first, yet proceduresignals still lists only Time and
            // Temperature, so unknown signals are dropped from the metadata.
            file.TestObject.Procedure.Signals.Insert(0, new KeyValuePair<int, bool>(999, true)); // unknown to the signals service
            var metadata = file.Metadata;
            Assert.Equal("Temperature and cell constant", metadata["procedurename"]);
            Assert.Equal("Ramp 20.00 °C/min to 100.00 °C; Ramp 10.00 °C/min to 180.00 °C", metadata["proceduresegments"]);
            Assert.Equal("Time; Temperature", metadata["proceduresignals"]);
            Assert.Equal("TempCalKCell", metadata["testtype"]);
            Assert.Equal("DSC250-0001", file.GetSummaryScalars(null, null)[ThermalScalarIds.TransducerSerialNumber].GetString());
            Assert.Contains(file.GetDefaultHeaderItems(), i => i.ScalarId == ScalarIds.GraphLegendMethodName);
            Assert.Equal("Temperature and cell constant", file.GetGraphTextItem(ScalarIds.GraphLegendMethodName).GetString());
            Assert.Equal("Indium", file.SampleParameters.Single().Value);
            Assert.Equal("Temperature and cell constant", file.ProcedureParameters[1].Value);
        }

        [Fact]
        public void ParametersHideDebugRowsAndReportEmptyLogs()
        {
            var file = new ExampleResultsFile();
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "rf-" + Guid.NewGuid().ToString("N")));
            new ResultsDoc(file, host.Instrument);
            file.AddRecord(new MercuryStatRecord(MercuryStatusPost.SyslogMessageNotification, new MercurySyslogNotificationStatus { Module = "Cell", Message = "info" }, 103));
            // At the Standard level the debug, method-log and IDD-version rows are hidden.
            MainApp.App.UserLevel = UserLevels.Standard;

            var rows = file.GetListOfParameters(file.Doc);

            // With only an info entry in the log, the parameters report NoneFound instead of an
            // experiment log entry.
            Assert.Contains(rows, r => r[2] == "NoneFound");
            Assert.DoesNotContain(rows, r => r[2] == "CalSetDebugging" || r[2].StartsWith("MethodLogEntry"));
            // An empty file has no sampling-rate scalar, so its value starts with "Unknown", as
            // does the graph's method name below.
            Assert.Contains(rows, r => r[2] == "SamplingRate" && r[1].StartsWith("Unknown"));
            Assert.DoesNotContain(rows, r => r[2] == "CommonIDDVersion");
            Assert.Equal("Unknown", file.GetGraphTextItem(ScalarIds.GraphLegendMethodName).GetString());
        }

        // ---- J18 ----

        [Fact]
        public void PrintsAndPreviewsTheRunsOwnTest()
        {
            var file = Recorded(out var host);
            // The printer lists and page-setup counter are static and shared across tests, so they
            // are cleared, or their start value noted, before printing.
            TaListPrinter.Printed.Clear();
            TaListPrinter.Previewed.Clear();
            int setups = TaListPrinter.PageSetups;
            var helper = new ExamplePrintHelper(file.Doc);

            helper.PreviewTest();
            helper.PrintTest(false);
            helper.TestPageSetup();

            // Each printed document is one string. Splitting on NewLine leaves a trailing empty
            // element, because the text ends with a newline.
            var lines = TaListPrinter.Printed.Single().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(new[]
            {
                "#HEADERSample : Indium", "Indium",
                "#SUBHEADERProcedure : Temperature and cell constant", "Test type : TempCalKCell",
                "1.\tRamp 20.00 °C/min to 100.00 °C", "2.\tRamp 10.00 °C/min to 180.00 °C", "",
            }, lines);
            Assert.Equal(TaListPrinter.Printed, TaListPrinter.Previewed);
            // TestPageSetup adds exactly one page setup to the shared counter.
            Assert.Equal(setups + 1, TaListPrinter.PageSetups);
            Assert.Equal("Indium", helper.GetSampleText());
            Assert.Equal("Indium", helper.GetSampleParameters().Single().Value);
            var procedure = helper.GetProcedureParameters();
            // The third entry is a section marker with a null value, between the name and the
            // numbered segments.
            Assert.Equal(new[] { "TempCalKCell", "Temperature and cell constant", null, "Ramp 20.00 °C/min to 100.00 °C", "Ramp 10.00 °C/min to 180.00 °C" }, procedure.Select(p => p.Value));
            Assert.True(procedure[2].IsSection);
        }

        [Fact]
        public void WithoutATestNothingIsPrinted()
        {
            var file = Recorded(out var host);
            // Without stored test bytes the file has no test, so printing and previewing each
            // produce only an empty document.
            file.ProcedurePreamble.Test_TestBytes.Clear();
            TaListPrinter.Printed.Clear();
            TaListPrinter.Previewed.Clear();
            var helper = new ExamplePrintHelper(file.Doc);

            helper.PreviewTest();
            helper.PrintTest(false);

            Assert.Equal(new[] { "" }, TaListPrinter.Printed);
            Assert.Equal(new[] { "" }, TaListPrinter.Previewed);
            Assert.False(helper.GetCurrentTest());
            Assert.Empty(helper.GetProcedureParameters());
        }
    }
}
