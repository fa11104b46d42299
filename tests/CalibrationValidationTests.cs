/*
 * Exercises the calibration transformation, the validator and auto calibration against runs that
 * the example host records from a simulated device. Every test first calls Host, which gives a
 * fresh host in its own temp folder, registers the two extra signals, grants the calibrate
 * setting, clears shared notices and connects. Record then sets the device's signal model to a
 * synthetic heat-flow peak and weight step, runs one ramp and loads the saved file.
 * PlainTransformation and PlainAutoCal are minimal subclasses that expose protected helpers and
 * log each pass in Done. Queue places tests in the host's list, and auto calibration treats them
 * as pending runs of its sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.Example;
using CalroVex.Mercury.General.AutoCalClasses;
using CalroVex.Mercury.General.ResultValidations;
using CalroVex.Mercury.General.Transformations;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PublicInterfaces.Guardian;
using CalroVex.PublicInterfaces.Utils.Enums;
using CalroVex.ThermalCommon;
using CalroVex.ThermalCommon.Calibration;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils;
using Xunit;
using static CalroVex.Mercury.General.Transformations.MercuryTransformationBase;
using static CalroVex.ThermalCommon.Calibration.AutoCalResult;

namespace CalroVex.Mercury.General.Tests
{
    using Type = MercuryProcedureType;

    // J22-J24: calibration transformations, validation and auto calibration on runs recorded by the example host,
    // with a melt peak in heat flow (indium, 156.6 °C) and a weight step at a Curie point (nickel, 358.28 °C).
    public class CalibrationValidationTests
    {
        /// <summary>
        /// Host registers the two signal ids and Record's signal model answers them. Indium and
        /// Nickel are indexes into MercuryTemperatureKCellStandard.DefaultStandards.
        /// </summary>
        private const int HeatFlowSignal = 901, WeightSignal = 902, Indium = 0, Nickel = 5;

        // The plainest transformation a plug-in writes: the base does the checks.
        private class PlainTransformation : MercuryTransformationBase
        {
            /// <summary>
            /// The comparison is made on the list just assigned, which is never null, so this
            /// always returns true after storing one temperature summary made by the instrument.
            /// </summary>
            public override bool SetAnalysisSummarries(ResultsFileMercuryCalAnalysis file, TriosMercuryCommonInstrument instrument)
                => (file.AnalysisSummaries = new List<ICalibrationSummaryBase> { instrument.CreateSpecificCalSummary(CalibrationTypes.Temperature, file) }) != null;

            /// <summary>
            /// Exposes the protected GetRampZone and GetSerialNumber so the tests can call them
            /// directly.
            /// </summary>
            public ResultsZone RampZone(ResultsFile file) => GetRampZone(file);
            public string SerialNumber(ResultsFileMercuryCalAnalysis file) => GetSerialNumber(file);
        }

        // The plainest auto calibration: the runs are checked by the transformation, the validation runs by the validator.
        private class PlainAutoCal : AutoCal
        {
            public PlainAutoCal(IMercuryInstrument instrument, IExecutionService execution, Guid guid, INotificationService logger)
                : base(instrument, execution, guid, logger) { }

            /// <summary>
            /// One entry per pass, in call order. For example, "calibration 1 held True" means one
            /// results file, IsCalibrating set and a successful check.
            /// </summary>
            public readonly List<string> Done = new List<string>();

            public override void DoCalibration()
            {
                // Success here means only that CanTransform accepts the collected files; the
                // detailed AutoCalResult is discarded.
                CalibrationSuccess = new PlainTransformation().CanTransform(ResultsFiles, out _);
                Done.Add("calibration " + ResultsFiles.Count + (IsCalibrating ? " held " : " ") + CalibrationSuccess);
            }

            public override bool DoValidation()
            {
                // Any validator code other than CAL_VALIDATOR_SUCCESSFUL counts as a failure.
                CalibrationSuccess = new MercuryCalValidator().ValidateCalibration(ValidationFiles) == CAL_VALIDATOR_SUCCESSFUL;
                Done.Add("validation " + CalibrationSuccess);
                return CalibrationSuccess;
            }
        }

        private static ExampleHost Host()
        {
            // A new GUID-named folder per host keeps recorded files from different tests, and from
            // the same test, apart.
            var host = ExampleHost.Create(Path.Combine(Path.GetTempPath(), "cal-" + Guid.NewGuid().ToString("N")));
            // Registers a signal for the example device type under the given id. The last argument
            // is the toSi factor that SignalsService.Add receives.
            void Signal(int id, Guid variable, string name, double toSi) => ((SignalsService)host.Bootstrapper.SignalsService)
                .Add(ExampleHost.DeviceType, id, new MercuryVariable(new Variable(variable, name, "", "Mercury"), name), toSi);
            Signal(HeatFlowSignal, ThermalVariableConstants.NormalizedHeatFlow, "Heat Flow", 1000);
            Signal(WeightSignal, ThermalVariableConstants.Weight, "Weight", 1e-6);
            // Permissions is shared static state, and one test clears it. Re-adding the setting
            // here keeps CanTransform's permission check passing in every other test.
            Permissions.Add(SettingConstants.CalibrateInstrumentSetting);
            // Validator notices are read back from this shared list, so they must start empty for
            // each test.
            MainAppNotify.Notices.Clear();
            Assert.True(host.Instrument.Connect());
            return host;
        }

        // A 10 °C/min ramp over the 100 °C up to endTemp. Heat flow (W/g): a triangular peak from onset to onset + 3 °C
        // of the given area (J/g). Weight (mg): 10, falling by 1 over the 5 °C up to the Curie endset.
        private static ExampleResultsFile Record(ExampleHost host, string name, int standard, double onset = 0, double area = 28.71,
            double curie = 0, float endTemp = 200, MercuryProcedureType type = Type.TempCalKCell, Action<ITest> setUp = null)
        {
            // The heat-flow triangle peaks at onset + 1.5 °C with height area/9. At 10 °C/min each
            // °C takes 6 s, so the integral is area/9 × 1.5 × 6 = area. For the default 28.71 J/g
            // the peak is 3.19 W/g. Weight stays at 10 until curie − 5, falls linearly to 9 at
            // curie and then holds. Every other signal reads 0.
            host.Device.Cortex.SignalModel = (id, t, T) =>
                id == HeatFlowSignal ? area / 9 * Math.Max(0, 1 - Math.Abs(T - onset - 1.5) / 1.5)
                : id == WeightSignal ? 10 - Math.Min(1, Math.Max(0, (T - curie + 5) / 5)) : 0;
            // Starting 100 °C below endTemp gives the ramp its 100 °C span, for example 100 → 200
            // by default or 300 → 400 for nickel.
            host.Device.Cortex.CurrentTemperature = endTemp - 100;
            var procedure = new MercuryProcedure { TemplateType = type, Name = name };
            procedure.AddSegment(new MercuryRampSegment(10, endTemp));
            procedure.SignalSection.AddRange(new[] { SimulatedMercuryInstrument.TimeSignal, SimulatedMercuryInstrument.TemperatureSignal, HeatFlowSignal, WeightSignal });
            string file = host.RecordRun(procedure, name, name, test =>
            {
                // The validator reads these criteria back: the temperature value unchanged, and
                // the enthalpy value as a fraction, so 2.0 becomes 0.02.
                test.Standard = MercuryTemperatureKCellStandard.DefaultStandards[standard];
                test.VerificationCriteriaTemperature = 1.0f;
                test.VerificationCriteriaEnthalpy = 2.0f;
                // setUp runs after the defaults so a test can override them. Auto-calibration
                // tests also use it to call ContinueSequence while the run is being recorded.
                setUp?.Invoke(test);
            });
            return host.LoadResults(file);
        }

        private static List<ResultsFile> Files(params ResultsFile[] files) => files.ToList();
        /// <summary>
        /// This is the logged-in user's enabled settings on the global application.
        /// CalibrateInstrumentSetting must be present for CanTransform to succeed.
        /// </summary>
        private static HashSet<Guid> Permissions => ((MainApplication)MainApp.App).Guardian.User.EnabledSettings;

        // J22
        [Fact]
        public void TransformationChecksRecordedRunsAndFillsTheAnalysisFile()
        {
            var host = Host();
            // The onsets sit 0.3 and 0.1 °C above the indium reference. Both runs share the host's
            // device serial.
            var first = Record(host, "indium1", Indium, 156.9);
            var second = Record(host, "indium2", Indium, 156.7);
            var transformation = new PlainTransformation { Parameter = "Calibrate" };

            Assert.True(transformation.CanTransform(Files(first, second), out AutoCalResult result));
            Assert.Equal(Success, result);
            // The arguments are a zone index and a minimum point count. Zone 0 has at least 100
            // points.
            Assert.True(HasCalData(first, 0, 100));
            // The ramp zone of a single-ramp run is its first zone, the same object.
            Assert.Same(first[0], transformation.RampZone(first));

            var analysis = new ResultsFileMercuryCalAnalysis();
            transformation.SetAnalysisScalarsAndMeta(Files(first, second), analysis);
            var scalars = analysis.ScalarPool.MainBucket;
            // The Parameter "Calibrate" is stored as the AutoCalAction value.
            Assert.Equal((int)AutoCalAction.Calibrate, scalars[ThermalScalarIds.AutoAnalysisMode].GetInt());
            // The transducer serial comes from the example device, which is the same for both
            // runs.
            Assert.Equal("DSC250-0001", scalars[ThermalScalarIds.TransducerSerialNumber].GetString());
            Assert.Equal(host.Tests.Current.SelectedPanType.PanType.ToString(), scalars[ThermalScalarIds.PanTypeId].GetString());
            // The analysis file takes protocol version 103 from the runs.
            Assert.Equal(103, analysis.InstrumentProtocolVersion);
            Assert.True(Guid.TryParse(scalars[ThermalScalarIds.ExperimentId].GetString(), out _));
            // The expected stream takes each file in list order: its procedure in binary form,
            // then its test bytes. The transformation must concatenate them the same way.
            var expected = new MemoryStream();
            foreach (var rf in new[] { first, second })
            {
                MercuryInstrumentItemBinaryWriter.WriteToBinary(rf.InstrumentLayerProcedure, new BinaryWriter(expected));
                expected.Write(rf.ProcedurePreamble.Test_TestBytes.ToArray(), 0, rf.ProcedurePreamble.Test_TestBytes.Count);
            }
            Assert.Equal(expected.ToArray(), (byte[])analysis.MetadataEx["InputFilesTestsStream"]);

            scalars[ThermalScalarIds.TransducerSerialNumber].SetValue("DSC/250");
            // The slash in "DSC/250" is absent from what GetSerialNumber returns.
            Assert.Equal("DSC250", transformation.SerialNumber(analysis));
        }

        [Fact]
        public void CanTransformRefusesWhatTheCalibrationCannotUse()
        {
            var host = Host();
            var run = Record(host, "indium", Indium, 156.9);
            var transformation = new PlainTransformation();
            AutoCalResult Check(params ResultsFile[] files)
            {
                transformation.CanTransform(files.ToList(), out AutoCalResult r);
                return r;
            }

            Permissions.Clear();
            // The run itself is valid, so only the missing permission can cause this result.
            Assert.Equal(CalibrateInstrumentNotEnabled, Check(run));
            Permissions.Add(SettingConstants.CalibrateInstrumentSetting);
            Assert.Equal(NoTestsSelected, Check());
            // Bare files with no instrument behind them are refused.
            Assert.Equal(InstrumentMercuryNull, Check(new ResultsFile()));
            Assert.Equal(InstrumentMercuryNull, Check(new ExampleResultsFile()));
            // A reload wrapped in a ResultsDoc without an instrument still counts as having none.
            var detached = host.LoadResults(run.FullFileName);
            Assert.NotNull(detached.TestObject);
            new ResultsDoc(detached);
            Assert.Equal(InstrumentMercuryNull, Check(detached));
            // A single bad file rejects the whole set, even after a good one.
            Assert.Equal(InstrumentMercuryNull, Check(run, detached));
            var tga = host.ReadResults(run.FullFileName);
            // The doc carries an instrument reporting MERCURY_TG, which differs from the recording
            // instrument's type.
            new ResultsDoc(tga, new ExampleInstrument(host.UI, host.Access, host.Device) { InstrumentType = InstrumentType.MERCURY_TG });
            Assert.Equal(InstrumentDoesNotMatch, Check(tga));
            Assert.Equal(InstrumentDoesNotMatch, Check(run, tga));

            // Changing the device serial before recording gives the second run another instrument
            // serial.
            host.Device.SerialNumber = "DSC250-0002";
            var other = Record(host, "indium2", Indium, 156.9);
            Assert.Equal(DevicesNotMatch, Check(run, other));
        }

        [Fact]
        public void HasCalDataAndHasVariablesNameWhatIsMissing()
        {
            var host = Host();
            var run = Record(host, "indium", Indium, 156.9);
            // Variable names such as "Temperature Difference" in the error text come from the
            // loaded variable set.
            MercuryVariablesLoader.Instance.EnsureLoaded();

            // Only zone 0 exists, so index 1 and index −1 fail. One point more than the zone holds
            // also fails.
            Assert.False(HasCalData(run, 1, 1));
            Assert.False(HasCalData(run, -1, 1));
            Assert.False(HasCalData(run, 0, run[0].Matrix.PointCount + 1));

            Assert.True(HasVariables(run, new List<Guid> { VariableConstants.Temperature, ThermalVariableConstants.NormalizedHeatFlow }, 0, out StringBuilder text));
            // Weight is present because Host registered it, so it is left out of the list. Each
            // missing variable gets its own line after the error resource, and an unregistered
            // GUID is shown as "UNKNOWN".
            Assert.False(HasVariables(run, new List<Guid> { ThermalVariableConstants.TemperatureDifference, ThermalVariableConstants.Weight, Guid.NewGuid() }, 0, out text));
            Assert.Equal(Resources.CalibrationMissingVariablesError + Environment.NewLine + "Temperature Difference" + Environment.NewLine + "UNKNOWN", text.ToString());
            // Zone 3 does not exist, so the text ends with the no-data message.
            Assert.False(HasVariables(run, new List<Guid>(), 3, out text));
            Assert.EndsWith(Resources.CalibrationNoData, text.ToString());

            new ResultsDoc(run);
            // After the run is wrapped in a new ResultsDoc, HasVariables throws on it.
            Assert.ThrowsAny<Exception>(() => HasVariables(run, new List<Guid>(), 0, out _));
            Assert.Null(new PlainTransformation().RampZone(new ExampleResultsFile()));
        }

        // J23
        [Fact]
        public void ValidatorPassesRunsWithinTheirWindows()
        {
            var host = Host();
            var indium = Record(host, "indium", Indium, 156.9);
            // The Curie endset of 358.6 sits 0.32 °C above the nickel reference of 358.28.
            var nickel = Record(host, "nickel", Nickel, curie: 358.6, endTemp: 400);
            var validator = new MercuryCalValidator();
            indium.ProcedurePreamble.OriginalTest_TestBytes.Clear(); // as a preamble older than version 103 reads

            Assert.Equal(CAL_VALIDATOR_SUCCESSFUL, validator.VerifySdtTempEnthalpyCalibration(Files(indium, nickel)));
            // Notice 10833 is raised once per judged run, here once for indium and once for
            // nickel.
            var notices = MainAppNotify.Notices.Where(n => n.Number == 10833).ToList();
            Assert.Equal(new NotificationLevel?[] { NotificationLevel.UserActionSuccess, NotificationLevel.UserActionSuccess }, notices.Select(n => n.Level));
            // Indium's deviation is 156.9 − 156.6 = 0.3 °C, inside the 1.0 °C window.
            Assert.Contains("0.3000", notices[0].Message);

            Assert.Equal(CAL_VALIDATOR_SUCCESSFUL, validator.ValidateCalibration(Files(indium, nickel)));
        }

        [Fact]
        public void ValidatorFailsRunsOutsideTheirWindows()
        {
            var host = Host();
            // An onset of 158.2 is 1.6 °C above indium's 156.6, outside the 1.0 °C window.
            var late = Record(host, "late", Indium, 158.2);
            var nickel = Record(host, "nickel", Nickel, curie: 358.6, endTemp: 400);
            var validator = new MercuryCalValidator();

            Assert.Equal(CAL_VALIDATOR_VALIDATION_FAILED, validator.VerifySdtTempEnthalpyCalibration(Files(late, nickel)));
            // Host cleared the notices, so the first 10833 notice belongs to the late run.
            var failed = MainAppNotify.Notices.First(n => n.Number == 10833);
            Assert.Equal(NotificationLevel.Error, failed.Level);
            Assert.Contains("1.6000", failed.Message);

            // Indium runs are judged on their enthalpy alone.
            var indiumLate = Record(host, "indiumLate", Indium, 158.2, type: Type.INDIUM);
            // An area of 90 % of the reference is a 10 % enthalpy deviation, beyond the 2 %
            // window.
            var indiumSmall = Record(host, "indiumSmall", Indium, 156.6, 28.71 * 0.9, type: Type.INDIUM);
            // As an INDIUM run, the 1.6 °C temperature offset is not judged, so the run passes.
            Assert.Equal(CAL_VALIDATOR_SUCCESSFUL, validator.VerifySdtTempEnthalpyCalibration(Files(indiumLate)));
            Assert.Equal(CAL_VALIDATOR_VALIDATION_FAILED, validator.VerifySdtTempEnthalpyCalibration(Files(indiumSmall)));
            Assert.Contains("10.0", MainAppNotify.Notices.Last(n => n.Number == 10833).Message);

            // A run without a ramp zone holds no calibration.
            foreach (var zone in nickel)
                zone.ScalarPool.MainBucket[ThermalScalarIds.SegmentId].SetValue(0u);
            Assert.Equal(CAL_VALIDATOR_CALIBRATION_NOT_VALID, validator.VerifySdtTempEnthalpyCalibration(Files(nickel)));
        }

        [Fact]
        public void CanValidateExGatesTheFileSet()
        {
            var host = Host();
            var run = Record(host, "indium", Indium, 156.9);
            var validator = new MercuryCalValidator();

            // An empty set is reported as CAL_VALIDATOR_CANT_MIXTURE, not as missing data.
            Assert.Equal(CAL_VALIDATOR_CANT_MIXTURE, validator.CanValidateEx(Files()));
            Assert.Equal(CAL_VALIDATOR_MISSING_DATA, validator.CanValidateEx(Files(new ResultsFile())));
            Assert.Equal(CAL_VALIDATOR_UNKNOWN_FAILURE, validator.CanValidateEx(Files(new ExampleResultsFile())));
            // A 10 s sampling interval yields a run too sparse to validate. The interval is
            // restored at once so later recordings are normal.
            host.Device.SamplingInterval = 10;
            var shortRun = Record(host, "short", Indium);
            host.Device.SamplingInterval = 1;
            Assert.Equal(CAL_VALIDATOR_CALIBRATION_NOT_VALID, validator.CanValidateEx(Files(run, shortRun)));
            var other = host.LoadResults(run.FullFileName);
            // InstrumentType and InstrumentSerialNumber are changed on a reloaded copy so the
            // original run stays intact.
            other.InstrumentType = InstrumentType.MERCURY_TG;
            Assert.Equal(CAL_VALIDATOR_WRONG_INSTRUMENT_TYPE, validator.CanValidateEx(Files(other)));
            other.InstrumentType = run.InstrumentType;
            other.InstrumentSerialNumber = "DSC250-0002";
            Assert.Equal(CAL_VALIDATOR_DIFFERNT_INSTRUMENT_SN, validator.CanValidateEx(Files(run, other)));

            // Each call builds a summary with a fresh GUID, so calA and calB carry different
            // applied calibrations.
            ExampleResultsFile AppliedTemperatureCal(string name) => Record(host, name, Indium, setUp: t => t.AppliedCalibrations =
                new List<ICalibrationSummaryBase> { new BaseCalibrationSummary(new MercuryCalibration(CalibrationTypes.Temperature, Guid.NewGuid())) });
            var calA = AppliedTemperatureCal("calA");
            var calB = AppliedTemperatureCal("calB");
            // The same calibration seen twice passes, and a run with no applied calibration is
            // allowed alongside it.
            Assert.Equal(CAL_VALIDATOR_SUCCESSFUL, validator.CanValidateEx(Files(calA, run, calA)));
            Assert.Equal(CAL_VALIDATOR_SEPARATE_CALIBRATIONS, validator.CanValidateEx(Files(calA, run, calB)));
        }

        [Fact]
        public void ValidationWindowsComeFromTheTestObject()
        {
            var host = Host();
            var run = Record(host, "indium", Indium, setUp: t => t.VerificationCriteriaTemperature = 0.1f);
            var melt = Record(host, "melt", Indium, type: Type.MELT);
            var validator = new MercuryCalValidator();

            validator.GetEnthalpyAndTempWindow(run, out double temp, out double enthalpy);
            Assert.Equal(0.1, temp);
            // The enthalpy criterion of 2.0 comes back as 0.02, compared to ten decimals.
            Assert.Equal(0.02, enthalpy, 10);
            validator.GetTempWindow(run, out temp);
            Assert.Equal(0.1, temp);
            validator.GetEnthalpyAndTempWindow(melt, out temp, out enthalpy);
            // A MELT run reports an enthalpy window of −0.01.
            Assert.Equal(-0.01, enthalpy);
            validator.GetEnthalpyAndTempWindow(new ExampleResultsFile(), out temp, out enthalpy);
            // A file without a test object gives a temperature and enthalpy window that sum to 0.
            Assert.Equal(0.0, temp + enthalpy);
        }

        // J24
        [Fact]
        public void AutoCalAnalysesWhenItsRunsAreInThenResumes()
        {
            var host = Host();
            var guid = Guid.NewGuid();
            var autoCal = new PlainAutoCal(host.Device, host.Execution, guid, host.Bootstrapper.NotificationService);
            // The queued validation shares the auto-cal GUID, so it belongs to this sequence.
            var queuedValidation = Queue(host, guid, Type.DscEraser_Validation);

            // ContinueSequence is called while the test is set up, so the auto calibration knows
            // its run before the results arrive.
            var calibration = Record(host, "indium", Indium, 156.9, setUp: t => { t.AutoCalibrationGuid = guid; Assert.True(autoCal.ContinueSequence(t)); });
            // Recording alone does not resume the sequence. Resumption waits for the analysis.
            Assert.Null(host.Execution.SequenceResumed);
            autoCal.AddResults(calibration);
            // One file, analysed while IsCalibrating is set, and CanTransform accepted it.
            Assert.Equal(new[] { "calibration 1 held True" }, autoCal.Done);
            Assert.True(host.Execution.SequenceResumed);

            // Completing the queued validation lets the next recorded run of this GUID be treated
            // as the validation.
            queuedValidation.Status = MercuryTestStatus.Complete;
            var validation = Record(host, "validation", Indium, 156.9, type: Type.DscEraser_Validation,
                setUp: t => { t.AutoCalibrationGuid = guid; Assert.True(autoCal.ContinueSequence(t)); });
            Assert.True(autoCal.IsValidation);
            autoCal.AddResults(validation);
            Assert.Equal("validation True", autoCal.Done.Last());
            // A successful validation leaves the sequence running.
            Assert.Null(host.Execution.SequenceStopRequested);
        }

        [Fact]
        public void SequenceRunsOfOneAutoCalAreCalibratedTogetherThroughTheInstrument()
        {
            var host = Host();
            var guid = Guid.NewGuid();
            // While this second test is still queued, the instrument waits for it before
            // analysing.
            var second = Queue(host, guid, Type.TempCalKCell);
            void Continue(ITest t)
            {
                t.AutoCalibrationGuid = guid;
                Assert.True(host.Instrument.ContinueSequence(t));
            }

            Record(host, "indium1", Indium, 156.9, setUp: Continue);
            Assert.Null(host.Execution.SequenceResumed);
            // Marking the pending run complete lets the recording of indium2 trigger the analysis
            // of both runs.
            second.Status = MercuryTestStatus.Complete;
            Record(host, "indium2", Indium, 156.7, setUp: Continue);

            // The instrument reports how many runs the calibration used.
            Assert.Contains(((NotificationService)host.Bootstrapper.NotificationService).Messages, m => m.Message == "Calibrated from 2 runs");
            Assert.True(host.Execution.SequenceResumed);
        }

        [Fact]
        public void ContinueCalibrationDropsEmptyAndErroredRuns()
        {
            var host = Host();
            var notifications = (NotificationService)host.Bootstrapper.NotificationService;
            var autoCal = new PlainAutoCal(host.Device, host.Execution, Guid.NewGuid(), notifications);
            var clean = Record(host, "clean", Indium, 156.9);
            var errored = Record(host, "errored", Indium, 156.9);
            // An idle status record with ErrorInTest marks this run as having ended in error.
            errored.AddRecord(new MercuryStatRecord(MercuryStatusPost.ProcedureSegmentChanged,
                new MercuryProcedureStatus { ProcedureRunStatus = MercuryProcedureRunStatus.Idle, ProcedureEndStatus = MercuryProcedureEndStatus.ErrorInTest }, errored.InstrumentProtocolVersion));
            var empty = new ExampleResultsFile();
            new ResultsDoc(empty, host.Instrument);
            // The empty file is seeded into ResultsFiles with DeferDispose set, so the test can
            // check that both are undone when the file is dropped.
            autoCal.ResultsFiles.Add(empty);
            ((IAppDocMain)empty.Doc).DeferDispose = true;

            Assert.False(autoCal.ContinueCalibration(new ResultsFile()));
            // Rejecting a file without data also removes it from ResultsFiles and clears its
            // DeferDispose.
            Assert.False(autoCal.ContinueCalibration(empty));
            Assert.Empty(autoCal.ResultsFiles);
            Assert.False(((IAppDocMain)empty.Doc).DeferDispose);
            Assert.True(autoCal.ContinueCalibration(clean));

            // An errored run is dropped before analysis. No calibration pass runs, the sequence
            // stop is requested, and notice 10835 is raised, beginning with the auto calibration's
            // type name.
            autoCal.AddResults(errored);
            Assert.Empty(autoCal.ResultsFiles);
            Assert.Empty(autoCal.Done);
            Assert.False(((IAppDocMain)errored.Doc).DeferDispose);
            Assert.True(host.Execution.SequenceStopRequested);
            Assert.Contains(notifications.Messages, m => m.NotificationCode == 10835 && m.Message.StartsWith("PlainAutoCal"));
        }

        [Fact]
        public void AutoCalWaitsForItsLastRunAndKnowsItsValidations()
        {
            var host = Host();
            var guid = Guid.NewGuid();
            // No notification service is passed in; these checks never notify.
            var autoCal = new PlainAutoCal(host.Device, host.Execution, guid, null);

            // Readiness needs at least one results file and no queued run of the same GUID still
            // to calibrate.
            Assert.False(autoCal.IsReadyToAnalyze);
            autoCal.ResultsFiles.Add(new ExampleResultsFile());
            Assert.True(autoCal.IsReadyToAnalyze);
            var next = Queue(host, guid, Type.TempCalKCell);
            Assert.False(autoCal.IsReadyToAnalyze);
            // A queued validation of the same GUID does not hold back the analysis, and it is
            // recognised as this auto-cal's validation.
            next.TestType = Type.MidRangeDSC_Validation;
            Assert.True(autoCal.IsReadyToAnalyze);
            Assert.True(autoCal.IsValidationTest(next));
            // A validation queued under another GUID is not this auto-cal's.
            next.AutoCalibrationGuid = Guid.NewGuid();
            Assert.False(autoCal.IsValidationTest(next));
            Assert.True(autoCal.IsReadyToAnalyze);
        }

        /// <summary>
        /// Adds a test to the host's list in the QueuedToStart state under the given GUID, where
        /// auto calibration and the instrument find it as a pending run.
        /// </summary>
        private static ITest Queue(ExampleHost host, Guid guid, MercuryProcedureType type)
        {
            var test = host.Tests.CreateNew();
            test.AutoCalibrationGuid = guid;
            test.TestType = type;
            test.Status = MercuryTestStatus.QueuedToStart;
            host.Tests.Add(test);
            return test;
        }
    }
}
