// Stand-in for the results framework: results files, zones, matrices, samples, scalar pools and metadata, with their
// fast serialisation, copies and clones; plus the document and instrument contracts the results framework defines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CalroVex.CommonComponents.General.FastSerialization;

namespace CalroVex.CommonComponents.General
{
    using Scalar = CalroVex.CommonComponents.ResultsHandler.Scalar;

    public static class ScalarIds
    {
        public static readonly Guid AnalysisTemplatePath = new Guid("56d4be3e-7fe7-52c3-876e-ab285175f396");
        public static readonly Guid ApplyAnalysisTemplate = new Guid("76034f3b-bd4f-518c-9e10-9f0dc9aa6523");
        public static readonly Guid ApplyReportTemplate = new Guid("84b8b145-f1c5-5d9a-b8be-7b30dc438623");
        public static readonly Guid CompanyName = new Guid("dde0e8f8-4478-52dd-881b-2d8c2181c6a5");
        public static readonly Guid ControlChartPath = new Guid("7128ea1a-2ca7-53be-9724-e0bec84ea7f6");
        public static readonly Guid EnthalpyNormalized = new Guid("af2ba5c9-9b47-5eda-a605-13daca69f3fc");
        public static readonly Guid GenericString = new Guid("c3c7bee6-d2fe-5273-a5dc-bbacf1b55e08");
        public static readonly Guid GraphLegendInstrumentNameAndRunDate = new Guid("e51e522c-3909-5fff-a043-c2ab4cd695d9");
        public static readonly Guid GraphLegendMethodName = new Guid("f505d79f-f2bf-5485-a268-1a9038783a6d");
        public static readonly Guid GraphLegendOperator = new Guid("f9682218-ebd6-56f1-8fe4-f514102c584b");
        public static readonly Guid GraphLegendProject = new Guid("66db06ab-4359-516f-b272-b183e97a0b4b");
        public static readonly Guid GraphLegendSampleName = new Guid("aaf9fc26-1387-598d-a529-2c09f8b8a79a");
        public static readonly Guid GraphLegendSampleNotes = new Guid("b711e806-5bac-5255-b472-123504f9fd67");
        public static readonly Guid GraphTextFullFileName = new Guid("3eb8184c-308b-5e84-af27-9deed84b896c");
        public static readonly Guid HeatingRate = new Guid("2f92c470-6f6c-5677-836d-34c42bc23e0c");
        public static readonly Guid InstrumentSerialNumber = new Guid("b4dad90d-4df8-52e0-a73a-1638ae8b0419");
        public static readonly Guid Material = new Guid("c4b60ff1-4854-56b2-a4c8-3d197f88ad2f");
        public static readonly Guid OnsetCalSlope = new Guid("ff48f7fa-6aa2-5913-8c3e-d810bb8a9c1f");
        public static readonly Guid ReportTemplatePath = new Guid("f215bebb-e41d-5057-8564-6345a32936ee");
        public static readonly Guid RunTimeAtStart = new Guid("cfa72d03-7562-590d-98d9-f8d0b2f0a10c");
        public static readonly Guid SendResultsToControlChart = new Guid("c9742698-0235-53c8-9732-66995fd84571");
        public static readonly Guid ThermalSampleSize = new Guid("b1a1ee06-1a09-5d14-bd25-768a7e3446ab");
    }

    /// <summary>A typed value: empty, text, flag, integer or floating point.</summary>
    public class SuperValue
    {
        private enum ValueKind : byte { Empty, String, Bool, Int, UInt, Float, Double }

        private ValueKind _kind;
        private object _value;

        public void SetValue(string value) { Set(ValueKind.String, value ?? string.Empty); }
        public void SetValue(bool value) { Set(ValueKind.Bool, value); }
        public void SetValue(int value) { Set(ValueKind.Int, value); }
        public void SetValue(uint value) { Set(ValueKind.UInt, value); }
        public void SetValue(float value) { Set(ValueKind.Float, value); }
        public void SetValue(double value) { Set(ValueKind.Double, value); }

        private void Set(ValueKind kind, object value)
        {
            _kind = kind;
            _value = value;
        }

        /// <summary>The value as invariant text; empty when empty.</summary>
        public string GetString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        /// <summary>The value as a number; NaN when empty or not numeric text.</summary>
        public double GetNumericValue()
        {
            switch (_kind)
            {
                case ValueKind.Empty: return double.NaN;
                case ValueKind.String:
                    return double.TryParse((string)_value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
                default: return Convert.ToDouble(_value, CultureInfo.InvariantCulture);
            }
        }

        public float GetFloat() { return (float)GetNumericValue(); }

        public int GetInt()
        {
            if (_kind == ValueKind.Int) return (int)_value;
            double d = GetNumericValue();
            return double.IsNaN(d) ? 0 : Convert.ToInt32(d);
        }

        public uint GetUInt()
        {
            if (_kind == ValueKind.UInt) return (uint)_value;
            double d = GetNumericValue();
            return double.IsNaN(d) ? 0u : Convert.ToUInt32(d);
        }

        public bool GetBool()
        {
            if (_kind == ValueKind.Bool) return (bool)_value;
            if (_kind == ValueKind.String) return bool.TryParse((string)_value, out bool b) && b;
            double d = GetNumericValue();
            return !double.IsNaN(d) && d != 0;
        }

        public void CopyValueFrom(SuperValue other)
        {
            _kind = other._kind;
            _value = other._value;
        }

        protected void WriteValue(BinaryWriter writer)
        {
            writer.Write((byte)_kind);
            switch (_kind)
            {
                case ValueKind.String: writer.Write((string)_value); break;
                case ValueKind.Bool: writer.Write((bool)_value); break;
                case ValueKind.Int: writer.Write((int)_value); break;
                case ValueKind.UInt: writer.Write((uint)_value); break;
                case ValueKind.Float: writer.Write((float)_value); break;
                case ValueKind.Double: writer.Write((double)_value); break;
            }
        }

        protected void ReadValue(BinaryReader reader)
        {
            var kind = (ValueKind)reader.ReadByte();
            switch (kind)
            {
                case ValueKind.Empty: _value = null; break;
                case ValueKind.String: _value = reader.ReadString(); break;
                case ValueKind.Bool: _value = reader.ReadBoolean(); break;
                case ValueKind.Int: _value = reader.ReadInt32(); break;
                case ValueKind.UInt: _value = reader.ReadUInt32(); break;
                case ValueKind.Float: _value = reader.ReadSingle(); break;
                case ValueKind.Double: _value = reader.ReadDouble(); break;
                default: throw new InvalidDataException("Unknown scalar value kind " + (byte)kind);
            }
            _kind = kind;
        }
    }

    /// <summary>Scalars by id. The indexer adds an empty scalar for an id not yet present.</summary>
    public class ScalarBucket : IEnumerable<Scalar>
    {
        private const short ObjectTypeId = 12304;
        private const byte Version = 1;
        private readonly List<Scalar> _scalars = new List<Scalar>();

        public bool Contains(Guid id)
        {
            return _scalars.Any(s => s.Id == id);
        }

        public Scalar Add(Guid id)
        {
            var scalar = _scalars.FirstOrDefault(s => s.Id == id);
            if (scalar == null)
            {
                scalar = new Scalar(id);
                _scalars.Add(scalar);
            }
            return scalar;
        }

        public Scalar this[Guid id] => Add(id);

        /// <summary>The scalar's value as text; empty when the bucket does not hold it.</summary>
        public string FromScalarStr(Guid id)
        {
            var scalar = _scalars.FirstOrDefault(s => s.Id == id);
            return scalar == null ? string.Empty : scalar.GetString();
        }

        public ScalarBucket Clone()
        {
            var clone = new ScalarBucket();
            clone._scalars.AddRange(_scalars.Select(s => (Scalar)s.Clone()));
            return clone;
        }

        public void FastWrite(BinaryWriter writer, object o)
        {
            Frame.Write(ObjectTypeId, Version, writer, () =>
            {
                writer.Write(_scalars.Count);
                foreach (var scalar in _scalars)
                {
                    scalar.FastWrite(writer, o);
                }
            });
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            return Frame.Read(ObjectTypeId, Version, reader, log, this, () =>
            {
                _scalars.Clear();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var scalar = new Scalar(Guid.Empty);
                    scalar.FastRead(reader, log, o);
                    _scalars.Add(scalar);
                }
                return true;
            });
        }

        public IEnumerator<Scalar> GetEnumerator() { return _scalars.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ScalarPool
    {
        private const short ObjectTypeId = 12305;
        private const byte Version = 1;

        public ScalarBucket MainBucket { get; private set; } = new ScalarBucket();

        public Scalar this[Guid id] => MainBucket[id];

        public bool ContainsScalar(Guid id)
        {
            return MainBucket.Contains(id);
        }

        public ScalarPool Clone()
        {
            return new ScalarPool { MainBucket = MainBucket.Clone() };
        }

        public void FastWrite(BinaryWriter writer, object o)
        {
            Frame.Write(ObjectTypeId, Version, writer, () => MainBucket.FastWrite(writer, o));
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            return Frame.Read(ObjectTypeId, Version, reader, log, this, () =>
            {
                var bucket = new ScalarBucket();
                bool ok = bucket.FastRead(reader, log, o);
                if (ok)
                {
                    MainBucket = bucket;
                }
                return ok;
            });
        }
    }
}
namespace CalroVex.CommonComponents.ResultsHandler
{
    using CalroVex.CommonComponents.General;
    using CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral;

    [Flags]
    public enum GraphInformationDisplay
    {
        Header = 1,
        Footer = 2,
        Logo = 4,
        Watermark = 8
    }

    public enum GraphTextPosition { Left, Right, RightOfLogo }

    public enum GraphTextShow { ScreenAndPrinter }

    public enum RunningState { Idle, Running, Complete }

    public class GraphTextItem
    {
        public GraphTextItem(GraphTextPosition position, Guid scalarId, GraphTextShow show)
        {
            Position = position;
            ScalarId = scalarId;
            Show = show;
        }

        public GraphTextPosition Position { get; }
        public Guid ScalarId { get; }
        public GraphTextShow Show { get; }
    }

    public class SummaryScalarsContext { }

    public interface IParameterInformation
    {
        string Name { get; }
        string Value { get; }
        bool IsSection { get; }
    }

    public class ParameterInformation : IParameterInformation
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsSection { get; set; }
    }

    public interface IParametersChange { }

    public interface IExperimentSampleParameters
    {
        bool HasSample { get; }
        List<IParameterInformation> SampleParameters { get; }
        IParametersChange GetSampleMonitor();
    }

    public interface IExperimentProcedureParameters
    {
        bool HasProcedure { get; }
        List<IParameterInformation> ProcedureParameters { get; }
        IParametersChange GetProcedureMonitor();
    }

    public interface IHasMetadata
    {
        Dictionary<string, string> Metadata { get; }
        Dictionary<string, object> MetadataEx { get; }
    }

    public interface IHasInstrument
    {
        IInstrument Instrument { get; }
    }

    public interface IResults
    {
        ResultsFile Results { get; }
    }

    /// <summary>The document that shows a results file.</summary>
    public interface IResultsDoc : CalroVex.Utils.IAppDoc, CalroVex.Utils.IAppDocMain, IResults, IHasInstrument
    {
        RunningState RunningState { get; }
        bool IsDisposed { get; }
        bool MustSaveAs { get; set; }
    }

    public interface IResultsDocEx
    {
        RunningState RunningState { get; }
        bool IsStartUpResults { get; set; }
    }

    public interface IResultsDocMain
    {
        bool IsExperimentDoc { get; }
    }

    public interface IPerformBatchOnDoc
    {
        void ApplyBatchSelectionsToDoc(CalroVex.Utils.IAppDoc doc);
    }

    public class Attachment
    {
        public Attachment(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }

        public Attachment Clone()
        {
            return new Attachment(Name, (byte[])Data.Clone());
        }
    }

    public class Scalar : SuperValue, ICloneable
    {
        private const short ObjectTypeId = 12306;
        private const byte Version = 1;

        public Scalar(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }

        public object Clone()
        {
            var clone = new Scalar(Id);
            clone.CopyValueFrom(this);
            return clone;
        }

        public void FastWrite(BinaryWriter writer, object o)
        {
            Frame.Write(ObjectTypeId, Version, writer, () =>
            {
                writer.Write(Id.ToByteArray());
                WriteValue(writer);
            });
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            return Frame.Read(ObjectTypeId, Version, reader, log, this, () =>
            {
                Id = new Guid(reader.ReadBytes(16));
                ReadValue(reader);
                return true;
            });
        }
    }

    /// <summary>The sample of a results file: its scalars and the auto-save flag.</summary>
    public class Sample : IVeryFastSerializable, ICloneable
    {
        public const short SampleObjectTypeId = 12352;
        private const byte Version = 1;

        /// <summary>The sample's fields; a results file's sample keeps them in the file's own scalar pool.</summary>
        public ScalarPool ScalarPool { get; internal set; } = new ScalarPool();
        public bool SampleAutoSave { get; set; }

        /// <summary>Kept in the sample's scalars under the sample-name graph text id.</summary>
        public string Name
        {
            get => ScalarPool.ContainsScalar(ScalarIds.GraphLegendSampleName) ? ScalarPool[ScalarIds.GraphLegendSampleName].GetString() : string.Empty;
            set => ScalarPool[ScalarIds.GraphLegendSampleName].SetValue(value);
        }

        /// <summary>Type id written in this sample's header; a derived sample type uses its own.</summary>
        public virtual short ObjectTypeId => SampleObjectTypeId;

        public virtual void FastWrite(BinaryWriter writer, object o)
        {
            Frame.Write(ObjectTypeId, Version, writer, () =>
            {
                writer.Write(SampleAutoSave);
                ScalarPool.FastWrite(writer, o);
            });
        }

        public virtual bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            return Frame.Read(ObjectTypeId, Version, reader, log, this, () =>
            {
                SampleAutoSave = reader.ReadBoolean();
                var pool = new ScalarPool();
                bool ok = pool.FastRead(reader, log, o);
                if (ok)
                {
                    ScalarPool = pool;
                }
                return ok;
            });
        }

        /// <summary>A copy of the same type with its own scalar pool.</summary>
        public virtual object Clone()
        {
            var clone = (Sample)MemberwiseClone();
            clone.ScalarPool = ScalarPool.Clone();
            return clone;
        }
    }

    /// <summary>One segment of a results file: its scalars, matrix and comments.</summary>
    public class ResultsZone
    {
        private const short ObjectTypeId = 12336;
        private const byte Version = 1;

        private readonly List<string> _comments = new List<string>();
        private readonly ResultsFile _file;

        public ResultsZone(ResultsFile file)
        {
            _file = file;
            Matrix = new ResultsMatrix();
            Matrix.Calculator = file?.CreateCalculator(Matrix);
        }

        public Guid Id { get; private set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public int StepIndex { get; set; } = -1;
        public ScalarPool ScalarPool { get; private set; } = new ScalarPool();
        public ResultsMatrix Matrix { get; }

        /// <summary>Tells the file's listeners that the (complete) point changed.</summary>
        public void BackupPoint(int index)
        {
            if (index < 0 || index >= Matrix.PointCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            _file?.RaiseChanged("Point");
        }

        public List<string> GetComments()
        {
            return new List<string>(_comments);
        }

        public void AddComment(string comment)
        {
            _comments.Add(comment ?? string.Empty);
        }

        public void RemoveComment(int index)
        {
            _comments.RemoveAt(index);
        }

        /// <summary>Copies id, name, step, comments, scalars and matrix values; the file and calculator stay.</summary>
        public void CopyFrom(ResultsZone other)
        {
            Id = other.Id;
            Name = other.Name;
            StepIndex = other.StepIndex;
            _comments.Clear();
            _comments.AddRange(other._comments);
            ScalarPool = other.ScalarPool.Clone();
            Matrix.CopyFrom(other.Matrix);
        }

        public void FastWrite(BinaryWriter writer, object o)
        {
            Frame.Write(ObjectTypeId, Version, writer, () =>
            {
                writer.Write(Id.ToByteArray());
                writer.Write(Name ?? string.Empty);
                writer.Write(StepIndex);
                writer.Write(_comments.Count);
                foreach (string comment in _comments)
                {
                    writer.Write(comment);
                }
                ScalarPool.FastWrite(writer, o);
                Matrix.FastWrite(writer, o);
            });
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            return Frame.Read(ObjectTypeId, Version, reader, log, this, () =>
            {
                Id = new Guid(reader.ReadBytes(16));
                Name = reader.ReadString();
                StepIndex = reader.ReadInt32();
                _comments.Clear();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    _comments.Add(reader.ReadString());
                }
                var pool = new ScalarPool();
                bool ok = pool.FastRead(reader, log, o) && Matrix.FastRead(reader, log, o);
                ScalarPool = pool;
                return ok;
            });
        }
    }

    public class ResultsFileEvents
    {
        public event EventHandler<MultipleEventArgs> OnChanged;

        public void RaiseChanged(object sender, MultipleEventArgs args)
        {
            OnChanged?.Invoke(sender, args);
        }
    }

    /// <summary>
    /// A results file: header fields, sample, scalar pool, extended metadata and an ordered list of zones.
    /// </summary>
    public class ResultsFile : IVeryFastSerializable, ICloneable, IDisposable, IHasMetadata, IEnumerable<ResultsZone>
    {
        private const short ResultsFileObjectTypeId = 12288;
        private const byte ResultsFileVersion = 1;

        protected object Key = new object();
        private readonly List<ResultsZone> _zones = new List<ResultsZone>();

        public ResultsFile()
        {
            Sample = new Sample();
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string FullFileName { get; set; } = string.Empty;
        public string OriginalFileName { get; protected set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public DateTime RunDateTime { get; set; }
        public CalroVex.InstrumentSupport.InstrumentType InstrumentType { get; set; }

        /// <summary>Header field kept as the file's instrument serial number scalar.</summary>
        public string InstrumentSerialNumber
        {
            get => ScalarPool.MainBucket.FromScalarStr(ScalarIds.InstrumentSerialNumber);
            set
            {
                if (!string.IsNullOrEmpty(value) || ScalarPool.ContainsScalar(ScalarIds.InstrumentSerialNumber))
                {
                    ScalarPool[ScalarIds.InstrumentSerialNumber].SetValue(value ?? string.Empty);
                }
            }
        }

        /// <summary>The document showing this file; set by the document.</summary>
        public IResultsDoc Doc { get; set; }
        public ResultsFileEvents Events { get; } = new ResultsFileEvents();
        private Sample _sample;
        public Sample Sample { get => _sample; set { _sample = value; ShareSamplePool(); } }
        public ScalarPool ScalarPool { get; private set; } = new ScalarPool();

        // The sample's fields go into the file's scalar pool (those the file lacks are copied in), so the file's
        // main bucket holds them and both read and write the same scalars.
        private void ShareSamplePool()
        {
            if (_sample == null || _sample.ScalarPool == ScalarPool)
                return;
            foreach (Scalar scalar in _sample.ScalarPool.MainBucket)
            {
                if (!ScalarPool.ContainsScalar(scalar.Id))
                    ScalarPool.MainBucket.Add(scalar.Id).CopyValueFrom(scalar);
            }
            _sample.ScalarPool = ScalarPool;
        }
        public Dictionary<string, object> MetadataEx { get; private set; } = new Dictionary<string, object>();
        protected bool AlreadyDisposed { get; private set; }

        public virtual bool IsThermalResultsFile => false;
        public virtual bool HasParametersToShow => false;
        public virtual CalroVex.InstrumentSupport.InstrumentRange InstrumentRange => default(CalroVex.InstrumentSupport.InstrumentRange);
        public virtual RunningState InferredRunningState => _zones.Count == 0 ? RunningState.Idle : RunningState.Complete;
        public virtual GraphInformationDisplay InformationAllowed => GraphInformationDisplay.Header | GraphInformationDisplay.Footer;
        public virtual GraphInformationDisplay InformationOnScreenDefault => GraphInformationDisplay.Header;
        public virtual GraphInformationDisplay InformationOnPrinterDefault => GraphInformationDisplay.Header | GraphInformationDisplay.Footer;

        /// <summary>The file's stored header fields as text, under fixed keys.</summary>
        public virtual Dictionary<string, string> Metadata
        {
            get
            {
                return new Dictionary<string, string>
                {
                    ["name"] = Name ?? string.Empty,
                    ["filename"] = FullFileName ?? string.Empty,
                    ["originalfilename"] = OriginalFileName ?? string.Empty,
                    ["companyname"] = CompanyName ?? string.Empty,
                    ["rundate"] = RunDateTime.ToString("o", CultureInfo.InvariantCulture),
                    ["instrumenttype"] = InstrumentType.ToString(),
                    ["instrumentserialnumber"] = InstrumentSerialNumber ?? string.Empty,
                    ["procedureGUID"] = Id.ToString(),
                };
            }
        }

        public virtual Dictionary<string, string> MetadataDisplayText
        {
            get
            {
                return new Dictionary<string, string>
                {
                    ["name"] = "Name",
                    ["filename"] = "File name",
                    ["originalfilename"] = "Original file name",
                    ["companyname"] = "Company",
                    ["rundate"] = "Run date",
                    ["instrumenttype"] = "Instrument type",
                    ["instrumentserialnumber"] = "Instrument serial number",
                    ["procedureGUID"] = "Procedure id",
                };
            }
        }

        #region Zones

        public int Count => _zones.Count;
        public ResultsZone this[int index] => _zones[index];
        public List<Guid> ZoneIds => _zones.Select(z => z.Id).ToList();

        public int IndexOf(ResultsZone zone)
        {
            return _zones.IndexOf(zone);
        }

        /// <summary>Appends a new empty zone (matrix with this file's calculator) and reports the change.</summary>
        public ResultsZone AddZone()
        {
            ResultsZone zone;
            lock (Key)
            {
                zone = new ResultsZone(this);
                _zones.Add(zone);
            }
            RaiseChanged("Zone");
            return zone;
        }

        public void RaiseChanged(params string[] changes)
        {
            Events.RaiseChanged(this, new MultipleEventArgs(changes));
        }

        public virtual ResultsMatrixCalculator CreateCalculator(ResultsMatrix matrix)
        {
            CheckParameter.ForNull(matrix, nameof(matrix));
            return new ResultsMatrixCalculator(matrix);
        }

        public IEnumerator<ResultsZone> GetEnumerator() { return _zones.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        #endregion

        #region Parameters and graph text

        /// <summary>The file group: a header row {text, "", "", "H"} followed by {name, value, key} rows.</summary>
        public virtual List<string[]> GetBasicFileParameters()
        {
            return new List<string[]>
            {
                new[] { "File Parameters", "", "", "H" },
                new[] { "File name", FullFileName ?? "", "FileName" },
                new[] { "Name", Name ?? "", "Name" },
                new[] { "Run date", RunDateTime.ToString(CultureInfo.CurrentCulture), "RunDate" },
                new[] { "Instrument serial number", InstrumentSerialNumber ?? "", "InstrumentSerialNumber" },
            };
        }

        public virtual List<string[]> GetListOfParameters(CalroVex.Utils.IAppDoc doc)
        {
            return GetBasicFileParameters();
        }

        /// <summary>Copies of the file's and the sample's scalars.</summary>
        public virtual ScalarBucket GetSummaryScalars(SummaryScalarsContext context, object o)
        {
            var bucket = ScalarPool.MainBucket.Clone();
            if (Sample != null)
            {
                foreach (Scalar scalar in Sample.ScalarPool.MainBucket)
                {
                    if (!bucket.Contains(scalar.Id))
                    {
                        bucket.Add(scalar.Id).CopyValueFrom(scalar);
                    }
                }
            }
            return bucket;
        }

        public virtual List<GraphTextItem> GetDefaultHeaderItems()
        {
            return new List<GraphTextItem>
            {
                new GraphTextItem(GraphTextPosition.RightOfLogo, ScalarIds.GraphLegendSampleName, GraphTextShow.ScreenAndPrinter),
                new GraphTextItem(GraphTextPosition.Left, ScalarIds.GraphTextFullFileName, GraphTextShow.ScreenAndPrinter),
            };
        }

        /// <summary>The scalar shown for a graph text id: the file name, or the file's or sample's stored scalar; null if none.</summary>
        public virtual Scalar GetGraphTextItem(Guid scalarId)
        {
            if (scalarId == ScalarIds.GraphTextFullFileName)
            {
                var scalar = new Scalar(ScalarIds.GenericString);
                scalar.SetValue(FullFileName);
                return scalar;
            }
            if (ScalarPool.ContainsScalar(scalarId))
            {
                return ScalarPool[scalarId];
            }
            if (Sample != null && Sample.ScalarPool.ContainsScalar(scalarId))
            {
                return Sample.ScalarPool[scalarId];
            }
            return null;
        }

        public virtual void SetOriginalFileName(string value)
        {
            OriginalFileName = value ?? string.Empty;
        }

        #endregion

        #region Fast serialization

        public virtual void FastWrite(BinaryWriter writer, object o)
        {
            lock (Key)
            {
                Frame.Write(ResultsFileObjectTypeId, ResultsFileVersion, writer, () =>
                {
                    writer.Write(Id.ToByteArray());
                    writer.Write(Name ?? string.Empty);
                    writer.Write(FullFileName ?? string.Empty);
                    writer.Write(OriginalFileName ?? string.Empty);
                    writer.Write(CompanyName ?? string.Empty);
                    writer.Write(RunDateTime.ToBinary());
                    writer.Write((int)InstrumentType);
                    WriteMetadataEx(writer);
                    writer.Write(Sample != null);
                    Sample?.FastWrite(writer, o);
                    ScalarPool.FastWrite(writer, o);
                    writer.Write(_zones.Count);
                    foreach (ResultsZone zone in _zones)
                    {
                        zone.FastWrite(writer, o);
                    }
                });
            }
        }

        public virtual bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            lock (Key)
            {
                bool ok = Frame.Read(ResultsFileObjectTypeId, ResultsFileVersion, reader, log, this, () =>
                {
                    Id = new Guid(reader.ReadBytes(16));
                    Name = reader.ReadString();
                    FullFileName = reader.ReadString();
                    OriginalFileName = reader.ReadString();
                    CompanyName = reader.ReadString();
                    RunDateTime = DateTime.FromBinary(reader.ReadInt64());
                    InstrumentType = (CalroVex.InstrumentSupport.InstrumentType)reader.ReadInt32();
                    ReadMetadataEx(reader);
                    Sample = reader.ReadBoolean() ? LoadSample(new FastSerializationHelper().PeekObjectTypeId(reader), reader, log, o) : null;
                    var pool = new ScalarPool();
                    bool read = pool.FastRead(reader, log, o);
                    ScalarPool = pool;
                    ShareSamplePool();
                    _zones.Clear();
                    int count = reader.ReadInt32();
                    for (int i = 0; read && i < count; i++)
                    {
                        var zone = new ResultsZone(this);
                        read = zone.FastRead(reader, log, o);
                        if (read)
                        {
                            _zones.Add(zone);
                        }
                    }
                    return read;
                });
                if (ok)
                {
                    OnFastReadComplete();
                }
                return ok;
            }
        }

        /// <summary>Reads the sample whose header carries objectTypeId; this base knows only the plain sample.</summary>
        protected virtual Sample LoadSample(short objectTypeId, BinaryReader reader, IFastSerializationLog log, object o)
        {
            CheckParameter.ForEquality(objectTypeId, Sample.SampleObjectTypeId, nameof(objectTypeId));
            var sample = new Sample();
            sample.FastRead(reader, log, o);
            return sample;
        }

        /// <summary>Called when a read has finished; nothing more to do in this base.</summary>
        protected virtual void OnFastReadComplete()
        {
        }

        /// <summary>Writes the entries whose values can be stored: byte arrays and fast-serializable objects.</summary>
        private void WriteMetadataEx(BinaryWriter writer)
        {
            var entries = MetadataEx.Where(p => p.Value is byte[] || p.Value is IVeryFastSerializable && p.Value.GetType().GetConstructor(Type.EmptyTypes) != null).ToList();
            writer.Write(entries.Count);
            foreach (var entry in entries)
            {
                writer.Write(entry.Key);
                writer.Write(entry.Value is byte[]);
                if (entry.Value is byte[] bytes)
                {
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                else
                {
                    writer.Write(entry.Value.GetType().AssemblyQualifiedName);
                    ((IVeryFastSerializable)entry.Value).FastWrite(writer, null);
                }
            }
        }

        private void ReadMetadataEx(BinaryReader reader)
        {
            var metadata = new Dictionary<string, object>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string key = reader.ReadString();
                if (reader.ReadBoolean())
                {
                    int size = reader.ReadInt32();
                    if (size < 0 || size > reader.BaseStream.Length - reader.BaseStream.Position)
                    {
                        throw new InvalidDataException("Invalid metadata length " + size);
                    }
                    metadata[key] = reader.ReadBytes(size);
                }
                else
                {
                    var value = (IVeryFastSerializable)Activator.CreateInstance(Type.GetType(reader.ReadString(), true));
                    value.FastRead(reader, null, null);
                    metadata[key] = value;
                }
            }
            MetadataEx = metadata;
        }

        #endregion

        #region Copy and clone

        public virtual object Clone()
        {
            lock (Key)
            {
                var clone = new ResultsFile();
                clone.CopyFrom(this);
                return clone;
            }
        }

        /// <summary>Copies header fields, sample, scalars, extended metadata and zones; the document is not copied.</summary>
        public virtual void CopyFrom(object o)
        {
            lock (Key)
            {
                var other = CopyHeaderFrom(o);
                _zones.Clear();
                foreach (ResultsZone zone in other._zones)
                {
                    var copy = new ResultsZone(this);
                    copy.CopyFrom(zone);
                    _zones.Add(copy);
                }
            }
        }

        /// <summary>As CopyFrom, but this file's zones are kept.</summary>
        public virtual void CopyFromNoZones(object o)
        {
            lock (Key)
            {
                CopyHeaderFrom(o);
            }
        }

        private ResultsFile CopyHeaderFrom(object o)
        {
            CheckParameter.ForNull(o);
            var other = o as ResultsFile;
            CheckParameter.ForAsFailure(other);
            Id = other.Id;
            Name = other.Name;
            FullFileName = other.FullFileName;
            OriginalFileName = other.OriginalFileName;
            CompanyName = other.CompanyName;
            RunDateTime = other.RunDateTime;
            InstrumentType = other.InstrumentType;
            ScalarPool = other.ScalarPool.Clone();
            Sample = other.Sample == null ? null : (Sample)other.Sample.Clone();
            MetadataEx = other.MetadataEx.ToDictionary(p => p.Key, p => p.Value is byte[] bytes ? bytes.Clone() : p.Value);
            return other;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (AlreadyDisposed)
            {
                return;
            }
            if (isDisposing)
            {
                lock (Key)
                {
                    _zones.Clear();
                    MetadataEx.Clear();
                }
            }
            AlreadyDisposed = true;
        }

        #endregion
    }

    public class ResultsTransformation
    {
        /// <summary>Text the host passes to the transformation (e.g. the analysis mode).</summary>
        public string Parameter { get; set; } = string.Empty;

        public virtual bool CanTransform(List<ResultsFile> results)
        {
            return results != null && results.Count > 0;
        }
    }
}

namespace CalroVex.CommonComponents.ResultsHandler.InstrumentGeneral
{
    using CalroVex.Utils;

    public interface IInstrument
    {
        CalroVex.InstrumentSupport.InstrumentType InstrumentType { get; }
        bool IsOnline { get; }
        IAppViewFactory AppViewFactory { get; }
    }

    public interface IInstrRunProxy
    {
        bool IsOnline { get; }
        bool Equilibrate(double waitTime, CalroVex.MercuryCommonUnitsService.TimeUnits timeUnits);
        IInstrControlLimits limits_proxy { get; }
    }

    public interface IInstrControlProxy
    {
        IInstrRunProxy command_proxy { get; }
        IInstrControlLimits limits_proxy { get; }
    }

    public interface IFileTokens
    {
        CalroVex.CommonComponents.General.FileTokenHelper TokenHelper { get; }
    }

    public interface IInstrumentActivity
    {
        string RealTimeStatus { get; }
        string TempReading { get; }
    }

    public interface IInstrumentAutomation
    {
        bool ValidateAutomation(AutomationCommand commandToValidate, IAppDoc activeDoc, out string errorMessage);
        string HandleAutomation(AutomationCommand commandToProcess, IAppDoc activeDoc, out bool resetAutomationSuspended);
    }

    public interface IInstrumentDataSupport
    {
        void SetInstrumentVariablePreferences(CalroVex.CommonComponents.Variables.IVariablePreferences preferences);
    }

    public interface IInstrumentDocumentSupport
    {
        bool ShouldShowContext(string contextKey);
        bool IsPaneOwnerDrawn(string contextKey);
        bool BeforeCloseDocument(IAppDoc document);
        bool AllowCloseDocument(IAppDoc document);
    }

    public interface ISupportEndOfResultFileAction
    {
        bool Ready();
        bool PerformEndResultFileTask(object item = null);
    }

    public interface IMercuryVariableAssociations
    {
        int SignalId { get; }
        bool IsModulation { get; }
        CalroVex.InstrumentSupport.MercuryNodeRole Node { get; }
        bool IsRequired { get; }
        List<CalroVex.InstrumentSupport.CalibrationTypes> CalibrationTypes { get; }
        List<Guid> AssociatedVariables { get; }
        List<CalroVex.InstrumentSupport.InstrumentType> InstrumentTypes { get; }
        bool IsRaw { get; }
        bool NormalUserPermitted { get; }
        bool IsServiceDiagnostic { get; }
    }
}

namespace CalroVex.Utils
{
    public interface IAppDocMain
    {
        bool DeferDispose { get; set; }
    }
}
