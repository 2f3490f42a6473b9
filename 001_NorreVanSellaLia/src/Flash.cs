using System;

using System.Collections;
using System.Windows.Forms;
using System.Threading;

namespace NorreVan.SellaLia
{
	public class Flash
	{
		public Flash()
		{
		}
		/// <summary>
		/// writes the receveived Data to controller starting at the given address
		/// </summary>
		/// <param name="FtdiComm"></param>
		/// <param name="data"></param>
		/// <param name="settings"></param>
		/// <param name="v"></param>
		/// <param name="cpu"></param>
		public static void Write(FTDICommunication FtdiComm, ref byte[] data, sSettings settings, BootloaderInfo v, sCPU cpu)
		{
			bool finished = false;
            byte[] dataBlock, Receivedata, prog = null;
			int ctrl = 0, length = 0;
			//Counter for debug output 'Anzahl written Bytes'
			int counter = 0, blockcounter=0;
			int blocksize = cpu.FlashBlockSize;
			// One buffer is reused for every block, and the 255 padding overwrites whatever the
			// previous block left in its tail.
			dataBlock = new byte[blocksize];
			uint address = settings.StartAddress;

			try
			{
				while (!finished)
				{
					//Fill datapackage (B-Command) with length of blocksize.
					if ((ctrl + blocksize) <= (data.Length - 1))
					{ length = blocksize; }
					else
					{ length = data.Length - ctrl; }

					// A full block is taken only while at least one byte lies beyond it. With 300
					// bytes and a 128-byte block the lengths are 128, 128, then 44, and the last
					// is padded to 128.
					Array.Copy(data, ctrl, dataBlock, 0, length);

					//the rest of the block is filled with trailing 255 to reach the block size
					for (; length < blocksize; length++)
					{
						dataBlock[length] = 255;
					}

					Receivedata = null;

					//write B command
					FtdiComm.Write("B", out Receivedata, address, length, dataBlock);

					// Status 5 is tested before the general refusal branch, so a misaligned
					// address fails at once instead of being retried through P.
					if (Receivedata[1] == 5)
					{
                        throw new System.Exception("Invalid Address! Startaddress must be an integer multiple by Blocksize of 128 bytes.");
					}
					// On any other refusal ctrl and address stay put, so once P succeeds the loop
					// sends the same block again.
					if (Receivedata[1] != 0)
					{
						// No Programming Mode
                        //set programming mode
                        prog = new byte[2];
                        prog[0] = settings.EncryptionMethod;
                        prog[1] = settings.EncryptionKey;

                        //blockcounter counts the writing attemps, max 3 times
                        //if more than 3 times tried to write, throw exception
                        if ((++blockcounter) > 2)
                        {
                            // blockcounter is reset after each accepted block, so the limit
                            // applies per block. The third refusal of one block ends the write
                            // after two P attempts.
                            throw new System.Exception("Tried programming on address " + address.ToString() + " for 3 times. I`ll give it up now");
                        }

                        Receivedata = null;
                        // P carries the encryption method and key from settings, and a refused P
                        // ends the write at once.
                        FtdiComm.FTDICommand("P", out Receivedata, prog);
                        if (Receivedata[1] != 0)
                        { throw new System.Exception("Error in write flash method (Can`t enter programming mode)."); }
					}
					else
					{
						// Programming Mode enabled
                        Console.Write(". ");
                        //Bytecounter zur erfolgreichen Rückmeldung an Benutzer
                        blockcounter = 0; counter += length;

                        // After padding, length always equals blocksize, so ctrl and address
                        // advance by a whole block and ctrl can pass data.Length. With 300 bytes
                        // ctrl ends at 384, hence the >= test, and counter also counts the
                        // padding, so 384 bytes are reported.
                        ctrl += length;
                        address += (uint) length;

						// check if application/konfig is already written
                        if (ctrl >= data.Length)
						{ finished = true; }
					}

				}
				//update the ui!
                Console.WriteLine(counter + " Bytes written");
			}

			catch (System.Exception e)
			{
				// Only the message survives, so callers get a plain Exception without the original
				// type or stack trace.
				throw new System.Exception(e.Message);
			}
		}

        public static void Write(FTDICommunication FtdiComm, ref byte[] data, sSettings settings, BootloaderInfo v, sCPU cpu, frmSellaLia Form, int cnt)
        {
            byte[] Receivedata;
            bool finished = false;
            byte[] dataBlock;
            int ctrl = 0, length = 0, counter = 0, blockcounter = 0;
            int blocksize = cpu.FlashBlockSize;
            dataBlock = new byte[blocksize];
            uint address = settings.StartAddress;

            Form.progressBar1.Visible = true;
            Form.progressBar1.Value = 0;
            // One step per block plus one, so 300 bytes with 128-byte blocks gives a maximum of 3.
            int ProgressMax=(data.Length / blocksize)+1;
            Form.progressBar1.Maximum = ProgressMax;
            Form.progressBar1.Step = 1;
            try
            {
                while (!finished)
                {
                    //Datenlänge die in die Variable length gehört, wird berechnet
                    if ((ctrl + blocksize) <= (data.Length - 1))
                    { length = blocksize; }
                    else
                    { length = data.Length - ctrl; }

                    //Teil des Bytearray wird auf Byte Array dataBlock kopiert, dataBlock Länge wird mit length angegeben
                    Array.Copy(data, ctrl, dataBlock, 0, length);

                    for (; length < blocksize; length++)
                    {
                        dataBlock[length] = 255;
                    }

                    FtdiComm.Write("B", out Receivedata, address, length, dataBlock);
                    if (Receivedata[1] != 0)
                    {
                        // cnt is incremented before being passed on. The exception below is thrown
                        // even if this call returns normally, so this level never resumes its own
                        // loop.
                        ReadWriteFlash.Write(ref FtdiComm, ref settings, ref v, ref cpu, Form, (cnt = cnt + 1));

                        throw new System.Exception("Rekursiv");
                    }
                    Form.progressBar1.PerformStep();

                    counter += length;
                    if ((ctrl + length) >= data.Length)
                    { finished = true; }
                    else
                    {
                        ctrl += length;
                        address += (uint)length;
                    }
                }
            }
            catch (System.Exception e)
            {
                throw new System.Exception(e.Message);
            }
            finally
            {
                // Runs on success and on failure, so the bar is always reset and hidden.
                Form.progressBar1.Value = 0;
                Form.progressBar1.Visible = false;
            }
        }

		public static void Read(FTDICommunication FtdiComm, out byte[] data, sSettings settings, BootloaderInfo v)
		{

			bool finished = false, cancel = false;
			ArrayList list = new ArrayList();
			int rlength, counter = 0;

			int RLength = 32;
			// Both ends are clamped to the application area from AppStart to AppStart + AppSize,
			// and EndAddress is exclusive.
			if (settings.StartAddress < v.AppStart)
			{ settings.StartAddress = v.AppStart; }
			if (settings.EndAddress > v.AppStart + v.AppSize)
			{ settings.EndAddress = v.AppStart + v.AppSize; }

			//rlength is used for Datalength
			if ((settings.EndAddress - settings.StartAddress) < RLength)
			{ rlength = (int)(settings.EndAddress - settings.StartAddress); }
			else { rlength = RLength; }

			uint address = settings.StartAddress;
			try
			{
				while (!finished && !cancel)
				{
					//Read command: es werden immer bis zu 32 Bytes von der Adresse address gelesen.
                    //Variable 'address' zählt um die Anzahl der gelesenen Bytes weiter.
                    UInt16 errorcode = FtdiComm.Read("D", address, rlength, list, 1000); 
                    if (errorcode != 0)
                    {
                        // Any nonzero code aborts the whole read, and the bytes collected so far
                        // are not returned.
                        throw new System.Exception(ErrorMessage(errorcode));
                    }
                    Console.Write(". ");	//Ausgabe eines . bei 32 gelesenen Bytes
					counter += rlength;		//wird für die Gesamtanzahl der gelesenen Bytes benötigt.
          
					// Up to 32 bytes are read per D command, the last one shorter. 80 bytes from
					// StartAddress are read as 32, 32 and 16.
					if ((address + rlength) < settings.EndAddress)
					{
						address += (uint)rlength;
						if ((settings.EndAddress-address) < RLength)
						{ rlength = (int)(settings.EndAddress - address); } //Wenn letzter Zugriff auf Addresse kommt der weniger als Blockgröße hat: übernehme diesen Wert
						else { rlength = RLength; }

					}
					else
					{ finished = true; } // cancel the loop, nothing will be processed further on.
				}
				// list is passed to every Read call, and ToArray(typeof(byte)) throws
				// InvalidCastException unless all its elements are boxed bytes.
				data = (byte[])list.ToArray(typeof(byte));
                Console.WriteLine(counter + " Bytes read");
			}
			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
		}

		public static void ClearPage(FTDICommunication FtdiComm, sSettings settings, BootloaderInfo v, sCPU cpu, uint adr)
		{
			int ctrl = 0;
			int blocksize;
			byte[] Receivedata = null;
			blocksize = cpu.FlashBlockSize;
			byte[] dataBlock = new byte[blocksize];
			// After this loop ctrl equals blocksize and is reused as the byte count for B.
			for (; ctrl < blocksize; ctrl++)
			{
				dataBlock[ctrl] = 255;
			}
			try
			{
				//schreibe mit Write-Flash-Befehl (0x42 - "B") leere Page mit Anzahl von Befehlsbytes ctrl
				FtdiComm.Write("B", out Receivedata, adr, ctrl, dataBlock);

				// On refusal the sequence is L, then P with both bytes 0, then one more B. Only
				// the status of that last B is checked.
				if (Receivedata[1] != 0) 
                { 
                    Console.WriteLine("Write Last Page, Anzahl Daten: " + Receivedata.Length); 
                    FtdiComm.FTDICommand("L", out Receivedata);
                    byte[] prog = new byte[2];
                    prog[0] = 0;
                    prog[1] = 0;
                    FtdiComm.FTDICommand("P", out Receivedata, prog);
                    FtdiComm.Write("B", out Receivedata, adr, ctrl, dataBlock);
                    if (Receivedata[1] != 0)
                    { throw new System.Exception("Error occured during writting the last page!"); }
                }

			}
			catch (System.Exception e)
			{

				throw new System.Exception(e.Message);
			}
		}


		/// <summary>
		/// Liest die letzte Page aus.
		/// </summary>
		/// <param name="FtdiComm"></param>
		/// <param name="data"></param>
		/// <param name="settings"></param>
		public static void ReadLastPage(FTDICommunication FtdiComm, out byte[] data, sSettings settings)
		{
			bool finished = false, cancel = false;
			ArrayList list = new ArrayList();
			int rlength, counter = 0;

			int RLength = 32;			//RLength ist die Datenlenge
			// 0x6E80 up to the exclusive end 0x6F00 is 128 bytes, read as four 32-byte chunks.
			uint address = 0x6E80;

			settings.EndAddress = 0x6F00;
			rlength = RLength;

			try
			{
				while (!finished && !cancel)
				{
		            UInt16 errorcode = FtdiComm.Read("D", address, rlength, list, 1000);
                    if (errorcode != 0)
                    {
                        throw new System.Exception(ErrorMessage(errorcode));
                    }  
                    Console.Write(". ");
					counter += rlength;

					if ((address + rlength) < settings.EndAddress)
					{
						address += (uint)rlength;
						if ((settings.EndAddress - address) < RLength) //RLength == 32
{ rlength = (int)(settings.EndAddress - address); }
						else { rlength = RLength; }
					}
					else
					{ finished = true; }
				}
				data = (byte[])list.ToArray(typeof(byte));
			}
			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
		}

		public static void WriteTestKonfig(FTDICommunication FtdiComm, ref byte[] data, sSettings settings, BootloaderInfo v, sCPU cpu)
		{
			bool finished = false;
			byte[] dataBlock, Receivedata, progCMD;
			int ctrl = 0, length = 0, counter = 0;
			int blocksize = cpu.FlashBlockSize;
			dataBlock = new byte[blocksize];
			uint address = settings.StartAddress;

			try
			{
				while (!finished)
				{
					//Fill datapackage (B-Command) with length of blocksize.
					if ((ctrl + blocksize) <= (data.Length - 1))
					{ length = blocksize; }

					else
					{ length = data.Length - ctrl; }

					Array.Copy(data, ctrl, dataBlock, 0, length);

					//the rest of the block is filled with trailing 255 to reach the block size
					for (; length < blocksize; length++)
					{
						dataBlock[length] = 255;
					}

					Receivedata = null;
					//write B command
					FtdiComm.Write("B", out Receivedata, address, length, dataBlock);

					// For file types other than hex and bin a refused block ends the write.
					if (Receivedata[1] != 0)
					{
						// No Programming Mode
						if (settings.FileType == "hex" || settings.FileType == "bin")
						{
							//set programming mode
							progCMD = new byte[2];
							progCMD[0] = settings.EncryptionMethod;
							progCMD[1] = settings.EncryptionKey;

							//Receivedata= get response byte from command
							Receivedata = null;
							FtdiComm.FTDICommand("P", out Receivedata, progCMD);

							// Only one retry per block is made, and if the resent block is refused
							// too, the write ends.
							if (Receivedata[1] == 0)
							{ // Programming Mode = 0
								Receivedata = null;
								FtdiComm.Write("B", out Receivedata, address, length, dataBlock);

								if (Receivedata[1] != 0)
								{ // No Programming Mode (again)
									throw new System.Exception("Error in write flash method");
								}
								Console.Write(". 2-ter Versuch page auf Adresse: {0}", address.ToString());
								counter += length;


								if (ctrl + length >= data.Length)
								{ finished = true; }
								else
								{
									ctrl += length;
									address += (uint)length;
								}
							}
							else
							{
								throw new System.Exception("Error in write flash method.");
							}
						}
						else
						{
							throw new System.Exception("Error in write flash method");
						}
					}
					else
					{

						Console.Write(". 1-ter Versuch page auf Adresse: {0} ", address.ToString());
						counter += length;
						// check if application/konfig is already written
						if (ctrl + length >= data.Length)
						{ finished = true; }
						else
						{
							ctrl += length;
							address += (uint)length;
						}
					}
				}
                Console.WriteLine(counter + " Bytes written");
			}

			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
		}

		public static void ReadKonfig(FTDICommunication FtdiComm, out byte[] data, sSettings settings)
		{

			bool finished = false;
			ArrayList list = new ArrayList();
			int rlength, counter = 0;

			int RLength = 32;			//RLength ist die Datenlenge
			uint address = 0x6F00;

			// EndAddress is exclusive, so 0x6F00 to 0x6FFE is read, which is 255 bytes as seven
			// 32-byte chunks and a final 31.
			settings.EndAddress = 0x6FFF;
			rlength = RLength;

			try
			{
				while (!finished)
				{
					UInt16 errorcode = FtdiComm.Read("D", address, rlength, list, 1000);
                    if (errorcode != 0)
                    {
                        throw new System.Exception(ErrorMessage(errorcode));
                    }   
					Console.Write(". ");
					counter += rlength;

					if ((address + rlength) < settings.EndAddress)
					{
						address += (uint)rlength;
						if ((settings.EndAddress - address) < RLength) //RLength == 32
						{ rlength = (int)(settings.EndAddress - address); }
						else { rlength = RLength; }
					}
					else
					{ finished = true; }
				}
				data = (byte[])list.ToArray(typeof(byte));
			}
			catch (System.Exception e)
			{
				throw new System.Exception(e.Message);
			}
		}

        private static string ErrorMessage(UInt16 code)
        {
            string msg = null;
            switch (code)
            {
                case 0x0001:
                    msg = "Checksum Error!";
                    break;
                case 0x0002:
                    msg = "Version not checked!";
                    break;
                case 0x0003:
                    msg = "Programming mode isn't set free!";
                    break;
                case 0x0004:
                    msg = "invalid address!";
                    break;
                case 0x0005:
                    msg = "not a page address!";
                    break;
                case 0x0006:
                    msg = "invalid number of Databytes!";
                    break;
                case 0x0007:
                    msg = "write failed!";
                    break;
                case 0xFffc:
                    msg = "No data from FTDI received!";
                    break;
                case 0xFffd:
                    msg = "Acknowledge Byte doesn't match!";
                    break;
                case 0xFffe:
                    msg = "Timeout!";
                    break;
                default:
                    // Unlisted codes are shown in hex, so code 8 gives "Unknown error: 0x8".
                    msg = "Unknown error: 0x" + code.ToString("X");
                    break;
            }
            return msg;
        }

	}
}
