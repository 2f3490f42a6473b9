/*
 * Runs the program either as a GUI or as a command-line tool for connected FTDI devices. Main
 * holds a named mutex so only the first running copy acts, reads a privilege mask from the dongle,
 * and lets CheckArgs either open frmSellaLia or set the shared Action and mySettings. For a
 * command-line action it then walks every found device through the bootloader to fill V, asks
 * SelectDevice for one, and dispatches Action to showInfo or the flash and EEPROM routines. These
 * steps share static fields, so CheckPrivileges must run before CheckArgs, and discovery before
 * SelectDevice, GetFileName and showInfo.
 */
namespace NorreVan.SellaLia
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

    using Torvavel.Common.Library.Zenlatro.FTDI;
    using WibuKeyLib;
	
	internal class SellaLia
	{

        
		/*
		 * this class runs SellaLia.exe in command line mode.
		 * - -i ==> displaying device information
		 * - if SellaLia.exe will be started without commandline arguments, the Graphical User Interface will be started 
		 * - execution of -wf, -we, -rf or -re will check the security protection device (dongle)
		 */
		
		//import functions from user32.dll library to control main console window
		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		private const int SW_MINIMIZE = 6;
		private const int SW_MAXIMIZE = 3;
		private const int SW_RESTORE = 9;
		private const int SW_HIDE = 0;
        
		/// <summary>
		/// Set only by -r; makes showInfo also save its text as &lt;serial&gt;.txt in the startup
		/// folder.
		/// </summary>
		static bool report = false;
		/// <summary>
		/// Chosen by CheckArgs and switched on in Main; a null or unmatched value reaches the
		/// default branch there.
		/// </summary>
		static private string Action = null;
		/// <summary>
		/// Command lines with more arguments are rejected by CheckArgs without any message.
		/// </summary>
		public const int maxArgs = 6;
		/// <summary>
		/// A dongle entry counts only when its firm and user codes equal these two constants.
		/// </summary>
		public const int TorvavelFirmCode = 1476;
		public const int SellaLiaUserCode = 2048;
		/// <summary>
		/// Bits tested against the dongle mask by CheckArgs and showHelp; showInfo shows its extra
		/// lines only when the mask is exactly 0xff.
		/// </summary>
		public const UInt16 SuperuserPrivileges = 0xff;
		public const UInt16 WrRawPrivileges = 0x80;
		public const UInt16 WrFlashPrivileges = 0x40;
		public const UInt16 RdFlashPrivileges = 0x20;
		public const UInt16 WrEEPROMPrivileges = 0x10;
		public const UInt16 RdEEPROMPrivileges = 0x08;
		public const UInt16 WrInternalPrivileges = 0x02;
		public const UInt16 WrBetaPrivileges = 0x01;
		/// <summary>
		/// Set once in Main from CheckPrivileges; 0 when no matching dongle entry is found or the
		/// dongle query throws.
		/// </summary>
		static UInt16 UserPrivileges = 0;
		/// <summary>
		/// V is sized to FTDIDeviceList and filled at the same indexes, so one index from
		/// SelectDevice addresses both.
		/// </summary>
		public static sFTDIDeviceDescription[] FTDIDeviceList;
		public static BootloaderInfo[] V;
		public static sCPU CPU;
		/// <summary>
		/// Carries device number, file name, file type and start address from CheckArgs and Main
		/// into the flash and EEPROM routines.
		/// </summary>
		public static sSettings mySettings;
		public static sCentralDirectory CentralDirectory;
		public static frmSellaLia Form;
      
		//this function tracks state if more than one instance of the program has been created
		private static System.Threading.Mutex singleInstanceMutex = null;
		/// <summary>
		/// True only when this process created the named mutex; the static reference keeps the
		/// mutex alive, so the name stays taken while the process runs.
		/// </summary>
		private static bool isFirstInstance;
		/// <summary>
		/// Creates or opens a system-wide mutex with this name and records whether it was new. A
		/// null or empty name throws ArgumentNullException, and a constructor failure is wrapped in
		/// ApplicationException with the cause as InnerException.
		/// </summary>
		public static void SingleInstanceTracker(string name)
		{
			if(name == null || name == "")
			{
				throw new ArgumentNullException("name", "name cannot be null or empty.");
			}

			try
			{
				singleInstanceMutex = new System.Threading.Mutex(true, name, out isFirstInstance);
			}
			catch(Exception ex)
			{
				throw new System.ApplicationException("Failed to instantiate a new SingleInstanceTracker object. See InnerException for more details.", ex);
			}
		}
		
		public static int anzahlBefehlszeilenArgumente;
		[STAThread]
		static int Main(string[] args)
		{

			string extension = "";
          
			// The product name is the mutex name, so a second copy of the product finds it
			// existing and Main returns 0 without doing anything.
			SingleInstanceTracker(System.Windows.Forms.Application.ProductName);
          
			if(isFirstInstance)
			{
				IntPtr fh;
				//getting windows handle
				fh = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

				if(args.Length >= 1)
				{
					// The extension is everything after the last dot; with no dot LastIndexOf
					// gives -1, so the whole argument is taken, e.g. "fw.bcf" gives "bcf" and "-i"
					// gives "-i".
					int startIndx = args[0].LastIndexOf(".") + 1;
					extension = args[0].Substring(startIndx, args[0].Length - startIndx);
				}

				//if the Graphical User Interface will be started then hide the console window
				if(args.Length == 0 || (args.Length==1 && extension=="bcf"))
				{
					// These are the two cases in which CheckArgs opens the form; the test is
					// case-sensitive, so a ".BCF" file keeps the console visible.
					ShowWindow(fh, SW_HIDE);
				}
				anzahlBefehlszeilenArgumente = args.Length;
				byte[] data = null;

				// Needed before CheckArgs, which refuses each read or write flag whose privilege
				// bit is missing.
				UserPrivileges = CheckPrivileges();

				//check command line arguments
				if(CheckArgs(args, UserPrivileges))
				{
					int SelectedFTDIDevice = 0;
					int counter = 0;

					ConsolenHeader();
					FTDICommunication FtdiComm = null;

					try
					{
						//find all connected devices
						FTDICommunication.FindFTDIDevices(out FTDIDeviceList);

						V = new BootloaderInfo[FTDIDeviceList.Length];

						// Each device gets its own connection, is put into the bootloader with
						// "E", has its version block read with "V", and is disposed before the
						// next one.
						for(; counter < FTDIDeviceList.Length; counter++)
						{
							FtdiComm = new FTDICommunication(FTDIDeviceList[counter].DeviceNr);

							FtdiComm.FTDICommand("E", out data);	//enter bootloader
							// A missing reply is retried once after three seconds; a second
							// failure throws, which skips any action and is printed by the catch
							// below.
							if(data == null)
							{
								System.Threading.Thread.Sleep(3000);
								FtdiComm.FTDICommand("E", out data);	//enter bootloader
								if(data == null)
								{
									throw new Exception("Enter Bootloader failed. \nPlease connect the USB connection a second time \nand check the electrical power supply.");
								}
							}
							
							FtdiComm.FTDICommand("V", out data);		//get version register
							if(data == null)
							{
								throw new Exception("Couldn't read device version!. \nPlease connect the USB connection a second time");
							}
							GetVersions.Version(ref data, out V[counter]);
						
							// Version 1 and 2 devices get "L" then "X", and version 3 devices only
							// "X". When the first firmware version byte is 0xFF, or for other
							// bootloader versions, the device stays in the bootloader.
							if(V[counter].BootloaderVersion == 1 || (V[counter].BootloaderVersion == 2 && V[counter].FirmwareVersion[0] != 0xFF))
							{
								FtdiComm.FTDICommand("L", out data);	//leave programming mode
								FtdiComm.FTDICommand("X", out data);	//leave bootloader
							}else if(V[counter].BootloaderVersion == 3 && V[counter].FirmwareVersion[0] != 0xFF)
							{
								FtdiComm.FTDICommand("X", out data);	//leave bootloader
							}
							
							//dispose the device connection
							FtdiComm.Dispose();
						}


						if(FTDIDeviceList.Length == 0)
						{
							throw new Exception("No device connected or missing hardware driver!");
						}


						//-i, -r, -wf, -rf, -we, -re => more than one device found select needed
						//with -help no device selection is needed
						SelectedFTDIDevice = SelectDevice();
						
						// Always true here because an empty list has already thrown; the chosen
						// device number and its CPU description become shared state for the
						// actions.
						if(FTDIDeviceList.Length > 0)
						{
							mySettings.FTDIdevice = FTDIDeviceList[SelectedFTDIDevice].DeviceNr;
							GetVersions.Get_CPU(V[SelectedFTDIDevice].MicroSignature, out CPU);
						}


						// -i and -r both print device information and differ only in the report
						// flag set by CheckArgs; the write actions rely on file name, type and
						// address already stored in mySettings.
						switch(Action)
						{
							case "-i":
								showInfo(SelectedFTDIDevice);
								break;
							case "-r":
								showInfo(SelectedFTDIDevice);
								break;
							case "-wf":
								FtdiComm = new FTDICommunication(mySettings.FTDIdevice);

								ReadWriteFlash.Write(ref FtdiComm, ref mySettings, ref V[SelectedFTDIDevice], ref CPU);
								break;
							case "-rf":
								Boolean dirExist = false;

								// With exactly two arguments the second must be an existing
								// folder, else nothing is read; with any other count the file goes
								// to the startup folder. E.g. folder out and firmware 1,2,3 give
								// out\SellaLiaVersion_1_2_3_F.bin.
								if(args.Length == 2)
								{
									DirectoryInfo di2 = new DirectoryInfo(args[1]);

									if(di2.Exists)
									{
										mySettings.FileName = args[1] + "\\" + GetFileName('F', SelectedFTDIDevice);
										dirExist = true;
									}
									else
									{
										System.Console.WriteLine("The selected directory doesn't exist!");
										dirExist = false;
									}
								}
								else
								{
									mySettings.FileName = System.Windows.Forms.Application.StartupPath + "\\" + GetFileName('F', SelectedFTDIDevice);
									dirExist = true;
								}

								if(dirExist)
								{
									System.Console.WriteLine("File gets written into " + mySettings.FileName);
									FtdiComm = new FTDICommunication(mySettings.FTDIdevice);

									ReadWriteFlash.Read(ref FtdiComm, ref mySettings, ref V[SelectedFTDIDevice]);
								}
								
								break;

							case "-we":
								FtdiComm = new FTDICommunication(mySettings.FTDIdevice);

								ReadWriteEeprom.Write(ref FtdiComm, ref mySettings, ref V[SelectedFTDIDevice]);
								break;
							case "-re":
								Boolean dirExist2 = false;

								if(args.Length == 2)
								{
									DirectoryInfo di = new DirectoryInfo(args[1]);

									if(di.Exists)
									{
										mySettings.FileName = args[1] + "\\" + GetFileName('E', SelectedFTDIDevice);
										dirExist2 = true;
									}
									else
									{
										System.Console.WriteLine("The selected directory doesn't exist!");
										dirExist2 = false;
									}
								}
								else
								{
									// Only the default location adds the serial number. Example:
									// serial 1234 and firmware 1,2,3 give
									// "SerialNr_1234_SellaLiaVersion_1_2_3_E.bin".
									mySettings.FileName = System.Windows.Forms.Application.StartupPath + "\\SerialNr_" + V[SelectedFTDIDevice].SerialNumber.ToString() + "_" + GetFileName('E', SelectedFTDIDevice);
									dirExist2 = true;
								}

								if(dirExist2)
								{
									System.Console.WriteLine("File gets written into " + mySettings.FileName);
									FtdiComm = new FTDICommunication(mySettings.FTDIdevice);

									ReadWriteEeprom.Read(ref FtdiComm, ref mySettings, ref V[SelectedFTDIDevice]);
								}

								break;
							default:
								System.Console.WriteLine("invalid arguments. Nothing to do. => boring");
								break;
						}
					}
					catch(Exception ex)
					{
						// Every failure from discovery to the chosen action is only printed; the
						// exit code stays 0.
						System.Console.WriteLine(ex.Message);
					}
					finally
					{
						if(FtdiComm != null)
							FtdiComm.Dispose();
					}
				}
				else
				{
					// Only -help acts here; the GUI cases already ran inside CheckArgs and the
					// other rejections were handled there.
					switch(Action)
					{
						case "-help":
							showHelp();
							break;
					}
				}
			}
			// The exit code is 0 on every path, including errors and a second running copy.
			return 0;
		}

		private static void ConsolenHeader()
		{
			System.Console.WriteLine("");
			System.Console.WriteLine("============================================");
			System.Console.WriteLine("       Example Charging Systems Ltd");
			System.Console.WriteLine("       ----------------------------");
			System.Console.WriteLine("");
			System.Console.WriteLine("   Firmware-Update VAS 5903 / VAS 5905");
			System.Console.WriteLine("");
			System.Console.WriteLine("   Last change:\t\t2007-11-21 10:39");
			System.Console.WriteLine("   Product version:\t" + System.Windows.Forms.Application.ProductVersion);
			System.Console.WriteLine("============================================");
		}

		/// <summary>
		/// Returns true only when Main should open the devices and run Action. False covers the GUI
		/// cases, which run modally inside this call, -help, and every rejected argument list.
		/// Along the way it stores Action and the file name, type and start address in mySettings.
		/// Any exception is shown in a message box and gives false.
		/// </summary>
		private static bool CheckArgs(string[] args, UInt16 privileges)
		{
			bool retVal = false;
			
			try
			{
				retVal = true;
				if(args.Length == 0)
				{
					// ShowDialog blocks until the form closes, so the whole GUI session runs
					// inside this call and Main then ends.
					Form = new frmSellaLia();
					Form.ShowDialog();
					retVal = false;
				}
				else if(args[0]=="-rf_k")
				{
					Action = "-rf_konfig";
				}
				else if(((args.Length == 1) && (args[0] == "-?" || args[0] == "-help")))
				{
					Action = "-help";
					retVal = false;
				}
				else if(args.Length == 1 && args[0][0] != '-')
				{
					// A single argument not starting with '-' is treated as a file to open in the
					// GUI, but only if it exists and its extension is exactly "bcf".
					mySettings.FileName = args[0];
					FileInfo FileExist = new FileInfo(mySettings.FileName);
					if(FileExist.Exists)
					{
						int startIndx = mySettings.FileName.LastIndexOf(".") + 1;
						mySettings.FileType = mySettings.FileName.Substring(startIndx, mySettings.FileName.Length - startIndx);
						if(mySettings.FileType == "bcf")
						{
							Form = new frmSellaLia();
							Form.ShowDialog();
							retVal = false;
						}
						else
						{
							System.Console.WriteLine("The entered file isn't a *.bcf - file.");
							retVal = false;
						}
					}
					else
					{
						System.Console.WriteLine("The file doesn't exist or a wrong directory was selected!");
						retVal = false;
					}
				}
				else if(args.Length <= maxArgs)
				{
            		// Arguments are read left to right until one is rejected; each accepted flag
            		// overwrites Action, so the last one wins, e.g. "-i -r" runs -r.
            		for(int i=0;i < args.Length && retVal != false;i++)
				   	{
				   		if(args[i] == "-wf" || args[i] == "-we" || args[i] == "-rf" || args[i] == "-re")
						{
							// Each read or write flag needs its own bit, e.g. a mask of 0x48
							// allows -wf and -re but turns down -rf and -we with the dongle
							// message.
							if((args[i] == "-wf") && (privileges & WrFlashPrivileges) != 0 || 
								(args[i] == "-we") && (privileges & WrEEPROMPrivileges) != 0 || 
								(args[i] == "-rf") && (privileges & RdFlashPrivileges) != 0 || 
								((args[i] == "-re") || (args[i] == "-re")) && (privileges & RdEEPROMPrivileges) != 0)
							{
								Action = args[i];

								if(i < (args.Length - 1))
								{
									// A following argument without a leading '-' is taken as the
									// file or folder name; for -rf and -re, adding args.Length to
									// i ends the scan.
									if(args[i+1][0] != '-')
									{
										mySettings.FileName = args[i+1];
										if(args[i] == "-wf" || args[i] == "-we")
										{
											FileInfo FileExist = new FileInfo(mySettings.FileName);
											if(FileExist.Exists)
											{
												int startIndx = mySettings.FileName.LastIndexOf(".") + 1;
												mySettings.FileType = mySettings.FileName.Substring(startIndx,mySettings.FileName.Length - startIndx);
												// Writing needs an existing .bin or .hex file and
												// also the 0x80 raw-write bit; without that bit the
												// line is rejected with no message.
												if(mySettings.FileType == "bin" || mySettings.FileType == "hex")
												{
													if((privileges & WrRawPrivileges) != 0)
													{
														if(mySettings.FileType == "bin")
														{
															// A .bin file must be followed by -a and a number
															// parsed with UInt32.Parse, e.g. "-wf fw.bin -a
															// 4096" sets StartAddress to 4096 and skips the
															// three used arguments. A bad number throws into the
															// message-box catch.
															if((args.Length - (i + 4)) >= 0 && args[i+2] == "-a")
															{
																mySettings.StartAddress = System.UInt32.Parse(args[i+3], null);
																Action = args[i];
																i += 3;
															}
															else
															{
																System.Console.WriteLine("The entered command isn't correct! \n-wf <input file> -a <start address>");
																retVal = false;
															}
														}
														else if(mySettings.FileType == "hex")
														{
															// For .hex only the file name is skipped, and
															// StartAddress keeps its current value.
															i++;
														}
													}
													else
													{
														retVal = false;
													}
												}else
												{
													System.Console.WriteLine("File isn't a *.hex or *.bin file");
													retVal = false;
												}
											}else
											{
												System.Console.WriteLine("File doesn't exist!");
												retVal = false;
											}
										}
										else if(args[i] == "-rf" || args[i] == "-re")
										{
											i += args.Length;
										}
									}
								}
								else if(args[i] == "-wf" || args[i] == "-we")
								{
									// A write flag given last has no file and is rejected; a read
									// flag given last uses the default folder chosen in Main.
									retVal = false;
									System.Console.WriteLine("Data path and filename is missing!");
								}
							}
							else
							{
								System.Console.WriteLine("Security protection check failed. \nMake sure if the hardware security device is connected!");
								retVal = false;
							}
						}
						else if(args[i] == "-i")
						{
							Action = args[i];
						}
						else if(args[i] == "-r")
						{
							report = true;
							Action = args[i];
						}
						else
						{
							retVal = false;
							System.Console.WriteLine("Wrong command line arguments!");
						}
					}
				}else
				{
					retVal = false;
				}
				return retVal;
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				retVal = false;
				return retVal;
			}
		}

		/// <summary>
		/// Lists only the commands the current mask allows; the -a line appears when any of the
		/// four read and write bits is set, as their sum 0x78 equals their bitwise OR.
		/// </summary>
		private static void showHelp()
		{
			System.Console.WriteLine("");
			System.Console.WriteLine("-i...display information about the selected device");
			if((UserPrivileges & WrFlashPrivileges) != 0)
			{
				System.Console.WriteLine("-wf <input file>...write Flash");
			}
			if((UserPrivileges & WrEEPROMPrivileges) != 0)
			{
				System.Console.WriteLine("-we <input file>...write EEPROM");
			}
			if((UserPrivileges & RdFlashPrivileges) != 0)
			{
				System.Console.WriteLine("-rf <output folder>...read Flash");
			}
			if((UserPrivileges & RdEEPROMPrivileges) != 0)
			{
				System.Console.WriteLine("-re <output folder>...read EEPROM");
			}
			if((UserPrivileges & (WrFlashPrivileges + RdFlashPrivileges + WrEEPROMPrivileges + RdEEPROMPrivileges)) != 0)
			{
				System.Console.WriteLine("-wf <input file> -a <start address>...Address Range");
			}
			System.Console.WriteLine("");
		}

		/// <summary>
		/// Appends to SellaLia.log in the current working directory. A logging failure is only
		/// printed.
		/// </summary>
		private static void printMessage(string m)
		{
			System.Console.WriteLine(m);
			FileStream aFile = null;
            
			try
			{
				aFile = new FileStream("SellaLia.log", FileMode.Append, FileAccess.Write, FileShare.Read);
				StreamWriter sw = new StreamWriter(aFile);
				DateTime curr = System.DateTime.Now;
				sw.WriteLine(curr + " " + m);
				sw.Close();
			}
			catch(Exception ex)
			{
				System.Console.WriteLine(ex.Message);
			}
			finally
			{
				if(aFile != null)
					aFile.Close();
			}
		}
		
		/// <summary>
		/// Scans the entries of the first dongle subsystem and returns the largest AddedDataLow
		/// value among type 1 entries with the expected firm and user codes. No subsystem, no
		/// entries or any exception give 0.
		/// </summary>
		static private UInt16 CheckPrivileges()
		{
			UInt16 privileges = 0;

			try
			{
				Wibukey wb = new Wibukey();

				wb.WkBoxSimUsed = false;

				wb.UsedSubsystem.MoveType = 1;
				wb.UsedSubsystem.MoveFirst();
				wb.UsedSubsystem.Select();

				if(wb.UsedSubsystem.BOF == false)
				{
					wb.UsedBoxEntry.MoveType = 0;
					wb.UsedBoxEntry.MoveFirst();

					if(wb.UsedBoxEntry.BOF == false)
					{
                        int tmp;
						string SerialText = null;
						string PortName = null;
						int FirmCode = 0;
						int UserCode = 0;
						do
						{
							PortName = wb.UsedWibuBox.PortName;
							SerialText = wb.UsedWibuBox.SerialText;

							if(wb.UsedBoxEntry.Type == 1)		//dongle only has this credentials
							{
								FirmCode = wb.UsedBoxEntry.FirmCode;
								UserCode = wb.UsedBoxEntry.UserCode;

								if(FirmCode == TorvavelFirmCode && UserCode == SellaLiaUserCode)
								{
									if(wb.UsedBoxEntry.HasAddedDataEntry)
									{
										wb.UsedAddedEntry.MoveToAddedDataEntry();
										tmp = wb.UsedAddedEntry.AddedDataHigh;
										tmp = wb.UsedAddedEntry.AddedDataLow;
										// The maximum is kept, not a bitwise union, e.g. entries
										// with 0x28 and 0x50 give 0x50 rather than 0x78.
										if(tmp > privileges)
										{
											privileges = (UInt16)tmp;
										}
									}
								}
							}
							wb.UsedBoxEntry.MoveNext();
						}
						while(!wb.UsedBoxEntry.EOF);
					}else
					{
						privileges = 0;
					}
				}else
				{
					privileges = 0;
				}
			}
			catch(Exception)
			{
				privileges = 0;
			}

			return privileges;
		}


		/// <summary>
		/// Example: firmware version 1,2,3 with 'F' gives "SellaLiaVersion_1_2_3_F.bin". Any
		/// character other than 'F' gives the _E form.
		/// </summary>
		internal static string GetFileName(char FlashEEPROM, int SelectedFTDIDevice)
		{
			// Reads V, so it is valid only after the discovery loop in Main has filled the
			// selected entry.
			string filename = "SellaLiaVersion";

			for(int i=0; i<V[SelectedFTDIDevice].FirmwareVersion.Length; i++)
			{
				filename = filename + "_" + V[SelectedFTDIDevice].FirmwareVersion[i];
			}
																  
			if(FlashEEPROM=='F')
			{
				filename = filename + "_F";
			}
			else
			{
				filename = filename + "_E";
			}
																   
			filename = filename + ".bin";

			return filename;
		}

		/// <summary>
		/// Returns a zero-based index into FTDIDeviceList and V. With one device it returns 0
		/// without asking; otherwise it lists devices numbered from 1 and repeats the prompt until
		/// a number in range is entered, e.g. input 2 returns 1.
		/// </summary>
		private static int SelectDevice()
		{
			if(FTDIDeviceList.Length > 1)
			{
				System.Console.WriteLine("\n\rmore than one device found!");
				System.Console.WriteLine("\n\r{0,2}  {1,-32} {2,10}", "#", "Device Name", "Serial Nr.");

				for(int i=0; i <= FTDIDeviceList.Length - 1; i++)
				{
					// The name bytes are decoded as UTF-8, and trailing NUL characters are trimmed
					// for the table.
					System.Console.WriteLine("\n\r{0,2}. {1,-32} {2,10}", i+1, Encoding.UTF8.GetString(V[i].DeviceName).TrimEnd('\0'), V[i].SerialNumber);
				}

				System.Console.WriteLine("");
				System.Console.WriteLine("");
                
				Int32 nInput = -1;
				String input = null;

				do
				{
					System.Console.Write("\rplease select a device: ");
					input = System.Console.ReadLine();
					try
					{
						nInput = Convert.ToInt32(input);
					}
					catch (ArgumentNullException)
					{
						nInput = -1;
					}
					catch (FormatException)
					{
						nInput = -1;
					}
					catch (OverflowException)
					{
						nInput = -1;
					} 
				}while((nInput < 1) || (nInput > FTDIDeviceList.Length));

				return nInput - 1;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Builds one text block from V[selectedDevice] and the global CPU, prints it, and with -r
		/// also saves it; the extra CPU and memory-layout lines in hex appear only for the exact
		/// 0xff mask.
		/// </summary>
		private static void showInfo(int selectedDevice)
		{
			int i;
			StringBuilder sb = new StringBuilder();
            
			sb.AppendFormat("\r\nDevice Name: ", 0);
			// Byte fields are printed up to the first byte outside 32..126; setting i to the
			// length ends the loop, e.g. 65, 66, 0, 67 prints "AB".
			for(i=0; i < V[selectedDevice].DeviceName.Length; i++)
			{
				if(V[selectedDevice].DeviceName[i] < 127 && V[selectedDevice].DeviceName[i] > 31)
				{
					sb.AppendFormat("{0}", (char)V[selectedDevice].DeviceName[i]);
				}
				else
				{
					i = V[selectedDevice].DeviceName.Length;
				}
			}
			sb.AppendFormat("\r\nArticle Number: ", 0);
			for(i=0; i < V[selectedDevice].ArticleNumber.Length; i++)
			{
				if(V[selectedDevice].ArticleNumber[i] < 127 && V[selectedDevice].ArticleNumber[i] > 31)
				{
					sb.AppendFormat("{0}", (char)V[selectedDevice].ArticleNumber[i]);
				}
				else
				{
					i = V[selectedDevice].ArticleNumber.Length;
				}
			}
			// The all-ones serial value is printed as an empty field.
			if(V[selectedDevice].SerialNumber != 0xffffffff)
			{
				sb.AppendFormat("\r\nSerial Number: {0}", V[selectedDevice].SerialNumber);
			}
			else
			{
				sb.AppendFormat("\r\nSerial Number: ", 0);
			}
            
			sb.AppendFormat("\r\nUniqueID: {0:X16}", V[selectedDevice].UniqueID);
			sb.AppendFormat("\r\nHardwareID: {0}", V[selectedDevice].HardwareID);
			// The first two hardware version bytes print as numbers and the third as one ASCII
			// character, e.g. 1, 2, 65 prints 1.2.A.
			sb.AppendFormat("\r\nHardware Version: {0}.{1}.{2}", 
				V[selectedDevice].HardwareVersion[0],
				V[selectedDevice].HardwareVersion[1],
				System.Text.Encoding.ASCII.GetString(V[selectedDevice].HardwareVersion, (2), 1));
			sb.AppendFormat("\r\nHardware Article Number: ", 0);
			for(i=0; i < V[selectedDevice].HardwareArticleNumber.Length; i++)
			{
				if(V[selectedDevice].HardwareArticleNumber[i] < 127 && V[selectedDevice].HardwareArticleNumber[i] > 31)
				{
					sb.AppendFormat("{0}", (char)V[selectedDevice].HardwareArticleNumber[i]);
				}
				else
				{
					i = V[selectedDevice].HardwareArticleNumber.Length;
				}
			}
			sb.AppendFormat("\r\nHardware Serial Number: ", 0);
			for(i=0; i < V[selectedDevice].HardwareSerialNumber.Length; i++)
			{
				if(V[selectedDevice].HardwareSerialNumber[i] < 127 && V[selectedDevice].HardwareSerialNumber[i] > 31)
				{
					sb.AppendFormat("{0}", (char)V[selectedDevice].HardwareSerialNumber[i]);
				}
				else
				{
					i = V[selectedDevice].HardwareSerialNumber.Length;
				}
			}

			sb.AppendFormat("\r\nBootloader Version: {0}", V[selectedDevice].BootloaderVersion);
			
			sb.AppendFormat("\r\nFirmwareID: {0}", V[selectedDevice].FirmwareID);
			sb.AppendFormat("\r\nFirmware Version: {0}.{1}.{2}", V[selectedDevice].FirmwareVersion[0], 
				V[selectedDevice].FirmwareVersion[1],
				V[selectedDevice].FirmwareVersion[2]);
			if(UserPrivileges == SuperuserPrivileges)
			{
				sb.AppendFormat("\r\nMicrocontroller Vendor: {0}", CPU.Vendor);
				sb.AppendFormat("\r\nMicrocontroller Name: {0}", CPU.Name);
				sb.AppendFormat("\r\nMicrocontroller Signature: {0:X8}", CPU.Signature);
				sb.AppendFormat("\r\nBootStart: {0:X}", V[selectedDevice].BootStart);
				sb.AppendFormat("\r\nBootSize: {0:X}", V[selectedDevice].BootSize);
				sb.AppendFormat("\r\nAppStart: {0:X}", V[selectedDevice].AppStart);
				sb.AppendFormat("\r\nAppSize: {0:X}", V[selectedDevice].AppSize);
				sb.AppendFormat("\r\nConstStart: {0:X}", V[selectedDevice].ConstStart);
				sb.AppendFormat("\r\nConstSize: {0:X}", V[selectedDevice].ConstSize);
				sb.AppendFormat("\r\nDataStart: {0:X}", V[selectedDevice].DataStart);
				sb.AppendFormat("\r\nDataSize: {0:X}", V[selectedDevice].DataSize);
			}
			
			System.Console.WriteLine(sb);
			if(report)
			{
				FileStream fs = null;
				StreamWriter sw = null;
				string path = System.Windows.Forms.Application.StartupPath;

				try
				{
					// FileMode.Create replaces an earlier report for the same serial number.
					fs = new FileStream(path + "\\" + V[selectedDevice].SerialNumber.ToString() + ".txt", FileMode.Create, FileAccess.Write, FileShare.Read);
					sw = new StreamWriter(fs);
					sw.Write(sb.ToString());
				}
				catch(Exception ex)
				{
					System.Console.WriteLine(ex.Message);
				}
				finally
				{
					// Closing the writer also closes fs, so fs is closed directly only when the
					// writer was never created.
					if(sw != null)
						sw.Close();
					else if(fs != null)
						fs.Close();
				}
			}
		}
	}
}
