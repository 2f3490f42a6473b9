/*
 * Loads a firmware image into a byte array from one of three formats: raw binary, Intel HEX text,
 * or a container file. The container holds a marshaled main header, a BinaryFormatter central
 * directory and a CRC-checked data block that may be SixPack-packed. The Read overloads choose a
 * reader from the file type and pass the caller's out array and start address straight to it, so
 * the reader fills them. An unmatched type leaves b null. The HEX and container readers report
 * problems as exceptions, but only after a finally block has closed their file, and the container
 * readers also copy the start address and encryption fields from the directory into settings.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;

using Torvavel.Welding.Xplorer.Backup;

namespace NorreVan
{
	/// <summary>
	/// Has only static members, so no state carries over from one call to the next.
	/// </summary>
	public class FileReader
	{
        /// <summary>
        /// restricts the deserialization of the central directory to its own types
        /// </summary>
        private sealed class CentralDirectoryBinder : SerializationBinder
        {
            /// <summary>
            /// Compares only the full type name, ignoring the assembly name, against the three
            /// types the central directory is made of. Any other name throws
            /// SerializationException, which aborts the Deserialize call in myFileFormat.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(sCentralDirectory).FullName) return typeof(sCentralDirectory);
                if (typeName == typeof(sFile).FullName) return typeof(sFile);
                // The array type has a full name of its own, different from that of sFile, so it
                // needs its own check.
                if (typeName == typeof(sFile[]).FullName) return typeof(sFile[]);
                throw new SerializationException("unexpected type in central directory: " + typeName);
            }
        }

        /// <summary>
        /// Chooses the reader from the path's extension rather than from settings, and resets
        /// StartAddress even when the file turns out to be binary.
        /// </summary>
        public static void Read(string FullName, BootloaderInfo v, out byte[] b, ref uint StartAddress)
        {
            string FileName = null;
            string FileType = null;
            b = null;
            StartAddress = 0;

            // Keeps the text after the last backslash. With no backslash, LastIndexOf gives -1 and
            // the whole string is kept.
            FileName = FullName.Substring(FullName.LastIndexOf("\\") + 1);
            // With no dot, k is 0 and the whole name becomes the type. For example,
            // "C:\fw\App.HEX" gives "App.HEX", which becomes "hex" after ToLower.
            int k = FileName.LastIndexOf(".") + 1;
            FileType = FileName.Substring(k, FileName.Length - k);
            FileType = FileType.ToLower();

            // Only bin and hex are read here, so any other extension returns with b null and
            // StartAddress 0.
            if (FileType == "bin") Bin(FullName, out b);
            if (FileType == "hex") IntelHex(FullName, out b, ref StartAddress);
        }

        /// <summary>
        /// reads .hex, .bin and my file format (.bcf)
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="v"></param>
        /// <param name="CentralDirectory"></param>
        /// <param name="b"></param>
        public static void Read(ref sSettings settings, BootloaderInfo v, ref sCentralDirectory CentralDirectory, out byte[] b)
        {
            // FileType is compared exactly as stored, without lowercasing, so settings must
            // already hold the lowercase extension. A type that matches nothing leaves b null.
            b = null;

            if (settings.FileType == "bin")
            {
                Bin(settings.FileName, out b);
            }
            else if (settings.FileType == "hex")
            {
                // settings.StartAddress is passed by ref, so the HEX reader writes the first data
                // record's address into settings directly.
                IntelHex(settings.FileName, out b, ref settings.StartAddress);
            }
            else if (settings.FileType == "bcf")
            {
                // This overload hands the central directory read from the file back to the caller
                // through the ref parameter.
                myFileFormat(ref settings, v, ref CentralDirectory, out b);
            }
        }

        /// <summary>
        /// Dispatches the same way as the overload above, but on the bcf path the central directory
        /// stays inside myFileFormat.
        /// </summary>
        public static void Read(ref sSettings settings, BootloaderInfo v, out byte[] b)
        {
            b = null;

            if (settings.FileType == "bin")
            {
                Bin(settings.FileName, out b);
            }
            else if (settings.FileType == "hex")
            {
                IntelHex(settings.FileName, out b, ref settings.StartAddress);
            }
            else if (settings.FileType == "bcf")
            {
                myFileFormat(ref settings, v, out b);
            }
        }

        #region read file & check releasetype/fileID
        /// <summary>
        /// intel hex format is based on ASCII
        /// </summary>
        public static void IntelHex(string FileName, out byte[] b, ref uint StartAddress)
        {
            // Reads type 00 data records until a type 01 end record. A failed line throws with its
            // reason, and b stays null unless the end record was reached. Example: 16 bytes at
            // 0x0000 and then a record at 0x0020 give 16 data bytes, 16 bytes of 0xFF, then the
            // second record's data.
            bool failed = false;
            // Holds the message for the first line that fails. The loop stops after that line, and
            // the exception is thrown only once the reader is closed.
            string error = null;
            bool EndOfFile = false;
            bool FirstLine = true;

            byte CalculatedChecksum;
            // Tracks the address just past the bytes appended so far. It stays at the maximum
            // until the first data record sets it.
            uint CalculatedStartAddress = UInt32.MaxValue;

            sHexRecord HexLine = new sHexRecord();
            // Each data record's parse replaces this array with a new one, so this initial size
            // does not limit how long a record can be.
            HexLine.DataBytes = new byte[16];

            // Collects the padding and data bytes in file order, and becomes the output only when
            // the end record is reached.
            System.Collections.ArrayList ByteList = new System.Collections.ArrayList();

            b = null;
            StartAddress = 0;

            System.IO.FileStream fs = new System.IO.FileStream(FileName, FileMode.Open, FileAccess.Read);
            System.IO.StreamReader sr = new System.IO.StreamReader(fs);

            try
            {
                HexLine.Line = 1;                              // the first line has the number "1"
                HexLine.String = sr.ReadLine();

                while (HexLine.String != null && !EndOfFile && !failed)
                {
                    HexLine.String = HexLine.String.ToUpper();            // make sure that everything is in capital-letter-format
                    if (HexLine.String[0] != ':')                              // invalid intelhex line
                    {
                        error = String.Concat("invalid initial character in line ", HexLine.Line.ToString(), " of ", FileName);
                        failed = true;
                    }
                    else
                    {
                        // After the colon, the count is at characters 1–2, the address at 3–6 and
                        // the type at 7–8, with data from 9 and the checksum straight after the
                        // data. Non-hex characters parse as 0, and a line shorter than these
                        // offsets makes Substring throw.
                        HexParser.HexParse(out HexLine.NumberOfDataBytes, HexLine.String.Substring(1, 2));
                        HexParser.HexParse(out HexLine.StartAddress, HexLine.String.Substring(3, 4));
                        HexParser.HexParse(out HexLine.RecordType, HexLine.String.Substring(7, 2));

                        // The checksum offset is 9 plus two characters per data byte, so a record
                        // of 0x10 bytes has its checksum at character 41.
                        HexParser.HexParse(out HexLine.Checksum, HexLine.String.Substring((9 + HexLine.NumberOfDataBytes * 2), 2));

                        if (HexLine.RecordType == 0x00)
                        {
                            // A data record with a count of zero is skipped entirely, including
                            // its checksum check.
                            if (HexLine.NumberOfDataBytes > 0)  // do we have some data?
                            {
                                HexParser.HexParse(out HexLine.DataBytes, HexLine.String.Substring(9, (HexLine.NumberOfDataBytes) * 2));

                                // chcksum calculation
                                CalculatedChecksum = 0;
                                CalculatedChecksum += HexLine.NumberOfDataBytes;
                                // The address is 16-bit, so its high byte and low byte are added
                                // separately.
                                CalculatedChecksum += (byte)(HexLine.StartAddress >> 8);
                                CalculatedChecksum += (byte)(HexLine.StartAddress);
                                CalculatedChecksum += HexLine.RecordType;

                                for (int k = 0; k < HexLine.NumberOfDataBytes; k++)
                                {
                                    CalculatedChecksum += HexLine.DataBytes[k];
                                }

                                // This is the two's complement of the byte sum. For
                                // :0300300002337A1E, the sum 0x03+0x00+0x30+0x00+0x02+0x33+0x7A
                                // wraps to 0xE2; inverting gives 0x1D and adding 1 gives 0x1E,
                                // which matches the line.
                                CalculatedChecksum = (byte)~CalculatedChecksum;
                                CalculatedChecksum += 1;

                                if (CalculatedChecksum != HexLine.Checksum) // checksum performed with inverted 2's complement
                                {
                                    throw new System.Exception("Checksum Error in line " + HexLine.Line.ToString() + " of " + FileName);
                                }

                                // This check runs only after the checksum passes, so a checksum
                                // error is reported first.
                                if (HexLine.NumberOfDataBytes % 2 != 0) // odd number of databytes is not valid?!
                                {
                                    throw new System.Exception("odd number of Databytes in line " + HexLine.Line.ToString() + " of " + FileName);
                                }
                        
                                // The first data record sets both the caller's StartAddress and
                                // the running address, and later gaps are measured from that
                                // point.
                                if (FirstLine)
                                {
                                    StartAddress              = HexLine.StartAddress;
                                    CalculatedStartAddress    = HexLine.StartAddress;
                                    FirstLine = false;
                                }

                                // Only a forward gap is padded. A record at or below the running
                                // address is appended directly, with no padding.
                                if (HexLine.StartAddress > CalculatedStartAddress)  // add 0xff to next start address
                                {

                                    byte[] temp = new byte[HexLine.StartAddress - CalculatedStartAddress];
                                    for (int i = 0; i < temp.Length; i++)
                                    {
                                        temp[i] = 0xff;
                                    }
                                    ByteList.AddRange(temp);
                                }

                                ByteList.AddRange(HexLine.DataBytes);           // add databytes to ByteList

                                // Advances past this record so that the next gap is measured from
                                // its end. For example, a record of 0x10 bytes at 0x0100 leaves
                                // the running address at 0x0110.
                                CalculatedStartAddress += HexLine.NumberOfDataBytes;
                            }
                        }
                        else if (HexLine.RecordType == 0x01)
                        {
                            // Stops the loop, so no line after the end record is parsed.
                            EndOfFile = true;
                        }
                        else if (HexLine.RecordType == 0x02 || HexLine.RecordType == 0x04)
                        {
                            // Extended segment and linear address records end the read with an
                            // error, so only 16-bit addresses are handled.
                            error = String.Concat("unsupported Record Type in line ", HexLine.Line.ToString(), " of ", FileName, "(0x", HexLine.RecordType.ToString("X2"), ")");
                            failed = true;
                        }
                        else
                        {
                            error = String.Concat("unknown Record Type in line ", HexLine.Line.ToString(), " of ", FileName, "(0x", HexLine.RecordType.ToString("X2"), ")");
                            failed = true;
                        }
                    }

                    HexLine.String = sr.ReadLine(); // read next string
                    HexLine.Line++;                 // increase line counter         
                }
                // ToArray with typeof(byte) copies the boxed bytes into a byte array. A file that
                // ends without an end record returns normally with b null.
                if (EndOfFile && !failed)           // no line at all or no endoffile
                {
                    b = (byte[])ByteList.ToArray(typeof(byte));
                }
            
            }
            finally
            {
                // Closing the StreamReader also closes fs.
                sr.Close();
            }
            // The exception is thrown after the finally block, so the file is already closed.
            if (failed)
                throw new System.Exception(error);
        }

        /// <summary>
        /// Reads the file only if it is smaller than NorreVan.maxFileSize. At or above that size, b
        /// stays null and no exception is raised.
        /// </summary>
        public static void Bin(string FileName, out byte[] b)
        {
            b = null;

            System.IO.FileInfo fi = new FileInfo(FileName);

            uint length = (uint)fi.Length;

            if (length < NorreVan.maxFileSize)
            {
                b = new byte[length];

                System.IO.FileStream fs = new System.IO.FileStream(FileName, FileMode.Open, FileAccess.Read);

                System.IO.BinaryReader br = new System.IO.BinaryReader(fs);

                br.BaseStream.Position = 0;
                // Closing the BinaryReader also closes fs.
                br.Read(b, 0, (int)length);
                br.Close();
            }
        }

        /// <summary>
        /// check whether file is compatible
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="v"></param>
        /// <param name="CentralDirectory"></param>
        /// <param name="b"></param>
        public static void myFileFormat(ref sSettings settings, BootloaderInfo v, ref sCentralDirectory CentralDirectory, out byte[] b)
        {
            int MainHeaderSize = 0;
            sMainHeader MainHeader = new sMainHeader();
            b = null;
            // StartAddress is zeroed first, so a failed read leaves no earlier address in
            // settings.
            settings.StartAddress = 0;
            
            System.IO.FileInfo fi = new FileInfo(settings.FileName);

            uint length = (uint)fi.Length;

            System.IO.FileStream fs = null;
            System.IO.BinaryReader br = null;

            try
            {
                fs = new System.IO.FileStream(settings.FileName, FileMode.Open, FileAccess.Read);
                br = new System.IO.BinaryReader(fs);
         
                br.BaseStream.Position = 0;

                // The header size comes from the marshaled sequential layout, including its two
                // fixed four-character strings, not from the managed size.
                MainHeaderSize = Marshal.SizeOf(MainHeader);
                b = new byte[MainHeaderSize];

                // A file shorter than the header leaves the unread end of b at zero, but
                // RawDeserialize still receives a buffer of full size.
                br.Read(b, 0, MainHeaderSize);
                MainHeader = (sMainHeader)Serialize.RawDeserialize(b, typeof(sMainHeader));
                
                // The signature is the only check on the format; any other value leads to the
                // "invalid file format!" exception below.
                if (MainHeader.MainHeaderSignature == 0x12345678)    // if the main header has the correct signature -> valid bcf-File
                {
                    // The directory starts at the offset stored in the header. It is read through
                    // fs, which br shares, so setting br's position later moves the same stream.
                    fs.Position = (long)MainHeader.CentralDirectoryOffset;

                    BinaryFormatter formatter = new BinaryFormatter();
                    // Restricts deserialization to the directory's own types. Any other type in
                    // the stream throws.
                    formatter.Binder = new CentralDirectoryBinder();

                    // Deserialize the central directory from the file and 
                    // assign the reference to the local variable.
                    CentralDirectory = (sCentralDirectory)formatter.Deserialize(fs);

                    // Only the first entry in Files is used; its offset and compressed size locate
                    // the data block.
                    byte[] BinaryDataArray = new byte[CentralDirectory.Files[0].CompressedSize];
                    br.BaseStream.Position = (long)CentralDirectory.Files[0].Offset;
                    br.Read(BinaryDataArray, 0, (int)CentralDirectory.Files[0].CompressedSize);

                    // Computes a CRC-32 over the still-compressed bytes and compares it with the
                    // value stored in the entry.
                    CRC crc = new CRC();
                    crc.InitCRC(CRC.CRCCode.CRC_32);
                    uint CalculatedCRC = crc.crctablefast(BinaryDataArray);

                    if (CalculatedCRC == CentralDirectory.Files[0].CRC)
                    {
                        // Settings change only once the CRC matches, and before any decompression.
                        settings.StartAddress = CentralDirectory.Files[0].StartAddress;
                        settings.EncryptionMethod = CentralDirectory.EncryptionMethod;
                        settings.EncryptionKey = CentralDirectory.EncryptionKey;
                    }
                    else
                    {
                        b = null;
                        throw new Exception("CRC Error in " + settings.FileName);
                    }

                    // The values 0 and 1 match none and SixPack in the CompressionMethod enum; any
                    // other value falls to default.
                    switch (CentralDirectory.CompressionMethod)
                    {
                        case 0: // no compression
                            {
                                // Copies UncompressedSize bytes from the compressed array, so that
                                // size must not exceed CompressedSize or Array.Copy throws.
                                b = new byte[CentralDirectory.Files[0].UncompressedSize];
                                Array.Copy(BinaryDataArray, 0, b, 0, CentralDirectory.Files[0].UncompressedSize);
                            }
                            break;
                        case 1: // SixPack compression
                            {
                                // The unpacked length must equal the size stored in the entry;
                                // otherwise b is cleared and an exception is thrown.
                                b = Pack.UnpackSIX(BinaryDataArray);
                                if (b.Length != CentralDirectory.Files[0].UncompressedSize)
                                {
                                    b = null;
                                    throw new Exception("Error unpacking " + settings.FileName);
                                }
                            }
                            break;
                        default: break;
                    }
                }
                else
                {
                    throw new Exception("invalid file format!");
                }
            }
            finally
            {
                // BinaryReader.Close also closes fs, so the second Close finds it already closed.
                // The null guards cover a failure before either object was created.
                if (br != null) br.Close();
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// Follows the same steps as the overload above, except that the central directory is a
        /// local. A change to the format has to be made in both.
        /// </summary>
        public static void myFileFormat(ref sSettings settings, BootloaderInfo v, out byte[] b)
        {
            int MainHeaderSize = 0;
            sMainHeader MainHeader = new sMainHeader();
            sCentralDirectory CentralDirectory = new sCentralDirectory();
            b = null;
            settings.StartAddress = 0;

            System.IO.FileInfo fi = new FileInfo(settings.FileName);

            uint length = (uint)fi.Length;

            System.IO.FileStream fs = null;
            System.IO.BinaryReader br = null;

            try
            {
                fs = new System.IO.FileStream(settings.FileName, FileMode.Open, FileAccess.Read);
                br = new System.IO.BinaryReader(fs);

                br.BaseStream.Position = 0;

                MainHeaderSize = Marshal.SizeOf(MainHeader);
                b = new byte[MainHeaderSize];

                br.Read(b, 0, MainHeaderSize);
                MainHeader = (sMainHeader)Serialize.RawDeserialize(b, typeof(sMainHeader));

                if (MainHeader.MainHeaderSignature == 0x12345678)    // if the main header has the correct signature -> valid bcf-File
                {
                    fs.Position = (long)MainHeader.CentralDirectoryOffset;

                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new CentralDirectoryBinder();

                    // Deserialize the central directory from the file and 
                    // assign the reference to the local variable.
                    CentralDirectory = (sCentralDirectory)formatter.Deserialize(fs);

                    byte[] BinaryDataArray = new byte[CentralDirectory.Files[0].CompressedSize];
                    br.BaseStream.Position = (long)CentralDirectory.Files[0].Offset;
                    br.Read(BinaryDataArray, 0, (int)CentralDirectory.Files[0].CompressedSize);

                    CRC crc = new CRC();
                    crc.InitCRC(CRC.CRCCode.CRC_32);
                    uint CalculatedCRC = crc.crctablefast(BinaryDataArray);

                    if (CalculatedCRC == CentralDirectory.Files[0].CRC)
                    {
                        settings.StartAddress = CentralDirectory.Files[0].StartAddress;
                        settings.EncryptionMethod = CentralDirectory.EncryptionMethod;
                        settings.EncryptionKey = CentralDirectory.EncryptionKey;
                    }
                    else
                    {
                        b = null;
                        throw new Exception("CRC Error in " + settings.FileName);
                    }

                    switch (CentralDirectory.CompressionMethod)
                    {
                        case 0: // no compression
                            {
                                b = new byte[CentralDirectory.Files[0].UncompressedSize];
                                Array.Copy(BinaryDataArray, 0, b, 0, CentralDirectory.Files[0].UncompressedSize);
                            }
                            break;
                        case 1: // SixPack compression
                            {
                                b = Pack.UnpackSIX(BinaryDataArray);
                                if (b.Length != CentralDirectory.Files[0].UncompressedSize)
                                {
                                    b = null;
                                    throw new Exception("Error unpacking " + settings.FileName);
                                }
                            }
                            break;
                        default: break;
                    }
                }
                else
                {
                    throw new Exception("invalid file format!");
                }
            }
            finally
            {
                if (br != null) br.Close();
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// A utility function to reverse the order of the character pairs in a string
        /// </summary>
        private static string ReverseString(string str)
        {
            // Reverses the order of two-character pairs; for example, "A1B2C3" becomes "C3B2A1".
            // An odd-length string runs out of range and throws, and an empty string returns
            // empty.
            int i;
            int strLen = str.Length;
            char[] dststr = new char[strLen];

            for (i = 0; i < strLen; i += 2)
            {
                dststr[i] = str[strLen - (i + 2)];
                dststr[i + 1] = str[strLen - (i + 1)];
            }

            string ReverseStr = new string(dststr);
            return ReverseStr;
        }

        #endregion
    }
}
