// Stand-in for the application's test model (tests, samples, procedures held by a test) and the calibration summary contracts.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentMercuryTypes.Segments;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonTestService.Model;
using CalroVex.MercuryCommonTestService.Procedures;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.MercuryCommonTestService
{
    public interface ITest : ICloneable, IDisposable
    {
        IMercuryInstrument InstrumentService { get; set; }
        ITestService TestService { get; set; }
        TestProcedure Procedure { get; set; }
        MercuryProcedureType TestType { get; set; }
        string TestTypeName { get; }
        MercuryTestMode TestMode { get; set; }
        MercuryStandard Standard { get; set; }
        TestTemplates Templates { get; set; }
        string SampleName { get; set; }
        string ProcedureName { get; set; }
        string Operator { get; set; }
        string Project { get; set; }
        string Comments { get; set; }
        string Tokens { get; set; }
        string FileDirectory { get; set; }
        string AbsoluteFilePath { get; set; }
        uint Id { get; set; }
        bool CheckBox1 { get; set; }
        bool CheckBox2 { get; set; }
        bool CheckBox3 { get; set; }
        Guid AutoCalibrationGuid { get; set; }
        MercuryTestStatus Status { get; set; }
        bool IsSelected { get; set; }
        PanTypeInfo SelectedPanType { get; set; }
        int SamplePanNumber { get; set; }
        SamplePanInfo SamplePan { get; set; }
        float VerificationCriteriaTemperature { get; set; }
        float VerificationCriteriaEnthalpy { get; set; }
        List<ICalibrationSummaryBase> AppliedCalibrations { get; set; }

        IInstrumentItem ToInstrument();
        void FromInstrument(IInstrumentItem item, IMercuryInstrument instrument);
        void FastWrite(BinaryWriter writer, object o = null);
        bool FastRead(BinaryReader reader, IFastSerializationLog log = null, object o = null);
        void CopyFrom(object o);
    }

    public interface ISdtTest : ITest { }

    public class TestTemplates
    {
        public bool ApplyAnalysisTemplate { get; set; }
        public bool ApplyReportTemplate { get; set; }
        public bool SendResultsToControlChart { get; set; }
        public string AnalysisTemplatePath { get; set; } = "";
        public string ReportTemplatePath { get; set; } = "";
        public string ControlChartPath { get; set; } = "";
        public bool AnalysisTemplatePathValid => !ApplyAnalysisTemplate || File.Exists(AnalysisTemplatePath);
        public bool ReportTemplatePathValid => !ApplyReportTemplate || File.Exists(ReportTemplatePath);
        public bool ControlChartPathValid => !SendResultsToControlChart || File.Exists(ControlChartPath);

        public TestTemplates Copy() => (TestTemplates)MemberwiseClone();
    }

    public class PanTypeInfo
    {
        public MercuryPanTypesEnum PanType { get; set; }
        public string UserDescription { get; set; } = "";
    }

    public class MassValue
    {
        public double DoubleValue { get; set; }
    }

    public class SamplePanInfo
    {
        public MassValue PanMass { get; } = new MassValue();
        public MassValue SampleMass { get; } = new MassValue();
    }

    public class MercuryTest : ITest
    {
        private const int SerialVersion = 1;
        private string _fileDirectory = "";
        private string _fileName = "";

        public MercuryTest() { }

        public MercuryTest(IMercuryInstrument instrument, ITestService testService = null)
        {
            InstrumentService = instrument;
            TestService = testService;
        }

        public IMercuryInstrument InstrumentService { get; set; }
        public ITestService TestService { get; set; }
        public TestProcedure Procedure { get; set; } = new TestProcedure();
        public MercuryProcedureType TestType { get; set; }
        public string TestTypeName => TestType.ToString();
        public MercuryTestMode TestMode { get; set; }
        public MercuryStandard Standard { get; set; }
        public TestTemplates Templates { get; set; } = new TestTemplates();
        public string SampleName { get; set; } = "";
        public string ProcedureName { get; set; } = "";
        public string Operator { get; set; } = "";
        public string Project { get; set; } = "";
        public string Comments { get; set; } = "";
        public string Tokens { get; set; } = "";
        public uint Id { get; set; }
        public bool CheckBox1 { get; set; }
        public bool CheckBox2 { get; set; }
        public bool CheckBox3 { get; set; }
        public Guid AutoCalibrationGuid { get; set; }
        public MercuryTestStatus Status { get; set; }
        public bool IsSelected { get; set; }
        public PanTypeInfo SelectedPanType { get; set; } = new PanTypeInfo();
        public int SamplePanNumber { get; set; }
        public SamplePanInfo SamplePan { get; set; } = new SamplePanInfo();
        public float VerificationCriteriaTemperature { get; set; }
        public float VerificationCriteriaEnthalpy { get; set; }
        public List<ICalibrationSummaryBase> AppliedCalibrations { get; set; } = new List<ICalibrationSummaryBase>();

        public string FileDirectory
        {
            get => _fileDirectory;
            set => _fileDirectory = value ?? "";
        }

        // The path is the directory plus the file name, so moving the test to another directory moves its file.
        public string AbsoluteFilePath
        {
            get => _fileName.Length == 0 ? "" : Path.Combine(_fileDirectory, _fileName);
            set
            {
                _fileDirectory = Path.GetDirectoryName(value ?? "") ?? "";
                _fileName = Path.GetFileName(value ?? "");
            }
        }

        // The instrument procedure of this test: its type, name, the instrument segments of its segments and its signals.
        public IInstrumentItem ToInstrument()
        {
            var procedure = new MercuryProcedure { TemplateType = TestType, Name = ProcedureName ?? "" };
            if (Procedure != null)
            {
                foreach (var ramp in Procedure.Segments.OfType<RampSegment>())
                {
                    procedure.AddSegment((IMercurySegment)ramp.InstrumentItemSegment.Clone());
                }
                procedure.SignalSection.AddRange(Procedure.Signals.Select(x => x.Key));
            }
            return procedure;
        }

        public void FromInstrument(IInstrumentItem item, IMercuryInstrument instrument)
        {
            if (instrument != null)
            {
                InstrumentService = instrument;
            }
            if (Procedure == null)
            {
                Procedure = new TestProcedure();
            }
            Procedure.FromInstrument(item);
        }

        public void FastWrite(BinaryWriter writer, object o = null)
        {
            var content = InstrumentItemBase.Write(WriteContent);
            writer.Write(SerialVersion);
            writer.Write(content.Length);
            writer.Write(content);
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log = null, object o = null)
        {
            int version = reader.ReadInt32();
            int length = reader.ReadInt32();
            var content = reader.ReadBytes(length);
            if (version < 1 || version > SerialVersion || content.Length != length)
            {
                return false;
            }
            using (var r = new BinaryReader(new MemoryStream(content)))
            {
                ReadContent(r);
            }
            return true;
        }

        private void WriteContent(BinaryWriter w)
        {
            w.Write((int)TestType);
            w.Write((int)TestMode);
            TypedItem.Write(w, Standard);
            w.Write(SampleName ?? "");
            w.Write(ProcedureName ?? "");
            w.Write(Operator ?? "");
            w.Write(Project ?? "");
            w.Write(Comments ?? "");
            w.Write(Tokens ?? "");
            w.Write(_fileDirectory);
            w.Write(_fileName);
            w.Write(Id);
            w.Write(CheckBox1);
            w.Write(CheckBox2);
            w.Write(CheckBox3);
            w.Write(AutoCalibrationGuid.ToByteArray());
            w.Write((int)Status);
            var t = Templates ?? new TestTemplates();
            w.Write(t.ApplyAnalysisTemplate);
            w.Write(t.ApplyReportTemplate);
            w.Write(t.SendResultsToControlChart);
            w.Write(t.AnalysisTemplatePath ?? "");
            w.Write(t.ReportTemplatePath ?? "");
            w.Write(t.ControlChartPath ?? "");
            var pan = SelectedPanType ?? new PanTypeInfo();
            w.Write((int)pan.PanType);
            w.Write(pan.UserDescription ?? "");
            w.Write(SamplePanNumber);
            w.Write(SamplePan?.PanMass.DoubleValue ?? 0);
            w.Write(SamplePan?.SampleMass.DoubleValue ?? 0);
            w.Write(VerificationCriteriaTemperature);
            w.Write(VerificationCriteriaEnthalpy);
            WriteCalibrations(w, AppliedCalibrations);
        }

        private void ReadContent(BinaryReader r)
        {
            TestType = (MercuryProcedureType)r.ReadInt32();
            TestMode = (MercuryTestMode)r.ReadInt32();
            Standard = (MercuryStandard)TypedItem.Read(r);
            SampleName = r.ReadString();
            ProcedureName = r.ReadString();
            Operator = r.ReadString();
            Project = r.ReadString();
            Comments = r.ReadString();
            Tokens = r.ReadString();
            _fileDirectory = r.ReadString();
            _fileName = r.ReadString();
            Id = r.ReadUInt32();
            CheckBox1 = r.ReadBoolean();
            CheckBox2 = r.ReadBoolean();
            CheckBox3 = r.ReadBoolean();
            AutoCalibrationGuid = new Guid(r.ReadBytes(16));
            Status = (MercuryTestStatus)r.ReadInt32();
            Templates = new TestTemplates
            {
                ApplyAnalysisTemplate = r.ReadBoolean(),
                ApplyReportTemplate = r.ReadBoolean(),
                SendResultsToControlChart = r.ReadBoolean(),
                AnalysisTemplatePath = r.ReadString(),
                ReportTemplatePath = r.ReadString(),
                ControlChartPath = r.ReadString()
            };
            SelectedPanType = new PanTypeInfo { PanType = (MercuryPanTypesEnum)r.ReadInt32(), UserDescription = r.ReadString() };
            SamplePanNumber = r.ReadInt32();
            SamplePan = new SamplePanInfo();
            SamplePan.PanMass.DoubleValue = r.ReadDouble();
            SamplePan.SampleMass.DoubleValue = r.ReadDouble();
            VerificationCriteriaTemperature = r.ReadSingle();
            VerificationCriteriaEnthalpy = r.ReadSingle();
            AppliedCalibrations = ReadCalibrations(r);
        }

        // Each summary is stored as its type name and its own FastWrite bytes; one that cannot be rebuilt is left out.
        private static void WriteCalibrations(BinaryWriter w, List<ICalibrationSummaryBase> calibrations)
        {
            var list = calibrations ?? new List<ICalibrationSummaryBase>();
            w.Write(list.Count);
            foreach (var cal in list)
            {
                var bytes = InstrumentItemBase.Write(cw => cal.FastWrite(cw, null));
                w.Write(cal.GetType().AssemblyQualifiedName);
                w.Write(bytes.Length);
                w.Write(bytes);
            }
        }

        private static List<ICalibrationSummaryBase> ReadCalibrations(BinaryReader r)
        {
            var list = new List<ICalibrationSummaryBase>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var typeName = r.ReadString();
                var bytes = r.ReadBytes(r.ReadInt32());
                try
                {
                    var type = Type.GetType(typeName);
                    var cal = type == null ? null : Activator.CreateInstance(type) as ICalibrationSummaryBase;
                    if (cal != null && ReadSummary(cal, bytes))
                    {
                        list.Add(cal);
                    }
                }
                catch (Exception)
                {
                    // a summary that cannot be rebuilt is left out
                }
            }
            return list;
        }

        private static bool ReadSummary(ICalibrationSummaryBase cal, byte[] bytes)
        {
            if (!(cal is IVeryFastSerializable serializable))
            {
                return false;
            }
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                return serializable.FastRead(r, null, null);
            }
        }

        public virtual object Clone()
        {
            var copy = (MercuryTest)Activator.CreateInstance(GetType());
            copy.CopyFrom(this);
            return copy;
        }

        public virtual void CopyFrom(object o)
        {
            if (!(o is ITest src))
            {
                throw new ArgumentException("not a test", nameof(o));
            }
            InstrumentService = src.InstrumentService ?? InstrumentService;
            TestService = src.TestService ?? TestService;
            Procedure = src.Procedure?.Copy();
            TestType = src.TestType;
            TestMode = src.TestMode;
            Standard = (MercuryStandard)src.Standard?.Clone();
            Templates = src.Templates?.Copy();
            SampleName = src.SampleName;
            ProcedureName = src.ProcedureName;
            Operator = src.Operator;
            Project = src.Project;
            Comments = src.Comments;
            Tokens = src.Tokens;
            FileDirectory = src.FileDirectory;
            _fileName = Path.GetFileName(src.AbsoluteFilePath ?? "");
            Id = src.Id;
            CheckBox1 = src.CheckBox1;
            CheckBox2 = src.CheckBox2;
            CheckBox3 = src.CheckBox3;
            AutoCalibrationGuid = src.AutoCalibrationGuid;
            Status = src.Status;
            IsSelected = src.IsSelected;
            SelectedPanType = src.SelectedPanType == null ? null : new PanTypeInfo { PanType = src.SelectedPanType.PanType, UserDescription = src.SelectedPanType.UserDescription };
            SamplePanNumber = src.SamplePanNumber;
            SamplePan = new SamplePanInfo();
            SamplePan.PanMass.DoubleValue = src.SamplePan?.PanMass.DoubleValue ?? 0;
            SamplePan.SampleMass.DoubleValue = src.SamplePan?.SampleMass.DoubleValue ?? 0;
            VerificationCriteriaTemperature = src.VerificationCriteriaTemperature;
            VerificationCriteriaEnthalpy = src.VerificationCriteriaEnthalpy;
            AppliedCalibrations = src.AppliedCalibrations == null ? null : new List<ICalibrationSummaryBase>(src.AppliedCalibrations);
        }

        public virtual void Dispose()
        {
            AppliedCalibrations?.Clear();
            Procedure = null;
        }
    }

    // An instrument item stored with its type: a presence flag, the type's name and the item block.
    internal static class TypedItem
    {
        public static void Write(BinaryWriter writer, IInstrumentItem item)
        {
            writer.Write(item != null);
            if (item != null)
            {
                writer.Write(item.GetType().AssemblyQualifiedName);
                MercuryInstrumentItemBinaryWriter.WriteToBinary(item, writer);
            }
        }

        public static IInstrumentItem Read(BinaryReader reader)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            var item = (IInstrumentItem)Activator.CreateInstance(Type.GetType(reader.ReadString(), true));
            MercuryInstrumentItemBinaryReader.ReadFromBinary(item, reader);
            return item;
        }
    }
}

namespace CalroVex.MercuryCommonTestService.Procedures
{
    // The test-level view of an instrument procedure: a segment per instrument segment and the recorded signal ids
    // (value true: recorded).
    public class TestProcedure : INotifyPropertyChanged
    {
        public List<ISegment> Segments { get; } = new List<ISegment>();
        public List<KeyValuePair<int, bool>> Signals { get; } = new List<KeyValuePair<int, bool>>();

        public event PropertyChangedEventHandler PropertyChanged;

        public void ForceRemainingTimeRefresh()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RemainingTime"));
        }

        public void FromInstrument(IInstrumentItem item)
        {
            Segments.Clear();
            Signals.Clear();
            if (item is IMercuryProcedure procedure)
            {
                Segments.AddRange(procedure.Segments.OfType<MercuryRampSegment>().Select(ramp => new RampSegment(ramp)));
                Signals.AddRange(procedure.SignalSection.Select(id => new KeyValuePair<int, bool>(id, true)));
            }
        }

        public TestProcedure Copy()
        {
            var copy = new TestProcedure();
            foreach (var segment in Segments)
            {
                copy.Segments.Add(segment is RampSegment ramp ? new RampSegment((MercuryRampSegment)ramp.InstrumentItemSegment.Clone()) : segment);
            }
            copy.Signals.AddRange(Signals);
            return copy;
        }
    }
}

namespace CalroVex.MercuryCommonCalibrationService
{
    public interface ICalibrationSummaryBase
    {
        IMercuryCalibration InstrumentResponse { get; set; }
        Dictionary<CalibrationTypes, Guid> Dependencies { get; set; }
        DateTime Date { get; set; }
        bool IsApplied { get; set; }
        string LocalizedType { get; }
        void FastWrite(BinaryWriter writer, object o = null);
    }

    // A summary of one calibration held by the calibration service: the instrument's response, when it was applied, what it depends on.
    public class BaseCalibrationSummary : ICalibrationSummaryBase, IVeryFastSerializable, ICloneable
    {
        private const int SerialVersion = 1;

        public BaseCalibrationSummary() { }

        public BaseCalibrationSummary(IMercuryCalibration response)
        {
            InstrumentResponse = response;
        }

        public IMercuryCalibration InstrumentResponse { get; set; }
        public Dictionary<CalibrationTypes, Guid> Dependencies { get; set; } = new Dictionary<CalibrationTypes, Guid>();
        public DateTime Date { get; set; }
        public bool IsApplied { get; set; }
        public virtual string LocalizedType => "Calibration";

        public virtual void FastWrite(BinaryWriter writer, object o = null)
        {
            writer.Write(SerialVersion);
            writer.Write(Date.ToBinary());
            writer.Write(IsApplied);
            var deps = Dependencies ?? new Dictionary<CalibrationTypes, Guid>();
            writer.Write(deps.Count);
            foreach (var pair in deps)
            {
                writer.Write((int)pair.Key);
                writer.Write(pair.Value.ToByteArray());
            }
            MercuryCommonTestService.TypedItem.Write(writer, InstrumentResponse as IInstrumentItem);
        }

        public virtual bool FastRead(BinaryReader reader, IFastSerializationLog log = null, object o = null)
        {
            if (reader.ReadInt32() != SerialVersion)
            {
                return false;
            }
            Date = DateTime.FromBinary(reader.ReadInt64());
            IsApplied = reader.ReadBoolean();
            Dependencies = new Dictionary<CalibrationTypes, Guid>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Dependencies[(CalibrationTypes)reader.ReadInt32()] = new Guid(reader.ReadBytes(16));
            }
            InstrumentResponse = (IMercuryCalibration)MercuryCommonTestService.TypedItem.Read(reader);
            return true;
        }

        public virtual object Clone()
        {
            var copy = (BaseCalibrationSummary)Activator.CreateInstance(GetType());
            copy.CopyFrom(this);
            return copy;
        }

        public virtual void CopyFrom(object o)
        {
            if (!(o is ICalibrationSummaryBase src))
            {
                throw new ArgumentException("not a calibration summary", nameof(o));
            }
            InstrumentResponse = src.InstrumentResponse is ICloneable c ? (IMercuryCalibration)c.Clone() : src.InstrumentResponse;
            Dependencies = src.Dependencies == null ? null : new Dictionary<CalibrationTypes, Guid>(src.Dependencies);
            Date = src.Date;
            IsApplied = src.IsApplied;
        }
    }

    public class ImagingCalibrationSummary : BaseCalibrationSummary
    {
        public override string LocalizedType => "Imaging";
    }

    public class ThermalImaginingCalibrationSummary : BaseCalibrationSummary
    {
        public ThermalImaginingCalibrationSummary() { }
        public ThermalImaginingCalibrationSummary(IMercuryCalibration response) : base(response) { }
        public override string LocalizedType => "Thermal Imaging";
    }

    public class IntegrationConstantCalibrationSummary : BaseCalibrationSummary
    {
        public IntegrationConstantCalibrationSummary() { }
        public IntegrationConstantCalibrationSummary(IMercuryCalibration response) : base(response) { }
        public override string LocalizedType => "Integration Constants";
    }

    public class MassSpecSampleGasCalibrationSummary : BaseCalibrationSummary
    {
        public override string LocalizedType => "Mass Spec Sample Gas";
    }

    public class ThermocoupleCalibrationSummary : BaseCalibrationSummary
    {
        public override string LocalizedType => "Thermocouple";
    }

    public class KConstantCalibrationSummary : BaseCalibrationSummary
    {
        public override string LocalizedType => "K Constant";
    }

    public class KCellMassFlowDeadTimeCalibrationSummary : KConstantCalibrationSummary
    {
        public override string LocalizedType => "K Cell Mass Flow Dead Time";
    }

    public class KCellPlumbingDeadTimeCalibrationSummary : KConstantCalibrationSummary
    {
        public override string LocalizedType => "K Cell Plumbing Dead Time";
    }

    public class KCellEvaporationDeadTimeCalibrationSummary : KConstantCalibrationSummary
    {
        public override string LocalizedType => "K Cell Evaporation Dead Time";
    }
}

namespace CalroVex.InstrumentSupport
{
    // Calibration responses whose applied time the host sets when it sends them.
    public interface ISupportTimeApplied
    {
        DateTime TimeApplied { get; set; }
    }
}
