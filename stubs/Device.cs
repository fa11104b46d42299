// Stand-in for the instrument device: the connected instrument, its Cortex (file store, calibrations, procedure and data
// file), nodes, autosampler and transducer. Plain and in-process: no network connection is ever opened; the host drives
// the device through its setters, RunProcedure and the Raise methods.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.InstrumentSupport
{
    public interface IMercuryInstrument : IMercuryInstrumentBase
    {
        bool IsConnected { get; }
        ConnectAs ConnectedAs { get; }
        InstrumentConnectionState ConnectionState { get; }
        string SerialNumber { get; }
        int MaxPanNumber { get; }
        int InstrumentProtocolVersion { get; }
        bool CanRun { get; }
        List<MessageInfo> SystemLogMessages { get; set; }
        MercuryCortex Cortex { get; }
        MercuryTransducer Transducer { get; }
        MercuryAutoSampler AutoSampler { get; }
        IEnumerable<IMercuryNode> Nodes { get; }
        event Action<InstrumentConnectionState> ConnectionStateChanged;
        event Action<IInstrumentItem> StatusChanged;
        event EventHandler<IMercuryNode> NodeOnlineStatusChanged;
        event EventHandler<IMercuryNode> NodeActiveErrorsChanged;
        InstrumentConnectResult Connect(string connectionPoint, ConnectAs requested, ref ConnectAs granted, ref Exception ex, bool takeControl, string userName);
        void Disconnect();
        int GetControlTemperatureEnum();
        IMercuryProcedure GetProcedureOfType(MercuryProcedureType type);
    }

    public interface IMercuryNode
    {
        MercuryNodeRole Role { get; }
        string LocalizedName { get; }
        bool IsOnline { get; }
        bool IsReadyForExperiment { get; }
        bool HasActiveErrors { get; }
        bool Optional { get; }
        List<MercurySyslogNotificationStatus> Errors { get; }
        Dictionary<CalibrationTypes, IMercuryCalibration> Calibrations { get; }
    }

    public class INST_ACCESS
    {
        public string dotIP;
        public bool offline;
        public string type;
        public string name;
        public string userLevel;
    }

    public enum InstrumentConnectionState { Disconnected, Connected, DisconnectError, Error }

    public enum MercuryNodeRole { Internal, Platform, ControlLink }

    // The device at one address. Signal ids: src reads signal 75 as the temperature (°C) and 223 as the time (s).
    public class SimulatedMercuryInstrument : IMercuryInstrument
    {
        public const int TemperatureSignal = 75;
        public const int TimeSignal = 223;

        private readonly List<MercuryNode> _nodes = new List<MercuryNode>();

        public SimulatedMercuryInstrument(string address, string serialNumber, MercuryInstrumentTypes type, MercuryInstrumentModels model)
        {
            Address = address;
            SerialNumber = serialNumber;
            GetInstrumentType = type;
            Cortex = new MercuryCortex(this) { Model = model };
            Transducer = new MercuryTransducer(this);
            AutoSampler = new MercuryAutoSampler(this);
            // Listed in the order the device reports its nodes, not in the order the status bar shows them.
            _nodes.Add(AutoSampler);
            _nodes.Add(Transducer);
            _nodes.Add(Cortex);
        }

        public string Address { get; }
        public string SerialNumber { get; set; }
        public MercuryInstrumentTypes GetInstrumentType { get; set; }
        public int MaxPanNumber { get; set; }
        public uint VersionMajor { get; set; } = 1;
        public int InstrumentProtocolVersion { get; set; }
        public int CommonIDDVersion { get; set; }
        public double SamplingInterval { get; set; } = 1.0;
        public string Location { get; set; } = string.Empty;
        public int DisplayType { get; set; }
        public List<MessageInfo> SystemLogMessages { get; set; } = new List<MessageInfo>();
        public bool IsConnected { get; private set; }
        public ConnectAs ConnectedAs { get; private set; }
        public InstrumentConnectionState ConnectionState { get; private set; } = InstrumentConnectionState.Disconnected;
        public MercuryCortex Cortex { get; }
        public MercuryTransducer Transducer { get; }
        public MercuryAutoSampler AutoSampler { get; }
        public IEnumerable<IMercuryNode> Nodes => _nodes;

        public bool CanRun => IsConnected && Cortex.ProcedureRunStatus == MercuryProcedureRunStatus.Idle
            && _nodes.Where(n => !n.Optional).All(n => n.IsOnline && n.IsReadyForExperiment);

        public event Action<InstrumentConnectionState> ConnectionStateChanged;
        public event Action<IInstrumentItem> StatusChanged;
        public event EventHandler<IMercuryNode> NodeOnlineStatusChanged;
        public event EventHandler<IMercuryNode> NodeActiveErrorsChanged;

        // Only the device's own address answers; the requested role is granted.
        public InstrumentConnectResult Connect(string connectionPoint, ConnectAs requested, ref ConnectAs granted, ref Exception ex, bool takeControl, string userName)
        {
            if (connectionPoint != Address)
            {
                ex = new InvalidOperationException("No instrument answers at " + connectionPoint);
                return InstrumentConnectResult.Failed;
            }
            granted = requested;
            ConnectedAs = granted;
            IsConnected = true;
            ConnectionState = InstrumentConnectionState.Connected;
            Cortex.NodeInitialized = true;
            return InstrumentConnectResult.Success;
        }

        public void Disconnect()
        {
            IsConnected = false;
            ConnectionState = InstrumentConnectionState.Disconnected;
        }

        public int GetControlTemperatureEnum() => TemperatureSignal;

        public IMercuryProcedure GetProcedureOfType(MercuryProcedureType type)
        {
            return new MercuryProcedure { TemplateType = type, Name = type.ToString() };
        }

        public void RaiseConnectionStateChanged(InstrumentConnectionState state)
        {
            ConnectionState = state;
            IsConnected = state == InstrumentConnectionState.Connected;
            ConnectionStateChanged?.Invoke(state);
        }

        public void RaiseStatusChanged(IInstrumentItem status) => StatusChanged?.Invoke(status);

        public void RaiseNodeOnlineStatusChanged(IMercuryNode node) => NodeOnlineStatusChanged?.Invoke(this, node);

        public void RaiseNodeActiveErrorsChanged(IMercuryNode node) => NodeActiveErrorsChanged?.Invoke(this, node);
    }
}

namespace CalroVex.MercuryDeviceSupport
{
    using CalroVex.InstrumentSupport;

    public enum MercuryKnownFileType
    {
        CTSTrayFile, CalibrationSummaries, InstrumentStartupLog, DsControllerLog, UserInterfaceLog, PowerControllerLog,
        HumidityControllerLog, AutosamplerLog, BtfaLog, TrayHandlerLog, ExperimentRunnerLog, AutoSamplerSubcomponentLog,
        EthercatMasterLog, PowerControllerCopLog, HumidityControllerCopLog, EthernetNodeCopLog
    }

    public enum ConnectAs { Controller, Viewer, Standalone, Sidecar }

    // Failed is not named by src: the stand-in answers it when nothing is at the connection point.
    public enum InstrumentConnectResult { Success, Failed }

    public class MercuryNode : IMercuryNode
    {
        private bool _isOnline = true;
        private bool _isReady = true;

        public MercuryNode(SimulatedMercuryInstrument instrument, MercuryNodeRole role, string name, bool optional)
        {
            Instrument = instrument;
            Role = role;
            LocalizedName = name;
            Optional = optional;
        }

        protected SimulatedMercuryInstrument Instrument { get; }
        public MercuryNodeRole Role { get; }
        public string LocalizedName { get; }
        public bool Optional { get; }
        public List<MercurySyslogNotificationStatus> Errors { get; } = new List<MercurySyslogNotificationStatus>();
        public bool HasActiveErrors => Errors.Count > 0;
        public Dictionary<CalibrationTypes, IMercuryCalibration> Calibrations { get; } = new Dictionary<CalibrationTypes, IMercuryCalibration>();

        public bool IsOnline
        {
            get => _isOnline;
            set { _isOnline = value; Instrument.RaiseNodeOnlineStatusChanged(this); }
        }

        public bool IsReadyForExperiment
        {
            get => _isReady;
            set { _isReady = value; Instrument.RaiseNodeOnlineStatusChanged(this); }
        }

        public void AddError(MercurySyslogNotificationStatus error)
        {
            Errors.Add(error);
            Instrument.RaiseNodeActiveErrorsChanged(this);
        }

        // Kept by the node; the Cortex's table lists every calibration the instrument holds.
        public bool SetCalibration(IMercuryCalibration calibration)
        {
            if (calibration == null || !Instrument.IsConnected || !IsOnline)
                return false;
            Calibrations[calibration.CalibrationType] = calibration;
            if (this != Instrument.Cortex)
                Instrument.Cortex.Calibrations[calibration.CalibrationType] = calibration;
            return true;
        }
    }

    public class MercuryTransducer : MercuryNode
    {
        public MercuryTransducer(SimulatedMercuryInstrument instrument) : base(instrument, MercuryNodeRole.ControlLink, "Transducer", false) { }
    }

    public class MercuryAutoSampler : MercuryNode
    {
        public MercuryAutoSampler(SimulatedMercuryInstrument instrument) : base(instrument, MercuryNodeRole.Internal, "Autosampler", true) { }

        public bool OverrideIsAvailable { get; set; }
        public bool IsAvailable => OverrideIsAvailable || (IsOnline && IsReadyForExperiment && !HasActiveErrors);
    }

    public class MercuryCortex : MercuryNode, INotifyPropertyChanged
    {
        private const string PreambleFileName = "UiEndProcedure.dat";

        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly List<IMercuryRecord> _dataFile = new List<IMercuryRecord>();
        private MercuryInstrumentModels _model;
        private string _name;
        private MercuryProcedureRunStatus? _runStatus = MercuryProcedureRunStatus.Idle;
        private MercuryProcedureEndStatus? _endStatus = MercuryProcedureEndStatus.InProgress;
        private string _progressMode;
        private double _currentTemperature;
        private IMercuryProcedure _procedure;

        public MercuryCortex(SimulatedMercuryInstrument instrument) : base(instrument, MercuryNodeRole.Platform, "Cortex", false) { }

        public event PropertyChangedEventHandler PropertyChanged;

        public MercuryInstrumentModels Model { get => _model; set => Set(ref _model, value, nameof(Model)); }
        public string Name { get => _name; set => Set(ref _name, value, nameof(Name)); }
        public MercuryProcedureRunStatus? ProcedureRunStatus { get => _runStatus; set => Set(ref _runStatus, value, nameof(ProcedureRunStatus)); }
        public MercuryProcedureEndStatus? ProcedureEndStatus { get => _endStatus; set => Set(ref _endStatus, value, nameof(ProcedureEndStatus)); }
        public string ProgressMode { get => _progressMode; set => Set(ref _progressMode, value, nameof(ProgressMode)); }
        public double CurrentTemperature { get => _currentTemperature; set => Set(ref _currentTemperature, value, nameof(CurrentTemperature)); }
        public bool IsDtaEnabled { get; set; }
        public bool NodeInitialized { get; set; }
        public bool IsShutDown { get; private set; }
        public IInstrumentItem RealTimeSignalsStatus { get; private set; } = new MercuryRealTimeSignalsStatus();
        public IInstrumentItem DataFileStatus => new MercuryDataFileStatus { FileLength = (uint)_dataFile.Sum(r => r.Length) };
        public IReadOnlyList<IMercuryRecord> DataFile => _dataFile;

        // Value of any signal other than time and temperature at a point: (signal id, time s, temperature °C).
        public Func<int, double, double, double> SignalModel { get; set; }

        public IMercuryProcedure GetProcedure(Action<bool, IMercuryProcedure> callback)
        {
            var procedure = (IMercuryProcedure)_procedure?.Clone();
            callback?.Invoke(procedure != null, procedure);
            return procedure;
        }

        public bool ReadFile(MercuryFile file, Action<int> progress = null)
        {
            if (!Instrument.IsConnected || !_files.TryGetValue(file.FileName, out var data))
                return false;
            file.Data.Clear();
            file.Data.AddRange(data);
            progress?.Invoke(data.Length);
            return true;
        }

        public bool WriteFile(MercuryFile file)
        {
            if (!Instrument.IsConnected)
                return false;
            _files[file.FileName] = file.Data.ToArray();
            return true;
        }

        public void StoreFile(string name, byte[] data) => _files[name] = data;

        public void StoreFile(MercuryKnownFileType type, byte[] data) => _files[type.ToString()] = data;

        public byte[] GetStoredFile(string name) => _files.TryGetValue(name, out var data) ? data : null;

        public void ShutDown()
        {
            IsShutDown = true;
            Instrument.RaiseConnectionStateChanged(InstrumentConnectionState.Disconnected);
        }

        public void SetSignals(Dictionary<int, double> signals)
        {
            RealTimeSignalsStatus = new MercuryRealTimeSignalsStatus { SignalList = new Dictionary<int, double>(signals) };
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RealTimeSignalsStatus)));
            if (signals.TryGetValue(Instrument.GetControlTemperatureEnum(), out var t))
                CurrentTemperature = t;
        }

        // Runs the procedure: the data file is restarted and gets VER, GET responses, per segment SGMT and STAT, DATA
        // points of each ramp (from the current temperature at the ramp's rate, one per sampling interval), and a final
        // STAT. The preamble, when given, is kept as UiEndProcedure.dat. Returns the records in order.
        public List<IMercuryRecord> RunProcedure(IMercuryProcedure procedure, IEnumerable<byte> preamble = null)
        {
            var instrument = Instrument;
            int version = instrument.InstrumentProtocolVersion;
            var factory = InstrumentItemSegmentFactorySingleton.SegmentFactory ?? new MercuryInstrumentItemSegmentFactory();
            var records = new List<IMercuryRecord>();
            void Append(IMercuryRecord r)
            {
                _dataFile.Add(r);
                records.Add(r);
            }

            _procedure = procedure;
            _dataFile.Clear();
            if (preamble != null)
                _files[PreambleFileName] = preamble.ToArray();
            ProcedureEndStatus = MercuryProcedureEndStatus.InProgress;
            ProcedureRunStatus = MercuryProcedureRunStatus.PreTest;

            Append(new MercuryVersionRecord(instrument.VersionMajor, (uint)version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetNameResponse, new MercuryGetNameResponse { InstrumentName = Name }, version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetSerialNumberResponse, new MercuryGetSerialNumberResponse { SerialNumber = instrument.SerialNumber }, version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetNetworkSettingsResponse, new MercuryGetNetworkSettingsResponse { IpAddress = instrument.Address }, version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetLocationResponse, new MercuryGetLocationResponse { Location = instrument.Location }, version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetDisplayTypeResponse, new MercuryGetDisplayTypeResponse { DisplayType = instrument.DisplayType }, version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetCommonIDDVersionResponse, new MercuryGetCommonIDDVersionResponse { IDDVersion = instrument.CommonIDDVersion }, version));
            Append(new MercuryGetRecord(MercuryStatusGet.GetDefaultSamplingIntervalResponse, new MercuryGetDefaultSamplingIntervalResponse { SamplingInterval = instrument.SamplingInterval }, version));

            ProcedureRunStatus = MercuryProcedureRunStatus.Test;
            double time = 0;
            uint lastTag = 0;
            foreach (var segment in procedure.Segments)
            {
                lastTag = segment.UniqueTag;
                Append(new MercurySgmtRecord(factory, segment, version));
                Append(StatRecord(MercuryProcedureRunStatus.Test, MercuryProcedureEndStatus.InProgress, lastTag, version));
                if (!(segment is MercuryRampSegment ramp) || ramp.DegreesPerMinute <= 0 || instrument.SamplingInterval <= 0)
                    continue;
                double start = CurrentTemperature;
                double duration = Math.Abs(ramp.FinalTemperature - start) / ramp.DegreesPerMinute * 60.0;
                double direction = Math.Sign(ramp.FinalTemperature - start);
                int steps = (int)Math.Floor(duration / instrument.SamplingInterval);
                for (int i = 0; i <= steps; i++)
                {
                    double elapsed = i * instrument.SamplingInterval;
                    double temperature = start + direction * ramp.DegreesPerMinute * elapsed / 60.0;
                    var values = procedure.SignalSection.Select(id => (float)SignalValue(id, time + elapsed, temperature)).ToList();
                    Append(new MercuryDataRecord(values));
                    SetSignals(new Dictionary<int, double> { { SimulatedMercuryInstrument.TimeSignal, time + elapsed }, { SimulatedMercuryInstrument.TemperatureSignal, temperature } });
                }
                time += duration;
                CurrentTemperature = ramp.FinalTemperature;
            }

            ProcedureRunStatus = MercuryProcedureRunStatus.PostTest;
            Append(StatRecord(MercuryProcedureRunStatus.Idle, MercuryProcedureEndStatus.Completed, lastTag, version));
            ProcedureEndStatus = MercuryProcedureEndStatus.Completed;
            ProcedureRunStatus = MercuryProcedureRunStatus.Idle;
            return records;
        }

        // The records of the data file from the byte offset on (offsets count each record's Length).
        public IEnumerable<IMercuryRecord> ReadDataFile(int offset)
        {
            int position = 0;
            foreach (var record in _dataFile.ToList())
            {
                if (position >= offset)
                    yield return record;
                position += record.Length;
            }
        }

        private double SignalValue(int signalId, double time, double temperature)
        {
            if (signalId == SimulatedMercuryInstrument.TimeSignal)
                return time;
            if (signalId == SimulatedMercuryInstrument.TemperatureSignal)
                return temperature;
            return SignalModel?.Invoke(signalId, time, temperature) ?? 0.0;
        }

        private static MercuryStatRecord StatRecord(MercuryProcedureRunStatus run, MercuryProcedureEndStatus end, uint tag, int version)
        {
            var status = new MercuryProcedureStatus { ProcedureRunStatus = run, ProcedureEndStatus = end, SegmentUniqueTag = tag };
            return new MercuryStatRecord(MercuryStatusPost.ProcedureSegmentChanged, status, version);
        }

        private void Set<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

namespace CalroVex.InstrumentMercuryTypes.Statuses
{
    using CalroVex.MercuryDeviceSupport;

    public class CameraStatus : InstrumentItemBase
    {
        public bool CameraImageState { get; set; }
        public int CameraImageId { get; set; }
        public bool VideoFileOpen { get; set; }
        public bool DynVideoOn { get; set; }
        public bool VideoCaptureOn { get; set; }
    }

    public class MercuryDataFileStatus : InstrumentItemBase
    {
        public uint FileLength { get; set; }
    }

    public class MercuryRealTimeSignalsStatus : InstrumentItemBase
    {
        public Dictionary<int, double> SignalList { get; set; } = new Dictionary<int, double>();
    }
}

namespace CalroVex.MercuryCommonApplicationService
{
    public enum TarePreweigh { SinglePreweigh }
}
