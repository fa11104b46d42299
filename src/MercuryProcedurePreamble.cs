/*
 * Holds the settings that open each procedure and saves them to, or loads them from, a binary
 * results stream, with one layout per version. WriteToBinary and ReadFromBinary must keep the same
 * field order, and each uses Version, as it stands after the base class's read or write, to decide
 * which later fields exist. A preamble built with empty set to true has Version -1 and writes or
 * reads nothing past the base part. CopyFrom copies every field shown here, and Clone builds a new
 * preamble and fills it through CopyFrom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CalroVex.CommonComponents.General;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryDeviceSupport;
using CalroVex.InstrumentSupport;

namespace CalroVex.Mercury.General
{
    /// <summary>
    /// this class is the preamble for each procedure
    /// </summary>
    public class MercuryProcedurePreamble : InstrumentItemBase
    {
        /// <summary>
        /// The layout this class writes by default; fields are gated at 100, 101, 102 and 103, so
        /// this value turns all of them on.
        /// </summary>
        private const int CurrentVersion = 103;
        private const DefaultStandardsEnum DefaultTemperatureStandard = (DefaultStandardsEnum)18;

        /// <summary>
        /// Written as a count and raw bytes only when Version is 102 or more; starts empty so
        /// writing it never meets a null list.
        /// </summary>
        public List<byte> Test_TestBytes = new List<byte>();
        /// <summary>
        /// Same form as Test_TestBytes, but stored only from version 103.
        /// </summary>
        public List<byte> OriginalTest_TestBytes = new List<byte>();

        public MercuryProcedurePreamble(bool empty = false)
        {
            if (empty)
            {
                // Version -1 is the marker IsEmpty checks, so both the writer and the reader stop
                // after the base part.
                Version = -1;
            }
            else
            {
                Version = CurrentVersion;
            }
        }

        public bool IsEmpty
        {
            get { return Version == -1; }
        }
        public MercuryTemperatureKCellStandard Test_TemperatureStandard { get; set; }
        public MercuryProcedureType Test_TestType { get; set; }
        public MercuryTestMode Test_TestMode { get; set; }

        public MercuryPanTypesEnum Test_PanType { get; set; }
        public MercuryStandard Test_Standard { get; set; }

        public string Test_Name { get; set; }
        public string Test_SampleName { get; set; }
        public string Test_ProcedureName { get; set; }
        public UInt32 Test_Id { get; set; }

        public bool CheckBox1 { get; set; }

        public bool CheckBox2 { get; set; }

        public bool CheckBox3 { get; set; }

        public string AbsoluteFilePath { get; set; }

        public override bool IsVersioned
        {
            get { return true; }
        }

        public override void WriteToBinary(BinaryWriter writer, int resultsFileVersion)
        {
            base.WriteToBinary(writer, resultsFileVersion);

            if (IsEmpty)
                return;

            writer.Write((uint)Test_TestType);
            writer.Write((uint)Test_TestMode);

            // With no temperature standard, the default standard and two zero floats are written,
            // so the fixed-size block is always there for the reader.
            if (Test_TemperatureStandard != null)
            {
                writer.Write((uint)Test_TemperatureStandard.Standard);
                writer.Write(Test_TemperatureStandard.UserTemperature);
                writer.Write(Test_TemperatureStandard.UserEnthalpy);
            }
            else
            {
                writer.Write((uint)DefaultTemperatureStandard);
                writer.Write(0.0f);
                writer.Write(0.0f);
            }

            writer.Write(CheckBox1);
            writer.Write(CheckBox2);
            writer.Write(CheckBox3);

            // The path is stored as an int character count followed by the characters, which
            // ReadChars reads back with the same count.
            writer.Write(AbsoluteFilePath.Length);
            writer.Write(AbsoluteFilePath.ToCharArray());

            // The standard, pan type and test names exist only from version 101, and the test bytes
            // only from 102. An older version writes nothing for them, matching the reader.
            if (Version >= 101)
            {
                if (Test_Standard != null)
                {
                    writer.Write(true);
                    writer.Write((int)Test_Standard.StandardType);
                    Test_Standard.WriteToBinary(writer, 0);
                }
                else
                {
                    writer.Write(false);
                }

                // Strings written here carry their own length prefix, matching ReadString in the
                // reader.
                writer.Write((int)Test_PanType);
                writer.Write(Test_Name);
                writer.Write(Test_SampleName);
                writer.Write(Test_ProcedureName);
                writer.Write(Test_Id);
            }

            if (Version >= 102)
            {
                writer.Write(Test_TestBytes.Count);
                writer.Write(Test_TestBytes.ToArray());
            }

            // Each byte list is written as its count and then its bytes; an empty list writes a
            // count of 0 and no bytes.
            if (Version >= 103)
            {
                writer.Write(OriginalTest_TestBytes.Count);
                writer.Write(OriginalTest_TestBytes.ToArray());
            }
        }

        public override void ReadFromBinary(BinaryReader reader, int resultsFileVersion)
        {
            base.ReadFromBinary(reader, resultsFileVersion);

            if (IsEmpty)
                return;

            // Before version 100 the test type is not in the stream but taken from Version itself:
            // a Version of 5 becomes Test_TestType 5.
            if (Version >= 100)
            {
                Test_TestType = (MercuryProcedureType)reader.ReadUInt32();
            }
            else
            {
                Test_TestType = (MercuryProcedureType)Version;
            }

            Test_TestMode = (MercuryTestMode)reader.ReadUInt32();

            // The reader always builds a temperature standard, so a preamble saved with a null one
            // comes back holding the default standard with 0 temperature and 0 enthalpy.
            var unionStandard = new MercuryTemperatureKCellStandard(DefaultTemperatureStandard, "", 0f, 0f);

            unionStandard.Standard = (DefaultStandardsEnum)reader.ReadUInt32();
            unionStandard.UserTemperature = reader.ReadSingle();
            unionStandard.UserEnthalpy = reader.ReadSingle();

            Test_TemperatureStandard = unionStandard;

            CheckBox1 = reader.ReadBoolean();
            CheckBox2 = reader.ReadBoolean();
            CheckBox3 = reader.ReadBoolean();

            // Before version 100 no path is read, and AbsoluteFilePath keeps whatever value it
            // had.
            if (Version >= 100)
            {
                var length = reader.ReadInt32();
                var data = reader.ReadChars(length);
                AbsoluteFilePath = new string(data);
            }

            if (Version >= 101)
            {
                // The flag is the true or false the writer puts before the standard; the int after
                // it picks which concrete standard class is built to read the rest.
                if (reader.ReadBoolean())
                {
                    var standardType = (MercuryStandardType)reader.ReadInt32();
                    switch (standardType)
                    {
                        case MercuryStandardType.Temperature:
                            Test_Standard = new MercuryTemperatureKCellStandard();
                            break;
                        case MercuryStandardType.HeatFlow:
                            Test_Standard = new MercuryHeatCpStandard();
                            break;
                        case MercuryStandardType.Rubo:
                            Test_Standard = new MercuryRuboTemperatureStandard();
                            break;
                        case MercuryStandardType.CTE:
                            Test_Standard = new MercuryCTEStandard();
                            break;
                    }
                    Test_Standard.ReadFromBinary(reader, resultsFileVersion);
                }

                // The pan type and the three names are read in the order the writer put them down,
                // after the optional standard.
                Test_PanType = (MercuryPanTypesEnum)reader.ReadInt32();

                Test_Name = reader.ReadString();
                Test_SampleName = reader.ReadString();
                Test_ProcedureName = reader.ReadString();
                Test_Id = reader.ReadUInt32();
            }

            if (Version >= 102)
            {
                var length = reader.ReadInt32();
                // ReadBytes returns fewer bytes than asked if the stream ends early, so the list
                // then holds only what was there.
                Test_TestBytes = reader.ReadBytes(length).ToList();
            }

            if (Version >= 103)
            {
                var length = reader.ReadInt32();
                OriginalTest_TestBytes = reader.ReadBytes(length).ToList();
            }
        }

        public override object Clone()
        {
            // The parameterless constructor starts the clone at CurrentVersion; CopyFrom then
            // fills the fields from this preamble.
            var clone = new MercuryProcedurePreamble();
            clone.CopyFrom(this);
            return clone;
        }

        public override void CopyFrom(object o)
        {
            base.CopyFrom(o);
            CheckParameter.ForNull(o);

            var source = o as MercuryProcedurePreamble;
            CheckParameter.ForAsFailure(source);

            AbsoluteFilePath = source.AbsoluteFilePath;

            CheckBox1 = source.CheckBox1;
            CheckBox2 = source.CheckBox2;
            CheckBox3 = source.CheckBox3;

            Test_Id = source.Test_Id;
            Test_Name = source.Test_Name;
            Test_PanType = source.Test_PanType;
            Test_ProcedureName = source.Test_ProcedureName;
            Test_SampleName = source.Test_SampleName;

            // Both standards are copied through their own Clone, and a null source standard stays
            // null rather than being replaced by a default.
            Test_Standard = source.Test_Standard == null ? null : source.Test_Standard.Clone() as MercuryStandard;
            Test_TemperatureStandard = source.Test_TemperatureStandard == null ? null : source.Test_TemperatureStandard.Clone() as MercuryTemperatureKCellStandard;
            
            // New lists are built from the source's bytes, so changing the copy's lists does not
            // change the source's lists.
            Test_TestBytes = new List<byte>(source.Test_TestBytes);
            OriginalTest_TestBytes = new List<byte>(source.OriginalTest_TestBytes);
            
            Test_TestMode = source.Test_TestMode;
            Test_TestType = source.Test_TestType;
        }
    }

}
