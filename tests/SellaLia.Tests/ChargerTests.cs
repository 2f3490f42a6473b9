/*
 * Calls the charger library directly against .charger files in a fresh temporary folder, then
 * checks the bytes those files hold or the files the calls save. The constructor writes charger
 * "a" (serial 1001), points FTD2XX_DEVICES at the folder and looks up the CPU description, so each
 * test starts with one device, numbered 0. Each call that needs a link opens an FTDICommunication
 * on device 0 and disposes it afterwards. Expected contents come from the counting patterns
 * Chargers.Add writes, read back with Chargers.Read at FlashOffset or EepromOffset.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NorreVan;
using NorreVan.SellaLia;
using Torvavel.Common.Library.Zenlatro.FTDI;
using Xunit;

namespace SellaLia.Tests
{
    /// <summary>
    /// The work behind the dongle check, and the program's public calls that it doesn't make
    /// itself, run against the charger stand-in.
    /// </summary>
    public class ChargerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and charger
        /// file.
        /// </summary>
        private readonly string dir = Chargers.Folder();
        private readonly string charger;
        /// <summary>
        /// Serial 1001, bootloader 2, firmware 2.1.0; it is passed by ref below, so a call is free
        /// to change it.
        /// </summary>
        private BootloaderInfo v = Chargers.Info(1001, 2, 2, 1, 0);
        /// <summary>
        /// Filled from v.MicroSignature; for this signature FlashBlockSize is 0x80, the 128-byte
        /// page that the konfig check below depends on.
        /// </summary>
        private sCPU cpu;

        public ChargerTests()
        {
            charger = Chargers.Add(dir, "a", v);
            // The variable is set for the whole test process, which is why the tests don't run in
            // parallel.
            Chargers.Use(dir);
            GetVersions.Get_CPU(v.MicroSignature, out cpu);
        }

        /// <summary>
        /// The length must be a multiple of 16, or data[a + i] runs past the end, and addresses
        /// must stay below 0x10000, since above that X4 prints more than four digits.
        /// </summary>
        private static string Hex(byte[] data)
        {
            // 16-byte records from address 0, then the end record.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int a = 0; a < data.Length; a += 16)
            {
                // The checksum starts with the byte count plus both address bytes, and record type
                // 00 adds nothing; at a = 0x10 that is 16 + 0 + 0x10 = 32.
                int sum = 16 + (a >> 8) + (a & 0xFF);
                sb.AppendFormat(":10{0:X4}00", a);
                for (int i = 0; i < 16; i++)
                {
                    sb.AppendFormat("{0:X2}", data[a + i]);
                    sum += data[a + i];
                }
                // The low byte of minus the sum makes all bytes of the record add up to zero mod
                // 256.
                sb.AppendFormat("{0:X2}\n", (byte)-sum);
            }
            return sb.Append(":00000001FF\n").ToString();
        }

        [Fact]
        public void WriteFlash_FromHexAndFromBinAtAnAddress()
        {
            // A .hex file carries its own addresses, here starting at 0, so settings needs no
            // StartAddress.
            byte[] firmware = Chargers.Bytes(256, 1);
            File.WriteAllText(Path.Combine(dir, "fw.hex"), Hex(firmware));
            sSettings settings = new sSettings { FileName = Path.Combine(dir, "fw.hex"), FileType = "hex" };
            FTDICommunication comm = new FTDICommunication(0);
            ReadWriteFlash.Write(ref comm, ref settings, ref v, ref cpu);
            comm.Dispose();
            Assert.Equal(firmware, Chargers.Read(charger, Chargers.FlashOffset, 256));

            byte[] image = Chargers.Bytes(384, 2);
            File.WriteAllBytes(Path.Combine(dir, "fw.bin"), image);
            // A .bin has no addresses of its own; StartAddress 0x1000 places it at FlashOffset +
            // 0x1000 in the charger file.
            settings = new sSettings { FileName = Path.Combine(dir, "fw.bin"), FileType = "bin", StartAddress = 0x1000 };
            comm = new FTDICommunication(0);
            ReadWriteFlash.Write(ref comm, ref settings, ref v, ref cpu);
            comm.Dispose();
            Assert.Equal(image, Chargers.Read(charger, Chargers.FlashOffset + 0x1000, 384));
        }

        [Fact]
        public void WriteFlash_PastTheFlashEnd_IsRefusedBeforeAnyFrame()
        {
            File.WriteAllBytes(Path.Combine(dir, "fw.bin"), new byte[256]);
            // 256 bytes from 0x6F80 would end at 0x7080; the write throws instead.
            sSettings settings = new sSettings { FileName = Path.Combine(dir, "fw.bin"), FileType = "bin", StartAddress = 0x6F80 };
            FTDICommunication comm = new FTDICommunication(0);
            Exception e = Assert.ThrowsAny<Exception>(() => ReadWriteFlash.Write(ref comm, ref settings, ref v, ref cpu));
            comm.Dispose();
            Assert.StartsWith("Address overflow exception.", e.Message);
        }

        [Fact]
        public void ReadFlash_SavesTheApplicationArea()
        {
            // The read length follows v: AppStart 0 and AppSize 0x200 give the first 0x200 flash
            // bytes.
            sSettings settings = new sSettings { FileName = Path.Combine(dir, "SellaLiaVersion_2_1_0_F.bin") };
            FTDICommunication comm = new FTDICommunication(0);
            ReadWriteFlash.Read(ref comm, ref settings, ref v);
            comm.Dispose();
            Assert.Equal(Chargers.Read(charger, Chargers.FlashOffset, 0x200), File.ReadAllBytes(settings.FileName));
        }

        [Fact]
        public void WriteEeprom_StoresTheFileFromAddressZero()
        {
            byte[] data = Chargers.Bytes(70, 3);
            File.WriteAllBytes(Path.Combine(dir, "ee.bin"), data);
            // With no StartAddress the EEPROM write starts at address 0.
            sSettings settings = new sSettings { FileName = Path.Combine(dir, "ee.bin"), FileType = "bin" };
            FTDICommunication comm = new FTDICommunication(0);
            ReadWriteEeprom.Write(ref comm, ref settings, ref v);
            comm.Dispose();
            Assert.Equal(data, Chargers.Read(charger, Chargers.EepromOffset, 70));

            // The command for it: a .bin with its address stays an EEPROM write.
            Type program = typeof(ReadWriteEeprom).Assembly.GetType("NorreVan.SellaLia.SellaLia");
            // CheckArgs takes the privilege mask as an argument, so the two masks are combined
            // here instead of coming from the dongle check, which grants none.
            ushort privileges = (ushort)((ushort)program.GetField("WrEEPROMPrivileges").GetValue(null) | (ushort)program.GetField("WrRawPrivileges").GetValue(null));
            program.GetMethod("CheckArgs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "-we", settings.FileName, "-a", "0" }, privileges });
            // Action is the private static field in which CheckArgs leaves the chosen command.
            Assert.Equal("-we", program.GetField("Action", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void ReadEeprom_SavesTheDataArea()
        {
            // v gives DataStart 0x10 and DataSize 0x50, so the saved file holds EEPROM bytes 0x10
            // to 0x5F.
            sSettings settings = new sSettings { FileName = Path.Combine(dir, "SerialNr_1001_SellaLiaVersion_2_1_0_E.bin") };
            FTDICommunication comm = new FTDICommunication(0);
            ReadWriteEeprom.Read(ref comm, ref settings, ref v);
            comm.Dispose();
            Assert.Equal(Chargers.Read(charger, Chargers.EepromOffset + 0x10, 0x50), File.ReadAllBytes(settings.FileName));
        }

        [Fact]
        public void EepromRead_OutsideProgrammingMode_NamesTheChargersStatus()
        {
            FTDICommunication comm = new FTDICommunication(0);
            byte[] data;
            // Neither the bootloader nor programming mode is entered first, so the charger's
            // refusal comes back as the exception message.
            Exception e = Assert.ThrowsAny<Exception>(() => EEPROM.Read(comm, out data, new sSettings { EndAddress = 32 }, v));
            comm.Dispose();
            Assert.Equal("Programming mode isn't set free!", e.Message);
        }

        [Fact]
        public void PublicCallsTheProgramDoesntMake()
        {
            Bootloader.EnterBootloader(0);
            Bootloader.EnterProgrammingMode(1, 6, 0);
            Bootloader.LeaveProgrammingMode(0);
            Bootloader.ExitBootloader(0);

            sSettings settings = new sSettings { FileName = Path.Combine(dir, "klartext.bin") };
            FTDICommunication comm = new FTDICommunication(0);
            // ReadKlartext saves the same DataStart/DataSize range as ReadEeprom.
            ReadWriteEeprom.ReadKlartext(ref comm, ref settings, ref v);
            Assert.Equal(Chargers.Read(charger, Chargers.EepromOffset + 0x10, 0x50), File.ReadAllBytes(settings.FileName));

            // Standard input gets one empty line, so any prompt during ReadKonfig is answered
            // instead of waiting.
            Console.SetIn(new StringReader("\n"));
            settings.FileName = Path.Combine(dir, "konfig.bin");
            ReadWriteFlash.ReadKonfig(ref comm, ref settings, ref v);
            // The konfig area is 255 bytes of flash from 0x6F00.
            Assert.Equal(Chargers.Read(charger, Chargers.FlashOffset + 0x6F00, 255), File.ReadAllBytes(settings.FileName));

            byte[] reply, konfig = Chargers.Bytes(200, 4);
            // A raw "P" command with two zero data bytes goes out on the same connection before
            // the konfig write.
            comm.FTDICommand("P", out reply, new byte[2]);
            Flash.WriteTestKonfig(comm, ref konfig, new sSettings { FileType = "bin", StartAddress = 0x6E00 }, v, cpu);
            Flash.ReadLastPage(comm, out reply, settings);
            // A block that the charger refuses ends the write whatever the file type.
            Assert.ThrowsAny<Exception>(() => Flash.WriteTestKonfig(comm, ref konfig, new sSettings { StartAddress = 0x6E01 }, v, cpu));
            comm.Dispose();
            // 200 bytes from 0x6E00 fill the page at 0x6E00 and 72 bytes of the page at 0x6E80;
            // that page reads back as bytes 128 to 199 followed by 56 bytes of 0xFF, not the
            // counting pattern the flash held before.
            Assert.Equal(konfig.Skip(128).Concat(Enumerable.Repeat((byte)0xFF, 56)), reply);
        }

        [Fact]
        public void EnterBootloader_RefusedByTheCharger_ThrowsItsStatus()
        {
            // The same name rewrites a.charger, with answer 2 in place of 0.
            Chargers.Add(dir, "a", v, 2);
            Exception e = Assert.ThrowsAny<Exception>(() => Bootloader.EnterBootloader(0));
            // The status is shown in hex, so 2 appears as 0x2.
            Assert.Equal("EnterBootloader failed!(0x2)", e.Message);
        }

        [Fact]
        public void FindFTDIDevices_ListsTheChargersWithTheirSerialNumbers()
        {
            // The devices are listed a then b, numbered from 0.
            Chargers.Add(dir, "b", Chargers.Info(2002, 3, 3, 0, 1));
            sFTDIDeviceDescription[] devices;
            FTDICommunication.FindFTDIDevices(out devices);
            Assert.Equal(new[] { "1001", "2002" }, devices.Select(d => d.SerialNumber));
            Assert.Equal(new[] { 0, 1 }, devices.Select(d => d.DeviceNr));

            // Ten bytes are too short for the 64-byte description and 16-byte serial that Add
            // writes, and the listing then throws.
            File.WriteAllBytes(Path.Combine(dir, "c.charger"), new byte[10]);
            Exception e = Assert.ThrowsAny<Exception>(() => FTDICommunication.FindFTDIDevices(out devices));
            Assert.StartsWith("The number of FTDI - devices has changed", e.Message);
        }

        [Fact]
        public void FTDIAccess_TalksToTheDriver()
        {
            Assert.Equal(1, FTDIAccess.DeviceCount());
            Assert.Equal("ACSE_USB", FTDIAccess.GetDeviceName(0));
            Assert.Equal("1001", FTDIAccess.GetDeviceSerialNumber(0));

            FTDIAccess device = new FTDIAccess(0);
            device.ResetDevice();
            device.SetBaudRate(FTBaudRates.Baud57600);
            device.SetDataCharacteristics(FTWordLength.Bits8, FTStopBits.StopBit1, FTPartity.None);
            device.SetTimeouts(15, 200);
            device.SetFlowControl(FTFlowControl.Cts);
            AutoResetEvent received = new AutoResetEvent(false);
            device.SetEventNotification(FTEventMask.RxChar, received);
            byte[] frame = { (byte)'E', 0, 0, 0, 0 };
            CRC crc = new CRC();
            crc.InitCRC(CRC.CRCCode.CRC_32);
            // The CRC covers only the command byte and is stored most significant byte first in
            // frame[1] to frame[4].
            uint sum = crc.crctablefast(frame, 0, 0);
            for (int i = 0; i < 4; i++)
                frame[1 + i] = (byte)(sum >> (24 - 8 * i));

            device.Write(frame);
            Assert.True(received.WaitOne(1000));
            byte[] reply = new byte[4];
            // The reply is six bytes, 'e' and status 0 and then four more; a 4-byte buffer takes
            // the first four, Read() takes the last two, and a further Read() finds none.
            Assert.Equal(4u, device.Read(reply));
            Assert.Equal(new byte[] { (byte)'e', 0 }, reply.Take(2));
            Assert.Equal(2, device.Read().Length);
            Assert.Empty(device.Read());
            // Each reply signals, however soon after the one before was read.
            for (int i = 0; i < 20; i++)
            {
                device.Write(frame);
                Assert.True(received.WaitOne(1000));
                Assert.Equal(6, device.Read().Length);
            }

            // Writes the first 5 bytes, which is the whole frame here.
            device.Write(frame, 5);
            Assert.True(received.WaitOne(1000));
            // Purging Rx drops the unread reply, so Read() comes back empty.
            device.Purge(FTPurge.Rx | FTPurge.Tx);
            Assert.Empty(device.Read());
            device.Dispose();
            // A second Dispose must not throw.
            device.Dispose();

            // Only one charger exists, so device 5 isn't found.
            FTDIException e = Assert.Throws<FTDIException>(() => new FTDIAccess(5));
            Assert.Equal(FTStatus.DeviceNotFound, e.Status);
        }
    }
}
