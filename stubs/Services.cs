// Stand-ins for the host application services (execution, test, calibration, signals, units, notification, application,
// history, scheduling): plain classes that hold what the plug-in stores and raise what it subscribes; the host fires the
// events through the Raise... methods.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonTestService.Procedures;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PublicInterfaces.Utils.Enums;

namespace CalroVex.PublicInterfaces.Utils.Enums
{
    public enum NotificationLevel
    {
        None,
        Debug,
        Level1,
        Level4,
        Info,
        Information,
        Status,
        Success,
        UserActionSuccess,
        Warning,
        Alert,
        Error,
        Fault,
        CRITICAL,
    }
}

namespace CalroVex.Utils
{
    public enum ApplicationDataScope { AllUsers }
}

namespace CalroVex.MercuryDeviceSupport
{
    // One entry of the instrument's system log message database (LogMessageDB_<culture>.xml).
    public class MessageInfo
    {
        public int Number { get; set; }
        public string Text { get; set; }
    }
}

namespace CalroVex.MercuryCommonExecutionService
{
    public enum RunState
    {
        Idle,
        IDLE,
        Running,
        Stopped,
    }

    public interface IMercuryFile { }

    public interface IExecutionServiceErrorDelegate
    {
        void ExecutionServiceError(Exception e);
    }

    public interface IExecutionServiceInstrumentDelegate
    {
        void SegmentStart(ISegment uiSegment);
        void SequenceStart(ITest test);
        void SequenceEnd(ITest test);
    }

    public interface IExecutionService
    {
        event Action CancelTest;
        event Action<IMercuryFile> Ready;
        event Action<ITest> AboutToStartTest;
        event Action<IMercuryProcedure, bool> ProcedureStart;
        event Action<IMercuryRecord> NewRecord;
        event Action<IMercuryFile, MercuryProcedureStatus> FinalResults;
        ICommand Start { get; }
        ICommand Stop { get; }
        bool Started { get; }
        ITest CurrentTest { get; }
        ISegment CurrentSegment { get; }
        ISegment SegmentForInstrumentSegmentId(MercurySgmtRecord segmentRecord);
        bool CanRun(bool showReason);
        ITest PeekTest();
        void StopSequence(bool stopAfterCurrent);
        void ResumeSequence(bool continueRun = true);
        void InitialTemperatureSegmentDismissed(ITest test);
        void ResumeProcedure(IMercuryProcedure procedure, List<byte> testBytes, int offset, bool fetch);
        void AboutToCloseApp();
    }

    // An ICommand over two delegates.
    public class ServiceCommand : ICommand
    {
        private readonly Func<object, bool> _canExecute;
        private readonly Action<object> _execute;

        public ServiceCommand(Func<object, bool> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute(parameter);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute(parameter);
            }
        }
    }

    public class ExecutionService : IExecutionService
    {
        private readonly TestService _testService;

        public ExecutionService(TestService testService)
        {
            _testService = testService;
            Start = new ServiceCommand(o => CanRun(false), o => StartTest(o));
            Stop = new ServiceCommand(o => Started, o => StopRequested = true);
        }

        public event Action CancelTest;
        public event Action<IMercuryFile> Ready;
        public event Action<ITest> AboutToStartTest;
        public event Action<IMercuryProcedure, bool> ProcedureStart;
        public event Action<IMercuryRecord> NewRecord;
        public event Action<IMercuryFile, MercuryProcedureStatus> FinalResults;

        public ICommand Start { get; }
        public ICommand Stop { get; }
        public bool Started { get; private set; }
        public ITest CurrentTest { get; private set; }
        public ISegment CurrentSegment { get; private set; }

        // What the plug-in asked for, kept for the host.
        public object StartedBy { get; private set; }
        public bool StopRequested { get; private set; }
        public bool? SequenceStopRequested { get; private set; }
        public bool? SequenceResumed { get; private set; }
        public ITest InitialTemperatureDismissedFor { get; private set; }
        public bool AppClosing { get; private set; }
        public IMercuryProcedure ResumedProcedure { get; private set; }
        public int ResumeOffset { get; private set; }
        private IMercuryProcedure _currentProcedure;

        public bool CanRun(bool showReason)
        {
            return !Started && !AppClosing && _testService?.Current != null;
        }

        // The next scheduled test that is not the one running.
        public ITest PeekTest()
        {
            return _testService.Tests.FirstOrDefault(t => t != CurrentTest
                && (t.Status == MercuryTestStatus.QueuedToStart || t.Status == MercuryTestStatus.Sequence));
        }

        private void StartTest(object requester)
        {
            StartedBy = requester;
            RaiseAboutToStartTest(_testService.Current);
        }

        public void StopSequence(bool stopAfterCurrent)
        {
            SequenceStopRequested = stopAfterCurrent;
        }

        public void ResumeSequence(bool continueRun = true)
        {
            SequenceResumed = continueRun;
        }

        public void InitialTemperatureSegmentDismissed(ITest test)
        {
            InitialTemperatureDismissedFor = test;
        }

        public void AboutToCloseApp()
        {
            AppClosing = true;
        }

        // Resumes a run the instrument holds: the test comes from its preamble bytes (or from the procedure when there
        // are none), the start events are raised as for a new run, and the records of the instrument's data file from
        // the offset on are passed on. The host raises the final results when the run ends.
        public void ResumeProcedure(IMercuryProcedure procedure, List<byte> testBytes, int offset, bool fetch)
        {
            ResumedProcedure = procedure;
            ResumeOffset = offset;
            ITest test = _testService.CreateNew(null);
            if (testBytes != null)
            {
                test.FastRead(new BinaryReader(new MemoryStream(testBytes.ToArray())));
            }
            else if (procedure is IInstrumentItem item)
            {
                test.FromInstrument(item, _testService.InstrumentService);
            }
            RaiseAboutToStartTest(test);
            RaiseProcedureStart(procedure, true);
            var cortex = _testService.InstrumentService?.Cortex;
            if (cortex == null)
            {
                return;
            }
            foreach (var record in cortex.ReadDataFile(offset))
            {
                RaiseNewRecord(record);
            }
        }

        public void RaiseAboutToStartTest(ITest test)
        {
            CurrentTest = test;
            Started = true;
            StopRequested = false;
            AboutToStartTest?.Invoke(test);
        }

        public void RaiseProcedureStart(IMercuryProcedure procedure, bool resume)
        {
            _currentProcedure = procedure;
            ProcedureStart?.Invoke(procedure, resume);
        }

        // The current test's segment at the position the record's segment has in the running procedure.
        public ISegment SegmentForInstrumentSegmentId(MercurySgmtRecord segmentRecord)
        {
            List<ISegment> segments = CurrentTest?.Procedure?.Segments;
            int index = _currentProcedure != null && segmentRecord.Segment != null ? _currentProcedure.IndexOf(segmentRecord.Segment) : -1;
            return segments != null && index >= 0 && index < segments.Count ? segments[index] : null;
        }

        public void RaiseSegmentStart(ISegment segment) => CurrentSegment = segment;

        public void RaiseNewRecord(IMercuryRecord record) => NewRecord?.Invoke(record);

        // The finished test leaves the queue: Complete, or Incomplete when the run ended in error.
        public void RaiseFinalResults(IMercuryFile file, MercuryProcedureStatus status)
        {
            FinalResults?.Invoke(file, status);
            if (CurrentTest != null)
                CurrentTest.Status = status != null && status.ErrorEndStatus ? MercuryTestStatus.Incomplete : MercuryTestStatus.Complete;
            Started = false;
            CurrentSegment = null;
        }

        public void RaiseCancelTest()
        {
            CancelTest?.Invoke();
            Started = false;
        }
    }
}

namespace CalroVex.MercuryCommonTestService.Procedures
{
    public interface ISegment
    {
        CalroVex.MercuryCommonTestService.Enums.SegmentType Type { get; }
        string AsString { get; }
    }
}

namespace CalroVex.MercuryCommonTestService
{
    public enum MercuryTestStatus
    {
        Sequence,
        QueuedToStart,
        Incomplete,
        Complete,
    }

    public interface ITestServiceTriosPluginDelegate
    {
        IInstrumentItem ProcedurePreamble { get; }
        IInstrumentItem ProcedureEpilogue { get; }
        IInstrumentItem ProcedurePreambleFromTest(ITest test);
        void RequestPauseSequence();
        bool ContinueSequence(ITest test);
        void InitialTemperatureSegmentEncountered(ITest test);
    }

    public interface IQueueInfo
    {
        bool LoadSequenceSequential(MercuryTestStatus status, string fileName);
    }

    public interface ITestService
    {
        IMercuryInstrument InstrumentService { get; }
        ICalibrationService CalibrationService { get; set; }
        INotificationService NotificationService { get; }
        List<IThermalPan> Tray { get; set; }
        ITest Current { get; }
        FilterType FilterType { get; set; }
        ITest CreateNew(ITest copyFrom = null);
        ITest UpdateImportedTest(ITest test, bool select);
        void Add(ITest test);
        void NotifyFirstScheduledIfPresent();
        List<ITest> GetTestsFromStream(Stream stream, IMercuryInstrument instrument);
    }

    // The queue of tests for one instrument.
    public class TestService : ITestService, IQueueInfo
    {
        public TestService(IMercuryInstrument instrument, INotificationService notificationService)
        {
            InstrumentService = instrument;
            NotificationService = notificationService;
        }

        public IMercuryInstrument InstrumentService { get; }
        public ICalibrationService CalibrationService { get; set; }
        public INotificationService NotificationService { get; }
        public List<IThermalPan> Tray { get; set; } = new List<IThermalPan>();
        public List<ITest> Tests { get; } = new List<ITest>();
        public ITest Current { get; set; }
        public FilterType FilterType { get; set; }

        public ITest CreateNew(ITest copyFrom = null)
        {
            var test = new MercuryTest(InstrumentService, this);
            if (copyFrom != null)
            {
                test.CopyFrom(copyFrom);
            }
            return test;
        }

        // An imported test joins this instrument's queue; 'select' makes it the current test.
        public ITest UpdateImportedTest(ITest test, bool select)
        {
            test.InstrumentService = InstrumentService;
            test.TestService = this;
            if (select)
            {
                Current = test;
            }
            return test;
        }

        public void Add(ITest test)
        {
            test.TestService = this;
            Tests.Add(test);
            if (Current == null)
            {
                Current = test;
            }
        }

        // Nothing in this host waits for the first scheduled test.
        public void NotifyFirstScheduledIfPresent()
        {
        }

        // Tests written one after another as the instrument procedure's binary followed by the test's own bytes.
        public List<ITest> GetTestsFromStream(Stream stream, IMercuryInstrument instrument)
        {
            var tests = new List<ITest>();
            var reader = new BinaryReader(stream);
            while (stream.Position < stream.Length)
            {
                IInstrumentItem item = instrument.GetProcedureOfType(MercuryProcedureType.Unknown);
                MercuryInstrumentItemBinaryReader.ReadFromBinary(item, reader);
                ITest test = new MercuryTest(instrument, this);
                test.FromInstrument(item, instrument);
                test.FastRead(reader, null, null);
                tests.Add(test);
            }
            return tests;
        }

        public bool LoadSequenceSequential(MercuryTestStatus status, string fileName)
        {
            List<ITest> tests;
            using (var stream = File.OpenRead(fileName))
            {
                tests = GetTestsFromStream(stream, InstrumentService);
            }
            foreach (ITest test in tests)
            {
                test.Status = status;
                Add(test);
            }
            return tests.Count > 0;
        }
    }
}

namespace CalroVex.MercuryCommonNotificationService
{
    // One message logged through the notification service.
    public class LogNotice : EventArgs
    {
        public NotificationLevel Level { get; set; }
        public int NotificationCode { get; set; }
        public string Message { get; set; }
        public bool ShowDialog { get; set; }
        public Exception E { get; set; }
    }

    public interface INotificationService
    {
        event EventHandler<LogNotice> NewLogMessage;
        bool Subscribed { get; }
        void LogDebugMessage(string message, bool logInReleaseMode = false, Exception e = null);
        void LogDebugButtonPressMessage(string message, bool logInReleaseMode);
        void LogMessage(NotificationLevel level, int code, string message);
        void LogInfoMessage(int code, string message, bool showDialog = false);
        void LogWarningMessage(int code, string message, bool showDialog);
        void LogErrorMessage(int code, string message, bool showDialog);
    }

    // Keeps every message and raises NewLogMessage for it (debug messages carry code 0).
    public class NotificationService : INotificationService
    {
        private EventHandler<LogNotice> _newLogMessage;

        public event EventHandler<LogNotice> NewLogMessage
        {
            add { _newLogMessage += value; }
            remove { _newLogMessage -= value; }
        }

        public bool Subscribed => _newLogMessage != null;
        public List<LogNotice> Messages { get; } = new List<LogNotice>();

        public void LogDebugMessage(string message, bool logInReleaseMode = false, Exception e = null)
            => Log(NotificationLevel.Debug, 0, message, false, e);

        public void LogDebugButtonPressMessage(string message, bool logInReleaseMode)
            => Log(NotificationLevel.Debug, 0, message, false, null);

        public void LogMessage(NotificationLevel level, int code, string message) => Log(level, code, message, false, null);

        public void LogInfoMessage(int code, string message, bool showDialog = false)
            => Log(NotificationLevel.Info, code, message, showDialog, null);

        public void LogWarningMessage(int code, string message, bool showDialog)
            => Log(NotificationLevel.Warning, code, message, showDialog, null);

        public void LogErrorMessage(int code, string message, bool showDialog)
            => Log(NotificationLevel.Error, code, message, showDialog, null);

        private void Log(NotificationLevel level, int code, string message, bool showDialog, Exception e)
        {
            var notice = new LogNotice { Level = level, NotificationCode = code, Message = message, ShowDialog = showDialog, E = e };
            lock (Messages)
            {
                Messages.Add(notice);
            }
            _newLogMessage?.Invoke(this, notice);
        }
    }
}

namespace CalroVex.MercuryCommonCalibrationService.Enums
{
    public enum CalSetType { Current, Auto }
}

namespace CalroVex.MercuryCommonCalibrationService
{
    public interface ICalibrationServiceTriosPluginDelegate { }

    // A named set of calibrations: the GUID applied for each calibration type.
    public class CalibrationSet
    {
        public string Name { get; set; } = "";
        public Dictionary<CalibrationTypes, Guid> Calibrations { get; set; } = new Dictionary<CalibrationTypes, Guid>();

        public bool AreCalibrationsEqual(Dictionary<CalibrationTypes, Guid> calibrations)
        {
            return calibrations.Count == Calibrations.Count
                && calibrations.All(c => Calibrations.TryGetValue(c.Key, out Guid g) && g == c.Value);
        }
    }

    public interface ICalibrationService
    {
        List<ICalibrationSummaryBase> AllCalibrations { get; set; }
        List<CalibrationSet> UserCalibrationSets { get; }
        CalibrationSet DefaultCalibrationSet { get; }
        void LoadCalibrationSetFile(CalSetType type);
        void UpdateDefaultSet();
    }

    // Holds the calibration summaries and the calibration sets; the current (default) and auto sets are kept as
    // text files "<type>.calset" in CalibrationSetFolder: the name, then one "CalibrationType=GUID" line per calibration.
    public class CalibrationService : ICalibrationService
    {
        public List<ICalibrationSummaryBase> AllCalibrations { get; set; } = new List<ICalibrationSummaryBase>();

        public string CalibrationSetFolder { get; set; }
        public List<CalibrationSet> UserCalibrationSets { get; } = new List<CalibrationSet>();
        public CalibrationSet DefaultCalibrationSet { get; private set; } = new CalibrationSet { Name = CalSetType.Current.ToString() };
        public CalibrationSet AutoCalibrationSet { get; private set; } = new CalibrationSet { Name = CalSetType.Auto.ToString() };

        public void LoadCalibrationSetFile(CalSetType type)
        {
            var set = new CalibrationSet { Name = type.ToString() };
            string path = SetPath(type);
            if (path != null && File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                if (lines.Length > 0)
                {
                    set.Name = lines[0];
                }
                foreach (string line in lines.Skip(1))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2 && Enum.TryParse(parts[0], out CalibrationTypes calType) && Guid.TryParse(parts[1], out Guid guid))
                    {
                        set.Calibrations[calType] = guid;
                    }
                }
            }
            if (type == CalSetType.Current)
            {
                DefaultCalibrationSet = set;
            }
            else
            {
                AutoCalibrationSet = set;
            }
        }

        private void SaveCalibrationSetFile(CalSetType type)
        {
            string path = SetPath(type);
            if (path == null)
            {
                return;
            }
            CalibrationSet set = type == CalSetType.Current ? DefaultCalibrationSet : AutoCalibrationSet;
            Directory.CreateDirectory(CalibrationSetFolder);
            File.WriteAllLines(path, new[] { set.Name }.Concat(set.Calibrations.Select(c => c.Key + "=" + c.Value)));
        }

        // The default set becomes what is applied now: the GUID of each applied summary, by type.
        public void UpdateDefaultSet()
        {
            DefaultCalibrationSet.Calibrations = AllCalibrations
                .Where(c => c.IsApplied && c.InstrumentResponse != null)
                .GroupBy(c => c.InstrumentResponse.CalibrationType)
                .ToDictionary(g => g.Key, g => g.Last().InstrumentResponse.GUID);
            SaveCalibrationSetFile(CalSetType.Current);
        }

        private string SetPath(CalSetType type)
            => string.IsNullOrEmpty(CalibrationSetFolder) ? null : Path.Combine(CalibrationSetFolder, type + ".calset");
    }
}

namespace CalroVex.MercuryCommonUnitsService
{
    using CalroVex.CommonComponents.Variables;

    public enum TimeUnits { Minutes, Hours }

    // Internal units are seconds.
    public static class UnitsHandlerBase
    {
        public static double ToInternal(double value, TimeUnits units) => value * (units == TimeUnits.Hours ? 3600.0 : 60.0);
    }

    public interface IUnitsService
    {
        string ConvertToDisplay(Variable variable, double value, bool withUnits);
        string GetDisplayUnits(Variable variable);
    }

    // Display units per variable: display = internal * Scale + Offset; a variable without a setting shows its own units.
    public class UnitsService : IUnitsService
    {
        private readonly Dictionary<Guid, (string Units, double Scale, double Offset)> _display = new Dictionary<Guid, (string, double, double)>();

        public void SetDisplayUnits(Guid variableId, string units, double scale, double offset)
        {
            _display[variableId] = (units, scale, offset);
        }

        public string ConvertToDisplay(Variable variable, double value, bool withUnits)
        {
            if (variable != null && _display.TryGetValue(variable.Id, out var d))
            {
                value = value * d.Scale + d.Offset;
            }
            string text = value.ToString("0.00");
            return withUnits ? text + " " + GetDisplayUnits(variable) : text;
        }

        public string GetDisplayUnits(Variable variable)
        {
            if (variable == null)
            {
                return "";
            }
            return _display.TryGetValue(variable.Id, out var d) ? d.Units : variable.Units;
        }
    }
}

namespace CalroVex.MercuryCommonHistoryService
{
    public enum Actions { Open, Copy }

    public interface IHistoryService
    {
        event Action<Actions, List<Record>> HistoryEvent;
    }

    public class HistoryService : IHistoryService
    {
        public event Action<Actions, List<Record>> HistoryEvent;

        public void RaiseHistoryEvent(Actions action, List<Record> records) => HistoryEvent?.Invoke(action, records);
    }
}

namespace CalroVex.MercuryCommonSchedulingService
{
    public interface ISchedulingService { }

    public class SchedulingService : ISchedulingService { }
}

namespace CalroVex.MercuryCommonSignalsService
{
    using CalroVex.CommonComponents.Variables;

    // Converts an instrument value to internal units: internal = value * Scale + Offset. A value that is not a finite
    // number is left as it is and flagged (1).
    public class SignalConverter
    {
        private const int InvalidValueFlag = 1;

        private readonly Dictionary<IMercuryVariable, (double Scale, double Offset)> _conversions = new Dictionary<IMercuryVariable, (double, double)>();

        public void SetConversion(IMercuryVariable variable, double scale, double offset)
        {
            _conversions[variable] = (scale, offset);
        }

        public int FromDisplay(IMercuryVariable variable, ref double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return InvalidValueFlag;
            }
            if (_conversions.TryGetValue(variable, out var c))
            {
                value = value * c.Scale + c.Offset;
            }
            return 0;
        }
    }

    public interface ISignalsService
    {
        SignalConverter Converter { get; }
        IMercuryVariable Find(MercuryInstrumentTypes instrumentType, int signalId);
        bool ContainsKey(MercuryInstrumentTypes instrumentType, int signalId);
    }

    // The signals each instrument type records, by signal id.
    public class SignalsService : ISignalsService
    {
        private readonly Dictionary<(MercuryInstrumentTypes, int), IMercuryVariable> _signals = new Dictionary<(MercuryInstrumentTypes, int), IMercuryVariable>();

        public SignalConverter Converter { get; } = new SignalConverter();

        public void Add(MercuryInstrumentTypes instrumentType, int signalId, IMercuryVariable variable, double scale = 1.0, double offset = 0.0)
        {
            _signals[(instrumentType, signalId)] = variable;
            Converter.SetConversion(variable, scale, offset);
        }

        public bool ContainsKey(MercuryInstrumentTypes instrumentType, int signalId) => _signals.ContainsKey((instrumentType, signalId));

        public IMercuryVariable Find(MercuryInstrumentTypes instrumentType, int signalId)
        {
            return _signals.TryGetValue((instrumentType, signalId), out IMercuryVariable variable) ? variable : null;
        }
    }
}

namespace CalroVex.MercuryCommonApplicationService
{
    using CalroVex.CommonComponents.Variables;

    public enum ApplicationUserLevel { Operator }

    public interface IApplicationServiceTriosPluginDelegate { }

    public static class LocalizedEnums
    {
        public static string GasSourceTypeToUserString(MercurySourceTwoGasType value) => value.ToString();
    }

    public interface IApplicationService : INotifyPropertyChanged
    {
        string AllUsersInstrumentPath { get; }
        string FirmwareLogPath { get; }
        string DefaultSavePath { get; }
        string DefaultTokens { get; }
        bool ApplicationInitialized { get; set; }
        bool ResumeCompleted { get; set; }
        bool Upgrading { get; }
        VariablesHandler VariablesHandler { get; set; }
        CalroVex.PublicInterfaces.Guardian.Guardian Guardian { get; }
        System.Windows.Forms.DialogResult PostTAMessageBox(string title, string text, System.Windows.Forms.MessageBoxButtons buttons,
            System.Windows.Forms.MessageBoxIcon icon, string details = null);
        bool PostTAYesNOMessageBox(string title, string text);
        void DisplayTrayConfig();
        void MakeTarePreweighVisible(TarePreweigh preweigh);
        void CloseApp();
    }

    // The application's folders, state flags and requests to the shell; the host sets the paths and reads the requests.
    public class ApplicationService : IApplicationService
    {
        private bool _applicationInitialized;

        public event PropertyChangedEventHandler PropertyChanged;

        public string AllUsersInstrumentPath { get; set; }
        public string FirmwareLogPath { get; set; }
        public string DefaultSavePath { get; set; }
        public string DefaultTokens { get; set; } = "";
        public bool Upgrading { get; set; }
        public VariablesHandler VariablesHandler { get; set; }

        public bool ApplicationInitialized
        {
            get => _applicationInitialized;
            set
            {
                _applicationInitialized = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApplicationInitialized)));
            }
        }

        public bool ResumeCompleted { get; set; }
        public CalroVex.PublicInterfaces.Guardian.Guardian Guardian { get; set; }

        // Message boxes: each one posted is kept as (title, text); they answer MessageBoxAnswer and YesNoAnswer.
        public List<(string Title, string Text)> PostedMessages { get; } = new List<(string, string)>();
        public System.Windows.Forms.DialogResult MessageBoxAnswer { get; set; } = System.Windows.Forms.DialogResult.OK;
        public bool YesNoAnswer { get; set; }

        public System.Windows.Forms.DialogResult PostTAMessageBox(string title, string text, System.Windows.Forms.MessageBoxButtons buttons,
            System.Windows.Forms.MessageBoxIcon icon, string details = null)
        {
            PostedMessages.Add((title, details == null ? text : text + Environment.NewLine + details));
            return MessageBoxAnswer;
        }

        public bool PostTAYesNOMessageBox(string title, string text)
        {
            PostedMessages.Add((title, text));
            return YesNoAnswer;
        }

        public int TrayConfigDisplayCount { get; private set; }
        public TarePreweigh? TarePreweighShown { get; private set; }
        public bool CloseRequested { get; private set; }

        public void DisplayTrayConfig() => TrayConfigDisplayCount++;

        public void MakeTarePreweighVisible(TarePreweigh preweigh) => TarePreweighShown = preweigh;

        public void CloseApp() => CloseRequested = true;
    }
}
