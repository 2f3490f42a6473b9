/*
 * Describes a device's bootloader record as a packed byte layout, so a raw buffer can be marshaled
 * straight into these fields. It also holds plugin settings for the file, address range, FTDI link
 * and encryption. With Pack = 1 there is no padding, so the record is 133 bytes.
 */
using System.Runtime.InteropServices;

namespace NorreVan
{
    /// <summary>
    /// Pack = 1 is required, or the uint after the first byte would be aligned to offset 4 and
    /// shift every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BootloaderInfo
    {
        //Device hardware properties
        public byte BootloaderVersion;
        public uint MicroSignature;
        public ushort BootSize;
        public uint BootStart;
        public byte HardwareID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = sizeof(byte) * 3)]
        public byte[] HardwareVersion;

        //Device strings
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = sizeof(byte) * 18)]
        public byte[] HardwareSerialNumber;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = sizeof(byte) * 16)]
        public byte[] HardwareArticleNumber;

        /// <summary>
        /// The unique ID starts right after the two string blocks, at byte offset 49.
        /// </summary>
        public ulong UniqueID;

        //Firmware properties
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = sizeof(byte) * 3)]
        public byte[] FirmwareVersion;

        /// <summary>
        /// AppSize sits at offset 60, which is 49 plus 8 for UniqueID plus 3 for FirmwareVersion.
        /// </summary>
        public uint AppSize;
        public uint AppStart;
        public ushort ConstSize;
        public uint ConstStart;
        public ushort DataSize;
        public uint DataStart;

        /// <summary>
        /// DataStart ends at offset 80, so DeviceName spans bytes 80 to 111.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = sizeof(byte) * 32)]
        public byte[] DeviceName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = sizeof(byte) * 16)]
        public byte[] ArticleNumber;

        public uint SerialNumber;

        /// <summary>
        /// FirmwareID is the final byte, at offset 132.
        /// </summary>
        public byte FirmwareID;
    }

 
    public struct sSettings  //Settings used by this plugin
    {
        public string FileName;       
        public string FileType;       
        public uint StartAddress;  
        public uint EndAddress;    
        public int FTDIdevice;    
        public int FTDIbaudrate; 
        public byte EncryptionMethod;
        public ushort EncryptionKeyLength;
        public byte EncryptionKey;
    }
}
