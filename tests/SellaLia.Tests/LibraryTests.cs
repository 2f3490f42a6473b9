/*
 * Checks the library pieces without a device: the CRC, the version-frame parser in both layouts,
 * the CPU table, raw struct serialization, hex parsing, the Intel HEX, .bin and .bcf readers, and
 * LZRW packing. Files go into a fresh temporary folder for each test and .bcf inputs come from
 * Chargers.Bcf, so each result and error message is checked against known bytes.
 */
using System;
using System.IO;
using System.Linq;
using NorreVan;
using NorreVan.SellaLia;
using Torvavel.Welding.Xplorer.Backup;
using Xunit;

namespace SellaLia.Tests
{
    /// <summary>NorreVan's files and structs, the packing library, CRC and the version frame.</summary>
    public class LibraryTests
    {
        // sample.six is sample.bin packed by SixPack, made apart from the project.
        private static readonly string sixpack = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string dir = Chargers.Folder();
        private readonly BootloaderInfo v = Chargers.Info(1001, 2, 2, 1, 0);

        private static CRC Crc()
        {
            // Builds a fresh table on each call; InitCRC must run before crctablefast.
            CRC crc = new CRC();
            crc.InitCRC(CRC.CRCCode.CRC_32);
            return crc;
        }

        [Fact]
        public void Crc_GivesTheCheckValueOverAWholeArrayAndARange()
        {
            byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0xCBF43926u, Crc().crctablefast(check));
            // Bytes 1 to 9 inclusive of "x123456789yz" are "123456789", so the range gives the
            // same check value.
            Assert.Equal(0xCBF43926u, Crc().crctablefast(System.Text.Encoding.ASCII.GetBytes("x123456789yz"), 1, 9));
        }

        private static byte[] VersionFrame(byte[] payload)
        {
            // The frame is 'v', the payload, then four CRC bytes, so a 133-byte payload gives 138
            // bytes.
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = (byte)'v';
            payload.CopyTo(frame, 1);
            // The CRC covers the 'v' and the payload, indices 0 to payload.Length, and is stored
            // most significant byte first.
            uint sum = Crc().crctablefast(frame, 0, payload.Length);
            for (int i = 0; i < 4; i++)
                frame[payload.Length + 1 + i] = (byte)(sum >> (24 - 8 * i));
            return frame;
        }

        [Fact]
        public void Version_ReadsBothLayouts_AndRefusesABadFrame()
        {
            // The current layout is the 133-byte serialized BootloaderInfo.
            byte[] frame = VersionFrame(Serialize.RawSerialize(v));
            BootloaderInfo read;
            GetVersions.Version(ref frame, out read);
            Assert.Equal(1001u, read.SerialNumber);
            Assert.Equal(new byte[] { 2, 1, 0 }, read.FirmwareVersion);

            // The older 129-byte layout: byte 0 is bootloader version 1, byte 45 the UniqueID,
            // byte 53 the first firmware byte, bytes 124 and 125 the serial number and byte 128
            // the FirmwareID.
            byte[] old = new byte[129];
            old[0] = 1;
            old[45] = 0x88;
            old[53] = 9;
            old[124] = 0x39;
            old[125] = 0x30;
            old[128] = 5;
            frame = VersionFrame(old);
            GetVersions.Version(ref frame, out read);
            Assert.Equal(1, read.BootloaderVersion);
            Assert.Equal(0x88ul, read.UniqueID);
            Assert.Equal(9, read.FirmwareVersion[0]);
            // 0x39 then 0x30, read little-endian, is 0x3039, which is 12345.
            Assert.Equal(12345u, read.SerialNumber);
            Assert.Equal(5, read.FirmwareID);

            // One flipped payload bit makes the CRC check fail.
            frame[10] ^= 1;
            Assert.Equal("GetVersions failed!", Assert.ThrowsAny<Exception>(() => GetVersions.Version(ref frame, out read)).Message);
            // A frame with a correct CRC but bootloader version 4 is still refused.
            old[0] = 4;
            frame = VersionFrame(old);
            Assert.StartsWith("Unsupported BootLoader Version!", Assert.ThrowsAny<Exception>(() => GetVersions.Version(ref frame, out read)).Message);
        }

        [Fact]
        public void GetCpu_KnowsTheTwoControllers()
        {
            sCPU cpu;
            GetVersions.Get_CPU(0x1E9403, out cpu);
            Assert.Equal("ATmega16", cpu.Name);
            Assert.Equal(0x200u, cpu.EEPROMSize);
            GetVersions.Get_CPU(0x1E9502, out cpu);
            Assert.Equal(0x80, cpu.FlashBlockSize);
            GetVersions.Get_CPU(0x123, out cpu);
            // An unknown signature leaves cpu at its default value, so Name is null.
            Assert.Null(cpu.Name);
        }

        [Fact]
        public void Serialize_RoundTripsAStruct_AndRefusesTooFewBytes()
        {
            byte[] raw = Serialize.RawSerialize(v);
            Assert.Equal(133, raw.Length);
            // Byte 49 is 0x08, the low byte of UniqueID 0x0102030405060708, so the fields are
            // packed and little-endian.
            Assert.Equal(0x08, raw[49]);
            BootloaderInfo back = (BootloaderInfo)Serialize.RawDeserialize(raw, typeof(BootloaderInfo));
            Assert.Equal(v.DeviceName, back.DeviceName);
            Assert.Equal(v.DataStart, back.DataStart);
            // One byte short returns null rather than throwing.
            Assert.Null(Serialize.RawDeserialize(new byte[132], typeof(BootloaderInfo)));
        }

        [Fact]
        public void HexParser_ParsesHexAndCountsOtherCharactersAsZero()
        {
            uint u;
            byte b;
            ushort s;
            byte[] bytes;
            HexParser.HexParse(out u, "DEADbeef");
            // A non-hex character counts as 0, so "G1" gives 0x01.
            HexParser.HexParse(out b, "G1");
            // Five digits don't fit a ushort and give 0, not 0x2345.
            HexParser.HexParse(out s, "12345");
            HexParser.HexParse(out bytes, "0A1B");
            Assert.Equal(0xDEADBEEFu, u);
            Assert.Equal(1, b);
            Assert.Equal(0, s);
            Assert.Equal(new byte[] { 0x0A, 0x1B }, bytes);
            // An odd-length string gives a single zero byte.
            Assert.Equal(new byte[1], HexParser.HexParseBytes("ABC"));
            Assert.Equal(0x1Fu, HexParser.HexParse("1F"));
            Assert.Equal(0xAB, HexParser.HexParseByte("ab"));
            Assert.Equal(0xBEEF, HexParser.HexParseUInt16("BEEF"));
            // Every character must be hex, so the x in "0x" fails the check.
            Assert.True(HexParser.IsHexChar("09afAF"));
            Assert.False(HexParser.IsHexChar("0x"));
        }

        /// <summary>
        /// This method shadows System.IO.File inside the class, which is why the tests call that
        /// class by its full name.
        /// </summary>
        private string File(string name, string text)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void IntelHex_FillsGapsAndChecksEachLine()
        {
            byte[] b;
            uint start = 0;
            // The records hold 01 02 at 0x10 and 03 04 at 0x14, so the gap at 0x12-0x13 becomes
            // 0xFF and start is set to the lowest address. The first record's checksum is
            // 02+00+10+00+01+02 = 0x15, which gives EB. The upper-case .HEX extension still
            // reaches the Intel HEX reader.
            FileReader.Read(File("fw.HEX", ":020010000102EB\n:020014000304E3\n:00000001FF\n"), v, out b, ref start);
            Assert.Equal(0x10u, start);
            Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF, 3, 4 }, b);

            // EC is one more than the correct checksum EB.
            Assert.StartsWith("Checksum Error in line 1", Assert.ThrowsAny<Exception>(() => FileReader.IntelHex(File("bad.hex", ":020010000102EC\n:00000001FF\n"), out b, ref start)).Message);
            // The next three lines have correct checksums, so the errors come only from the
            // one-byte count, record type 04 and the unknown type 0B.
            Assert.StartsWith("odd number of Databytes in line 1", Assert.ThrowsAny<Exception>(() => FileReader.IntelHex(File("odd.hex", ":0100100001EE\n:00000001FF\n"), out b, ref start)).Message);
            Assert.StartsWith("unsupported Record Type in line 1", Assert.ThrowsAny<Exception>(() => FileReader.IntelHex(File("ext.hex", ":020000040000FA\n:00000001FF\n"), out b, ref start)).Message);
            Assert.StartsWith("unknown Record Type in line 1", Assert.ThrowsAny<Exception>(() => FileReader.IntelHex(File("type.hex", ":0000000BF5\n"), out b, ref start)).Message);
            Assert.StartsWith("invalid initial character in line 2", Assert.ThrowsAny<Exception>(() => FileReader.IntelHex(File("text.hex", ":020010000102EB\nx\n"), out b, ref start)).Message);
        }

        [Fact]
        public void Bin_IsReadAsItIsWritten()
        {
            byte[] data = Chargers.Bytes(100, 6), b;
            uint start = 7;
            FileWriter.Bin(Path.Combine(dir, "fw.bin"), data);
            FileReader.Read(Path.Combine(dir, "fw.bin"), v, out b, ref start);
            Assert.Equal(data, b);
            // Read sets start to 0 for a .bin, whatever it held before.
            Assert.Equal(0u, start);
        }

        [Fact]
        public void Bcf_StoredOrSixPacked_GivesTheFirmware()
        {
            byte[] firmware = Chargers.Bytes(500, 7), b;
            sSettings settings = new sSettings { FileName = Chargers.Bcf(dir, firmware, 500, 0, 0x40), FileType = "bcf" };
            sCentralDirectory directory = new sCentralDirectory();
            FileReader.Read(ref settings, v, ref directory, out b);
            Assert.Equal(firmware, b);
            Assert.Equal("3.2.1", directory.FirmwareVersion);
            // The directory's start address and encryption key are copied into settings.
            Assert.Equal(0x40u, settings.StartAddress);
            Assert.Equal(6, settings.EncryptionKey);

            byte[] sample = System.IO.File.ReadAllBytes(Path.Combine(sixpack, "sample.bin"));
            settings = new sSettings { FileName = Chargers.Bcf(dir, System.IO.File.ReadAllBytes(Path.Combine(sixpack, "sample.six")), sample.Length, 1, 0), FileType = "bcf" };
            // With compression 1, sample.six unpacks to sample.bin; this overload returns no
            // directory.
            FileReader.Read(ref settings, v, out b);
            Assert.Equal(sample, b);
        }

        [Fact]
        public void Bcf_WithACrcErrorOrAWrongSignature_IsRefused()
        {
            byte[] b;
            string path = Chargers.Bcf(dir, Chargers.Bytes(50, 8), 50, 0, 0);
            byte[] file = System.IO.File.ReadAllBytes(path);
            // Byte 70 lies inside the stored firmware (offsets 64 to 113), so only the CRC check
            // fails.
            file[70] ^= 1;
            System.IO.File.WriteAllBytes(path, file);
            sSettings settings = new sSettings { FileName = path, FileType = "bcf" };
            Assert.StartsWith("CRC Error in", Assert.ThrowsAny<Exception>(() => FileReader.myFileFormat(ref settings, v, out b)).Message);

            // Byte 70 is still flipped as well, which shows the signature is checked before the
            // CRC.
            file[0] ^= 1;
            System.IO.File.WriteAllBytes(path, file);
            Assert.Equal("invalid file format!", Assert.ThrowsAny<Exception>(() => FileReader.myFileFormat(ref settings, v, out b)).Message);
        }

        [Fact]
        public void Lzrw_PacksRepetitiveDataAndStoresRandomData()
        {
            // 1000 bytes of 0xFF, then 0 to 36 repeating.
            byte[] repetitive = Enumerable.Range(0, 5000).Select(i => (byte)(i < 1000 ? 0xFF : i % 37)).ToArray();
            byte[] packed = Pack.PackLZRW(repetitive);
            Assert.True(packed.Length < 1000);
            Assert.Equal(repetitive, Pack.UnpackLZRW(packed));

            byte[] random = Chargers.Bytes(3000, 9);
            packed = Pack.PackLZRW(random);
            // Random bytes don't shrink; their packed form starts with 128 and still unpacks
            // unchanged.
            Assert.Equal(128, packed[0]);
            Assert.Equal(random, Pack.UnpackLZRW(packed));
            // 65535 bytes make PackLZRW return null.
            Assert.Null(Pack.PackLZRW(Chargers.Bytes(65535, 10)));
        }
    }
}
