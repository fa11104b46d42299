/*
 * Checks the binary form of MercuryProcedurePreamble. Filled sets every field for a chosen
 * version, and RoundTrip writes it, reads it back into a new preamble and reports how many bytes
 * were left unread. An unread count of zero shows the reader consumed exactly what the writer
 * produced. The tests cover a full version 103 preamble, the smaller field groups of versions 100
 * to 102, an empty preamble, and cloning.
 */
using System.IO;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.Mercury.General;
using Xunit;

namespace CalroVex.Mercury.General.Tests
{
    // J17: the procedure preamble and epilogue that a run stores on the instrument and in its results file.
    public class ProcedurePreambleTests
    {
        /// <summary>
        /// The first default K-cell standard serves as both the temperature standard and the
        /// standard. Version decides which field groups are written.
        /// </summary>
        private static MercuryProcedurePreamble Filled(int version)
        {
            var standard = MercuryTemperatureKCellStandard.DefaultStandards.First();
            return new MercuryProcedurePreamble(false)
            {
                Version = version,
                Test_TestType = MercuryProcedureType.TempCalKCell,
                Test_TemperatureStandard = standard,
                Test_Standard = standard,
                CheckBox2 = true,
                AbsoluteFilePath = @"C:\Data\run1.tri",
                Test_Name = "name",
                Test_SampleName = "Indium",
                Test_ProcedureName = "Cal",
                Test_Id = 42,
                Test_TestBytes = new byte[] { 1, 2, 3 }.ToList(),
                OriginalTest_TestBytes = new byte[] { 4, 5 }.ToList(),
            };
        }

        /// <summary>
        /// Both write and read get 103. The preamble's own Version, not this argument, changes
        /// which groups the tests see.
        /// </summary>
        private static MercuryProcedurePreamble RoundTrip(MercuryProcedurePreamble preamble, out long unread)
        {
            var stream = new MemoryStream();
            preamble.WriteToBinary(new BinaryWriter(stream), 103);
            // The stream is rewound so the reader starts from the first byte written.
            stream.Position = 0;
            var read = new MercuryProcedurePreamble(false);
            read.ReadFromBinary(new BinaryReader(stream), 103);
            unread = stream.Length - stream.Position;
            return read;
        }

        [Fact]
        public void Version103KeepsEveryFieldAndBothTestCopies()
        {
            var read = RoundTrip(Filled(103), out long unread);

            Assert.Equal(0, unread);
            Assert.Equal(103, read.Version);
            Assert.Equal(MercuryProcedureType.TempCalKCell, read.Test_TestType);
            // The user temperature of the first default standard survives the round trip to two
            // decimals, and the standard is read back as a K-cell standard.
            Assert.Equal(156.6f, read.Test_TemperatureStandard.UserTemperature, 2);
            Assert.IsType<MercuryTemperatureKCellStandard>(read.Test_Standard);
            Assert.True(read.CheckBox2);
            Assert.Equal(@"C:\Data\run1.tri", read.AbsoluteFilePath);
            Assert.Equal("Indium", read.Test_SampleName);
            Assert.Equal(42u, read.Test_Id);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Test_TestBytes);
            Assert.Equal(new byte[] { 4, 5 }, read.OriginalTest_TestBytes);
        }

        [Fact]
        public void OlderVersionsStopAtTheirLastFieldGroup()
        {
            // Each version writes only what it reads, so a preamble read from an older file is written back as it was.
            var read100 = RoundTrip(Filled(100), out long unread);
            Assert.Equal(0, unread);
            Assert.Equal(@"C:\Data\run1.tri", read100.AbsoluteFilePath);
            RoundTrip(read100, out unread);
            Assert.Equal(0, unread);

            // Version 101 carries the sample name but not the test bytes. Version 102 adds the
            // test bytes but not the original test bytes.
            var read101 = RoundTrip(Filled(101), out unread);
            Assert.Equal(0, unread);
            Assert.Equal("Indium", read101.Test_SampleName);
            Assert.Empty(read101.Test_TestBytes);

            var read102 = RoundTrip(Filled(102), out unread);
            Assert.Equal(0, unread);
            Assert.Equal(new byte[] { 1, 2, 3 }, read102.Test_TestBytes);
            Assert.Empty(read102.OriginalTest_TestBytes);
        }

        [Fact]
        public void EmptyPreambleStoresOnlyItsMark()
        {
            // A preamble built with true is read back as empty, with nothing left over.
            var read = RoundTrip(new MercuryProcedurePreamble(true), out long unread);

            Assert.True(read.IsEmpty);
            Assert.Equal(0, unread);
        }

        [Fact]
        public void ClonesAreIndependentCopies()
        {
            var preamble = Filled(103);
            // Adding a byte to the clone leaves the original's three test bytes unchanged, so the
            // byte lists are not shared. An epilogue also clones to its own type.
            var clone = (MercuryProcedurePreamble)preamble.Clone();
            clone.Test_TestBytes.Add(9);

            Assert.Equal("Indium", clone.Test_SampleName);
            Assert.Equal(3, preamble.Test_TestBytes.Count);
            Assert.IsType<MercuryProcedureEpilogue>(new MercuryProcedureEpilogue().Clone());
        }
    }
}
