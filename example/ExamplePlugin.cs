// The plug-in's part of the example: the plainest concrete instrument, results file and print helper that derive
// from the library, each abstract member in its plainest working form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalroVex.AppCommonContainer;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.General;
using CalroVex.Mercury.General.AutoCalClasses;
using CalroVex.Mercury.General.CalibrationSummary;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.ThermalCommon;
using CalroVex.Utils;

namespace CalroVex.Mercury.Example
{
    /// <summary>
    /// The instrument the host wires to the UI handler, the access record and the device. Each
    /// override answers from the device or from fixed lists.
    /// </summary>
    public class ExampleInstrument : TriosMercuryCommonInstrument
    {
        public ExampleInstrument(IUIHandler uiHandler, INST_ACCESS instAccess, IMercuryInstrument device)
            : base(uiHandler, instAccess)
        {
            // Variables are loaded before the device is stored.
            MercuryVariablesLoader.Instance.EnsureLoaded();
            _theMercuryInstrument = device;
        }

        // The plug-in's own uses of the library's protected helpers: the system log message database and
        // "send to queue" of a results file chosen in the history.
        public void LoadSystemLogMessages() => InitializeSyslog();
        public bool SendToQueue(MercuryTestStatus status, ResultsFileMercury resultsFile, bool keepSampleInfo)
            => SendTestFromResultsFileToQueue(status, resultsFile, keepSampleInfo);

        private List<MercuryTemperatureKCellStandard> _temperatureStandards;
        private List<MercuryCTEStandard> _cteStandards;

        // The tables as last loaded from the instrument data folder (loaded on first use) or as the user edited them.
        public override List<MercuryTemperatureKCellStandard> TemperatureStandardsList
        {
            // Loaded on first read. Setting null makes the next read load the list again.
            get => _temperatureStandards ?? (_temperatureStandards = GetTemperatureStandardsList());
            set => _temperatureStandards = value;
        }

        public override List<MercuryTemperatureKCellStandard> DefaultTemperatureKCellStandards => MercuryTemperatureKCellStandard.DefaultStandards;

        public override List<MercuryCTEStandard> CTEStandardList
        {
            // Same lazy load as the temperature list; null resets it.
            get => _cteStandards ?? (_cteStandards = GetCTEStandardsList());
            set => _cteStandards = value;
        }
        public override List<MercuryCTEStandard> DefaultCTEStandards => MercuryCTEStandard.DefaultStandards;

        /// <summary>
        /// The device's protocol version; the host serialises preambles with the same value.
        /// </summary>
        public override int TriosInstrumentProtocolVersion => TheMercuryInstrument.InstrumentProtocolVersion;
        /// <summary>
        /// The same two signal ids the host registers and the calibration procedure records.
        /// </summary>
        public override List<int> AllKnownSignals() => new List<int> { SimulatedMercuryInstrument.TimeSignal, SimulatedMercuryInstrument.TemperatureSignal };
        public override Dictionary<int, string> ExtraSignalList(bool modulated) => new Dictionary<int, string>();
        /// <summary>
        /// Reads the table again on each call rather than through TemperatureStandardsList, so
        /// edits made through that setter are not returned here.
        /// </summary>
        public override List<MercuryTemperatureKCellStandard> GetTemperatureStandardTable() => GetTemperatureStandardsList();

        /// <summary>
        /// Mode and user level are ignored; every caller gets the same two tests.
        /// </summary>
        public override List<KeyValuePair<MercuryProcedureType, string>> GetTestList(MercuryTestMode testMode, ApplicationUserLevel userLevel = ApplicationUserLevel.Operator) => GetTestList();

        public override List<KeyValuePair<MercuryProcedureType, string>> GetTestList()
        {
            // Each entry's name comes from GetTestTypeName, which is the enum name.
            return new[] { MercuryProcedureType.TempCalKCell, MercuryProcedureType.MELT }
                .Select(t => new KeyValuePair<MercuryProcedureType, string>(t, GetTestTypeName(t))).ToList();
        }

        public override List<KeyValuePair<MercuryTestMode, string>> GetModeList(ApplicationUserLevel userLevel = ApplicationUserLevel.Operator)
        {
            // Every member of MercuryTestMode is offered at every user level, named by its enum
            // name.
            return Enum.GetValues(typeof(MercuryTestMode)).Cast<MercuryTestMode>()
                .Select(m => new KeyValuePair<MercuryTestMode, string>(m, m.ToString())).ToList();
        }

        public override string GetTestTypeName(MercuryProcedureType testType) => testType.ToString();
        /// <summary>
        /// No signal is held back at any user level.
        /// </summary>
        public override List<int> GetUserLevelSignals(ApplicationUserLevel userLevel) => AllKnownSignals();

        public override ResultsFileMercury CreateNewResultsFile() => new ExampleResultsFile();

        /// <summary>
        /// Each run adds a new zone to the results file; the procedure is not used.
        /// </summary>
        protected override ResultsZone InitializeZone(IMercuryProcedure procedure, ResultsFile resultsFile) => resultsFile.AddZone();

        /// <summary>
        /// No variable is hidden from the user.
        /// </summary>
        protected override List<Guid> VariablesToHideFromUser { get; set; } = new List<Guid>();
        protected override void LoadInInstrumentSpecificUserViews() { }

        public override ICalibrationSummaryBase CreateSpecificCalSummary(CalibrationTypes type, ResultsFile analysisFile)
            => new ExampleCalibrationSummary(TheMercuryInstrument, TheTestService, analysisFile, type);

        public override ICalibrationSummaryBase CreateCalSummaryFromInstrument(CalibrationTypes type)
        {
            // Gives null when the node holds no calibration of that type.
            return ((IMercuryNode)TheMercuryInstrument.Cortex).Calibrations.TryGetValue(type, out var response)
                ? new ExampleCalibrationSummary(TheMercuryInstrument, response)
                : null;
        }

        public override ICalibrationSummaryBase ReadDerivedCalSummary(CalibrationTypes type, BinaryReader reader, ITestService testService = null)
        {
            var summary = new ExampleCalibrationSummary(TheMercuryInstrument, testService ?? TheTestService);
            // Gives null when the stream does not hold a summary of this kind.
            return summary.FastRead(reader, new FastSerializationLog(), null) ? summary : null;
        }

        /// <summary>
        /// Only the sample name is cleared.
        /// </summary>
        protected override void ClearTestsSampleInfo(ITest test) => test.SampleName = string.Empty;

        public override List<IThermalPan> GetDefaultTray()
        {
            // Two extra positions, or one for a Powder instrument. The host's DSC device has
            // MaxPanNumber 50, which gives 52 pans numbered 0 to 51.
            int count = TheMercuryInstrument.MaxPanNumber + (TheMercuryInstrument.GetInstrumentType == MercuryInstrumentTypes.Powder ? 1 : 2);
            return Enumerable.Range(0, count).Select(i => (IThermalPan)new ThermalPan { PanNumber = i }).ToList();
        }

        public override IThermalPan CreateThermalPan() => new ThermalPan();

        // A sequence run that carries an autocal GUID installs that calibration's autocal, which then takes the run's
        // final results; the sequence goes on only when both the instrument and the autocal allow it.
        public override bool ContinueSequence(ITest test)
        {
            // The autocal is replaced only when the test carries a GUID and it differs from the
            // installed one. Tests without a GUID keep whatever autocal is installed.
            if (test.AutoCalibrationGuid != Guid.Empty && test.AutoCalibrationGuid != _autoCal.Guid)
                _autoCal = CreateAutoCalFromProcedureType(test.TestType, test.AutoCalibrationGuid);
            // If the base refuses, the && operator skips the autocal's ContinueSequence.
            return base.ContinueSequence(test) && _autoCal.ContinueSequence(test);
        }

        protected override IAutoCalInterface CreateAutoCalFromProcedureType(MercuryProcedureType procedureType, Guid guid)
        {
            // Temperature/cell-constant and mid-range validation runs get ExampleAutoCal; every
            // other type gets an EmptyAutoCal. The cast gives both branches one type.
            return procedureType == MercuryProcedureType.TempCalKCell || procedureType == MercuryProcedureType.MidRangeDSC_Validation
                ? new ExampleAutoCal(TheMercuryInstrument, TheExecutionService, guid, TheNotificationService)
                : (IAutoCalInterface)new EmptyAutoCal(TheExecutionService, guid);
        }
    }

    // The plug-in's autocal for its temperature and cell-constant runs: it reports the runs it calibrated or validated from.
    public class ExampleAutoCal : AutoCal
    {
        public ExampleAutoCal(IMercuryInstrument instrument, CalroVex.MercuryCommonExecutionService.IExecutionService executionService, Guid guid,
            CalroVex.MercuryCommonNotificationService.INotificationService logger)
            : base(instrument, executionService, guid, logger) { }

        public override void DoCalibration()
        {
            // Succeeds whenever at least one results file was collected; with none the calibration
            // fails.
            CalibrationSuccess = ResultsFiles.Count > 0;
            NotificationService?.LogInfoMessage(0, "Calibrated from " + ResultsFiles.Count + " runs");
        }

        public override bool DoValidation()
        {
            // No message is logged when there is no notification service. The run count is still
            // checked.
            NotificationService?.LogInfoMessage(0, "Validated from " + ValidationFiles.Count + " runs");
            return ValidationFiles.Count > 0;
        }
    }

    // The plug-in's summary: the library's summary named by its type, followed by the instrument response it stands for.
    public class ExampleCalibrationSummary : CalibrationSummaryBase
    {
        /// <summary>
        /// Needed by Clone, which copies into an empty summary.
        /// </summary>
        public ExampleCalibrationSummary() { }
        public ExampleCalibrationSummary(IMercuryInstrument instrument, ITestService testService) : base(instrument, testService) { }
        public ExampleCalibrationSummary(IMercuryInstrument instrument, IMercuryCalibration response) : base(instrument, response) { }

        // From an analysis file: the response is the calibration of that type that the summary will send.
        public ExampleCalibrationSummary(IMercuryInstrument instrument, ITestService testService, ResultsFile analysisFile, CalibrationTypes type)
            : base(instrument, testService, analysisFile)
        {
            // Each summary made from an analysis file gets a new calibration with a fresh GUID.
            InstrumentResponse = new MercuryCalibration(type, Guid.NewGuid());
        }

        /// <summary>
        /// Falls back to "Calibration" when there is no response.
        /// </summary>
        public override string LocalizedType => InstrumentResponse?.CalibrationType.ToString() ?? "Calibration";

        // Framed as one object around the base summary and the response, as the library's derived objects are.
        private const short ObjectTypeId = 13600;

        /// <summary>
        /// Layout: object header, the base summary, a bool telling whether a response follows, then
        /// the response. FastRead reads these in the same order, so the two must change together.
        /// </summary>
        public override void FastWrite(BinaryWriter writer, object o)
        {
            var helper = new FastSerializationWriteHelper2(ObjectTypeId, 1, writer);
            helper.PreWrite();
            base.FastWrite(writer, o);
            writer.Write(InstrumentResponse is IInstrumentItem);
            // A response that is not an IInstrumentItem writes false and is not saved.
            if (InstrumentResponse is IInstrumentItem response)
                MercuryInstrumentItemBinaryWriter.WriteToBinary(response, writer);
            helper.PostWrite();
        }

        public override bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            var helper = new FastSerializationReadHelper2(ObjectTypeId, 1, reader, log, this);
            // Returns false without reading further when the header or the base summary does not
            // match.
            if (!helper.PreRead(out _, out _) || !base.FastRead(reader, log, o))
                return false;
            // With false stored, InstrumentResponse keeps whatever it held before the read.
            if (reader.ReadBoolean())
            {
                var response = new MercuryCalibration();
                MercuryInstrumentItemBinaryReader.ReadFromBinary(response, reader);
                InstrumentResponse = response;
            }
            helper.PostRead();
            return true;
        }

        public override object Clone()
        {
            var copy = new ExampleCalibrationSummary();
            copy.CopyFrom(this);
            return copy;
        }
    }

    public class ExampleResultsFile : ResultsFileMercury
    {
        /// <summary>
        /// Both services come from the global bootstrapper and are null when there is none. The
        /// members below go through ?. for that case.
        /// </summary>
        public override ITestService TestService => BootstrapperSingleton.TheBootstrapper?.TestService;
        public override ISignalsService SignalsService => BootstrapperSingleton.TheBootstrapper?.SignalsService;

        protected override void SetUniqueSummaryScalars(ScalarBucket summaryScalars) { }

        public override IEnumerable<string[]> GetProcedureParameters(List<MercuryGetRecord> getBucket)
        {
            // Rows are numbered from 1, so the second segment gives "2" and its text. There are no
            // rows when the file has no procedure.
            return InstrumentLayerProcedure?.Segments.Select((s, i) => new[] { (i + 1).ToString(), s.ToString() }) ?? Enumerable.Empty<string[]>();
        }

        public override IEnumerable<string[]> GetLocalizedSignalsList(List<MercuryGetRecord> getBucket)
        {
            // Signal descriptions are looked up under Dsc. An id with no description, or no
            // signals service, gives an empty text.
            return InstrumentLayerProcedure?.SignalSection.Select(id => new[] { id.ToString(), SignalsService?.Find(MercuryInstrumentTypes.Dsc, id)?.Description ?? string.Empty })
                   ?? Enumerable.Empty<string[]>();
        }

        public override IEnumerable<string[]> GetCalibrationLog(List<MercuryGetRecord> getBucket) => Enumerable.Empty<string[]>();

        /// <summary>
        /// The id that frames this file's serialised object. It is not the summary's 13600.
        /// </summary>
        protected override short ObjectTypeId => 13729;

        /// <summary>
        /// Without a test service, a plain MercuryTest receives the deserialised test.
        /// </summary>
        protected override ITest CreateEmptyTestForDeserializing() => TestService?.CreateNew(null) ?? new MercuryTest();

        public override object Clone()
        {
            var copy = new ExampleResultsFile();
            copy.CopyFrom(this);
            return copy;
        }

        public override ResultsMatrixCalculator CreateCalculator(ResultsMatrix matrix) => new ResultsMatrixCalculatorThermal(matrix);

        public override MercuryInstrumentItemSegmentFactory GetDerivedSegmentFactory() => new MercuryInstrumentItemSegmentFactory();
        public override MercuryProcedure GetDerivedSetProcedureCommand() => new MercuryProcedure();

        /// <summary>
        /// Doc is what the ResultsDoc constructor sets, so the print helper gets the file's
        /// document once one was made for it.
        /// </summary>
        protected override MercuryPrintHelper GetPrintHelper() => new ExamplePrintHelper(Doc);
    }

    public class ExamplePrintHelper : MercuryPrintHelper
    {
        public ExamplePrintHelper(IAppDoc appDoc) : base(appDoc) { }

        /// <summary>
        /// An empty text when there is no current test.
        /// </summary>
        protected override string RetrieveSampleText() => CurrentTest?.SampleName ?? string.Empty;

        protected override List<IParameterInformation> RetrieveSampleParameters()
        {
            return new List<IParameterInformation> { new ParameterInformation { Name = CalroVex.ThermalResources.Properties.Resources.Sample, Value = CurrentTest?.SampleName ?? string.Empty } };
        }
    }
}
