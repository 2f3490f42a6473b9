/*
 * Three static methods move data between a file and a device's EEPROM over an FTDICommunication
 * link: Write loads a file and sends it, while Read and ReadKlartext fetch a memory range and save
 * it with FileWriter.Bin. Each follows the same command order: an optional 5-second wait for older
 * firmware, then "E", then "P" with two parameter bytes, then the EEPROM transfer, then "L" and
 * "X". Read sends encryption method 1 and a key derived from the firmware bytes, while Write and
 * ReadKlartext send two zero bytes. Because Settings is passed by ref, the caller sees the
 * addresses and encryption fields these methods set.
 */
using System;
using System.Threading;
using System.IO;
using NorreVan;

namespace NorreVan.SellaLia
{
    public class ReadWriteEeprom
    {
        /// <summary>
        /// Threshold compared against the two-digit firmware number built from FirmwareVersion[0]
        /// and [1]; below it, each method sleeps 5 seconds before its first command.
        /// </summary>
        private static uint fwVersionGrenze = 21;

        public static void Write(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V)
        {
            byte[] bData = null;
            try
            {
                if (File.Exists(Settings.FileName))
                {
                    // FileReader.Read fills bData from Settings.FileName and may also update
                    // Settings.
                    FileReader.Read(ref Settings, V, out bData);
                }
                else
                {
                    // A missing file is reported through the catch below like any other failure.
                    throw new Exception("File doesn't exist.");
                }
                byte[] bReply;
                byte[] bParameter;
                // The two digits are joined as decimal text, not added: versions 2 and 5 give
                // "25", or 25, which is not below 21, so there is no wait; versions 1 and 12 give
                // "112".
                uint tempFW = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
                if (tempFW < fwVersionGrenze)
                {
                    Thread.Sleep(5000);
                }
                FtdiComm.FTDICommand("E", out bReply);
                bParameter = new byte[2];
                bParameter[0] = 0x00;
                bParameter[1] = 0x00;
                // Two zero bytes, the same values ReadKlartext sends for cleartext mode.
                FtdiComm.FTDICommand("P", out bReply, bParameter);
                // Writing always begins at address 0, whatever the start address in Settings was.
                Settings.StartAddress = 0x00;
                EEPROM.Write(FtdiComm, ref bData, Settings);
                FtdiComm.FTDICommand("L", out bReply);
                FtdiComm.FTDICommand("X", out bReply);
            }
            catch (Exception e)
            {
                // The caller receives a plain Exception carrying only the original message,
                // whatever type was thrown.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// reads the EEPROM contents in crypted mode
        /// </summary>
        /// <param name="FtdiComm">an initialized FTDICommunication object</param>
        /// <param name="Settings">an initialized sSettings object, containing the filename</param>
        /// <param name="V">an initialized BootloaderInfo object, containing firmware version and data area information</param>
        public static void Read(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V)
        {
            byte[] bData = null;
            byte[] bReply;
            byte[] bParameter;
            UInt32 tempFW = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
            if (tempFW < fwVersionGrenze)
            {
                Thread.Sleep(5000);
            }
            FtdiComm.FTDICommand("E", out bReply);
            Console.WriteLine("Reading memory.");
            // Firmware bytes all 0xFF select a fixed range of 0 to 1024 instead of the data area
            // from BootloaderInfo.
            if ((V.FirmwareVersion[0] == 0xFF) && (V.FirmwareVersion[1] == 0xFF) && (V.FirmwareVersion[2] == 0xFF))
            {
                Settings.StartAddress = 0;
                Settings.EndAddress = 1024;
            }
            else
            {
                Settings.StartAddress = V.DataStart;
                // EndAddress is the start plus the size, e.g. DataStart 0x100 and DataSize 0x200
                // give 0x300.
                Settings.EndAddress = V.DataStart + V.DataSize;
            }
            Settings.EncryptionMethod = 1;
            // Key is the sum of the three version bytes modulo 256, e.g. 0x10 + 0x20 + 0x30 = 96,
            // while 0xFF three times gives 765 % 256 = 253.
            Settings.EncryptionKey = (byte)((V.FirmwareVersion[0] + V.FirmwareVersion[1] + V.FirmwareVersion[2]) % 256);
            bParameter = new byte[2];
            bParameter[0] = Settings.EncryptionMethod;
            bParameter[1] = Settings.EncryptionKey;
            // The device receives the same method and key stored in Settings, which EEPROM.Read
            // also gets.
            FtdiComm.FTDICommand("P", out bReply, bParameter);
            EEPROM.Read(FtdiComm, out bData, Settings, V);
            FtdiComm.FTDICommand("L", out bReply);
            FtdiComm.FTDICommand("X", out bReply);
            FileWriter.Bin(Settings.FileName, bData);
            Console.WriteLine("File written.");
        }

        /// <summary>
        /// reads the EEPROM contents in cleartext mode
        /// </summary>
        /// <param name="FtdiComm">an initialized FTDICommunication object</param>
        /// <param name="Settings">an initialized sSettings object, containing the filename</param>
        /// <param name="V">an initialized BootloaderInfo object, containing firmware version and data area information</param>
        public static void ReadKlartext(ref FTDICommunication FtdiComm, ref sSettings Settings, ref BootloaderInfo V)
        {
            byte[] bData = null;
            byte[] bReply;
            byte[] bParameter;
            UInt32 tempFW = Convert.ToUInt32(V.FirmwareVersion[0].ToString() + V.FirmwareVersion[1].ToString());
            if (tempFW < fwVersionGrenze)
            {
                Thread.Sleep(5000);
            }
            FtdiComm.FTDICommand("E", out bReply);
            Console.WriteLine("Reading memory.");
            // Unlike Read, there is no fallback range for an all-0xFF firmware version; DataStart
            // and DataSize are always used.
            Settings.StartAddress = V.DataStart;
            Settings.EndAddress = V.DataStart + V.DataSize;
            Settings.EncryptionMethod = 0;
            Settings.EncryptionKey = 0;
            bParameter = new byte[2];
            bParameter[0] = 0x00;
            bParameter[1] = 0x00;
            FtdiComm.FTDICommand("P", out bReply, bParameter);
            EEPROM.Read(FtdiComm, out bData, Settings, V);
            FtdiComm.FTDICommand("L", out bReply);
            FtdiComm.FTDICommand("X", out bReply);
            FileWriter.Bin(Settings.FileName, bData);
            Console.WriteLine("File written.");
        }
    }
}
