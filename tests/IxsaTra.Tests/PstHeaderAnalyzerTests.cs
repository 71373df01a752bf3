/*
 * Tests the header reader and the header repairer on two headers built in memory, a Unicode one
 * assembled from the sample bytes below and an ANSI one written field by field, each saved into a
 * per-test temporary folder.
 */
using IxsaTra.Models;
using IxsaTra.Services;
using Xunit;

namespace IxsaTra.Tests
{
    public sealed class PstHeaderAnalyzerTests : IDisposable
    {
        // The first 512 bytes of the sample Unicode header in MS-PST section 3.2; bytes 256-511 are 0xFF.
        private const string SampleHeaderHex =
            "21 42 44 4E 0E A9 9A 37 53 4D 17 00 13 00 01 01 5C 07 00 00 D0 7B 99 0B 04 00 00 00 01 00 00 00 " +
            "54 02 00 00 00 00 00 00 45 00 00 00 00 04 00 00 00 04 00 00 04 04 00 00 00 40 00 00 02 00 01 00 " +
            "04 04 00 00 00 04 00 00 00 04 00 00 00 80 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 " +
            "04 04 00 00 04 04 00 00 04 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 " +
            "00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 00 04 00 00 " +
            "00 04 00 00 00 04 00 00 0F 04 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 24 9F 00 00 00 00 00 " +
            "00 44 9B 00 00 00 00 00 40 F2 12 00 00 00 00 00 00 00 00 00 00 00 00 00 4B 02 00 00 00 00 00 00 " +
            "00 52 90 00 00 00 00 00 53 02 00 00 00 00 00 00 00 0A 90 00 00 00 00 00 02 00 00 00 00 00 00 00";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder, which
        /// Dispose removes with all its contents.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("IxsaTraHeader").FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        internal static byte[] SampleHeader()
        {
            // 564 bytes in all: the hex bytes, the 0xFF run and two bytes set by hand fill offsets
            // 0-513, and bytes 514-563 stay zero.
            var header = new byte[564];
            byte[] known = Convert.FromHexString(SampleHeaderHex.Replace(" ", string.Empty));
            known.CopyTo(header, 0);
            // The hex string ends at byte 255, so without this fill bytes 256-511 would be zero,
            // not 0xFF.
            header.AsSpan(256, 256).Fill(0xFF);
            header[512] = 0x80;
            header[513] = 0x01;
            return header;
        }

        [Fact]
        public void AnalyzeReadsTheSpecificationSampleHeader()
        {
            string path = Path.Combine(_folder, "sample.pst");
            File.WriteAllBytes(path, SampleHeader());

            PstHeader header = new PstHeaderAnalyzer().Analyze(path);

            Assert.True(header.IsStructurallyValid);
            Assert.True(header.IsUnicode);
            Assert.Equal((ushort)23, header.Version);
            Assert.Equal((ushort)19, header.ClientVersion);
            Assert.Equal(0x9F2400UL, header.FileEof);
            Assert.Equal(0x24BUL, header.NbtBid);
            Assert.Equal(0x905200UL, header.NbtIb);
            Assert.Equal(0x253UL, header.BbtBid);
            Assert.Equal(0x900A00UL, header.BbtIb);
            // Checks PstCrc32 itself against a fixed value over the 471 bytes from offset 8, that
            // is bytes 8 to 478 of a fresh copy of the header.
            Assert.Equal(0x379AA90Eu, PstCrc32.Compute(SampleHeader(), 8, 471));
        }

        [Fact]
        public void NormalRepairLeavesASoundAnsiHeaderAsItWas()
        {
            // An ANSI header: wVer 14, a four-byte ibFileEof at 168, the NBT root (bid, ib) at 184.
            var file = new byte[0x4600];
            BitConverter.GetBytes(0x4E444221u).CopyTo(file, 0);
            BitConverter.GetBytes((ushort)0x4D53).CopyTo(file, 8);
            BitConverter.GetBytes((ushort)14).CopyTo(file, 10);
            BitConverter.GetBytes((ushort)19).CopyTo(file, 12);
            file[14] = 1;
            file[15] = 1;
            // ibFileEof is the whole length, 0x4600; the root at 0x4400 plus one 512-byte page
            // ends exactly there.
            BitConverter.GetBytes((uint)file.Length).CopyTo(file, 168);
            BitConverter.GetBytes(0x21u).CopyTo(file, 184);
            BitConverter.GetBytes(0x4400u).CopyTo(file, 188);
            file[460] = 0x80;
            // Computed after every other header byte is set; the range starts at offset 8, so
            // writing the result into bytes 4-7 leaves it unchanged.
            BitConverter.GetBytes(PstCrc32.Compute(file, 8, 471)).CopyTo(file, 4);
            string source = Path.Combine(_folder, "ansi.pst");
            string working = Path.Combine(_folder, "ansi_repaired.pst");
            File.WriteAllBytes(source, file);

            HeaderValidationResult result = new PstHeaderRepairer().Repair(source, working);

            Assert.True(result.Success, result.ErrorMessage);
            // A sound header must come back byte for byte, so the normal stage may not rewrite any
            // of the first 512 bytes.
            Assert.Equal(file.AsSpan(0, 512).ToArray(), File.ReadAllBytes(working).AsSpan(0, 512).ToArray());
        }
    }
}
