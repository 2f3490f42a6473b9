/*
 * Drives read and write sessions with the device's bootloader over an FTDI link, moving firmware
 * between a file and flash. Each public method follows the same order. It pauses for 5 seconds
 * when the two-byte firmware number from BootloaderInfo is below fwVersionGrenze, sends "E" and
 * then a "P" command carrying two parameter bytes, runs the flash transfer through Flash, and
 * finishes with "L" and "X". Write loads the image with FileReader and clears one flash page
 * before programming. Read and ReadKonfig set the address range and encryption settings themselves
 * and save the result with FileWriter.Bin. Settings is passed by ref, so any fields these methods
 * set stay in the caller's copy.
 */
using System;
using Torvavel.Common.Library.Zenlatro.FTDI;
using System.Threading;
using System.IO;
using NorreVan.SellaLia;

namespace NorreVan.SellaLia
{
    /// <summary>
    /// Control the programming of firmware onto the device.
    /// </summary>
    public class ReadWriteFlash
    {
        /// <summary>
        /// Threshold compared with the number built from the first two firmware version bytes;
        /// lower values trigger the 5-second wait in every method.
        /// </summary>
        private static uint fwVersionGrenze = 21;
        public static BootloaderInfo V;

        /// <summary>
        /// Control the programming of firmware onto the device
        /// </summary>
        public ReadWriteFlash()
        {
        }


        /// <summary>
        /// Overload that also takes the form and an attempt count; cnt above 3 aborts before any
        /// file or device access, so counts 0 through 3 are accepted.
        /// </summary>
        public static void Write(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V, ref sCPU CPU, frmSellaLia Form, int cnt)
        {
            byte[] data = null;
            if (cnt > 3)
            {
                throw new Exception("The software tried to programming the firmware 3 times and has now stopped the process.");
            }
            try
            {
                if (File.Exists(Settings.FileName))
                {
                    FileReader.Read(ref Settings, V, ref SellaLia.CentralDirectory, out data);
                }
                else
                {
                    throw new Exception("File doesn't exist.");
                }
                // The two bytes are joined as decimal text, not combined arithmetically: bytes 1
                // and 5 give "15", and since 15 < 21 the method sleeps; bytes 1 and 15 give "115"
                // and it does not.
                uint fwArtikel = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
                if (fwArtikel < fwVersionGrenze)
                {
                    Thread.Sleep(5000);
                }
                byte[] SerialData;
                FtdiComm.FTDICommand("E", out SerialData);
                byte[] temp = new byte[2];
                temp[0] = 0x00;
                temp[1] = 0x00;
                FtdiComm.FTDICommand("P", out SerialData, temp);
                // This overload clears the page at the fixed address 0x6e80, whatever the image's
                // start address, and sends "L" before programming.
                Flash.ClearPage(FtdiComm, Settings, V, CPU, 0x6e80);
                FtdiComm.FTDICommand("L", out SerialData);
                temp[0] = Settings.EncryptionMethod;
                temp[1] = Settings.EncryptionKey;
                FtdiComm.FTDICommand("P", out SerialData, temp);
                Flash.Write(FtdiComm, ref data, Settings, V, CPU, Form, cnt);
                FtdiComm.FTDICommand("L", out SerialData);
                FtdiComm.FTDICommand("X", out SerialData);
            }
            catch (Exception e)
            {
                // An exception whose message is exactly "Rekursiv" ends the method without error;
                // every other one is rethrown as a new Exception carrying only the original
                // message.
                if ("Rekursiv" != e.Message) throw new Exception(e.Message);
            }
        }
        public static void Write(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V, ref sCPU CPU)
        {
            byte[] data = null;
            uint fwArtikel = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
            if (fwArtikel < fwVersionGrenze)
            {
                Thread.Sleep(5000);
            }
            byte[] SerialData;
            byte[] temp = new byte[2];
            temp[0] = 0x00;
            temp[1] = 0x00;
            try
            {
                Console.WriteLine("loading file...");
                if (File.Exists(Settings.FileName))
                {
                    FileReader.Read(ref Settings, V, out data);
                }
                else
                {
                    throw new Exception("File doesn't exist.");
                }
                // Rejects images whose last byte would land at 0x7000 or beyond: start 0x6F00 with
                // 0x100 bytes ends at 0x6FFF and passes, while 0x101 bytes ends at 0x7000 and
                // throws before any command is sent.
                if ((Settings.StartAddress + data.Length - 1) >= 0x7000) throw new Exception("Address overflow exception. Whole data must fit into range 0x0000 to 0x7000!");
                Console.WriteLine("programming ");
                FtdiComm.FTDICommand("E", out SerialData);
                FtdiComm.FTDICommand("P", out SerialData, temp);
                // Clears the block holding the image's tail, one block size below the end address:
                // start 0x1000, 0x800 bytes and a 0x80 block size give 0x1780.
                Flash.ClearPage(FtdiComm, Settings, V, CPU, ((uint)(Settings.StartAddress + data.Length) - CPU.FlashBlockSize));
                temp[0] = Settings.EncryptionMethod;
                temp[1] = Settings.EncryptionKey;
                FtdiComm.FTDICommand("P", out SerialData, temp);
                Flash.Write(FtdiComm, ref data, Settings, V, CPU);
                FtdiComm.FTDICommand("L", out SerialData);
                FtdiComm.FTDICommand("X", out SerialData);
            }
            catch (Exception e)
            {
                // Any failure here, including a missing file or the range check, reaches the
                // caller as a new Exception with only the original message.
                throw new Exception(e.Message);
            }

        }
        public static void Read(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V)
        {
            byte[] data;
            uint fwArtikel = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
            if (fwArtikel < fwVersionGrenze)
            {
                Thread.Sleep(5000);
            }
            byte[] SerialData;
            FtdiComm.FTDICommand("E", out SerialData);
            Console.WriteLine("reading ");
            // Three 0xFF version bytes make the method read the whole range 0x0000 to 0x7000;
            // otherwise the range runs from AppStart to AppStart + AppSize + 0xFF.
            if (V.FirmwareVersion[0] == 0xFF && V.FirmwareVersion[1] == 0xFF && V.FirmwareVersion[2] == 0xFF)
            {
                Settings.StartAddress = 0x0000;
                Settings.EndAddress = 0x7000;
            }
            else
            {
                Settings.StartAddress = V.AppStart;
                Settings.EndAddress = Settings.StartAddress + V.AppSize + 0x00ff;
            }

            Settings.EncryptionMethod = 1;
            // Key is the sum of the three version bytes modulo 256: 0x10, 0x20 and 0xF0 sum to
            // 288, giving key 32. Method 1 and this key are sent with "P" before the read.
            Settings.EncryptionKey = (byte)((V.FirmwareVersion[0] + V.FirmwareVersion[1] + V.FirmwareVersion[2]) % 256);
            byte[] temp = new byte[2];
            temp[0] = Settings.EncryptionMethod;
            temp[1] = Settings.EncryptionKey;
            FtdiComm.FTDICommand("P", out SerialData, temp);
            Flash.Read(FtdiComm, out data, Settings, V);
            FtdiComm.FTDICommand("L", out SerialData);
            FtdiComm.FTDICommand("X", out SerialData);
            FileWriter.Bin(Settings.FileName, data);
            Console.WriteLine("The file was written successful.");
        }
        public static void ReadKonfig(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V)
        {
            byte[] data;
            uint fwArtikel = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
            if (fwArtikel < fwVersionGrenze)
            {
                Thread.Sleep(5000);
            }
            byte[] SerialData;
            FtdiComm.FTDICommand("E", out SerialData);
            Console.WriteLine("reading ");

            // Fixed range 0x6f00 to 0x6fff, independent of the firmware version; Flash.ReadKonfig
            // receives Settings but not V.
            Settings.StartAddress = 0x6f00;
            Settings.EndAddress = 0x6fff;

            Settings.EncryptionMethod = 1;
            Settings.EncryptionKey = (byte)((V.FirmwareVersion[0] + V.FirmwareVersion[1] + V.FirmwareVersion[2]) % 256);
            byte[] temp = new byte[2];
            temp[0] = Settings.EncryptionMethod;
            temp[1] = Settings.EncryptionKey;
            FtdiComm.FTDICommand("P", out SerialData, temp);
            Flash.ReadKonfig(FtdiComm, out data, Settings);
            FtdiComm.FTDICommand("L", out SerialData);
            FtdiComm.FTDICommand("X", out SerialData);
            FileWriter.Bin(Settings.FileName, data);
            Console.WriteLine("The file was written successful.");
            // Blocks until a line is entered on the console before returning.
            Console.ReadLine();
        }
    }
}
