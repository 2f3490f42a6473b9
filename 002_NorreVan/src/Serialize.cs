/*
 * Converts between managed structs and their raw marshaled bytes through a temporary unmanaged
 * buffer, and decodes a fixed byte layout into a BootloaderInfo. RawSerialize and RawDeserialize
 * mirror each other, so bytes from one rebuild the struct through the other, and FileReader uses
 * RawDeserialize for the container header. OldVersionDeserialize walks the layout with a running
 * offset and reads its explicit multi-byte fields low byte first.
 */
using System;

using System.Runtime.InteropServices;

namespace NorreVan
{
    public class Serialize
    {
        public static byte[] RawSerialize(object anything)
        {
            // The size comes from the marshaled layout, which can differ from the managed size.
            int rawsize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);

            // Passes false because the buffer is newly allocated and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(anything, buffer, false);

            byte[] rawdatas = new byte[rawsize];

            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
            return rawdatas;
        }

        public static object RawDeserialize(byte[] rawdatas, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            // Returns null when the array is shorter than the marshaled size. Any bytes beyond
            // that size are ignored.
            if (rawsize > rawdatas.Length)
                return null;
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);

            Marshal.Copy(rawdatas, 0, buffer, rawsize);
            object retobj =  Marshal.PtrToStructure(buffer, anytype);

            Marshal.FreeHGlobal(buffer);

            return retobj;
        }

        /// <summary>
        /// this is kept for older versions
        /// </summary>
        public static BootloaderInfo OldVersionDeserialize(byte[] rawdatas)
        {
            // Reads bytes at offsets 0 to 128, with FirmwareID as the last byte at offset 128. A
            // shorter array throws IndexOutOfRangeException.
            uint i = 0;
            int ptr = 0;

            byte[] temp = new byte[8];
            BootloaderInfo v = new BootloaderInfo();

            v.BootSize = 0;
            v.BootStart = 0;
            v.AppSize = 0;
            v.AppStart = 0;
            v.ConstSize = 0;
            v.ConstStart = 0;
            v.DataSize = 0;
            v.DataStart = 0;

            ptr = 0;
            v.BootloaderVersion = rawdatas[ptr];
            ptr++;

            v.MicroSignature = 0;
            for (i = 0; i < 4; i++)
                temp[i] = rawdatas[ptr + i];
            // Goes through RawDeserialize, so these four bytes are read in the machine's byte
            // order rather than by the explicit low-byte-first loops below.
            v.MicroSignature = (uint)RawDeserialize(temp, typeof(uint));
            ptr += 4;

            for (i = 0; i < 2; i++)
            {
                // Little-endian: the bytes 0x34 and 0x12 give 0x0034 + 0x1200 = 0x1234.
                v.BootSize = (ushort)(v.BootSize + ((rawdatas[ptr + i]) << (8 * (int)i)));
            }
            ptr += 2;

            for (i = 0; i < 4; i++)
            {
                v.BootStart = v.BootStart + (((uint)rawdatas[ptr + i]) << (8 * (int)i));
            }
            ptr += 4;

            v.HardwareID = rawdatas[ptr]; // 1 byte
            ptr++;

            v.HardwareVersion = new byte[3];
            for (i = 0; i < 3; i++)
                v.HardwareVersion[i] = rawdatas[ptr + i];
            ptr += 3;

            v.HardwareSerialNumber = new byte[14];
            for (i = 0; i < 14; i++)
                v.HardwareSerialNumber[i] = rawdatas[ptr + i]; // HardwareSerialNumber
            ptr += 14;

            v.HardwareArticleNumber = new byte[16];
            for (i = 0; i < 16; i++)
                v.HardwareArticleNumber[i] = rawdatas[ptr + i]; // Article Number
            ptr += 16;

            for (i = 0; i < 8; i++)
                temp[i] = rawdatas[ptr + i];
            // temp is 8 bytes long, which is enough for this ulong; for the uint above, only its
            // first 4 bytes were used.
            v.UniqueID = (ulong)RawDeserialize(temp, typeof(ulong));
            ptr += 8;

            v.FirmwareVersion = new byte[3];
            for (i = 0; i < 3; i++)
                v.FirmwareVersion[i] = rawdatas[ptr + i];
            ptr += 3;

            for (i = 0; i < 4; i++)
            {
                v.AppSize = v.AppSize + (((uint)rawdatas[ptr + i]) << (8 * (int)i));
            }
            ptr += 4;

            for (i = 0; i < 4; i++)
            {
                v.AppStart = v.AppStart + (((uint)rawdatas[ptr + i]) << (8 * (int)i));
            }
            ptr += 4;

            for (i = 0; i < 2; i++)
            {
                v.ConstSize = (ushort)(v.ConstSize + ((rawdatas[ptr + i]) << (8 * (int)i)));
            }
            ptr += 2;

            for (i = 0; i < 4; i++)
            {
                v.ConstStart = v.ConstStart + (((uint)rawdatas[ptr + i]) << (8 * (int)i));
            }
            ptr += 4;

            for (i = 0; i < 2; i++)
            {
                v.DataSize = (ushort)(v.DataSize + ((rawdatas[ptr + i]) << (8 * (int)i)));

            }
            ptr += 2;

            for (i = 0; i < 4; i++)
            {
                v.DataStart = v.DataStart + (((uint)rawdatas[ptr + i]) << (8 * (int)i));
            }
            ptr += 4;

            v.DeviceName = new byte[32];
            for (i = 0; i < 32; i++)
                v.DeviceName[i] = rawdatas[ptr + i];
            ptr += 32;

            v.ArticleNumber = new byte[16];
            for (i = 0; i < 16; i++)
                v.ArticleNumber[i] = rawdatas[ptr + i];
            ptr += 16;



            v.SerialNumber = 0;
            for (i = 0; i < 4; i++)
            {
                v.SerialNumber = v.SerialNumber + (((uint)rawdatas[ptr + i]) << (8 * (int)i));
            }
            ptr += 4;

            v.FirmwareID = rawdatas[ptr];

            return (v);
        }
    }
}
