// Stand-in for the results matrix of a zone: columns of points, value flags, point attachments, hidden and calculated
// columns, and the calculator base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.General.FastSerialization;

namespace CalroVex.CommonComponents.ResultsHandler
{
    /// <summary>Computes the calculated columns of a matrix; this base offers none.</summary>
    public class ResultsMatrixCalculator
    {
        public ResultsMatrixCalculator(ResultsMatrix matrix)
        {
            Matrix = matrix;
        }

        public ResultsMatrix Matrix { get; }

        public virtual IEnumerable<Guid> AvailableCalculatedVariables => Enumerable.Empty<Guid>();

        public virtual double Calculate(Guid variable, int index)
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// Columns (one per variable) of points; per-value flags, per-point attachments, columns hidden from the user and
    /// calculated columns whose values come from the calculator.
    /// </summary>
    public class ResultsMatrix : ICloneable
    {
        private const short ObjectTypeId = 12320;
        private const byte Version = 1;

        private readonly List<Guid> _columns = new List<Guid>();
        private readonly Dictionary<Guid, List<double>> _values = new Dictionary<Guid, List<double>>();
        private readonly HashSet<Guid> _hidden = new HashSet<Guid>();
        private readonly HashSet<Guid> _calculated = new HashSet<Guid>();
        private readonly Dictionary<Guid, Dictionary<int, long>> _flags = new Dictionary<Guid, Dictionary<int, long>>();
        private readonly SortedDictionary<int, List<Attachment>> _attachments = new SortedDictionary<int, List<Attachment>>();

        public int PointCount { get; private set; }
        public List<Guid> Variables => new List<Guid>(_columns);
        public ResultsMatrixCalculator Calculator { get; set; }
        public bool CalculatorPresent => Calculator != null;

        public bool ContainsVariable(Guid variable)
        {
            return _values.ContainsKey(variable) || _calculated.Contains(variable);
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

        public void RemoveVariable(Guid variable)
        {
            _columns.Remove(variable);
            _values.Remove(variable);
            _calculated.Remove(variable);
            _hidden.Remove(variable);
            _flags.Remove(variable);
        }

        public bool IsCalculatedVariable(Guid variable)
        {
            return _calculated.Contains(variable);
        }

        /// <summary>Adds a calculated column for each variable the calculator offers that the matrix lacks.</summary>
        public void AddAvailableCalculatedVariables()
        {
            if (Calculator == null)
            {
                return;
            }
            foreach (Guid variable in Calculator.AvailableCalculatedVariables)
            {
                if (!ContainsVariable(variable))
                {
                    _columns.Add(variable);
                    _calculated.Add(variable);
                }
            }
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

        public bool IsColumnHiddenFromUser(Guid variable)
        {
            return _hidden.Contains(variable);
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
            if (!_values.TryGetValue(variable, out List<double> column))
            {
                throw new ArgumentException("No stored column for variable " + variable, nameof(variable));
            }
            column[index] = value;
        }

        public double GetDouble(Guid variable, int index)
        {
            CheckPoint(index);
            if (_values.TryGetValue(variable, out List<double> column))
            {
                return column[index];
            }
            if (_calculated.Contains(variable) && Calculator != null)
            {
                return Calculator.Calculate(variable, index);
            }
            throw new ArgumentException("Matrix has no column for variable " + variable, nameof(variable));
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

        public long GetValueFlag(Guid variable, int index)
        {
            return _flags.TryGetValue(variable, out Dictionary<int, long> columnFlags) && columnFlags.TryGetValue(index, out long flags) ? flags : 0;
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

        public List<Attachment> GetPointAttachments(int index)
        {
            return _attachments.TryGetValue(index, out List<Attachment> list) ? new List<Attachment>(list) : new List<Attachment>();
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
            _calculated.Clear();
            _flags.Clear();
            _attachments.Clear();
            _columns.AddRange(other._columns);
            foreach (var pair in other._values)
            {
                _values[pair.Key] = new List<double>(pair.Value);
            }
            _hidden.UnionWith(other._hidden);
            _calculated.UnionWith(other._calculated);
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

        public object Clone()
        {
            var clone = new ResultsMatrix();
            clone.CopyFrom(this);
            return clone;
        }

        public void FastWrite(BinaryWriter writer, object o)
        {
            var helper = new FastSerializationWriteHelper2(ObjectTypeId, Version, writer);
            helper.PreWrite();
            writer.Write(PointCount);
            writer.Write(_columns.Count);
            foreach (Guid variable in _columns)
            {
                writer.Write(variable.ToByteArray());
                bool calculated = _calculated.Contains(variable);
                writer.Write(calculated);
                writer.Write(_hidden.Contains(variable));
                if (!calculated)
                {
                    foreach (double value in _values[variable])
                    {
                        writer.Write(value);
                    }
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
            helper.PostWrite();
        }

        public bool FastRead(BinaryReader reader, IFastSerializationLog log, object o)
        {
            var helper = new FastSerializationReadHelper2(ObjectTypeId, Version, reader, log, this);
            if (!helper.PreRead(out byte version, out int length))
            {
                return false;
            }
            var calculator = Calculator;
            CopyFrom(new ResultsMatrix());
            Calculator = calculator;
            int pointCount = reader.ReadInt32();
            int columnCount = reader.ReadInt32();
            for (int c = 0; c < columnCount; c++)
            {
                var variable = new Guid(reader.ReadBytes(16));
                bool calculated = reader.ReadBoolean();
                bool hidden = reader.ReadBoolean();
                _columns.Add(variable);
                if (calculated)
                {
                    _calculated.Add(variable);
                }
                else
                {
                    var column = new List<double>(pointCount);
                    for (int i = 0; i < pointCount; i++)
                    {
                        column.Add(reader.ReadDouble());
                    }
                    _values[variable] = column;
                }
                if (hidden)
                {
                    _hidden.Add(variable);
                }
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
            helper.PostRead();
            return true;
        }
    }
}
