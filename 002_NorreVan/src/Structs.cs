using System;
using System.Runtime.InteropServices;

namespace NorreVan
{
    /// <summary>
    /// Stored as a byte in the central directory. FileReader unpacks only none and SixPack.
    /// </summary>
    internal enum CompressionMethod : byte
    {
        none    = 0,
        SixPack = 1,
        ZIP     = 2,
        RAR     = 3,
    }

    internal enum ReleaseType : byte
    {
        Official = 0,
        Beta     = 1,
        Internal = 2,
    }

    internal enum EncryptionMethod : byte
    {
        none    = 0,
        Arcfour = 1,
        AES     = 2,
    }

    /// <summary>
    /// Stored with BinaryFormatter, so the field names and types are part of the .bcf format. The
    /// binder in FileReader accepts only this struct, sFile and the sFile array.
    /// </summary>
    [Serializable()]
    public struct sCentralDirectory
    {
        public string DeviceName;
        /// <summary>
        /// used for xplorer and 10k projects, as there are e.g. two pcb's for xplorer
        /// </summary>
        public string PartNumber;
        public uint SerialNumber;
        /// <summary>
        /// the hardware modification number
        /// </summary>
        public byte PcbID;
        public string PcbVersion;
        public byte FirmwareID;
        public string FirmwareVersion;
        public byte BootloaderVersion;
        /// <summary>
        /// Bit field, each bit tells if something has been modified e.g. firmware, SDlibrary or whatsoever
        /// <para> e.g. Lowest Bit = 1: Firmware modified</para>
        /// </summary>
        public uint BitFlag;
        public sFile[] Files;
        public byte ReleaseType;
        public byte CompressionMethod;
        public byte EncryptionMethod;
        public ushort EncryptionKeyLength;
        public byte EncryptionKey;
    }

    public struct sCPU
    {
        public string Vendor;
        public string Family;
        public string Name;
        public uint Signature;
        public uint FlashSize;
        public ushort FlashBlockSize;
        public uint EEPROMSize;
        public bool LSBfirst;
    }

    public struct sFTDIDeviceDescription
    {
        public int DeviceNr;
        public string DeviceName;
        public string SerialNumber;
    }

    /// <summary>
    /// data of one file in the backup archive
    /// </summary>
    [Serializable()]
    public struct sFile
    {
        /// <summary>
        /// filename without directory
        /// </summary>
        public string FileName;
        /// <summary>
        /// Copied into the settings as the start address once the CRC matches.
        /// </summary>
        public uint StartAddress;
        /// <summary>
        /// original size in bytes
        /// </summary>
        public uint UncompressedSize;
        /// <summary>
        /// size of packed data bytes
        /// </summary>
        public uint CompressedSize;
        /// <summary>
        /// offset in the archive
        /// </summary>
        public uint Offset;
        /// <summary>
        /// Cyclic Redundancy Code
        /// </summary>
        public uint CRC;
    }

    /// <summary>
    /// Intel HEX format and struct for directly parsing Intel HEX files and strings
    /// </summary>
    public struct sHexRecord
    {
        /// <summary>
        /// string of one record line
        /// </summary>
        public string String;
        /// <summary>
        /// line of the input file
        /// </summary>
        public uint Line;
        /// <summary>
        /// number of data bytes in this line
        /// </summary>
        public byte NumberOfDataBytes;
        /// <summary>
        /// address of the firmware component represented by the remaining data in this line
        /// </summary>
        public ushort StartAddress;
        /// <summary>
        /// type of this entry.
        /// </summary>
        public byte RecordType;
        /// <summary>
        /// data bytes of this entry
        /// </summary>
        public byte[] DataBytes;
        /// <summary>
        /// checksum of this entry
        /// </summary>
        public byte Checksum;
    }
    
    /// <summary>
    /// Read as raw bytes from the start of a .bcf file, so any field change alters the file format.
    /// ByValTStr with SizeConst 4 keeps at most 3 characters plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct sMainHeader
    {
        public uint MainHeaderSignature;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string VersionMadeBy;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string VersionNeededToExtract;
        public ushort NumberOfEntries;
        public ulong CentralDirectoryOffset;
    }
}
