/*
 * Tests calibration analysis against runs recorded on a simulated host. Each test builds a fresh
 * host with Host and records one or more ramps through Record. The signal model gives a peak of
 * known area and a weight step whose end is known exactly, so the tests can check what analysis
 * files, summaries and helpers derive from the runs. AnalysisFile assembles an analysis file the
 * way a transformation would. Write and Read round-trip any fast-serializable object and require
 * every written byte to be consumed. The helper tests call CreateFileAnalysisObject first, which
 * sets the LeftTemp and RightTemp windows that later calls and assertions depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Example;
using CalroVex.Mercury.General.CalibrationSummary;
using CalroVex.Mercury.General.Transformations;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.ThermalCommon;
using Xunit;
using PerMode = System.Collections.Generic.Dictionary<CalroVex.InstrumentSupport.MercuryHeatFlowType, CalroVex.InstrumentSupport.FloatPropertyChangeWrapper>;
using PerLocation = System.Collections.Generic.Dictionary<CalroVex.InstrumentSupport.SampleLocationEnum, CalroVex.InstrumentSupport.FloatPropertyChangeWrapper>;

namespace CalroVex.Mercury.General.Tests
{
    // J19 analysis files and summaries, J20 K-cell analysis, J21 Curie (Rubo) analysis, on runs recorded through the
    // host from a device whose signals model an indium melt (heat flow, mW/g) and a nickel Curie step (weight, mg).
    public class CalibrationAnalysisTests
    {
        /// <summary>
        /// Signal ids registered by Host and listed in every recorded procedure; the signal model
        /// in Record switches on them.
        /// </summary>
        private const int HeatFlowSignal = 811, WeightSignal = 812, RawTemperatureSignal = 813;
        /// <summary>
        /// Parameters of the modelled signals in °C: the melt onset, the width of the linear edge,
        /// the exponential recovery constant, the step end, and the width of the weight step before
        /// it.
        /// </summary>
        private const double Onset = 156.6, Rise = 2, Tau = 1.5, Curie = 358.28, StepWidth = 5;
        /// <summary>
        /// Variables the recorded signals map to; the helpers read heat flow and weight against
        /// temperature through these.
        /// </summary>
        private static readonly Guid HeatFlow = ThermalVariableConstants.NormalizedHeatFlow;
        private static readonly Guid Weight = ThermalVariableConstants.Weight;
        private static readonly Guid Temperature = VariableConstants.Temperature;

        /// <summary>
        /// Each host gets its own temp folder from a fresh Guid, so tests never share files; the
        /// three signals must be registered with the signals service before Connect so recorded ids
        /// resolve to variables.
        /// </summary>
        private static ExampleHost Host()
        {
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "calan-" + Guid.NewGuid().ToString("N")));
            foreach (var (id, variable) in new[] { (HeatFlowSignal, HeatFlow), (WeightSignal, Weight), (RawTemperatureSignal, VariableConstants.TemperatureRawSignal) })
                ((SignalsService)host.Bootstrapper.SignalsService).Add(ExampleHost.DeviceType, id, new MercuryVariable(new Variable(variable, "Signal " + id, "", "Mercury"), "Signal " + id));
            Assert.True(host.Instrument.Connect());
            return host;
        }

        // Height of a peak (endotherm down) whose area over time is the enthalpy: a linear edge from the onset for
        // Rise °C, then an exponential recovery (Tau °C).
        private static double PeakHeight(double enthalpy, double degPerMin) => enthalpy * 1000 * degPerMin / 60 / (Rise / 2 + Tau);

        // One ramp; the weight falls from 10 to 9 over the StepWidth °C up to the Curie endset. Saved, then loaded back.
        private static ExampleResultsFile Record(ExampleHost host, float degPerMin, float from, float to, MercuryStandard standard,
            MercuryProcedureType type = MercuryProcedureType.TempCalKCell, string name = "run")
        {
            // At 10 °C/min: 28.71 * 1000 * 10 / 60 = 4785, divided by Rise/2 + Tau = 2.5, gives a
            // peak depth of 1914 mW/g.
            double h = PeakHeight(28.71, degPerMin);
            // The model ignores time t and depends only on temperature T. Weight stays at 10 below
            // Curie - StepWidth (353.28), then falls linearly to 9 at Curie, so the step's endset
            // is exactly Curie. Heat flow is 0 below Onset, falls linearly to -h over Rise, then
            // recovers exponentially.
            host.Device.Cortex.SignalModel = (id, t, T) =>
                id == RawTemperatureSignal ? T
                : id == WeightSignal ? 10 - Math.Min(1, Math.Max(0, (T - Curie + StepWidth) / StepWidth))
                : id == HeatFlowSignal ? (T < Onset ? 0 : T < Onset + Rise ? -h * (T - Onset) / Rise : -h * Math.Exp(-(T - Onset - Rise) / Tau))
                : 0;
            // The ramp starts from the device's current temperature, so it is set to the requested
            // start first.
            host.Device.Cortex.CurrentTemperature = from;
            var procedure = new MercuryProcedure { TemplateType = type, Name = name };
            // A single ramp segment at degPerMin up to the target temperature; the helpers'
            // windows are worked out from this start and rate.
            procedure.AddSegment(new MercuryRampSegment(degPerMin, to));
            procedure.SignalSection.AddRange(new[] { SimulatedMercuryInstrument.TimeSignal, SimulatedMercuryInstrument.TemperatureSignal, RawTemperatureSignal, HeatFlowSignal, WeightSignal });
            // The callback stamps the standard onto the test, and the helpers later read that
            // standard back from the loaded file.
            return host.LoadResults(host.RecordRun(procedure, "Sample " + name, name, test => test.Standard = standard));
        }

        /// <summary>
        /// The first default K-cell standard; these tests give it the name Indium and model its
        /// melt at Onset.
        /// </summary>
        private static MercuryTemperatureKCellStandard Indium => MercuryTemperatureKCellStandard.DefaultStandards[0];

        // As a plug-in's transformation does: scalars and tests copied, its limits and rate, the instrument's summary.
        private static ResultsFileMercuryCalAnalysis AnalysisFile(ExampleHost host, params ResultsFile[] runs)
        {
            // The name set here is what the summary read back from disk reports as its own Name.
            var analysis = new ResultsFileMercuryCalAnalysis { Name = "Temperature cal" };
            new Transformation().SetAnalysisScalarsAndMeta(runs.ToList(), analysis);
            var main = analysis.ScalarPool.MainBucket;
            // The rate is stored per second. A summary without source tests multiplies it back to
            // 5 per minute.
            main[ScalarIds.HeatingRate].SetValue(5 / 60.0);
            // The limits are Onset - 14 and Onset + 16, the same window the K-cell helper computes
            // for a 10 °C/min run.
            main[ThermalScalarIds.LowerTempLimit].SetValue(142.6f);
            main[ThermalScalarIds.UpperTempLimit].SetValue(172.6f);
            // The run keeps its pan type in its sample's scalars, not in the file's main bucket that the copy reads.
            main[ThermalScalarIds.PanTypeId].SetValue(((SampleThermal)runs[0].Sample).PanTypeId);
            // The summary is built last, after the scalars and limits above are set, because it
            // reads them from this file.
            analysis.AnalysisSummaries = new List<ICalibrationSummaryBase> { host.Instrument.CreateSpecificCalSummary(CalibrationTypes.Temperature, analysis) };
            return analysis;
        }

        /// <summary>
        /// Only the scalar and metadata copy of the base class is used; the summary step is stubbed
        /// to return false so AnalysisFile can attach the instrument's summary itself.
        /// </summary>
        private sealed class Transformation : MercuryTransformationBase
        {
            public override bool SetAnalysisSummarries(ResultsFileMercuryCalAnalysis file, TriosMercuryCommonInstrument instrument) => false;
        }

        private static byte[] Write(IVeryFastSerializable item)
        {
            var stream = new MemoryStream();
            // A null second argument is passed as the write context.
            item.FastWrite(new BinaryWriter(stream), null);
            return stream.ToArray();
        }

        private static T Read<T>(byte[] data, T item, object o = null) where T : IVeryFastSerializable
        {
            var reader = new BinaryReader(new MemoryStream(data));
            // Besides requiring FastRead to succeed, the next check fails if the reader stops
            // short of the end. That catches any field written but not read back.
            Assert.True(item.FastRead(reader, new FastSerializationLog(), o));
            Assert.Equal(data.Length, reader.BaseStream.Position);
            return item;
        }

        /// <summary>
        /// The list is filled after it is returned, so it records in order every property change
        /// raised from the moment of this call.
        /// </summary>
        private static List<string> Changes(INotifyPropertyChanged item)
        {
            var names = new List<string>();
            item.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        // ---- J19 analysis files and summaries ----

        [Fact]
        public void AnalysisFileKeepsItsSummariesThroughSaveLoadAndClone()
        {
            var host = Host();
            var run = Record(host, 10, 130, 180, Indium);
            var analysis = AnalysisFile(host, run);
            analysis.CalIsApplied = true;
            var summary = (CalibrationSummaryBase)analysis.AnalysisSummaries[0];
            // A dependency is added so the round trip compares a non-empty dictionary.
            summary.Dependencies[CalibrationTypes.KCell] = Guid.NewGuid();

            // 10 comes from the single run's own 10 °C/min test, not from the file's 5/60 scalar.
            Assert.Equal(10f, summary.HeatingRate);
            Assert.Equal(142.6f, summary.LowerTemp);
            Assert.Equal(172.6f, summary.UpperTemp);
            Assert.Equal(MercuryPanTypesEnum.Unknown, summary.PanType);
            Assert.Equal("Sample run", summary.SourceFiles.Single().SampleName);

            string file = Path.Combine(host.Folder, "analysis.tri");
            File.WriteAllBytes(file, Write(analysis));
            var loaded = new ResultsFileMercuryCalAnalysis();
            // A ResultsDoc holding the instrument is passed as the read context; this is what lets
            // the summaries be rebuilt on load.
            Read(File.ReadAllBytes(file), loaded, new ResultsDoc(loaded, host.Instrument));

            Assert.True(loaded.CalIsApplied);
            var read = (CalibrationSummaryBase)loaded.AnalysisSummaries.Single();
            Assert.Equal("Temperature cal", read.Name);
            Assert.Equal(10f, read.HeatingRate);
            Assert.Equal(summary.Dependencies, read.Dependencies);
            Assert.Equal(summary.InstrumentResponse.GUID, read.InstrumentResponse.GUID);
            Assert.Equal(Indium.UserTemperature, ((MercuryTemperatureKCellStandard)read.SourceFiles.Single().Standard).UserTemperature);
            // The loaded file's experiment id scalar and its procedureGUID metadata hold the same
            // string.
            Assert.Equal(loaded.ScalarPool.MainBucket[ThermalScalarIds.ExperimentId].GetString(), loaded.Metadata["procedureGUID"]);

            var clone = (ResultsFileMercuryCalAnalysis)loaded.Clone();
            Assert.True(clone.CalIsApplied);
            var cloned = (CalibrationSummaryBase)clone.AnalysisSummaries.Single();
            // The clone is deep: it has its own dependency dictionary and its own source file
            // entries, with equal contents.
            Assert.NotSame(read.Dependencies, cloned.Dependencies);
            Assert.Equal(read.Dependencies, cloned.Dependencies);
            Assert.NotSame(read.SourceFiles.Single(), cloned.SourceFiles.Single());

            // Without an instrument to build them, the summaries are skipped and the flag after them is still read.
            analysis.CalIsApplied = false;
            // Read with no context object, the summaries are skipped and the flag after them is
            // still read.
            var bare = Read(Write(analysis), new ResultsFileMercuryCalAnalysis());
            Assert.Empty(bare.AnalysisSummaries);
            Assert.False(bare.CalIsApplied);

            // A summary built from the file alone has no instrument response, and clones without one.
            var fromFile = new CalibrationSummaryBase(host.Device, host.Tests, analysis);
            Assert.Null(((CalibrationSummaryBase)fromFile.Clone()).InstrumentResponse);
        }

        [Fact]
        public void SummaryRateComesFromItsTestsOrElseFromTheFile()
        {
            var host = Host();
            var fast = Record(host, 10, 130, 180, Indium, name: "fast");
            var slow = Record(host, 2, 140, 175, Indium, name: "slow");

            // Runs at 10 and 2 °C/min give the summary no single rate, so it reports NaN.
            Assert.True(float.IsNaN(((CalibrationSummaryBase)AnalysisFile(host, fast, slow).AnalysisSummaries[0]).HeatingRate));

            var noTests = AnalysisFile(host, slow);
            // With the tests stream cleared, the summary falls back to the file's 5/60 per-second
            // scalar, which it reports as 5 per minute.
            noTests.MetadataEx["InputFilesTestsStream"] = null;
            // An unparsable pan type gives None, while a recorded run without a pan gave Unknown.
            noTests.ScalarPool.MainBucket[ThermalScalarIds.PanTypeId].SetValue("not a pan");
            var summary = new CalibrationSummaryBase(host.Device, host.Tests, noTests);
            Assert.Equal(5f, summary.HeatingRate, 4);
            Assert.Empty(summary.SourceFiles);
            Assert.Equal(MercuryPanTypesEnum.None, summary.PanType);
        }

        [Fact]
        public void SummaryFromTheInstrumentKeepsItsOriginAndDependencies()
        {
            var host = Host();
            // Built from a calibration (here of type Vettori), the summary is marked as created
            // from the instrument and starts with no dependencies.
            var summary = new ExampleCalibrationSummary(host.Device, new MercuryCalibration(CalibrationTypes.Vettori, Guid.NewGuid()));
            Assert.Empty(summary.Dependencies);
            summary.Dependencies.Add(CalibrationTypes.Temperature, Guid.NewGuid());

            // The (device, tests) constructor does not set the flag itself; here it comes back
            // from the stream. Clone, in contrast, resets it to false.
            var read = Read(Write(summary), new ExampleCalibrationSummary(host.Device, host.Tests));
            Assert.True(read.CreatedFromInstrument);
            Assert.Equal(summary.Dependencies, read.Dependencies);
            Assert.False(((CalibrationSummaryBase)summary.Clone()).CreatedFromInstrument);
        }

        [Fact]
        public void AnalysisObjectsRoundTripAndForwardTheirWrappersChanges()
        {
            var slope = new FloatPropertyChangeWrapper { Float = -957f };
            var kcell = new TempCalKCellAnalysis
            {
                Standard = Indium, ApplyKCell = true, SampleSize = 5.2f, ResultFileProcedureGuid = Guid.NewGuid(), LowerTempRange = 140,
                TempMeasured = new PerMode { { MercuryHeatFlowType.DSC, new FloatPropertyChangeWrapper { Float = 156.7f } } },
                KCellMeasured = new PerMode { { MercuryHeatFlowType.DSC, new FloatPropertyChangeWrapper { Float = 1.02f } } },
                OnsetSlope = new PerMode { { MercuryHeatFlowType.MDSC, slope } },
            };
            var changes = Changes(kcell);
            // Changing a wrapper placed in a dictionary at initialization raises the dictionary
            // property's name on the analysis.
            slope.Float = -900f;
            Assert.Equal(new[] { "OnsetSlope" }, changes);
            var kcellRead = Read(Write(kcell), new TempCalKCellAnalysis());
            Assert.Equal(156.7f, kcellRead.TempMeasured[MercuryHeatFlowType.DSC].Float);
            Assert.Equal(-900f, kcellRead.OnsetSlope[MercuryHeatFlowType.MDSC].Float);
            Assert.Equal(kcell.ResultFileProcedureGuid, kcellRead.ResultFileProcedureGuid);
            // ApplyKCell and SampleSize survive the round trip, but LowerTempRange reads back as
            // 0.
            Assert.True(kcellRead.ApplyKCell && kcellRead.SampleSize == 5.2f && kcellRead.LowerTempRange == 0);
            // The read object hooks up the wrappers it creates, so each of the three dictionaries
            // forwards changes in the order they are edited.
            changes = Changes(kcellRead);
            kcellRead.TempMeasured[MercuryHeatFlowType.DSC].Float = 156.8f;
            kcellRead.KCellMeasured[MercuryHeatFlowType.DSC].Float = 1.03f;
            kcellRead.OnsetSlope[MercuryHeatFlowType.MDSC].Float = -901f;
            Assert.Equal(new[] { "TempMeasured", "KCellMeasured", "OnsetSlope" }, changes);

            // The location is given only by this cast, used as a key in every per-location
            // dictionary below.
            var at = (SampleLocationEnum)2;
            var leaf = new FloatPropertyChangeWrapper { Float = 156.5f };
            var multi = new MultiTempCalKCellAnalysis
            {
                TempMeasured = new Dictionary<MercuryHeatFlowType, PerLocation> { { MercuryHeatFlowType.TGH, new PerLocation { { at, leaf } } } },
                KCellMeasured = new Dictionary<MercuryHeatFlowType, PerLocation> { { MercuryHeatFlowType.TGH, new PerLocation { { at, new FloatPropertyChangeWrapper { Float = 1.1f } } } } },
                OnsetSlope = new Dictionary<MercuryHeatFlowType, PerLocation> { { MercuryHeatFlowType.DSC, new PerLocation { { at, new FloatPropertyChangeWrapper { Float = 3f } } } } },
            };
            changes = Changes(multi);
            leaf.Float = 156.4f;
            // A leaf change in TempMeasured raises both TempMeasured and FirstTempMeasured.
            Assert.Equal(new[] { "TempMeasured", "FirstTempMeasured" }, changes);
            var multiRead = Read(Write(multi), new MultiTempCalKCellAnalysis());
            // With TGH as the only mode, FirstTempMeasured gives TGH's per-location values.
            Assert.Equal(156.4f, multiRead.FirstTempMeasured[at].Float);
            Assert.Equal(3f, multiRead.OnsetSlope[MercuryHeatFlowType.DSC][at].Float);
            changes = Changes(multiRead);
            // Editing through FirstTempMeasured reaches the same wrapper, so both names are raised
            // again.
            multiRead.FirstTempMeasured[at].Float = 156.3f;
            multiRead.KCellMeasured[MercuryHeatFlowType.TGH][at].Float = 1.2f;
            multiRead.OnsetSlope[MercuryHeatFlowType.DSC][at].Float = 4f;
            Assert.Equal(new[] { "TempMeasured", "FirstTempMeasured", "KCellMeasured", "OnsetSlope" }, changes);

            var rubo = new TempCalRuboAnalysis { Standard = new MercuryRuboTemperatureStandard("Nickel", 358.28f, new[] { 0f, 2f }) };
            // Each of the standard's pressures gets its own entry without being added, so the map
            // can be indexed at 2 right away.
            rubo.PressureSettingToMeasuredCurie[2f].CurieMeasurement.Float = 358.1f;
            var ruboRead = Read(Write(rubo), new TempCalRuboAnalysis());
            Assert.Equal(new[] { 0f, 2f }, ruboRead.Standard.UserPressures);
            Assert.Equal(358.1f, ruboRead.PressureSettingToMeasuredCurie[2f].CurieMeasurement.Float);
            changes = Changes(ruboRead);
            // After reading, a change to any pressure's Curie measurement is forwarded under the
            // map's property name.
            ruboRead.PressureSettingToMeasuredCurie[0f].CurieMeasurement.Float = 358.3f;
            Assert.Equal(new[] { "PressureSettingToMeasuredCurie" }, changes);
        }

        // ---- J20 temperature and cell-constant analysis ----

        [Fact]
        public void KCellHelperFindsTheMeltOnsetAndEnthalpyOfARecordedRun()
        {
            var host = Host();
            var run = Record(host, 10, 130, 180, Indium);
            ((SampleThermal)run.Sample).SampleSize = 5.2e-6;
            var helper = new MercuryTempCalKCellAnalysisHelper();

            // Besides returning the analysis, this call sets the helper's LeftTemp and RightTemp
            // window around the standard's temperature.
            var analysis = helper.CreateFileAnalysisObject(run);

            Assert.Equal(Indium.UserTemperature, analysis.Standard.UserTemperature);
            Assert.Equal(run.Id, analysis.ResultFileProcedureGuid);
            // A TempCalKCell procedure turns on both the K-cell and the temperature offset.
            Assert.True(analysis.ApplyKCell && analysis.ApplyTempOffset);
            Assert.Equal(5.2f, analysis.SampleSize, 3);
            // Start 130 °C plus 180 s at 10 °C/min is above 142.6, but the rate is too fast to move the window.
            Assert.Equal(Onset - 14, helper.LeftTemp, 3);
            Assert.Equal(Onset + 16, helper.RightTemp, 3);

            Assert.Equal(Onset, helper.GetTempOnset(run, HeatFlow, Temperature, true), 1);
            var result = helper.GetEnthalpyAndTempOnset(run, HeatFlow, Temperature);
            Assert.Equal(Onset, result.TemperatureOnset, 1);
            // The enthalpy has to come within 1% of the 28.71 used to build the peak, which
            // confirms the area scaling in PeakHeight.
            Assert.InRange(result.Enthalpy, 28.71 * 0.99, 28.71 * 1.01);
            // The onset slope is the linear edge's gradient, -h / Rise; at 10 °C/min that is -1914
            // / 2 = -957, accepted within 1%.
            Assert.InRange(result.OnsetSlope, -PeakHeight(28.71, 10) / Rise * 1.01, -PeakHeight(28.71, 10) / Rise * 0.99);
            Assert.Equal(Onset, helper.GetTgaMeltOnsetTemp(run, HeatFlow, Temperature, (float)Onset), 1);
        }

        [Fact]
        public void KCellWindowFollowsTheRampTheInstrumentAndTheStandard()
        {
            var host = Host();
            var helper = new MercuryTempCalKCellAnalysisHelper();

            // 2 °C/min from 140 °C: the window starts 180 s into the ramp, at 146 °C.
            var slow = Record(host, 2, 140, 175, Indium, MercuryProcedureType.MELT, "slow");
            var cte = Record(host, 10, 130, 180, MercuryCTEStandard.DefaultStandards[0], name: "cte");
            var analysis = helper.CreateFileAnalysisObject(slow);
            // 140 + 180 s × 2 / 60 °C/s = 146, above Onset - 14 = 142.6, so the start of the
            // window moves up to 146.
            Assert.Equal(146, helper.LeftTemp, 3);
            // A MELT procedure still applies the temperature offset but not the K-cell.
            Assert.False(analysis.ApplyKCell);
            Assert.True(analysis.ApplyTempOffset);

            // The right edge depends on the instrument type: Onset + 36 on SDT and Onset + 16 on
            // DSC250.
            host.Device.GetInstrumentType = MercuryInstrumentTypes.SDT;
            helper.CreateFileAnalysisObject(slow);
            Assert.Equal(Onset + 36, helper.RightTemp, 3);
            host.Device.GetInstrumentType = MercuryInstrumentTypes.DSC250;
            helper.CreateFileAnalysisObject(slow);
            Assert.Equal(Onset + 16, helper.RightTemp, 3);

            // A run whose standard is a CTE standard gives no analysis, while an empty file with
            // no standard still gives one.
            Assert.Null(helper.CreateFileAnalysisObject(cte));
            Assert.NotNull(helper.CreateFileAnalysisObject(new ExampleResultsFile()));
        }

        [Fact]
        public void KCellEndsetOfACurieStepAndNaNWhereTheAnalysisFails()
        {
            var host = Host();
            // This run uses the default standard at index 5 and ramps across the modelled weight
            // step.
            var curie = Record(host, 10, 300, 420, MercuryTemperatureKCellStandard.DefaultStandards[5], name: "curie");
            var melt = Record(host, 10, 130, 180, Indium, name: "melt");
            var helper = new MercuryTempCalKCellAnalysisHelper();
            helper.CreateFileAnalysisObject(curie);

            // The modelled step ends exactly at Curie, so the endset is expected within 0.1 °C.
            Assert.Equal(Curie, helper.GetEndsetTemp(curie, Weight, Temperature, (float)Curie), 1);

            // No melt in the Curie run's window, no step in the melt run, no data at all.
            var result = helper.GetEnthalpyAndTempOnset(curie, HeatFlow, Temperature);
            Assert.True(float.IsNaN(result.TemperatureOnset) && float.IsNaN(result.Enthalpy) && float.IsNaN(result.OnsetSlope));
            // Each failure case gives NaN rather than throwing: a run with no weight step, and
            // files with no data.
            Assert.True(double.IsNaN(helper.GetEndsetTemp(melt, Weight, Temperature, (float)Curie)));
            Assert.True(float.IsNaN(helper.GetTempOnset(new ExampleResultsFile(), HeatFlow, Temperature)));
            Assert.True(double.IsNaN(helper.GetTgaMeltOnsetTemp(new ExampleResultsFile(), HeatFlow, Temperature, (float)Onset)));
        }

        // ---- J21 Curie (Rubo) analysis ----

        [Fact]
        public void RuboHelperFindsTheCurieEndsetInTwoPasses()
        {
            var host = Host();
            // Pressures 0 and 2 become the keys of the analysis's Curie map, in the same order.
            var nickel = new MercuryRuboTemperatureStandard("Nickel", (float)Curie, new[] { 0f, 2f });
            var run = Record(host, 10, 300, 420, nickel, name: "curie");
            // The index of the last zone of the run, used as the zone to analyse.
            int zone = run.Count - 1;
            var helper = new MercuryTempCalRuboAnalysisHelper();

            var analysis = helper.CreateFileAnalysisObject(run);
            Assert.Equal(new[] { 0f, 2f }, analysis.PressureSettingToMeasuredCurie.Keys);
            Assert.Equal(run.Id, analysis.ResultFileProcedureGuid);
            Assert.True(analysis.ApplyCurieOffset);
            // The first window is Curie - 14 to Curie + 16, set when the analysis object is
            // created.
            Assert.Equal(Curie - 14, helper.LeftTemp, 3);
            Assert.Equal(Curie + 16, helper.RightTemp, 3);

            Assert.Equal(Curie, helper.GetEndsetTempForZone(run, zone, Weight, Temperature, (float)Curie), 1);
            // Second pass: 180 s before the first endset to 150 s and 180 s after it, at 10 °C/min.
            Assert.Equal(Curie - 30, helper.LeftTemp, 1);
            Assert.Equal(Curie + 25, helper.RightTemp, 1);
            Assert.Equal(Curie + 30, helper.RightTemp2, 1);

            // A comment is added to the zone first, to show that the helper appends its own note
            // and keeps existing ones.
            run[zone].AddComment("operator note");
            Assert.Equal(Curie, helper.GetEndsetTempForZone(run, zone, Weight, Temperature, (float)Curie), 1);
            var comments = run[zone].GetComments();
            Assert.Equal("operator note", comments[0]);
            // The helper's note is the comment mentioning Curie; it is comma-separated, and its
            // fourth field, parsed in the invariant culture, is the second-pass RightTemp2.
            var window = comments.Single(c => c.Contains("Curie")).Split(',');
            Assert.Equal(helper.RightTemp2, double.Parse(window[3], CultureInfo.InvariantCulture), 9);
        }

        [Fact]
        public void RuboHelperFallsBackToTheDefaultStandardAndGivesNaNWithoutAStep()
        {
            var host = Host();
            var run = Record(host, 10, 130, 180, Indium, name: "melt");
            var helper = new MercuryTempCalRuboAnalysisHelper();

            host.Device.GetInstrumentType = MercuryInstrumentTypes.SDT;
            // The run's standard is a K-cell one, so the helper falls back to the default Rubo
            // standard; on SDT the right edge is that standard's temperature + 36.
            var analysis = helper.CreateFileAnalysisObject(run);
            Assert.Equal(DefaultStandardsEnum.Rubo, analysis.Standard.Standard);
            Assert.Equal(analysis.Standard.UserTemperature + 36, helper.RightTemp, 3);
            // A file with no standard still gives an analysis, with an empty pressure map.
            Assert.Empty(new MercuryTempCalRuboAnalysisHelper().CreateFileAnalysisObject(new ExampleResultsFile()).PressureSettingToMeasuredCurie);

            // The melt run has no weight step, so the endset is NaN and no Curie note is added to
            // the zone.
            Assert.True(double.IsNaN(helper.GetEndsetTempForZone(run, run.Count - 1, Weight, Temperature, (float)Curie)));
            Assert.DoesNotContain(run[run.Count - 1].GetComments(), c => c.Contains("Curie"));
        }
    }
}
