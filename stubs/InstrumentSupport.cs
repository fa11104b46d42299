// Stand-in for the instrument layer: instrument items with their versioned binary, standards and their default tables,
// the device protocol's records (4 ASCII tag chars, Int32 length counting the 8 header bytes, payload), GET and STAT
// responses, procedures and segments, the item readers and writers, and the enums of the instrument layer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonTestService.Enums;
using CalroVex.MercuryCommonTestService.Procedures;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.InstrumentSupport
{
    public enum CalibrationTypes
    {
        Temperature, KCell, Thermocouple, MdscTemperature, IntegrationConstants, KCellEvaporationDeadTime, KCellPlumbingDeadTime,
        SampleGas, PressurizedGas, ThermalImaging, Compliance, DMAStrain, DMAStress, Displacement, Force, Misc,
        UseExistingAutoZero, UseExistingUserZero, Vettori
    }

    // Besides Rubo (named by src), the members are the standards of the default tables.
    public enum DefaultStandardsEnum { Indium, Tin, Lead, Zinc, Alumel, Nickel, Perkalloy, Iron, Rubo, Aluminum, Copper, FusedSilica }

    public enum InstrumentModels
    {
        Unknown, DSC25, DSC250, DSC2500, DSC25M, DSC250M, DSC2500M, DSC25P, SD650, Sdt65, Sdt650lt, TGA55, TGA550, TGA5500,
        HPTGA75, HPTGA750, TMA450, TMA450EM, StressedRefractory
    }

    public enum InstrumentRange { High, Thermoanalyzer }
    public enum InstrumentType { MERCURY_T, MERCURY_TG }
    public enum MercuryHeatFlowType { DSC, MDSC, TGH }
    public enum MercuryPanTypesEnum { Unknown, None, Undefined }

    public enum MercuryProcedureEndStatus
    {
        InProgress, Completed, Inconclusive, Cancelled, ErrorInPreTest, ErrorInTest, ErrorInPostTest,
        UserStoppedInPreTest, UserStoppedInTest, UserStoppedInPostTest
    }

    public enum MercuryProcedureRunStatus { Idle, PreTest, Test, PostTest, Running, Paused, Progress, CompleteWaiting, CompleteNotWaiting }

    public enum MercuryProcedureType
    {
        None, Unknown, CommonDSCParameter, EnergyCalibration, TempCalKCell, ThermalLag, INDIUM, MELT, DscEraser_Validation,
        MdscEraser_Validation, MidRangeDSC_Validation, NaturalEraser_Validation, NaturalTailEraser_Validation
    }

    public enum MercurySourceTwoGasType { }
    public enum MercuryTestMode { }
    public enum SampleLocationEnum { }

    public enum MercuryInstrumentModels
    {
        Unknown, None, Null, DSC25, DSC250, DSC2500, DSC25M, DSC250M, DSC2500M, DSC25P, SD650, Sdt65, Sdt650lt, TGA55, TGA550,
        TGA5500, HPTGA75, HPTGA750, Tma450, Tma450em, DH1000, DH1500, DZ1, TG1, TH1, TH1000, TH2, SqCircuitBoard
    }

    public enum MercuryInstrumentTypes { Trios, CortexInstrument, Dsc, DifferentialScanningCalorimetry, DSC250, SDT, Tga, Multi_Quad, MidasCoilFurnace, Powder }
    public enum MercuryStandardType { Temperature, HeatFlow, Rubo, CTE }
    public enum SystemLogLevelEnum { Debug, Verbose, Info, Warning, Error }

    public interface IMercuryInstrumentBase
    {
        MercuryInstrumentTypes GetInstrumentType { get; }
    }

    // Lets src code under CalroVex.* that imports this namespace name the ramp segment type as Enums.SegmentType.Ramp.
    public static class Enums
    {
        public static class SegmentType
        {
            public const global::CalroVex.MercuryCommonTestService.Enums.SegmentType Ramp = global::CalroVex.MercuryCommonTestService.Enums.SegmentType.Ramp;
        }
    }

    public class FloatPropertyChangeWrapper : Prism.Mvvm.BindableBase
    {
        private float _float;

        public float Float
        {
            get => _float;
            set => SetProperty(ref _float, value);
        }
    }

    public interface IThermalPan
    {
        int PanNumber { get; set; }
        string UserDescription { get; set; }
        void FastWrite(BinaryWriter writer, object o);
        bool FastRead(BinaryReader reader, IFastSerializationLog log, object o);
    }

    public interface IMercurySegment : IInstrumentItem
    {
        uint SegmentId { get; }
        uint UniqueTag { get; set; }
        string Name { get; }
    }

    public interface IMercuryProcedure : IInstrumentItem
    {
        MercuryProcedureType TemplateType { get; set; }
        List<int> SignalSection { get; }
        List<IMercurySegment> Segments { get; }
        int IndexOf(IMercurySegment segment);
        IMercurySegment GetSegmentFromUniqueTag(uint uniqueTag);
        List<byte> ToBinary(int protocolVersion);
        bool FromBinary(List<byte> data, int protocolVersion, out Exception ex);
    }

    // Standards carry a version (written by the item base), their identity and name, then their own values.
    public abstract class MercuryStandard : InstrumentItemBase
    {
        protected MercuryStandard()
        {
            Version = 1;
        }

        public DefaultStandardsEnum Standard { get; set; }
        public string UserName { get; set; } = "";
        public abstract MercuryStandardType StandardType { get; }
        public override bool IsVersioned => true;

        public override void WriteToBinary(BinaryWriter writer, int resultsFileVersion)
        {
            base.WriteToBinary(writer, resultsFileVersion);
            writer.Write((int)Standard);
            writer.Write(UserName ?? "");
            WriteContent(writer);
        }

        public override void ReadFromBinary(BinaryReader reader, int resultsFileVersion)
        {
            base.ReadFromBinary(reader, resultsFileVersion);
            Standard = (DefaultStandardsEnum)reader.ReadInt32();
            UserName = reader.ReadString();
            ReadContent(reader);
        }

        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            CopyThroughBinary((InstrumentItemBase)o);
        }

        protected abstract void WriteContent(BinaryWriter writer);
        protected abstract void ReadContent(BinaryReader reader);
    }

    public class MercuryTemperatureKCellStandard : MercuryStandard
    {
        public MercuryTemperatureKCellStandard() { }

        public MercuryTemperatureKCellStandard(DefaultStandardsEnum standard, string userName, float userTemperature, float userEnthalpy, bool isCurie = false)
        {
            Standard = standard;
            UserName = userName;
            UserTemperature = userTemperature;
            UserEnthalpy = userEnthalpy;
            IsCurie = isCurie;
        }

        public float UserTemperature { get; set; }
        public float UserEnthalpy { get; set; }
        public bool IsCurie { get; set; }
        public override MercuryStandardType StandardType => MercuryStandardType.Temperature;

        // Melting points (°C) and enthalpies (J/g) of the usual metal standards, and Curie points of the magnetic ones.
        public static List<MercuryTemperatureKCellStandard> DefaultStandards => new List<MercuryTemperatureKCellStandard>
        {
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Indium, "Indium", 156.60f, 28.71f),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Tin, "Tin", 231.93f, 60.46f),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Lead, "Lead", 327.46f, 23.00f),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Zinc, "Zinc", 419.53f, 108.00f),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Alumel, "Alumel", 154.20f, 0f, true),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Nickel, "Nickel", 358.28f, 0f, true),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Perkalloy, "Perkalloy", 596.00f, 0f, true),
            new MercuryTemperatureKCellStandard(DefaultStandardsEnum.Iron, "Iron", 770.00f, 0f, true),
        };

        protected override void WriteContent(BinaryWriter writer)
        {
            writer.Write(UserTemperature);
            writer.Write(UserEnthalpy);
            writer.Write(IsCurie);
        }

        protected override void ReadContent(BinaryReader reader)
        {
            UserTemperature = reader.ReadSingle();
            UserEnthalpy = reader.ReadSingle();
            IsCurie = reader.ReadBoolean();
        }
    }

    public class MercuryRuboTemperatureStandard : MercuryTemperatureKCellStandard
    {
        public MercuryRuboTemperatureStandard() { }

        public MercuryRuboTemperatureStandard(string userName, float curieTemperature, IEnumerable<float> userPressures)
            : base(DefaultStandardsEnum.Rubo, userName, curieTemperature, 0f, true)
        {
            UserPressures = new List<float>(userPressures);
        }

        public List<float> UserPressures { get; set; } = new List<float>();
        public override MercuryStandardType StandardType => MercuryStandardType.Rubo;

        public static List<MercuryRuboTemperatureStandard> DefaultRuboTempCal => new List<MercuryRuboTemperatureStandard>
        {
            new MercuryRuboTemperatureStandard("Nickel (Curie)", 358.28f, new[] { 0f }),
        };

        protected override void WriteContent(BinaryWriter writer)
        {
            base.WriteContent(writer);
            writer.Write(UserPressures.Count);
            foreach (var p in UserPressures)
                writer.Write(p);
        }

        protected override void ReadContent(BinaryReader reader)
        {
            base.ReadContent(reader);
            int count = reader.ReadInt32();
            var pressures = new List<float>(count);
            for (int i = 0; i < count; i++)
                pressures.Add(reader.ReadSingle());
            UserPressures = pressures;
        }
    }

    public class MercuryCTEStandard : MercuryStandard
    {
        public MercuryCTEStandard() { }

        public MercuryCTEStandard(DefaultStandardsEnum standard, string userName, float userCte, float lowerTemperature, float upperTemperature)
        {
            Standard = standard;
            UserName = userName;
            UserCte = userCte;
            LowerTemperature = lowerTemperature;
            UpperTemperature = upperTemperature;
        }

        // Expansion coefficient in µm/(m·°C) over the temperature range in °C.
        public float UserCte { get; set; }
        public float LowerTemperature { get; set; }
        public float UpperTemperature { get; set; }
        public override MercuryStandardType StandardType => MercuryStandardType.CTE;

        public static List<MercuryCTEStandard> DefaultStandards => new List<MercuryCTEStandard>
        {
            new MercuryCTEStandard(DefaultStandardsEnum.Aluminum, "Aluminum", 23.1f, 20f, 100f),
            new MercuryCTEStandard(DefaultStandardsEnum.Copper, "Copper", 16.5f, 20f, 100f),
            new MercuryCTEStandard(DefaultStandardsEnum.FusedSilica, "Fused silica", 0.55f, 20f, 100f),
        };

        protected override void WriteContent(BinaryWriter writer)
        {
            writer.Write(UserCte);
            writer.Write(LowerTemperature);
            writer.Write(UpperTemperature);
        }

        protected override void ReadContent(BinaryReader reader)
        {
            UserCte = reader.ReadSingle();
            LowerTemperature = reader.ReadSingle();
            UpperTemperature = reader.ReadSingle();
        }
    }

    public class MercuryHeatCpStandard : MercuryStandard
    {
        public override MercuryStandardType StandardType => MercuryStandardType.HeatFlow;
        protected override void WriteContent(BinaryWriter writer) { }
        protected override void ReadContent(BinaryReader reader) { }
    }

    // Status sent with the ProcedureSegmentChanged STAT record.
    public class MercuryProcedureStatus : MercuryInstrumentMessage
    {
        public MercuryProcedureRunStatus ProcedureRunStatus { get; set; }
        public MercuryProcedureEndStatus ProcedureEndStatus { get; set; }
        public uint SegmentUniqueTag { get; set; }

        public bool ErrorEndStatus => ProcedureEndStatus == MercuryProcedureEndStatus.ErrorInPreTest
                                      || ProcedureEndStatus == MercuryProcedureEndStatus.ErrorInTest
                                      || ProcedureEndStatus == MercuryProcedureEndStatus.ErrorInPostTest;

        protected override void WriteContent(BinaryWriter writer, int version)
        {
            writer.Write((uint)ProcedureRunStatus);
            writer.Write((uint)ProcedureEndStatus);
            writer.Write(SegmentUniqueTag);
        }

        protected override void ReadContent(BinaryReader reader, int version)
        {
            ProcedureRunStatus = (MercuryProcedureRunStatus)reader.ReadUInt32();
            ProcedureEndStatus = (MercuryProcedureEndStatus)reader.ReadUInt32();
            SegmentUniqueTag = reader.ReadUInt32();
        }
    }

    // Status sent with the SyslogMessageNotification STAT record, and kept as a node's active errors.
    public class MercurySyslogNotificationStatus : MercuryInstrumentMessage
    {
        public MercurySyslogNotificationStatus() { }

        public MercurySyslogNotificationStatus(IMercuryInstrument instrument)
        {
            Instrument = instrument;
        }

        public IMercuryInstrument Instrument { get; }
        public SystemLogLevelEnum Level { get; set; }
        public int UserNumber { get; set; }
        public bool ErrSet { get; set; }
        public bool ErrClr { get; set; }
        public bool ErrIgnore { get; set; }
        public string Module { get; set; } = "";
        public string Message { get; set; } = "";

        // The instrument's message database gives the text for the number; the message sent with the status is the fallback.
        public string FormattedMessage
        {
            get
            {
                var text = Instrument?.SystemLogMessages?.FirstOrDefault(m => m.Number == UserNumber)?.Text ?? Message;
                return string.IsNullOrEmpty(Module) ? text : Module + ": " + text;
            }
        }

        protected override void WriteContent(BinaryWriter writer, int version)
        {
            writer.Write((byte)Level);
            writer.Write(UserNumber);
            writer.Write((byte)((ErrSet ? 1 : 0) | (ErrClr ? 2 : 0) | (ErrIgnore ? 4 : 0)));
            writer.Write(Module ?? "");
            writer.Write(Message ?? "");
        }

        protected override void ReadContent(BinaryReader reader, int version)
        {
            Level = (SystemLogLevelEnum)reader.ReadByte();
            UserNumber = reader.ReadInt32();
            byte flags = reader.ReadByte();
            ErrSet = (flags & 1) != 0;
            ErrClr = (flags & 2) != 0;
            ErrIgnore = (flags & 4) != 0;
            Module = reader.ReadString();
            Message = reader.ReadString();
        }
    }

    // Records whose payload layout is not the plain MercuryRecord: SGMT is uniqueTag(UInt32), segmentId(UInt32),
    // segment length(Int32), segment bytes.
    public class MercurySgmtRecord : MercuryRecord
    {
        public const string RecordTag = "SGMT";
        private readonly MercuryInstrumentItemSegmentFactory _factory;
        private IMercurySegment _segment;

        public MercurySgmtRecord(MercuryInstrumentItemSegmentFactory factory)
        {
            Tag = RecordTag;
            _factory = factory;
        }

        public MercurySgmtRecord(MercuryInstrumentItemSegmentFactory factory, IMercurySegment segment, int protocolVersion = 0)
            : base(RecordTag, Compose(segment, protocolVersion))
        {
            _factory = factory;
        }

        public uint UniqueTag => GetUInt32(0);
        public uint SegmentId => GetUInt32(4);

        public IMercurySegment Segment
        {
            get
            {
                if (_segment == null)
                    _segment = ParseSegment();
                return _segment;
            }
        }

        protected override void OnDataChanged()
        {
            _segment = null;
        }

        private IMercurySegment ParseSegment()
        {
            var factory = _factory ?? InstrumentItemSegmentFactorySingleton.SegmentFactory;
            if (factory == null)
                throw new InstrumentItemSegmentFactoryNotDefined();
            var segment = factory.CreateSegment(SegmentId);
            segment.UniqueTag = UniqueTag;
            int length = GetInt32(8);
            using (var reader = new BinaryReader(new MemoryStream(Data.GetRange(12, length).ToArray())))
            {
                segment.ReadFromBinary(reader, InstrumentItemPersistenceContraints?.ProtocolVersion ?? 0);
            }
            return segment;
        }

        private static List<byte> Compose(IMercurySegment segment, int protocolVersion)
        {
            var payload = InstrumentItemBase.ToBytes(segment, protocolVersion);
            var data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(segment.UniqueTag));
            data.AddRange(BitConverter.GetBytes(segment.SegmentId));
            data.AddRange(BitConverter.GetBytes(payload.Length));
            data.AddRange(payload);
            return data;
        }
    }
}

namespace CalroVex.InstrumentSupport.TrayAndPans
{
    // A tray position: marker, version, then its values; FastRead answers false on anything that is not a pan.
    public class ThermalPan : IThermalPan
    {
        private const short Marker = 0x5450;
        private const byte CurrentVersion = 1;

        public int PanNumber { get; set; }
        public string UserDescription { get; set; } = "";

        public void FastWrite(BinaryWriter writer, object o)
        {
            writer.Write(Marker);
            writer.Write(CurrentVersion);
            writer.Write(PanNumber);
            writer.Write(UserDescription ?? "");
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            try
            {
                if (reader.ReadInt16() != Marker || reader.ReadByte() > CurrentVersion)
                    return false;
                PanNumber = reader.ReadInt32();
                UserDescription = reader.ReadString();
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }
    }
}

namespace CalroVex.InstrumentMercury
{
    public class UnknownSegmentIdException : Exception
    {
        public UnknownSegmentIdException(uint segmentId) : base("Unknown segment id " + segmentId) { }
    }
}

namespace CalroVex.InstrumentMercuryTypes.Segments
{
    // Instrument segments: the item base's binary carries only the segment's own values; the id and unique tag travel
    // beside them in the procedure and SGMT layouts.
    public abstract class MercurySegment : InstrumentItemBase, IMercurySegment
    {
        public abstract uint SegmentId { get; }
        public uint UniqueTag { get; set; }
        public virtual string Name => GetType().Name;

        public override void WriteToBinary(BinaryWriter writer, int resultsFileVersion)
        {
            base.WriteToBinary(writer, resultsFileVersion);
            WriteContent(writer, resultsFileVersion);
        }

        public override void ReadFromBinary(BinaryReader reader, int resultsFileVersion)
        {
            base.ReadFromBinary(reader, resultsFileVersion);
            ReadContent(reader, resultsFileVersion);
        }

        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            UniqueTag = ((MercurySegment)o).UniqueTag;
            CopyThroughBinary((InstrumentItemBase)o);
        }

        protected abstract void WriteContent(BinaryWriter writer, int version);
        protected abstract void ReadContent(BinaryReader reader, int version);
    }

    public class MercuryRampSegment : MercurySegment
    {
        // The instrument's id of a ramp segment (the calibration code finds the ramp zone by it).
        public const uint Id = 196614;

        public MercuryRampSegment() { }

        public MercuryRampSegment(float degreesPerMinute, float finalTemperature)
        {
            DegreesPerMinute = degreesPerMinute;
            FinalTemperature = finalTemperature;
        }

        public override uint SegmentId => Id;
        public override string Name => "Ramp";
        public float DegreesPerMinute { get; set; }
        public float FinalTemperature { get; set; }

        protected override void WriteContent(BinaryWriter writer, int version)
        {
            writer.Write(DegreesPerMinute);
            writer.Write(FinalTemperature);
        }

        protected override void ReadContent(BinaryReader reader, int version)
        {
            DegreesPerMinute = reader.ReadSingle();
            FinalTemperature = reader.ReadSingle();
        }

        public override string ToString() =>
            string.Format(CultureInfo.CurrentCulture, "Ramp {0:F2} °C/min to {1:F2} °C", DegreesPerMinute, FinalTemperature);
    }
}

namespace CalroVex.MercuryCommonTestService.Enums
{
    public enum SegmentType { Ramp, Equilibrate, Autosampler }
}

namespace CalroVex.MercuryCommonTestService.Procedures
{
    public interface IPausableSegment
    {
        bool IsPaused { get; set; }
    }
}

namespace CalroVex.MercuryCommonTestService.Model
{
    // Test-level segments as a test's procedure lists them.
    public class RampSegment : ISegment
    {
        public RampSegment(MercuryRampSegment segment)
        {
            InstrumentItemSegment = segment;
        }

        public IMercurySegment InstrumentItemSegment { get; }
        public SegmentType Type => SegmentType.Ramp;
        public string AsString => InstrumentItemSegment?.ToString() ?? "";
        public override string ToString() => AsString;
    }

    public class EquilibratePressureSegment : ISegment
    {
        public SegmentType Type => SegmentType.Equilibrate;
        public string AsString => "Equilibrate pressure";
        public override string ToString() => AsString;
    }

    public class EquilibrateTPSegment : ISegment
    {
        public SegmentType Type => SegmentType.Equilibrate;
        public string AsString => "Equilibrate temperature and pressure";
        public override string ToString() => AsString;
    }

    public class AutosamplerSegment : ISegment, IPausableSegment
    {
        public bool IsPaused { get; set; }
        public SegmentType Type => SegmentType.Autosampler;
        public string AsString => "Autosampler";
        public override string ToString() => AsString;
    }
}

namespace CalroVex.MercuryDeviceSupport
{
    public interface IInstrumentItem : ICloneable
    {
        bool IsVersioned { get; }
        int Version { get; set; }
        void WriteToBinary(BinaryWriter writer, int resultsFileVersion);
        void ReadFromBinary(BinaryReader reader, int resultsFileVersion);
        void CopyFrom(object o);
    }

    // A versioned item writes its Version (Int32) first; derived items add their fields after it.
    public class InstrumentItemBase : IInstrumentItem
    {
        public virtual bool IsVersioned => false;
        public int Version { get; set; }

        public virtual void WriteToBinary(BinaryWriter writer, int resultsFileVersion)
        {
            if (IsVersioned)
                writer.Write(Version);
        }

        public virtual void ReadFromBinary(BinaryReader reader, int resultsFileVersion)
        {
            if (IsVersioned)
                Version = reader.ReadInt32();
        }

        public virtual object Clone()
        {
            var clone = (InstrumentItemBase)MemberwiseClone();
            clone.CopyFrom(this);
            return clone;
        }

        public virtual void CopyFrom(object o)
        {
            if (o == null)
                throw new ArgumentNullException(nameof(o));
            if (!(o is InstrumentItemBase item))
                throw new ArgumentException("Not an instrument item: " + o.GetType().Name, nameof(o));
            Version = item.Version;
        }

        public static byte[] ToBytes(IInstrumentItem item, int version) => Write(writer => item.WriteToBinary(writer, version));

        // The bytes a write produces.
        internal static byte[] Write(Action<BinaryWriter> write)
        {
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        // Copies another item of the same type by writing it and reading the bytes back into this one.
        protected void CopyThroughBinary(InstrumentItemBase source)
        {
            if (source.GetType() != GetType())
                throw new ArgumentException("Cannot copy a " + source.GetType().Name + " into a " + GetType().Name);
            using (var reader = new BinaryReader(new MemoryStream(ToBytes(source, 0))))
            {
                ReadFromBinary(reader, 0);
            }
        }
    }

    // An item with a payload (ToBinary, parsed back by FromBinary) that its block carries as Int32 length and bytes.
    // A segment the factory cannot build is thrown; any other failure to parse is returned in ex.
    public abstract class MercuryPayloadItem : InstrumentItemBase
    {
        public List<byte> ToBinary(int version) => Write(writer => WriteContent(writer, version)).ToList();

        public bool FromBinary(List<byte> data, int version, out Exception ex)
        {
            ex = null;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data.ToArray())))
                {
                    ReadContent(reader, version);
                }
                return true;
            }
            catch (Exception e) when (!(e is UnknownSegmentIdException || e is InstrumentItemSegmentFactoryNotDefined))
            {
                ex = e;
                return false;
            }
        }

        public override void WriteToBinary(BinaryWriter writer, int resultsFileVersion)
        {
            base.WriteToBinary(writer, resultsFileVersion);
            var payload = ToBinary(resultsFileVersion);
            writer.Write(payload.Count);
            writer.Write(payload.ToArray());
        }

        public override void ReadFromBinary(BinaryReader reader, int resultsFileVersion)
        {
            base.ReadFromBinary(reader, resultsFileVersion);
            int length = reader.ReadInt32();
            if (!FromBinary(reader.ReadBytes(length).ToList(), resultsFileVersion, out var ex))
                throw new InvalidDataException("Cannot read " + GetType().Name, ex);
        }

        protected abstract void WriteContent(BinaryWriter writer, int version);
        protected abstract void ReadContent(BinaryReader reader, int version);
    }

    // A protocol message (GET response, status, calibration). FastWrite/FastRead store it as an item block, so a
    // status kept in a results file's metadata is saved with it.
    public abstract class MercuryInstrumentMessage : MercuryPayloadItem, IVeryFastSerializable
    {
        public void FastWrite(BinaryWriter writer, object o)
        {
            WriteToBinary(writer, 0);
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            try
            {
                ReadFromBinary(reader, 0);
                return true;
            }
            catch (Exception e) when (e is EndOfStreamException || e is InvalidDataException)
            {
                log?.Log(e.Message);
                return false;
            }
        }

        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            CopyThroughBinary((InstrumentItemBase)o);
        }
    }

    public interface IMercuryCalibration : ICloneable
    {
        CalibrationTypes CalibrationType { get; }
        Guid GUID { get; }
        bool IsValid { get; }
        DateTime TimeApplied { get; }
    }

    // A calibration as the instrument holds it: its type, identity, validity, when it was applied and its values.
    public class MercuryCalibration : MercuryInstrumentMessage, IMercuryCalibration, ISupportTimeApplied
    {
        public MercuryCalibration() { }

        public MercuryCalibration(CalibrationTypes calibrationType, Guid guid, IEnumerable<float> values = null)
        {
            CalibrationType = calibrationType;
            GUID = guid;
            IsValid = true;
            if (values != null)
                Values.AddRange(values);
        }

        public CalibrationTypes CalibrationType { get; set; }
        public Guid GUID { get; set; }
        public bool IsValid { get; set; }
        public DateTime TimeApplied { get; set; }
        public List<float> Values { get; set; } = new List<float>();

        protected override void WriteContent(BinaryWriter writer, int version)
        {
            writer.Write((int)CalibrationType);
            writer.Write(GUID.ToByteArray());
            writer.Write(IsValid);
            writer.Write(TimeApplied.ToBinary());
            writer.Write(Values.Count);
            foreach (var v in Values)
                writer.Write(v);
        }

        protected override void ReadContent(BinaryReader reader, int version)
        {
            CalibrationType = (CalibrationTypes)reader.ReadInt32();
            GUID = new Guid(reader.ReadBytes(16));
            IsValid = reader.ReadBoolean();
            TimeApplied = DateTime.FromBinary(reader.ReadInt64());
            int count = reader.ReadInt32();
            var values = new List<float>(count);
            for (int i = 0; i < count; i++)
                values.Add(reader.ReadSingle());
            Values = values;
        }

        public override string ToString() => CalibrationType + " " + GUID + " [" + string.Join(", ", Values) + "]";
    }

    public class InstrumentItemPersistenceContraints
    {
        // The common IDD version is taken for the caller's sake; only the protocol version shapes what is read.
        public InstrumentItemPersistenceContraints(int commonIDDVersion, int protocolVersion)
        {
            ProtocolVersion = protocolVersion;
        }

        public int ProtocolVersion { get; }
    }

    public interface IMercuryRecord : ICloneable
    {
        string Tag { get; set; }
        int Length { get; set; }
        List<byte> Data { get; set; }
        InstrumentItemPersistenceContraints InstrumentItemPersistenceContraints { get; set; }
    }

    // A record on the wire: Tag as 4 ASCII chars, Length (Int32, payload plus the 8 header bytes), payload (Data).
    public class MercuryRecord : IMercuryRecord
    {
        private const int HeaderLength = 8;
        private List<byte> _data = new List<byte>();

        public MercuryRecord() { }

        public MercuryRecord(string tag, IEnumerable<byte> payload)
        {
            Tag = tag;
            Data = new List<byte>(payload);
            Length = Data.Count + HeaderLength;
        }

        public string Tag { get; set; }
        public int Length { get; set; }
        public InstrumentItemPersistenceContraints InstrumentItemPersistenceContraints { get; set; }

        public List<byte> Data
        {
            get => _data;
            set
            {
                _data = value ?? new List<byte>();
                OnDataChanged();
            }
        }

        protected virtual void OnDataChanged() { }

        protected uint GetUInt32(int offset) => BitConverter.ToUInt32(Data.GetRange(offset, 4).ToArray(), 0);
        protected int GetInt32(int offset) => BitConverter.ToInt32(Data.GetRange(offset, 4).ToArray(), 0);

        protected static List<byte> WithSubstatus(uint substatus, IEnumerable<byte> prefix, IEnumerable<byte> payload)
        {
            var data = new List<byte>(BitConverter.GetBytes(substatus));
            data.AddRange(prefix);
            data.AddRange(payload);
            return data;
        }

        public virtual object Clone()
        {
            var clone = (MercuryRecord)MemberwiseClone();
            clone.Data = new List<byte>(_data);
            return clone;
        }
    }

    // VER: Major (UInt32), Minor (UInt32).
    public class MercuryVersionRecord : MercuryRecord
    {
        public const string RecordTag = "VER ";

        public MercuryVersionRecord()
        {
            Tag = RecordTag;
        }

        public MercuryVersionRecord(uint major, uint minor)
            : base(RecordTag, BitConverter.GetBytes(major).Concat(BitConverter.GetBytes(minor)))
        {
        }

        public uint Major => GetUInt32(0);
        public uint Minor => GetUInt32(4);
        public override string ToString() => Major + "." + Minor;
    }

    // GET: substatus (UInt32, a MercuryStatusGet), then the response's bytes.
    public class MercuryGetRecord : MercuryRecord
    {
        public const string RecordTag = "GET ";

        public MercuryGetRecord()
        {
            Tag = RecordTag;
        }

        public MercuryGetRecord(MercuryStatusGet substatus, MercuryInstrumentMessage response, int protocolVersion = 0)
            : base(RecordTag, WithSubstatus((uint)substatus, new byte[0], response.ToBinary(protocolVersion)))
        {
        }

        public uint Substatus => GetUInt32(0);
    }

    // STAT: substatus (UInt32, a MercuryStatusPost), for syslog notifications one node byte, then the status's bytes.
    public class MercuryStatRecord : MercuryRecord
    {
        public const string RecordTag = "STAT";

        public MercuryStatRecord()
        {
            Tag = RecordTag;
        }

        public MercuryStatRecord(MercuryStatusPost substatus, MercuryInstrumentMessage status, int protocolVersion = 0, byte node = 0)
            : base(RecordTag, WithSubstatus((uint)substatus,
                substatus == MercuryStatusPost.SyslogMessageNotification ? new[] { node } : new byte[0],
                status.ToBinary(protocolVersion)))
        {
        }

        public uint Substatus => GetUInt32(0);
    }

    // DATA: one Single per signal of the procedure's signal section, in that order.
    public class MercuryDataRecord : MercuryRecord
    {
        public const string RecordTag = "DATA";

        public MercuryDataRecord(IEnumerable<float> values)
            : base(RecordTag, values.SelectMany(BitConverter.GetBytes))
        {
        }

        public double this[int index] => BitConverter.ToSingle(Data.GetRange(index * 4, 4).ToArray(), 0);
    }

    // EVNT: event type (UInt32), event data (UInt32).
    public class MercuryEventRecord : MercuryRecord
    {
        public const string RecordTag = "EVNT";

        public MercuryEventRecord(uint eventType, uint eventData)
            : base(RecordTag, BitConverter.GetBytes(eventType).Concat(BitConverter.GetBytes(eventData)))
        {
        }

        public uint EventType => GetUInt32(0);
        public uint EventData => GetUInt32(4);
    }

    public enum MercuryStatusGet : uint
    {
        GetNameResponse = 1, GetSerialNumberResponse, GetNetworkSettingsResponse, GetLocationResponse, GetDisplayTypeResponse,
        GetDefaultSamplingIntervalResponse, GetCommonIDDVersionResponse, GetInstrumentVersionResponse, GetDriverVersionResponse,
        GetGDMVersionResponse, GetGDMBootLoaderVersionResponse, GetBlendingGDMVersionResponse, GetBlendingGDMBootLoaderVersionResponse,
        GetTouchscreenVersionResponse, GDMGetSampleGasInputResponse, GDMGetSourceOneGasResponse, GDMGetSourceTwoGasTypeResponse
    }

    public enum MercuryStatusPost : uint { ProcedureSegmentChanged = 1, SyslogMessageNotification }

    public class MercuryGetCommonIDDVersionResponse : MercuryInstrumentMessage
    {
        public int IDDVersion { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(IDDVersion);
        protected override void ReadContent(BinaryReader reader, int version) => IDDVersion = reader.ReadInt32();
    }

    public class MercuryGetSerialNumberResponse : MercuryInstrumentMessage
    {
        public string SerialNumber { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(SerialNumber ?? "");
        protected override void ReadContent(BinaryReader reader, int version) => SerialNumber = reader.ReadString();
    }

    public class MercuryGetNameResponse : MercuryInstrumentMessage
    {
        public string InstrumentName { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(InstrumentName ?? "");
        protected override void ReadContent(BinaryReader reader, int version) => InstrumentName = reader.ReadString();
    }

    public class MercuryGetNetworkSettingsResponse : MercuryInstrumentMessage
    {
        public string IpAddress { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(IpAddress ?? "");
        protected override void ReadContent(BinaryReader reader, int version) => IpAddress = reader.ReadString();
    }

    public class MercuryGetLocationResponse : MercuryInstrumentMessage
    {
        public string Location { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(Location ?? "");
        protected override void ReadContent(BinaryReader reader, int version) => Location = reader.ReadString();
    }

    public class MercuryGetDisplayTypeResponse : MercuryInstrumentMessage
    {
        public int DisplayType { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(DisplayType);
        protected override void ReadContent(BinaryReader reader, int version) => DisplayType = reader.ReadInt32();
    }

    // Sampling interval in seconds per point.
    public class MercuryGetDefaultSamplingIntervalResponse : MercuryInstrumentMessage
    {
        public double SamplingInterval { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(SamplingInterval);
        protected override void ReadContent(BinaryReader reader, int version) => SamplingInterval = reader.ReadDouble();
    }

    public class MercuryGetVersionResponse : MercuryInstrumentMessage
    {
        public uint Major { get; set; }
        public uint Minor { get; set; }
        public uint Build { get; set; }

        protected override void WriteContent(BinaryWriter writer, int version)
        {
            writer.Write(Major);
            writer.Write(Minor);
            writer.Write(Build);
        }

        protected override void ReadContent(BinaryReader reader, int version)
        {
            Major = reader.ReadUInt32();
            Minor = reader.ReadUInt32();
            Build = reader.ReadUInt32();
        }

        public override string ToString() => Major + "." + Minor + "." + Build;
    }

    public class MercuryGetInstrumentVersionResponse : MercuryGetVersionResponse { }

    public class MercuryGDMGetSampleGasInputResponse : MercuryInstrumentMessage
    {
        public int SampleGasInput { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(SampleGasInput);
        protected override void ReadContent(BinaryReader reader, int version) => SampleGasInput = reader.ReadInt32();
    }

    public class MercuryGDMGetSourceOneGasResponse : MercuryInstrumentMessage
    {
        public int SourceOneSampleGas { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write(SourceOneSampleGas);
        protected override void ReadContent(BinaryReader reader, int version) => SourceOneSampleGas = reader.ReadInt32();
    }

    public class MercuryGDMGetSourceTwoGasTypeResponse : MercuryInstrumentMessage
    {
        public MercurySourceTwoGasType SourceTwoSampleGas { get; set; }
        protected override void WriteContent(BinaryWriter writer, int version) => writer.Write((int)SourceTwoSampleGas);
        protected override void ReadContent(BinaryReader reader, int version) => SourceTwoSampleGas = (MercurySourceTwoGasType)reader.ReadInt32();
    }

    // Knows the ramp, the only instrument segment of the stand-in.
    public class MercuryInstrumentItemSegmentFactory
    {
        public IMercurySegment CreateSegment(uint segmentId)
        {
            if (segmentId != MercuryRampSegment.Id)
                throw new UnknownSegmentIdException(segmentId);
            return new MercuryRampSegment();
        }
    }

    public static class InstrumentItemSegmentFactorySingleton
    {
        public static MercuryInstrumentItemSegmentFactory SegmentFactory { get; set; }
    }

    public class InstrumentItemSegmentFactoryNotDefined : Exception
    {
        public InstrumentItemSegmentFactoryNotDefined() : base("Instrument item segment factory not defined") { }
    }

    // Procedure bytes: template type (UInt32), name, signal count and ids (Int32), segment count, and per segment its id
    // (UInt32), unique tag (UInt32), length (Int32) and bytes. Segments are built by the singleton segment factory.
    public class MercuryProcedure : MercuryPayloadItem, IMercuryProcedure
    {
        public MercuryProcedureType TemplateType { get; set; }
        public string Name { get; set; } = "";
        public List<int> SignalSection { get; private set; } = new List<int>();
        public List<IMercurySegment> Segments { get; private set; } = new List<IMercurySegment>();

        // Adds a segment, giving it the next unique tag when it has none.
        public void AddSegment(IMercurySegment segment)
        {
            if (segment.UniqueTag == 0)
                segment.UniqueTag = Segments.Count == 0 ? 1 : Segments.Max(s => s.UniqueTag) + 1;
            Segments.Add(segment);
        }

        public int IndexOf(IMercurySegment segment)
        {
            return segment == null ? -1 : Segments.FindIndex(s => s.UniqueTag == segment.UniqueTag);
        }

        public IMercurySegment GetSegmentFromUniqueTag(uint uniqueTag)
        {
            return Segments.FirstOrDefault(s => s.UniqueTag == uniqueTag);
        }

        protected override void WriteContent(BinaryWriter writer, int protocolVersion)
        {
            writer.Write((uint)TemplateType);
            writer.Write(Name ?? "");
            writer.Write(SignalSection.Count);
            foreach (var signal in SignalSection)
                writer.Write(signal);
            writer.Write(Segments.Count);
            foreach (var segment in Segments)
            {
                var payload = ToBytes(segment, protocolVersion);
                writer.Write(segment.SegmentId);
                writer.Write(segment.UniqueTag);
                writer.Write(payload.Length);
                writer.Write(payload);
            }
        }

        // Read in full before anything is set, so a procedure that fails to parse stays as it was.
        protected override void ReadContent(BinaryReader reader, int protocolVersion)
        {
            var templateType = (MercuryProcedureType)reader.ReadUInt32();
            var name = reader.ReadString();
            int signalCount = reader.ReadInt32();
            var signals = new List<int>();
            for (int i = 0; i < signalCount; i++)
                signals.Add(reader.ReadInt32());
            int segmentCount = reader.ReadInt32();
            var segments = new List<IMercurySegment>();
            for (int i = 0; i < segmentCount; i++)
            {
                var factory = InstrumentItemSegmentFactorySingleton.SegmentFactory;
                if (factory == null)
                    throw new InstrumentItemSegmentFactoryNotDefined();
                var segment = factory.CreateSegment(reader.ReadUInt32());
                segment.UniqueTag = reader.ReadUInt32();
                int length = reader.ReadInt32();
                using (var segmentReader = new BinaryReader(new MemoryStream(reader.ReadBytes(length))))
                {
                    segment.ReadFromBinary(segmentReader, protocolVersion);
                }
                segments.Add(segment);
            }
            TemplateType = templateType;
            Name = name;
            SignalSection = signals;
            Segments = segments;
        }

        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            var source = (MercuryProcedure)o;
            TemplateType = source.TemplateType;
            Name = source.Name;
            SignalSection = new List<int>(source.SignalSection);
            Segments = source.Segments.Select(s => (IMercurySegment)s.Clone()).ToList();
        }
    }

    // A file on the instrument, named by its known type or by a plain name; Data holds its bytes.
    public class MercuryFile
    {
        public MercuryFile(string fileName)
        {
            FileName = fileName;
        }

        public MercuryFile(MercuryKnownFileType knownFileType) : this(knownFileType.ToString()) { }

        public MercuryFile(IMercuryInstrument instrument, MercuryKnownFileType knownFileType) : this(knownFileType) { }

        public string FileName { get; }
        public List<byte> Data { get; } = new List<byte>();
    }

    // Item blocks: Int32 length, then the item's WriteToBinary bytes; a reader always ends at the block's end.
    public static class MercuryInstrumentItemBinaryWriter
    {
        public static void WriteToBinary(IInstrumentItem item, BinaryWriter writer) => WriteBlock(item, writer, 0);

        internal static void WriteBlock(IInstrumentItem item, BinaryWriter writer, int version)
        {
            var bytes = InstrumentItemBase.ToBytes(item, version);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    public static class MercuryInstrumentItemBinaryReader
    {
        public static void ReadFromBinary(IInstrumentItem item, BinaryReader reader) => ReadBlock(item, reader, 0);

        internal static void ReadBlock(IInstrumentItem item, BinaryReader reader, int version)
        {
            int length = reader.ReadInt32();
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException("Truncated instrument item block");
            using (var itemReader = new BinaryReader(new MemoryStream(bytes)))
            {
                item.ReadFromBinary(itemReader, version);
            }
        }
    }

    // Results-file variant: the block is written and read with the results file's layout version.
    public class MercuryInstrumentItemResultsFileWriter
    {
        private readonly int _version;
        private readonly IInstrumentItem _item;

        public MercuryInstrumentItemResultsFileWriter(int version, IInstrumentItem item)
        {
            _version = version;
            _item = item;
        }

        public void WriteToBinary(BinaryWriter writer) => MercuryInstrumentItemBinaryWriter.WriteBlock(_item, writer, _version);
    }

    public class MercuryInstrumentItemResultsFileReader
    {
        private readonly int _version;
        private readonly IInstrumentItem _item;

        public MercuryInstrumentItemResultsFileReader(int version, IInstrumentItem item)
        {
            _version = version;
            _item = item;
        }

        public void ReadFromBinary(BinaryReader reader) => MercuryInstrumentItemBinaryReader.ReadBlock(_item, reader, _version);
    }

    // An entry of the history list.
    public class Record
    {
        public string ItemPath { get; set; }
    }
}
