using System;
using NorreVan;

namespace NorreVan.SellaLia
{
	/// <summary>
	/// Summary description for GetVersions.
	/// </summary>
	public class GetVersions
	{
		public GetVersions()
		{
		}

        /// <summary>
        /// Maps a signature to the chip's data. An unknown signature returns sCPU as new sCPU()
        /// left it, with Signature not set, so callers must check for that. ATmega16 has 16384
        /// bytes of flash in 128-byte blocks, which is 128 blocks, and 512 bytes of EEPROM.
        /// ATmega32 has 256 such blocks and 1024 bytes of EEPROM.
        /// </summary>
        public static void Get_CPU(uint signature, out sCPU cpu)
        {
            cpu = new sCPU();
            switch (signature)
            {
                case 0x001E9403: //1E9403;:
                    cpu.Signature = signature;
                    cpu.Vendor = "Atmel";
                    cpu.Family = "AVR";
                    cpu.Name = "ATmega16";
                    cpu.FlashSize = 0x4000;
                    cpu.FlashBlockSize = 0x80;
                    cpu.EEPROMSize = 0x200;
                    cpu.LSBfirst = true;

                    break;

                case 0x001E9502: //1E9502;:
                    cpu.Signature = signature;
                    cpu.Vendor = "Atmel";
                    cpu.Family = "AVR";
                    cpu.Name = "ATmega32";
                    cpu.FlashSize = 0x8000;
                    cpu.FlashBlockSize = 0x80;
                    cpu.EEPROMSize = 0x400;
                    cpu.LSBfirst = true;

                    break;
            }
        }

        /// <summary>
        /// Expects a lower-case 'v', a payload and four CRC bytes; a 20-byte message gives a
        /// 15-byte payload. Payload byte 0 selects the layout: 1 uses the old deserializer, while 2
        /// and 3 share the BootloaderInfo layout. A wrong first byte, a bad CRC or any other version throws.
        /// </summary>
        public static void Version(ref Byte[] MessageBytes, out BootloaderInfo v)
        {
            CRC cs;
            cs = new CRC();
            cs.InitCRC(CRC.CRCCode.CRC_32);

            int tempLength = MessageBytes.Length - 1;

            // Calculate the CRC
            uint CheckSum;
            uint CSum2;
            CheckSum = (uint)(MessageBytes[tempLength - 3] << 24) |
                (uint)(MessageBytes[tempLength - 2] << 16) |
                (uint)(MessageBytes[tempLength - 1] << 8) |
                (MessageBytes[tempLength]);
            CSum2 = cs.crctablefast(MessageBytes, 0, tempLength - 4);

            // check the CRC and the correct command string...
            if (MessageBytes[0] == 'v' && (CheckSum == CSum2))
            {
                // Make a new array with just the data in. (Without the commands and CRC)
                byte[] tempMessageBytes = new byte[MessageBytes.Length - 5];
                Array.Copy(MessageBytes, 1, tempMessageBytes, 0, MessageBytes.Length - 5);

                // Check the Bootloader version..
                switch (tempMessageBytes[0])
                {
                    ///////////////////////////////////////////////////////
                    case 1:
                        Console.WriteLine("Bootloader V1 detected");
                        v = Serialize.OldVersionDeserialize(tempMessageBytes);
                        break;

                    ///////////////////////////////////////////////////////
                    case 2:
                        Console.WriteLine("Bootloader V2 detected");
                        v = (BootloaderInfo)Serialize.RawDeserialize(tempMessageBytes, typeof(BootloaderInfo));
                        break;

                    ///////////////////////////////////////////////////////
                    case 3: //resolved bug: Old Version software does not detect new Bootloader with v.o3.xx
                        Console.WriteLine("Bootloader V3 detected");
                        v = (BootloaderInfo)Serialize.RawDeserialize(tempMessageBytes, typeof(BootloaderInfo));
                        break;

                    ///////////////////////////////////////////////////////
                    default:
                        throw new System.Exception("Unsupported BootLoader Version! \nPlease download a newer Version of the Acctiva Flash Software from our website.");
                }

                return;
            }
            else
            {
                throw new System.Exception("GetVersions failed!");
            }
        }
	}
}
