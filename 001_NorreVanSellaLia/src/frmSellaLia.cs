/*
 * Main window of a charger firmware tool that scans FTDI USB devices, queries each one and lists
 * those that answer as readable. The constructor shows a splash form, runs the first scan and then
 * starts a 2200 ms timer that rescans and rebuilds the list when the device count changes. Picking
 * a row, or the automatic pick when exactly one readable device is found, sets
 * selectedFTDIDeviceListDevice, SellaLia.mySettings.FTDIdevice and SellaLia.CPU together. The
 * update and read-memory buttons rely on those values. Results flow through the static SellaLia
 * fields FTDIDeviceList, V, mySettings, CPU and CentralDirectory, and a failed update or read
 * triggers a fresh scan.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using WibuKeyLib;
using System.Threading;
using Torvavel.Common.Library.Zenlatro.FTDI;

namespace NorreVan.SellaLia
{
	/// <summary>
	/// Zusammenfassung für frmSellaLia.
	/// </summary>
	public class frmSellaLia : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		protected internal System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader Serialnumber;
		private System.Windows.Forms.ColumnHeader Devicename;
		private System.Windows.Forms.ColumnHeader Firmwareversion;
		private System.Windows.Forms.Button btnOpen;
        internal Label lblInfo;
        private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// Indexed like SellaLia.FTDIDeviceList; true only for devices that answered "E" with a zero
		/// second byte.
		/// </summary>
		private bool[] deviceStatus;
		/// <summary>
		/// Length of SellaLia.FTDIDeviceList at the last ShowDevices; timer1_Tick compares a fresh
		/// scan against it to decide whether to rebuild.
		/// </summary>
		private int AnzDev;
		/// <summary>
		/// FTDIAccess.DeviceCount() at the last ShowDevices; a change here also makes timer1_Tick
		/// rebuild, even when the list length is unchanged.
		/// </summary>
		private int AnzFTDIDev;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Button btnReadMemory;
		/// <summary>
		/// Set when a .bcf file is picked in btnOpen_Click; cleared by a memory read or when the
		/// timer loses the devices.
		/// </summary>
		private bool UpdateFileSelected=false;
		/// <summary>
		/// True when settings already held a .bcf file at startup; either flag lets the update
		/// button be enabled once a device is chosen.
		/// </summary>
		private bool UpdateFileAsArgument=false;
		private bool DeviceChoosen=false;
		protected internal System.Windows.Forms.ProgressBar progressBar1;
		internal Label lblFortschritt;
		private System.Windows.Forms.Button btnUpdateAusführen;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.TextBox txtChoosenDevice;
		private System.Windows.Forms.Label lblChoosenDevice;
        private frmSplash_Midator splashMidator;
        /// <summary>
        /// Index into SellaLia.FTDIDeviceList and SellaLia.V, not a device number.
        /// </summary>
        private int selectedFTDIDeviceListDevice;

		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public frmSellaLia()
		{
			// Erforderlich für die Windows Form-Designerunterstützung
			InitializeComponent();
            System.Windows.Forms.Application.EnableVisualStyles();
			// Splashscreen-Window aufrufen
            SplashWindow();
            // Processes pending messages so the splash form can paint before the blocking device
            // scan below.
            Application.DoEvents();

			// Wenn in den Settings bereits ein Updatefile (.bcf) eingetragen ist, gilt es als beim Aufruf übergeben
            if (SellaLia.mySettings.FileName != ""  && SellaLia.mySettings.FileType == "bcf")
            {
			    UpdateFileAsArgument=true;
			}
			if(FTDIAccess.DeviceCount()>0)
				ShowDevices();
			else
				this.txtChoosenDevice.Text = "No device connected or missing hardware driver!";
			// Blocks the UI thread, so the splash form stays up for two more seconds after the
			// scan.
			Thread.Sleep(2000);
			splashMidator.Close();
			// Polling starts only after the first scan, so its counts are compared against values
			// ShowDevices has already stored.
			timer1.Enabled=true;
			timer1.Start();
		}

		/// <summary>
		/// Zeigt Splashscreen
		/// </summary>
		private void SplashWindow()
		{
			splashMidator=new frmSplash_Midator();
			splashMidator.Show();
		}


		/// <summary>
		/// Bereinigte alle verwendeten Ressourcen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Rescans, queries each device in turn, rebuilds the list, stores the counts timer1_Tick
		/// compares against and picks the device automatically when exactly one is present.
		/// </summary>
		private void ShowDevices()
		{
			int i, j;
			string firmwareversion;
			
			byte[] inbuf;
			Encoding utf8 = Encoding.UTF8;
			FTDICommunication FTDIdevice=null;
			
			try
			{
				try
				{
					lock(this)
					{
						// Same lock as in timer1_Tick around the same call, since both replace the
						// shared SellaLia.FTDIDeviceList.
						FTDICommunication.FindFTDIDevices(out SellaLia.FTDIDeviceList);
					}

					// Both arrays are reallocated on every scan, so index i in deviceStatus, V and
					// FTDIDeviceList always refers to the same device.
					deviceStatus=new bool[SellaLia.FTDIDeviceList.Length];
					SellaLia.V=new BootloaderInfo[SellaLia.FTDIDeviceList.Length];
					i=0;
					while(i<SellaLia.FTDIDeviceList.Length)
					{
						// Each device is opened by its DeviceNr for the duration of its queries
						// and disposed before the next one is opened.
						FTDIdevice=new FTDICommunication(SellaLia.FTDIDeviceList[i].DeviceNr);
						FTDIdevice.FTDICommand("E", out inbuf);

						// Gerätestatus abfragen, bei fehlender Antwort als nicht lesbar markieren
						if (inbuf == null)
						{
							deviceStatus[i] = false;
						}
						else
						{
							if (inbuf[1] == 0)
							{
								deviceStatus[i] = true;
								FTDIdevice.FTDICommand("V", out inbuf);
								if (inbuf == null)
								{
									// This abandons the whole loop, so this device and every later
									// one keep their default false status and get no row.
									throw new System.Exception("Couldn't read device version!\nPlease connect the USB connection a second time.");
								}

								GetVersions.Version(ref inbuf, out SellaLia.V[i]);
							
								// The follow-up commands depend on the bootloader version and on
								// the first firmware byte. Version 1 always gets "L" then "X", and
								// version 2 gets both only if that byte is not 255. Version 3 with
								// the byte not 255 gets "X" alone, and any other case gets no
								// follow-up command. For example, bootloader 2 with firmware bytes
								// 255,0,0 is listed but receives nothing after "V".
								if (SellaLia.V[i].BootloaderVersion == 1 || (SellaLia.V[i].BootloaderVersion == 2 && SellaLia.V[i].FirmwareVersion[0] != 255))
								{
									FTDIdevice.FTDICommand("L", out inbuf);
									FTDIdevice.FTDICommand("X", out inbuf);
								}
								else
								{
									if (SellaLia.V[i].BootloaderVersion == 3 && SellaLia.V[i].FirmwareVersion[0] != 255)
									{
										FTDIdevice.FTDICommand("X", out inbuf);
									}
								}
							}
						}
						FTDIdevice.Dispose();
						i++;
					}
				}
				catch(System.Exception err)
				{
					// After the warning, execution continues to the listing below with whatever
					// statuses were set before the failure.
					MessageBox.Show(err.Message + "\nDisconnect the USB cable and connect it new.\nCheck the electrical power supply.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			finally
			{
				// Covers the exception path, where the device in use was not disposed inside the
				// loop.
				if (FTDIdevice!=null) FTDIdevice.Dispose();
			}
			// Only readable devices get a row, so there can be fewer rows than FTDIDeviceList
			// entries; each row keeps its device's index in Tag.
			listView1.Items.Clear();
			// Counts readable devices, that is, rows added.
			int anz=0;
            for (i=0;i<SellaLia.FTDIDeviceList.Length;i++)
			{
				ListViewItem liTest = new ListViewItem();
					
				if(deviceStatus[i])
				{
					liTest.Text = Convert.ToString(SellaLia.V[i].SerialNumber);
					liTest.Tag = i;
					liTest.SubItems.Add(utf8.GetString(SellaLia.V[i].DeviceName));
					// Firmware bytes 2,1,5 give "2.1.5".
					firmwareversion = SellaLia.V[i].FirmwareVersion[0] + "." + SellaLia.V[i].FirmwareVersion[1] + "." + SellaLia.V[i].FirmwareVersion[2];
					liTest.SubItems.Add(firmwareversion);
					listView1.Items.Add(liTest);
					anz++;
				}
			}
			AnzFTDIDev = FTDIAccess.DeviceCount();
    			AnzDev=SellaLia.FTDIDeviceList.Length;
			// One warning is shown for each unreadable entry, each with the same count. With three
			// devices and one readable, "2 battery charger" appears twice. The timer is stopped
			// while a box is open so that no tick rescans underneath it.
			for(j=0;j<deviceStatus.Length;j++)
			{
				if(!deviceStatus[j])
				{
					timer1.Stop();
					// Solang noch nicht alle VAS gefunden werden oder sie defekt sind wird eine Fehlermeldung angezeigt!!!
					string message = "Device information could not be read by " + Convert.ToString(AnzDev - anz) + " battery charger!\nDisconnect the USB cable and connect it new.\nCheck the electrical power supply.";
					
					DialogResult MsgResult = MessageBox.Show(message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					if(MsgResult == DialogResult.OK)
					{
						timer1.Start();
					}
				}
			}
			// Automatic selection applies only when the scan found exactly one entry and it is
			// readable; it sets the same three values a row click sets.
			if (AnzDev == 1 && anz == 1)
			{
				// Nur ein VAS angesteckt
                for (int DeviceNr = 0; DeviceNr < deviceStatus.Length; DeviceNr++)
                {
                    if (deviceStatus[DeviceNr])
                    {
                        selectedFTDIDeviceListDevice = DeviceNr;
                        SellaLia.mySettings.FTDIdevice = SellaLia.FTDIDeviceList[DeviceNr].DeviceNr;
                        txtChoosenDevice.Text = "Serialnummer: " + SellaLia.V[DeviceNr].SerialNumber.ToString();
                        GetVersions.Get_CPU(SellaLia.V[DeviceNr].MicroSignature, out SellaLia.CPU);
                        break;
                    }
                }

			DeviceChoosen=true;
			btnReadMemory.Enabled=true;
			if(UpdateFileSelected||UpdateFileAsArgument)
			{
				btnUpdateAusführen.Enabled=true;
			}
		}
			// With two or more entries only the text is reset; the buttons are disabled by
			// timer1_Tick's own branch for this case.
			if(AnzDev>=2)
			{
				this.txtChoosenDevice.Text = "No device selected!";
			}
			// With no entries both action buttons are disabled; the open button is left as it is.
			if(AnzDev==0)
			{
				this.txtChoosenDevice.Text = "No device connected or missing hardware driver!";
				btnUpdateAusführen.Enabled=false;
				btnReadMemory.Enabled=false;
			}
		}

		/// <summary>
		/// The row's Tag is its index into FTDIDeviceList and SellaLia.V. MultiSelect is off, so
		/// the loop runs at most once.
		/// </summary>
		private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			ListView.SelectedListViewItemCollection SelectedItems = this.listView1.SelectedItems;
			foreach (ListViewItem Item in SelectedItems)
			{
				// here access item
				selectedFTDIDeviceListDevice = (int)Item.Tag;
				SellaLia.mySettings.FTDIdevice = SellaLia.FTDIDeviceList[selectedFTDIDeviceListDevice].DeviceNr;
				GetVersions.Get_CPU(SellaLia.V[selectedFTDIDeviceListDevice].MicroSignature, out SellaLia.CPU);

				DeviceChoosen=true;
				// SubItems[0] is the row's own text, the serial number set in ShowDevices.
				txtChoosenDevice.Text="Serialnummer: "+listView1.Items[listView1.Items.IndexOf(Item)].SubItems[0].Text;
			}
			if(UpdateFileSelected||UpdateFileAsArgument)
				btnUpdateAusführen.Enabled=true;
			btnReadMemory.Enabled=true;

		}

		/// <summary>
		/// Repeats the selection steps of listView1_SelectedIndexChanged when a row is clicked.
		/// </summary>
		private void listView1_Click(object sender, System.EventArgs e)
		{
			ListView.SelectedListViewItemCollection SelectedItems = this.listView1.SelectedItems;
			foreach (ListViewItem Item in SelectedItems)
			{
				// here access item
				selectedFTDIDeviceListDevice = (int)Item.Tag;
				SellaLia.mySettings.FTDIdevice = SellaLia.FTDIDeviceList[selectedFTDIDeviceListDevice].DeviceNr;
				GetVersions.Get_CPU(SellaLia.V[selectedFTDIDeviceListDevice].MicroSignature, out SellaLia.CPU);
				DeviceChoosen=true;
				txtChoosenDevice.Text="Serialnummer: "+listView1.Items[listView1.Items.IndexOf(Item)].SubItems[0].Text;
			}
			if(UpdateFileSelected||UpdateFileAsArgument)
				btnUpdateAusführen.Enabled=true;
			btnReadMemory.Enabled=true;
		}

		// Updatefile öffnen-Button
		private void btnOpen_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			openFileDialog1.Filter = "Battery Charger Firmware (*.bcf)|*.bcf";
			openFileDialog1.FilterIndex = 1 ;
			openFileDialog1.RestoreDirectory = true;
			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				SellaLia.mySettings.FileName = openFileDialog1.FileName;
				// The type is the text after the last dot: "fw.v2.bcf" gives "bcf". A name without
				// a dot gives i = 0 and the whole name. The comparison is exact, so "fw.BCF"
				// yields "BCF" and leads to the warning.
				int i=SellaLia.mySettings.FileName.LastIndexOf(".")+1;
				SellaLia.mySettings.FileType =SellaLia.mySettings.FileName.Substring(i,SellaLia.mySettings.FileName.Length-i);
				// The settings already hold the chosen name and type at this point, even when the
				// warning follows.
				if (SellaLia.mySettings.FileType == "bcf")
				{
                    UpdateFileSelected=true;
					if(DeviceChoosen)
					{
						btnUpdateAusführen.Enabled=true;
					}
				}
				else
				{
					MessageBox.Show("The selected file isn't a valid firmware!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
			Application.Exit();
		}

		// Update ausführen-Button
		private void btnUpdateAusführen_Click(object sender, System.EventArgs e)
		{
            bool UpdateOKFlag = false;

			FTDICommunication FTDIdevice=null;
			try
			{
				FTDIdevice=new FTDICommunication(SellaLia.mySettings.FTDIdevice);
				// The device is opened by the number stored in settings, while its info comes from
				// V at the list index; both are set together on selection.
				ReadWriteFlash.Write(ref FTDIdevice, ref SellaLia.mySettings, ref SellaLia.V[selectedFTDIDeviceListDevice], ref SellaLia.CPU,this,0);
                UpdateOKFlag = true;
                // Shows the new version from SellaLia.CentralDirectory without querying the device
                // again.
                ActualiseListView(selectedFTDIDeviceListDevice, SellaLia.CentralDirectory.FirmwareVersion);
			}
			catch(Exception err)
			{
                MessageBox.Show(err.Message+"\nFailure during the update writting process!\nCheck the connection between the PC and battery charger!",Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				if(FTDIdevice!=null)	FTDIdevice.Dispose();
				progressBar1.Value=0;
				progressBar1.Visible=false;
				this.Cursor = Cursors.Default;
				// The update button is disabled after every attempt; a new row selection or file
				// choice enables it again.
				btnUpdateAusführen.Enabled = false;
			}
            if (UpdateOKFlag)
            {
                MessageBox.Show("Update successfully completed!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // A failed write triggers a full rescan so that the list and statuses reflect the
                // device's current state.
                ShowDevices();
            }
		}
		/// <summary>
		/// Rebuilds one row per readable FTDIDeviceList entry, as ShowDevices does, and shows
		/// FirmwareVers in the row of device DevNr instead of the stored version.
		/// </summary>
		private void ActualiseListView(int DevNr, string FirmwareVers)
		{
			Encoding utf8 = Encoding.UTF8;
			listView1.Items.Clear();
			// This relies on deviceStatus from the last ShowDevices; only the row whose index
			// equals DevNr shows the passed version.
			for(int i=0;i<SellaLia.FTDIDeviceList.Length;i++)
			{
				if(!deviceStatus[i])
					continue;
				ListViewItem liTest = new ListViewItem();
				liTest.Text = Convert.ToString(SellaLia.V[i].SerialNumber);
				liTest.Tag = i;
				liTest.SubItems.Add(utf8.GetString(SellaLia.V[i].DeviceName));
				string firmwareversion;
				if(DevNr == i)
				{
					firmwareversion = FirmwareVers;
				}
				else
				{
					firmwareversion = SellaLia.V[i].FirmwareVersion[0] + "." + SellaLia.V[i].FirmwareVersion[1] + "." + SellaLia.V[i].FirmwareVersion[2];
				}
				liTest.SubItems.Add(firmwareversion);
				listView1.Items.Add(liTest);
			}
		}

		private void btnReadMemory_Click(object sender, System.EventArgs e)
		{
			bool isFolderSelected=false;
			bool readMemoryOKFlag = false;
			FTDICommunication FTDIdevice=null;
			folderBrowserDialog1.Description = "Select the directory that you want to use as storage space.";
			folderBrowserDialog1.SelectedPath = Application.StartupPath;
			folderBrowserDialog1.ShowNewFolderButton = false;
			// Cancelling returns before any settings or flags are changed.
			if(folderBrowserDialog1.ShowDialog()==DialogResult.OK)
			{
				isFolderSelected=true;
			}
			else
			{
				return;
			}
			if(isFolderSelected)
			{
				FTDIdevice=new FTDICommunication(SellaLia.mySettings.FTDIdevice);
				try
				{
					// Folder "C:\dump" and serial 12345 give "C:\dump\SerialNr_12345_" followed by
					// GetFileName's result. This replaces the firmware file name in the shared
					// settings, hence the type becomes the dump's and UpdateFileSelected and
					// UpdateFileAsArgument are cleared.
					SellaLia.mySettings.FileName=folderBrowserDialog1.SelectedPath+@"\SerialNr_"+SellaLia.V[selectedFTDIDeviceListDevice].SerialNumber.ToString()+"_"+SellaLia.GetFileName('E',selectedFTDIDeviceListDevice);
					SellaLia.mySettings.FileType="bin";

					UpdateFileSelected=false;
					UpdateFileAsArgument=false;
					// Both the dump path and the device info use the same list index chosen on
					// selection.
					ReadWriteEeprom.Read(ref FTDIdevice, ref SellaLia.mySettings, ref SellaLia.V[selectedFTDIDeviceListDevice]);
                    readMemoryOKFlag = true;
				}
				catch(Exception err)
				{
                    MessageBox.Show(err.Message + "\nFailure occured during reading the EEPROM.\nCheck the connection between the PC and battery charger!", Application.ProductName);
				}
				finally
				{
					if(FTDIdevice!=null)	FTDIdevice.Dispose();
				}
                if (readMemoryOKFlag)
				{
                    MessageBox.Show("Read memory successfully completed!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
                else
                {
                    // A failed read triggers a rescan, as after a failed update.
                    ShowDevices();
                }
			}
		}

        private void frmSellaLia_Load(object sender, System.EventArgs e)
        {
            // Fills the info label with a fixed banner that includes Application.ProductVersion.
            lblInfo.Text = "==============================\n" + "\n     Example Charger Company\n" + "\nFirmware-Update VAS 5903 / VAS 5905\n" +"\n    Product Version:\t" + Application.ProductVersion + "\n" + "\n" + "==============================";
        }

		/// <summary>
		/// Each tick rescans under the same lock as ShowDevices and rebuilds only when the list
		/// length or the FTDI count differs from the stored values. For example, AnzDev 1 against
		/// two found devices rebuilds and then clears the choice.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			int anz=0;
			try
			{
				lock(this)
				{
					FTDICommunication.FindFTDIDevices(out SellaLia.FTDIDeviceList);
				}
				anz=SellaLia.FTDIDeviceList.Length;
                if (AnzDev != anz || AnzFTDIDev != FTDIAccess.DeviceCount())
				{
					ShowDevices();

					// With a single readable device, the update button depends on the stored
					// settings file rather than on the selection flags.
					if(anz==1 && listView1.Items.Count==1)
					{
						DeviceChoosen=true;
						if((SellaLia.mySettings.FileName!="")&&SellaLia.mySettings.FileType=="bcf")
						{
							btnUpdateAusführen.Enabled=true;
						}
						else
						{
							// Trotz Ansteckung eines neuen VAS mit einem Update-File soll dieses nicht im nichten VAS transferiert werden
							btnUpdateAusführen.Enabled=false;
						}
						btnReadMemory.Enabled=true;
						btnOpen.Enabled=true;
						txtChoosenDevice.Text="Serialnumber: "+listView1.Items[0].SubItems[0].Text;
					}
					else if(anz>=2)
					{
						DeviceChoosen=false;
						btnUpdateAusführen.Enabled=false;
						btnReadMemory.Enabled=false;
						btnOpen.Enabled=true;
						txtChoosenDevice.Text="No device selected!";
					}
				}
			}
			catch(Exception err)
			{
				// Wenn die Anzahl der gefundenen FTDI-Devices sich während der Datenübergabe ändert wird Exception ausgelöst und nicht weiter in if-Bedingung eingestiegen
				if(err.Message.CompareTo("The number of FTDI - devices has changed during reading the data of the devices. \nIn function FindFTDIDevices")!=0)
				{
					// Any other error empties the list and sets AnzDev to 0, so a later tick that
					// finds devices sees a difference and rebuilds.
					listView1.Items.Clear();
					AnzDev=0;
					UpdateFileSelected=false;
					DeviceChoosen=false;
					this.txtChoosenDevice.Text="No device connected or missing hardware driver!";
					btnUpdateAusführen.Enabled=false;
					btnReadMemory.Enabled=false;
					btnOpen.Enabled=false;
				}
			}
		}

        #region Windows Form-Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmSellaLia));
            label1 = new System.Windows.Forms.Label();
            listView1 = new System.Windows.Forms.ListView();
            Serialnumber = new System.Windows.Forms.ColumnHeader();
            Devicename = new System.Windows.Forms.ColumnHeader();
            Firmwareversion = new System.Windows.Forms.ColumnHeader();
            btnOpen = new System.Windows.Forms.Button();
            lblInfo = new System.Windows.Forms.Label();
            timer1 = new System.Windows.Forms.Timer(components);
            folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            btnReadMemory = new System.Windows.Forms.Button();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            lblFortschritt = new System.Windows.Forms.Label();
            btnUpdateAusführen = new System.Windows.Forms.Button();
            btnClose = new System.Windows.Forms.Button();
            txtChoosenDevice = new System.Windows.Forms.TextBox();
            lblChoosenDevice = new System.Windows.Forms.Label();
            SuspendLayout();
            //
            // label1
            //
            label1.Location = new System.Drawing.Point(24, 208);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(232, 23);
            label1.TabIndex = 13;
            label1.Text = "Choose battery charger for update process:";
            //
            // listView1
            //
            listView1.Activation = System.Windows.Forms.ItemActivation.OneClick;
            listView1.Alignment = System.Windows.Forms.ListViewAlignment.Default;
            listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { Serialnumber, Devicename, Firmwareversion });
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.Location = new System.Drawing.Point(24, 232);
            listView1.MultiSelect = false;
            listView1.Name = "listView1";
            listView1.Size = new System.Drawing.Size(360, 97);
            listView1.TabIndex = 12;
            listView1.View = System.Windows.Forms.View.Details;
            listView1.Click += new System.EventHandler(listView1_Click);
            listView1.SelectedIndexChanged += new System.EventHandler(listView1_SelectedIndexChanged);
            //
            // Serialnumber
            //
            Serialnumber.Text = "Serialnumber";
            Serialnumber.Width = 100;
            //
            // Devicename
            //
            Devicename.Text = "Devicename";
            Devicename.Width = 156;
            //
            // Firmwareversion
            //
            Firmwareversion.Text = "Firmwareversion";
            Firmwareversion.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            Firmwareversion.Width = 100;
            //
            // btnOpen
            //
            btnOpen.Location = new System.Drawing.Point(104, 160);
            btnOpen.Name = "btnOpen";
            btnOpen.Size = new System.Drawing.Size(200, 23);
            btnOpen.TabIndex = 11;
            btnOpen.Text = "Search firmware file";
            btnOpen.Click += new System.EventHandler(btnOpen_Click);
            //
            // lblInfo
            //
            lblInfo.Location = new System.Drawing.Point(112, 24);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new System.Drawing.Size(216, 112);
            lblInfo.TabIndex = 10;
            lblInfo.Text = "label1";
            //
            // timer1
            //
            timer1.Interval = 2200;
            timer1.Tick += new System.EventHandler(timer1_Tick);
            //
            // btnReadMemory
            //
            btnReadMemory.Enabled = false;
            btnReadMemory.Location = new System.Drawing.Point(216, 416);
            btnReadMemory.Name = "btnReadMemory";
            btnReadMemory.Size = new System.Drawing.Size(168, 23);
            btnReadMemory.TabIndex = 15;
            btnReadMemory.Text = "Read memory";
            btnReadMemory.Click += new System.EventHandler(btnReadMemory_Click);
            //
            // progressBar1
            //
            progressBar1.Location = new System.Drawing.Point(24, 456);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(240, 23);
            progressBar1.TabIndex = 18;
            progressBar1.Visible = false;
            //
            // lblFortschritt
            //
            lblFortschritt.Location = new System.Drawing.Point(24, 400);
            lblFortschritt.Name = "lblFortschritt";
            lblFortschritt.Size = new System.Drawing.Size(184, 40);
            lblFortschritt.TabIndex = 17;
            //
            // btnUpdateAusführen
            //
            btnUpdateAusführen.Enabled = false;
            btnUpdateAusführen.Location = new System.Drawing.Point(216, 376);
            btnUpdateAusführen.Name = "btnUpdateAusführen";
            btnUpdateAusführen.Size = new System.Drawing.Size(168, 23);
            btnUpdateAusführen.TabIndex = 14;
            btnUpdateAusführen.Text = "Start update ";
            btnUpdateAusführen.Click += new System.EventHandler(btnUpdateAusführen_Click);
            //
            // btnClose
            //
            btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnClose.Location = new System.Drawing.Point(304, 456);
            btnClose.Name = "btnClose";
            btnClose.Size = new System.Drawing.Size(80, 23);
            btnClose.TabIndex = 16;
            btnClose.Text = "Close";
            btnClose.Click += new System.EventHandler(btnClose_Click);
            //
            // txtChoosenDevice
            //
            txtChoosenDevice.Location = new System.Drawing.Point(128, 344);
            txtChoosenDevice.Name = "txtChoosenDevice";
            txtChoosenDevice.ReadOnly = true;
            txtChoosenDevice.Size = new System.Drawing.Size(256, 20);
            txtChoosenDevice.TabIndex = 19;
            txtChoosenDevice.Text = "";
            //
            // lblChoosenDevice
            //
            lblChoosenDevice.Location = new System.Drawing.Point(24, 346);
            lblChoosenDevice.Name = "lblChoosenDevice";
            lblChoosenDevice.Size = new System.Drawing.Size(100, 16);
            lblChoosenDevice.TabIndex = 20;
            lblChoosenDevice.Text = "Selected device:";
            //
            // frmSellaLia
            //
            AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            ClientSize = new System.Drawing.Size(410, 495);
            Controls.Add(lblChoosenDevice);
            Controls.Add(txtChoosenDevice);
            Controls.Add(btnReadMemory);
            Controls.Add(progressBar1);
            Controls.Add(lblFortschritt);
            Controls.Add(btnUpdateAusführen);
            Controls.Add(btnClose);
            Controls.Add(label1);
            Controls.Add(listView1);
            Controls.Add(btnOpen);
            Controls.Add(lblInfo);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            Name = "frmSellaLia";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "SellaLia";
            Load += new System.EventHandler(frmSellaLia_Load);
            ResumeLayout(false);
        }
        #endregion
    }
}
