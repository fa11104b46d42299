// Stand-in for the results matrix of a zone: columns of points, value flags, point attachments, hidden columns,
// and the calculator base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;

namespace CalroVex.CommonComponents.ResultsHandler
{
    /// <summary>Computes the calculated columns of a matrix; the calculators here offer none.</summary>
    public class ResultsMatrixCalculator
    {
        public ResultsMatrixCalculator(ResultsMatrix matrix)
        {
        }
    }

    /// <summary>Columns (one per variable) of points; per-value flags, per-point attachments and columns hidden from the user.</summary>
    public class ResultsMatrix
    {
        private const short ObjectTypeId = 12320;
        private const byte Version = 1;

        private readonly List<Guid> _columns = new List<Guid>();
        private readonly Dictionary<Guid, List<double>> _values = new Dictionary<Guid, List<double>>();
        private readonly HashSet<Guid> _hidden = new HashSet<Guid>();
        private readonly Dictionary<Guid, Dictionary<int, long>> _flags = new Dictionary<Guid, Dictionary<int, long>>();
        private readonly SortedDictionary<int, List<Attachment>> _attachments = new SortedDictionary<int, List<Attachment>>();

        public int PointCount { get; private set; }
        public ResultsMatrixCalculator Calculator { get; set; }
        public bool CalculatorPresent => Calculator != null;

        public bool ContainsVariable(Guid variable)
        {
            return _values.ContainsKey(variable);
        }

        /// <summary>Adds a stored column; existing points get NaN in it.</summary>
        public void AddVariable(Guid variable)
        {
            if (ContainsVariable(variable))
            {
                return;
            }
            _columns.Add(variable);
            _values[variable] = Enumerable.Repeat(double.NaN, PointCount).ToList();
        }

        /// <summary>Adds the calculated columns the calculator offers; none here.</summary>
        public void AddAvailableCalculatedVariables()
        {
        }

        public void SetColumnHiddenFromUser(Guid variable, bool hidden)
        {
            CheckColumn(variable);
            if (hidden)
            {
                _hidden.Add(variable);
            }
            else
            {
                _hidden.Remove(variable);
            }
        }

        /// <summary>Appends empty (NaN) points.</summary>
        public void AddPoint(int count = 1)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            foreach (var column in _values.Values)
            {
                column.AddRange(Enumerable.Repeat(double.NaN, count));
            }
            PointCount += count;
        }

        public void SetValue(Guid variable, int index, double value)
        {
            CheckPoint(index);
            CheckColumn(variable);
            _values[variable][index] = value;
        }

        public double GetDouble(Guid variable, int index)
        {
            CheckPoint(index);
            CheckColumn(variable);
            return _values[variable][index];
        }

        public void SetValueFlag(Guid variable, int index, long flags)
        {
            CheckColumn(variable);
            CheckPoint(index);
            if (!_flags.TryGetValue(variable, out Dictionary<int, long> columnFlags))
            {
                columnFlags = new Dictionary<int, long>();
                _flags[variable] = columnFlags;
            }
            if (flags == 0)
            {
                columnFlags.Remove(index);
            }
            else
            {
                columnFlags[index] = flags;
            }
        }

        public void AddPointAttachment(int index, Attachment attachment)
        {
            CheckPoint(index);
            CheckParameter.ForNull(attachment, nameof(attachment));
            if (!_attachments.TryGetValue(index, out List<Attachment> list))
            {
                list = new List<Attachment>();
                _attachments[index] = list;
            }
            list.Add(attachment);
        }

        public List<int> PointsWithAttachments => _attachments.Keys.ToList();

        private void CheckColumn(Guid variable)
        {
            if (!ContainsVariable(variable))
            {
                throw new ArgumentException("Matrix has no column for variable " + variable, nameof(variable));
            }
        }

        private void CheckPoint(int index)
        {
            if (index < 0 || index >= PointCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Point index outside 0.." + (PointCount - 1));
            }
        }

        /// <summary>Copies columns, points, flags, attachments and hidden columns; the calculator is kept.</summary>
        public void CopyFrom(ResultsMatrix other)
        {
            _columns.Clear();
            _values.Clear();
            _hidden.Clear();
            _flags.Clear();
            _attachments.Clear();
            _columns.AddRange(other._columns);
            foreach (var pair in other._values)
            {
                _values[pair.Key] = new List<double>(pair.Value);
            }
            _hidden.UnionWith(other._hidden);
            foreach (var pair in other._flags)
            {
                _flags[pair.Key] = new Dictionary<int, long>(pair.Value);
            }
            foreach (var pair in other._attachments)
            {
                _attachments[pair.Key] = pair.Value.Select(a => a.Clone()).ToList();
            }
            PointCount = other.PointCount;
        }

        public void FastWrite(BinaryWriter writer, object o)
        {
            Frame.Write(ObjectTypeId, Version, writer, () =>
            {
                writer.Write(PointCount);
                writer.Write(_columns.Count);
                foreach (Guid variable in _columns)
                {
                    writer.Write(variable.ToByteArray());
                    writer.Write(_hidden.Contains(variable));
                    foreach (double value in _values[variable])
                    {
                        writer.Write(value);
                    }
                }
                var flagged = _flags.Where(p => p.Value.Count > 0).ToList();
                writer.Write(flagged.Count);
                foreach (var pair in flagged)
                {
                    writer.Write(pair.Key.ToByteArray());
                    writer.Write(pair.Value.Count);
                    foreach (var flag in pair.Value)
                    {
                        writer.Write(flag.Key);
                        writer.Write(flag.Value);
                    }
                }
                writer.Write(_attachments.Count);
                foreach (var pair in _attachments)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value.Count);
                    foreach (Attachment attachment in pair.Value)
                    {
                        writer.Write(attachment.Name ?? string.Empty);
                        writer.Write(attachment.Data.Length);
                        writer.Write(attachment.Data);
                    }
                }
            });
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            return Frame.Read(ObjectTypeId, Version, reader, log, this, () =>
            {
                CopyFrom(new ResultsMatrix());
                int pointCount = reader.ReadInt32();
                int columnCount = reader.ReadInt32();
                for (int c = 0; c < columnCount; c++)
                {
                    var variable = new Guid(reader.ReadBytes(16));
                    _columns.Add(variable);
                    if (reader.ReadBoolean())
                    {
                        _hidden.Add(variable);
                    }
                    var column = new List<double>(pointCount);
                    for (int i = 0; i < pointCount; i++)
                    {
                        column.Add(reader.ReadDouble());
                    }
                    _values[variable] = column;
                }
                PointCount = pointCount;
                int flaggedCount = reader.ReadInt32();
                for (int c = 0; c < flaggedCount; c++)
                {
                    var variable = new Guid(reader.ReadBytes(16));
                    int count = reader.ReadInt32();
                    var columnFlags = new Dictionary<int, long>();
                    for (int i = 0; i < count; i++)
                    {
                        int index = reader.ReadInt32();
                        columnFlags[index] = reader.ReadInt64();
                    }
                    _flags[variable] = columnFlags;
                }
                int attachmentPoints = reader.ReadInt32();
                for (int p = 0; p < attachmentPoints; p++)
                {
                    int index = reader.ReadInt32();
                    int count = reader.ReadInt32();
                    var list = new List<Attachment>();
                    for (int i = 0; i < count; i++)
                    {
                        string name = reader.ReadString();
                        int size = reader.ReadInt32();
                        if (size < 0 || size > reader.BaseStream.Length - reader.BaseStream.Position)
                        {
                            throw new InvalidDataException("Invalid attachment length " + size);
                        }
                        list.Add(new Attachment(name, reader.ReadBytes(size)));
                    }
                    _attachments[index] = list;
                }
                return true;
            });
        }
    }
}
