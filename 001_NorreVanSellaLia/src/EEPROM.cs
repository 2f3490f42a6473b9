/*
 * Moves EEPROM contents between a byte array and the device over an already open
 * FTDICommunication, in chunks of at most 32 bytes starting at settings.StartAddress. Write sends
 * "W" commands and checks the second reply byte. Read sends "G" commands up to settings.EndAddress
 * and turns non-zero codes into text through ErrorMessage. Both print a dot per chunk and a byte
 * total, and rethrow any failure as a plain Exception carrying only the message.
 */
using System;
using System.Collections;

namespace NorreVan.SellaLia
{
	public class EEPROM
	{
		public EEPROM()
		{}

		public static void Write(FTDICommunication FtdiComm, ref byte[] data, sSettings settings)
		{
			byte[] ret_val;
			bool addressRangeEnd = false;
			bool DataEnd = false;
			byte[] write_data;
			int ArrayIndex = 0;
			int dataBytes = 0;
			int writtenBytes = 0;
			int anzBytes = 32;		//default 32
			
			//if size of data buffer is smaller than 32 byte then adopt this value to data size
			if(data.Length < anzBytes)
			{
				anzBytes = data.Length;
			}

			// write_data is reused for every chunk; an empty data array gives a chunk size of 0
			// and one zero-byte "W" write before the loop stops.
			write_data = new byte[anzBytes];
			
			uint address = settings.StartAddress;
			
			try
			{
				while(!DataEnd && !addressRangeEnd) 
				{
					// Example: 70 bytes go out as 32 at index 0, 32 at index 32 and the last 6 at
					// index 64, where ArrayIndex plus dataBytes reaches 70 and ends the loop.
					if((ArrayIndex+anzBytes) <= (data.Length - 1))
					{
						dataBytes = anzBytes;
					}
					else
					{
						dataBytes = data.Length - ArrayIndex ;
					}
					Array.Copy(data, ArrayIndex, write_data, 0, dataBytes);
					
					FtdiComm.Write("W", out ret_val, address, dataBytes, write_data);

					// A non-zero second byte in ret_val aborts the write at this chunk.
					if(ret_val[1] != 0)
						throw new Exception("Error occured during writting EEPROM!");
					System.Console.Write(". ");

					writtenBytes += dataBytes;
					if((ArrayIndex + dataBytes) == data.Length)
					{
						DataEnd = true;
					}
					else
					{
						ArrayIndex += dataBytes;
						address += (uint)dataBytes;
					}
				}
				System.Console.WriteLine(writtenBytes + " Bytes written");
			}
			catch(Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		public static void Read(FTDICommunication FtdiComm, out byte[] data, sSettings settings, BootloaderInfo v)
		{
			bool addressRangeEnd = false;
			bool DataEnd = false;
			
			ArrayList read_data = new ArrayList();

			int anzBytes;	
			int readBytes = 0;
			const int maxBytes = 32;
			
			anzBytes = maxBytes;
			
			uint address = settings.StartAddress;

			try 
			{
				while(!DataEnd && !addressRangeEnd) 
				{
					UInt16 error = FtdiComm.Read("G", address, anzBytes, read_data, 1000);
					if(error != 0)
					{
						throw new Exception(ErrorMessage(error));
					}
					System.Console.Write(". ");
					
					readBytes += anzBytes;

					// EndAddress is exclusive, and the sum is widened to ulong so it cannot wrap
					// near the top of the uint range; e.g. start 0 and end 70 read 32, 32 and then
					// 6 bytes.
					if(((ulong)address + (ulong)anzBytes) >= ((ulong)settings.EndAddress))
					{
						DataEnd = true;
					}
					else
					{
						address += (uint)anzBytes;

						if((settings.EndAddress - address) < maxBytes)
						{
							anzBytes = (int)(settings.EndAddress - address);
						}
						else
						{
							anzBytes = maxBytes;
						}
					}
				}
				data = (byte[])read_data.ToArray(typeof(byte));
				System.Console.WriteLine(readBytes + " Bytes read");
			}
			catch(Exception e)
			{
				throw new Exception(e.Message);
			}
		}
		private static string ErrorMessage(UInt16 code)
		{
			string message = null;

			switch(code)
			{
				case (0x0001):
					message = "Ckecksum Error!";
					break;
				case (0x0003):
					message = "Programming mode isn't set free!";
					break;
				case (0x0004):
					message = "invalid address!";
					break;
				case (0x0005):
					message = "not a page address!";
					break;
				case (0x0006):
					message = "invalid number of Databytes!";
					break;
				case (0x0007):
					message = "write failed!";
					break;
				case (0xfffc):
					message = "No data from FTDI received!";
					break;
				case (0xfffd):
					message = "Acknowledge Byte doesn't match!";
					break;
				case (0xfffe):
					message = "Timeout!";
					break;
				default:
					message = "Unknown error: 0x" + code.ToString("X");
					break;
			}

			return message;
		}
	}
}
