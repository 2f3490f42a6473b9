/*
 * Builds the test fixtures: .charger images that the FTD2XX_DEVICES folder offers as devices, .bcf
 * firmware files, seeded random bytes, and child runs of SellaLia.exe. A .charger image is a
 * 512-byte header (description, serial text, answer byte, version record), then 32 KiB of flash
 * and 1 KiB of EEPROM, and FlashOffset and EepromOffset locate those two for Read. Tests create a
 * folder with Folder and fill it with Add, then either point this process at it with Use or hand
 * it to Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using NorreVan;
using Xunit;

// The driver stand-in finds its chargers through one environment variable, so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SellaLia.Tests
{
    /// <summary>
    /// Writes .charger files for the driver stand-in, reads back what a charger holds, and runs
    /// SellaLia.exe against a folder of them.
    /// </summary>
    internal static class Chargers
    {
        /// <summary>
        /// Flash starts after the 512-byte header and EEPROM after the 32768 flash bytes.
        /// </summary>
        public const int FlashOffset = 512;
        public const int EepromOffset = 512 + 32768;

        /// <summary>
        /// ASCII bytes padded with zeros to length; a text longer than length makes GetBytes throw.
        /// </summary>
        public static byte[] Text(string text, int length)
        {
            byte[] b = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, text.Length, b, 0);
            return b;
        }

        /// <summary>An ATmega32 charger (128-byte pages) as its bootloader describes it.</summary>
        public static BootloaderInfo Info(uint serial, byte bootloader, params byte[] firmware)
        {
            BootloaderInfo v = new BootloaderInfo();
            v.BootloaderVersion = bootloader;
            v.MicroSignature = 0x001E9502;
            v.HardwareID = 1;
            v.HardwareVersion = new byte[] { 1, 2, (byte)'c' };
            v.HardwareSerialNumber = Text("HSN-77", 18);
            v.HardwareArticleNumber = Text("HART-88", 16);
            v.UniqueID = 0x0102030405060708;
            v.FirmwareVersion = firmware;
            v.AppStart = 0;
            // AppStart/AppSize and DataStart/DataSize set the flash and EEPROM ranges that the
            // read commands save.
            v.AppSize = 0x200;
            v.DataStart = 0x10;
            v.DataSize = 0x50;
            v.DeviceName = Text("ACSE Charger", 32);
            v.ArticleNumber = Text("ART-4711", 16);
            v.SerialNumber = serial;
            v.FirmwareID = 7;
            return v;
        }

        public static string Folder()
        {
            // A new GUID name on each call keeps tests from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "chargers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Adds a charger whose flash counts 0, 1, 2, ... and whose EEPROM counts down.</summary>
        public static string Add(string folder, string name, BootloaderInfo v, byte answer = 0, string description = "ACSE_USB")
        {
            // The 133 serialized bytes fill header bytes 84 to 216, and their length is kept in
            // the single byte at 82.
            byte[] version = Serialize.RawSerialize(v);
            byte[] image = new byte[EepromOffset + 1024];
            Text(description, 64).CopyTo(image, 0);
            Text(v.SerialNumber.ToString(), 16).CopyTo(image, 64);
            // Status of the charger's reply on entering the bootloader: 2 gives "EnterBootloader
            // failed!(0x2)" and 0xFF gives "Enter Bootloader failed.".
            image[80] = answer;
            image[82] = (byte)version.Length;
            version.CopyTo(image, 84);
            for (int i = 0; i < 32768; i++)
                image[FlashOffset + i] = (byte)i;
            for (int i = 0; i < 1024; i++)
                image[EepromOffset + i] = (byte)(255 - i);
            string path = Path.Combine(folder, name + ".charger");
            // Overwrites any existing file of the same name.
            File.WriteAllBytes(path, image);
            return path;
        }

        public static byte[] Read(string charger, int offset, int length)
        {
            byte[] b = new byte[length];
            // Throws if offset + length passes the end of the image.
            Array.Copy(File.ReadAllBytes(charger), offset, b, 0, length);
            return b;
        }

        public static void Use(string folder)
        {
            // The setting holds for this whole process and reaches in-process calls; Run sets the
            // variable for the child instead.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", folder);
        }

        /// <summary>SellaLia.exe beside the tests (not the shadow copy the runner loads).</summary>
        public static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SellaLia.exe");

        /// <summary>Runs SellaLia.exe under Mono with the chargers in folder; returns its output.</summary>
        public static string Run(string folder, string input, params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so "-wf fw.hex" becomes two
            // arguments and a path with a space would be split.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Program + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // Relative file names on the command line resolve in the charger folder.
            start.WorkingDirectory = folder;
            start.EnvironmentVariables["FTD2XX_DEVICES"] = folder;
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(input);
                // Closing stdin makes any read beyond the queued input see end of input.
                p.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe can't stall the child.
                string output = p.StandardOutput.ReadToEnd();
                // The test fails if the child runs longer than 60 s.
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        /// <summary>
        /// Writes a .bcf file: the raw main header, the stored firmware at offset 64, then the
        /// central directory as FileReader reads it.
        /// </summary>
        public static string Bcf(string folder, byte[] stored, int uncompressedSize, byte compression, uint startAddress)
        {
            CRC crc = new CRC();
            crc.InitCRC(CRC.CRCCode.CRC_32);
            sFile file = new sFile();
            file.FileName = "firmware.bin";
            file.StartAddress = startAddress;
            file.UncompressedSize = (uint)uncompressedSize;
            file.CompressedSize = (uint)stored.Length;
            // The firmware starts right after the header, so the raw header must fit in 64 bytes.
            file.Offset = 64;
            // The CRC is taken over the bytes as stored, packed or not.
            file.CRC = crc.crctablefast(stored);
            sCentralDirectory directory = new sCentralDirectory();
            directory.DeviceName = "ACSE Charger";
            directory.FirmwareVersion = "3.2.1";
            // 0 stores the firmware as it is; 1 marks it as packed, the way the library tests use
            // sample.six.
            directory.CompressionMethod = compression;
            directory.EncryptionMethod = 1;
            directory.EncryptionKey = 6;
            directory.Files = new sFile[] { file };
            sMainHeader header = new sMainHeader();
            header.MainHeaderSignature = 0x12345678;
            header.VersionMadeBy = "1.0";
            header.VersionNeededToExtract = "1.0";
            header.NumberOfEntries = 1;
            // The directory follows the stored bytes, which is exactly where BinaryFormatter
            // writes it below.
            header.CentralDirectoryOffset = (ulong)(64 + stored.Length);
            string path = Path.Combine(folder, "update.bcf");
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                byte[] raw = Serialize.RawSerialize(header);
                fs.Write(raw, 0, raw.Length);
                fs.Position = 64;
                fs.Write(stored, 0, stored.Length);
                new BinaryFormatter().Serialize(fs, directory);
            }
            return path;
        }

        public static byte[] Bytes(int count, int seed)
        {
            byte[] b = new byte[count];
            // The same seed gives the same bytes, so each test's data is repeatable.
            new Random(seed).NextBytes(b);
            return b;
        }
    }
}
