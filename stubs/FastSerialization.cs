// Stand-in for the fast binary serialisation helpers (object header: Int16 type id, byte version, Int32 content length)
// and the small general helpers that go with them (parameter checks, number formatting).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CalroVex.CommonComponents.General.FastSerialization
{
    public interface IFastSerializationLog
    {
        void Log(string message);
    }

    public interface IVeryFastSerializable
    {
        void FastWrite(BinaryWriter writer, object o);
        bool FastRead(BinaryReader reader, IFastSerializationLog log, object o);
    }

    public interface IVeryFastSerializableObjectFactory { }

    public class FastSerializationLog : IFastSerializationLog
    {
        public List<string> Messages { get; } = new List<string>();

        public void Log(string message)
        {
            Messages.Add(message);
        }
    }

    public class FastSerializationHelper
    {
        internal const int HeaderSize = 7;

        /// <summary>Type id of the object at the current position, without consuming it; 0 when fewer than 2 bytes are left.</summary>
        public short PeekObjectTypeId(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            if (stream.Length - stream.Position < 2)
            {
                return 0;
            }
            long position = stream.Position;
            short id = reader.ReadInt16();
            stream.Position = position;
            return id;
        }
    }

    public class FastSerializationWriteHelper2
    {
        private readonly short _objectTypeId;
        private readonly byte _version;
        private readonly BinaryWriter _writer;
        private long _lengthPosition = -1;

        public FastSerializationWriteHelper2(short objectTypeId, byte version, BinaryWriter writer)
        {
            _objectTypeId = objectTypeId;
            _version = version;
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public void PreWrite()
        {
            _writer.Write(_objectTypeId);
            _writer.Write(_version);
            _writer.Flush();
            _lengthPosition = _writer.BaseStream.Position;
            _writer.Write(0);
        }

        /// <summary>Patches the content length into the header written by PreWrite.</summary>
        public void PostWrite()
        {
            if (_lengthPosition < 0)
            {
                throw new InvalidOperationException("PostWrite called without PreWrite");
            }
            _writer.Flush();
            Stream stream = _writer.BaseStream;
            long end = stream.Position;
            long length = end - _lengthPosition - 4;
            if (length > int.MaxValue)
            {
                throw new InvalidOperationException("Object too large for fast serialization");
            }
            stream.Position = _lengthPosition;
            _writer.Write((int)length);
            _writer.Flush();
            stream.Position = end;
            _lengthPosition = -1;
        }
    }

    public class FastSerializationReadHelper2
    {
        private readonly short _objectTypeId;
        private readonly byte _version;
        private readonly BinaryReader _reader;
        private readonly IFastSerializationLog _log;
        private readonly object _owner;
        private long _end = -1;

        public FastSerializationReadHelper2(short objectTypeId, byte version, BinaryReader reader, IFastSerializationLog log, object o)
        {
            _objectTypeId = objectTypeId;
            _version = version;
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _log = log;
            _owner = o;
        }

        /// <summary>
        /// Reads the header. False (stream left where it was) when the type id differs or the content length is negative
        /// or runs past the end of the stream. A newer version than this reader's is read as far as it is known; PostRead
        /// skips the rest.
        /// </summary>
        public bool PreRead(out byte version, out int length)
        {
            version = 0;
            length = 0;
            Stream stream = _reader.BaseStream;
            long start = stream.Position;
            if (stream.Length - start < FastSerializationHelper.HeaderSize)
            {
                Log("no object header left in the stream");
                return false;
            }
            short id = _reader.ReadInt16();
            if (id != _objectTypeId)
            {
                stream.Position = start;
                Log("object type id " + id + " found, " + _objectTypeId + " expected");
                return false;
            }
            byte foundVersion = _reader.ReadByte();
            int foundLength = _reader.ReadInt32();
            if (foundLength < 0 || foundLength > stream.Length - stream.Position)
            {
                stream.Position = start;
                Log("invalid object length " + foundLength + " for type id " + id);
                return false;
            }
            if (foundVersion > _version)
            {
                Log("object version " + foundVersion + " is newer than " + _version + "; unknown content is skipped");
            }
            version = foundVersion;
            length = foundLength;
            _end = stream.Position + foundLength;
            return true;
        }

        /// <summary>Moves the stream to the end of the object read by PreRead.</summary>
        public void PostRead()
        {
            if (_end < 0)
            {
                throw new InvalidOperationException("PostRead called without a successful PreRead");
            }
            Stream stream = _reader.BaseStream;
            if (stream.Position > _end)
            {
                Log("content of type id " + _objectTypeId + " read past the end of the object");
            }
            stream.Position = _end;
            _end = -1;
        }

        private void Log(string message)
        {
            _log?.Log((_owner != null ? _owner.GetType().Name + ": " : "") + message);
        }
    }

    // An object's content written or read between its header (PreWrite/PostWrite, PreRead/PostRead).
    internal static class Frame
    {
        public static void Write(short objectTypeId, byte version, BinaryWriter writer, Action content)
        {
            var helper = new FastSerializationWriteHelper2(objectTypeId, version, writer);
            helper.PreWrite();
            content();
            helper.PostWrite();
        }

        // False without reading when the header does not fit; otherwise what content returns.
        public static bool Read(short objectTypeId, byte version, BinaryReader reader, IFastSerializationLog log, object owner, Func<bool> content)
        {
            var helper = new FastSerializationReadHelper2(objectTypeId, version, reader, log, owner);
            if (!helper.PreRead(out _, out _))
            {
                return false;
            }
            bool ok = content();
            helper.PostRead();
            return ok;
        }
    }
}

namespace CalroVex.CommonComponents.General
{
    public static class CheckParameter
    {
        public static void ForNull(object value, string name = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name ?? "value");
            }
        }

        /// <summary>Fails when an "as" conversion gave null.</summary>
        public static void ForAsFailure(object value, string name = null)
        {
            if (value == null)
            {
                throw new ArgumentException("Object is not of the expected type", name ?? "value");
            }
        }

        public static void ForEquality(int value, int expected, string name = null)
        {
            if (value != expected)
            {
                throw new ArgumentException("Value " + value + " found, " + expected + " expected", name ?? "value");
            }
        }

        public static void ForMismatchedType(object value, object expected)
        {
            ForNull(value, nameof(value));
            ForNull(expected, nameof(expected));
            if (value.GetType() != expected.GetType())
            {
                throw new ArgumentException("Type " + value.GetType().Name + " found, " + expected.GetType().Name + " expected");
            }
        }
    }

    public static class DoubleFormatter
    {
        public enum DoubleFormat
        {
            ftFixed,
            ftFixedDecimal
        }

        /// <summary>
        /// ftFixedDecimal: exactly <paramref name="decimals"/> decimals. ftFixed: at most <paramref name="decimals"/>
        /// decimals, fewer when the text would be wider than <paramref name="width"/>. padToWidth right-aligns the text.
        /// </summary>
        public static string Format(double value, DoubleFormat format, int width, int decimals, bool padToWidth)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }
            int places = Math.Max(0, decimals);
            if (format == DoubleFormat.ftFixed)
            {
                int integerWidth = Math.Abs(value) < 1 ? 1 : (int)Math.Floor(Math.Log10(Math.Abs(value))) + 1;
                if (value < 0)
                {
                    integerWidth++;
                }
                places = Math.Max(0, Math.Min(places, width - integerWidth - 1));
            }
            string text = value.ToString("F" + places, CultureInfo.CurrentCulture);
            return padToWidth ? text.PadLeft(width) : text;
        }
    }

    public class MultipleEventArgs : EventArgs
    {
        public MultipleEventArgs(params string[] changes)
        {
            Changes = new List<string>(changes ?? new string[0]);
        }

        public List<string> Changes { get; }
    }
}
