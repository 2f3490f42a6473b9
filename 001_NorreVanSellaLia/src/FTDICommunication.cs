/*
 * Frames commands for a device reached through an FTDIAccess handle and waits synchronously for
 * each reply. Each send method writes the first character of its command, and optionally a
 * big-endian address, length and data, into the shared 384-byte writeBuffer under a lock. It
 * appends a four-byte big-endian CRC-32 and arms the RxChar notification on ready2Read before
 * writing, so the reply sets that event. The FTDICommand and Write methods wait up to one second
 * and resend the same buffer once on timeout. Read instead checks the reply's command echo, length
 * and CRC, and turns the outcome into a ushort status.
 */
using System;
using System.Collections;
using System.Threading;
using Torvavel.Common.Library.Zenlatro.FTDI;

namespace NorreVan.SellaLia
{
	/// <summary>
	/// Interface for FTDI Comunication
	/// 
	/// Subject		:	FTDICommunication
	/// 
	/// Type		:	Class
	/// 
	/// </summary>
    public class FTDICommunication : IDisposable
    {
        //Class Level Attributes
        private FTDIAccess ftdiDevice;

        #region IDisposable
        /// <summary>
        /// Set by the first Dispose call so that later calls do nothing.
        /// </summary>
        private bool disposed = false;  //error handling

        #endregion

        Queue messageQueue = new Queue();					// the Message-buffer for real-time priority
        AutoResetEvent messageQueueEvent = new AutoResetEvent(false);

        #region Constructor
        public FTDICommunication()
        {
        }

        /// <summary>
        /// Opens device number DeviceNr, the index that FindFTDIDevices stores in DeviceNr, and
        /// configures it through InitFtdiDevice before any command can be sent.
        /// </summary>
        public FTDICommunication(int DeviceNr)
        {
            // assign ftdi driver object
            this.ftdiDevice = new FTDIAccess(DeviceNr);

            // initialize the ftdi device
            InitFtdiDevice(ref this.ftdiDevice);
        }
        #endregion

        /// <summary>
        /// Shared by all send methods and locked while a frame is built; a resend after timeout
        /// writes the same bytes again. The largest frame is 7 header bytes, the data and 4 CRC
        /// bytes, so data passed to Write must fit in 373 bytes.
        /// </summary>
        byte[] writeBuffer = new byte[384];						// write buffer for start-byte, adress, command, csum and data
        /// <summary>
        /// Registered as the RxChar notification before each write, so it is set when reply bytes
        /// arrive; being auto-reset, each successful wait consumes one signal.
        /// </summary>
        AutoResetEvent ready2Read = new AutoResetEvent(false);
        AutoResetEvent back2Main = new AutoResetEvent(false);

        /// <summary>
        /// Sends a five-byte frame: the command character at index 0 and its CRC at 1–4. If no
        /// reply arrives within one second, it re-arms, resends and waits another second.
        /// receivedData is null if both waits fail; otherwise it is whatever the device read
        /// returned, with no check of its content.
        /// </summary>
        public void FTDICommand(string Command, out byte[] receivedData)
        {
            int i = 0;
            ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);

            //	-----------------------------------------------------------------------------
            //	Building the Message
            lock (writeBuffer)
            {
                // Only the first character is encoded, so Command must be non-empty; the rest of
                // the string is ignored.
                System.Text.Encoding.ASCII.GetBytes(Command, 0, 1, writeBuffer, 0);
                i++;	// Built up StartByte & command type
                #region CreateCSum
                CRC cs;
                cs = new CRC();
                cs.InitCRC(CRC.CRCCode.CRC_32);
                uint CSum;
                // The CRC range ends at i - 1, the last byte written so far; with i = 1 that is
                // the command byte alone.
                CSum = cs.crctablefast(writeBuffer, 0, i - 1);
                // The CRC goes out most significant byte first, e.g. 0x12345678 is sent as 12 34
                // 56 78.
                writeBuffer[i++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[i++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[i++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[i++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum
                #endregion
                //	Send data...			
                ftdiDevice.Write(writeBuffer, (uint)i);
            }

            //*****************************************************************************
            //	Waiting for Acknwoledge
            if (ready2Read.WaitOne(1000, true)) //old timeoutvalue:5000
            {
                receivedData = ftdiDevice.Read(); // Answer was got with the action ready2Read
            }
            else
            {
                receivedData = null;
                // Second and last attempt: the frame still in writeBuffer is sent again, and
                // receivedData stays null if this wait also times out.
                ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);
                ftdiDevice.Write(writeBuffer, (uint)i);
                if (ready2Read.WaitOne(1000, false)) //old timeoutvalue:5000
                {
                    receivedData = ftdiDevice.Read(); // Answer was got with the action ready2Read
                }
            }
        }

        /// <summary>
        /// Sends a empty/flush-command and is sure , that command was sent....
        /// And waits for the correct answer by sending empty/flush-command again
        /// 
        /// Esecially, if bootloader is initializing after reset.
        /// Then there was a problem with receiving the right data.
        /// The next method avoids this behavior!
        /// 
        /// </summary>
        public void FTDICommand(string Command, out byte[] receivedData, byte[] MessageData)
        {
            // Starting at 2 and stepping to 3 reserves indices 1–2 for MessageData, so the CRC
            // lands at 3–6 and the frame is 7 bytes long. MessageData is expected to hold two
            // bytes; any bytes of a longer array past index 2 are overwritten by the CRC.
            int i = 2;	// Count Adress&CRC with...
            ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);

            //	-----------------------------------------------------------------------------
            //	Building the Message
            lock (writeBuffer)
            {
                System.Text.Encoding.ASCII.GetBytes(Command, 0, 1, writeBuffer, 0);
                i++;	// Built up StartByte & command type
                MessageData.CopyTo(writeBuffer, 1);
                #region CreateCSum
                CRC cs;
                cs = new CRC();
                cs.InitCRC(CRC.CRCCode.CRC_32);
                uint CSum;
                // Covers indices 0 to 2: the command byte and both MessageData bytes.
                CSum = cs.crctablefast(writeBuffer, 0, i - 1);
                writeBuffer[i++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[i++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[i++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[i++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum
                #endregion
                //	Send data...	
                ftdiDevice.Write(writeBuffer, (uint)i);
            }

            //*****************************************************************************
            //	Waiting for Acknwoledge
            if (ready2Read.WaitOne(1000, true)) //old timeoutvalue:5000
            {
                // A reply whose second byte is 0x01 triggers one resend of the same frame, and the
                // second reply replaces the first. If that wait times out, the first reply is
                // kept. A reply shorter than two bytes throws at this check.
                receivedData = ftdiDevice.Read();// Answer was got with the action ready2Read
                //Check, if sent data was correct...
                if (receivedData[1] == 0x01)
                {
                    ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);
                    ftdiDevice.Write(writeBuffer, (uint)i);
                    if (ready2Read.WaitOne(1000, true)) //old timeoutvalue:5000
                    {
                        receivedData = ftdiDevice.Read(); // Answer was got with the action ready2Read
                    }
                }
            }
            else
            {
                // With no first reply, the frame is resent once, and receivedData stays null if
                // the device is still silent.
                receivedData = null;
                ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);
                ftdiDevice.Write(writeBuffer, (uint)i);
                if (ready2Read.WaitOne(1000, true)) //old timeoutvalue:5000
                {
                    receivedData = ftdiDevice.Read(); // Answer was got with the action ready2Read
                }
            }
        }


        /// <summary>
        /// Frame layout: byte 0 is the command, Adr sits at 1–4 and count at 5–6 (both big-endian),
        /// data starts at 7, and the CRC follows. For count = 16 the CRC covers indices 0–22 and
        /// sits at 23–26, so 27 bytes go out. On timeout the device is reset before the single
        /// resend, and that second wait lasts only 250 ms.
        /// </summary>
        public void Write(string Command, out byte[] receivedData, uint Adr, int count, byte[] MessageData)
        {
            // t0 and the TimeSpans record elapsed times from the start of the send into locals
            // only; they do not affect receivedData.
            DateTime t0 = new DateTime();
            TimeSpan ta = new TimeSpan();
            TimeSpan tb = new TimeSpan();
            TimeSpan tc = new TimeSpan();
            ta = new TimeSpan(0);
            tb = new TimeSpan(0);
            tc = new TimeSpan(0);

            //*******************************************************
            ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);

            t0 = DateTime.Now;
            //	-----------------------------------------------------------------------------
            //	Building the Message
            lock (writeBuffer)
            {
                ushort Len;
                // Len keeps the data length before count is advanced to track the frame size; the
                // cast keeps only the low 16 bits.
                Len = (ushort)count;
                System.Text.Encoding.ASCII.GetBytes(Command, 0, 1, writeBuffer, 0);
                count++;

                writeBuffer[1] = (byte)((Adr & 0xFF000000) >> 24);
                writeBuffer[2] = (byte)((Adr & 0x00FF0000) >> 16);
                writeBuffer[3] = (byte)((Adr & 0x0000FF00) >> 8);
                writeBuffer[4] = (byte)(Adr & 0x000000FF);
                count += 4; // Built up address
                writeBuffer[5] = (byte)((Len & 0xFF00) >> 8);
                writeBuffer[6] = (byte)(Len & 0x00FF);
                count += 2; // Built up length of data

                // MessageData is copied whole, while count alone decides where the CRC goes, so
                // MessageData is expected to hold exactly count bytes.
                MessageData.CopyTo(writeBuffer, 7);
                //	-----------------------------------------------------------------------------
                #region CreateCSum
                CRC cs;
                cs = new CRC();
                cs.InitCRC(CRC.CRCCode.CRC_32);
                uint CSum;
                CSum = cs.crctablefast(writeBuffer, 0, count - 1);
                writeBuffer[count++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[count++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[count++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[count++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum
                #endregion
                //	Send data...			
                ftdiDevice.Write(writeBuffer, (uint)count);
            }
            tc = DateTime.Now.Subtract(t0);

            //*****************************************************************************
            //	Waiting for Acknwoledge
            if (ready2Read.WaitOne(1000, false)) //old timeoutvalue:5000
            {
                tb = DateTime.Now.Subtract(t0);
                receivedData = ftdiDevice.Read();// Answer was got with the action ready2Read
                ta = DateTime.Now.Subtract(t0);
            }
            else
            {
                tb = DateTime.Now.Subtract(t0);
                DateTime time2reset = DateTime.Now;
                // Resets the device before re-arming and resending, unlike the FTDICommand
                // retries, which resend directly.
                ftdiDevice.ResetDevice();
                ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);
                ftdiDevice.Write(writeBuffer, (uint)count);

                if (ready2Read.WaitOne(250, true)) //old timeoutvalue:5000
                {
                    tb = DateTime.Now.Subtract(t0);
                    receivedData = ftdiDevice.Read(); // Answer was got with the action ready2Read
                }
                else receivedData = null;
            }
        }

        /// <summary>
        /// Requests count bytes from address Adr with an 11-byte frame and validates the reply,
        /// without resending. It returns 0 and appends the payload to Datas when the CRC matches
        /// and the length is exactly count + 5. A CRC-valid 6-byte reply returns its byte 1, and
        /// any other mismatch returns 1. A malformed reply gives 0xFFFD and a timeout gives 0xFFFC.
        /// </summary>
        public ushort Read(String Cmd, uint Adr, int count, System.Collections.ArrayList Datas, ushort AckTimeout)
        {
            byte[] RecCmd;
            int i = 0;

            //CRC-Check INIT ....
            CRC cs;
            cs = new CRC();
            cs.InitCRC(CRC.CRCCode.CRC_32);

            ftdiDevice.SetEventNotification(FTEventMask.RxChar, ready2Read);

            //	-----------------------------------------------------------------------------
            //	Building the Message
            lock (writeBuffer)
            {

                ushort Len;
                System.Text.Encoding.ASCII.GetBytes(Cmd, 0, 1, writeBuffer, 0);
                i++;	// Built up StartByte & command type

                writeBuffer[1] = (byte)((Adr & 0xFF000000) >> 24);
                writeBuffer[2] = (byte)((Adr & 0x00FF0000) >> 16);
                writeBuffer[3] = (byte)((Adr & 0x0000FF00) >> 8);
                writeBuffer[4] = (byte)(Adr & 0x000000FF);
                i = i + 4; // Built up address
                Len = (ushort)count;
                writeBuffer[5] = (byte)((Len & 0xFF00) >> 8);
                writeBuffer[6] = (byte)(Len & 0x00FF);
                i = i + 2; // Built up length of data
                uint CSum;
                // i is 7 here, so the CRC covers indices 0–6 and is stored at 7–10.
                CSum = cs.crctablefast(writeBuffer, 0, i - 1);
                writeBuffer[i++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[i++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[i++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[i++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum			
            }
            //	Send data...	
            ftdiDevice.Write(writeBuffer, (uint)i);

            //*****************************************************************************
            //	Waiting for Acknwoledge
            //-----------------------------------------------------------------------------
            if (ready2Read.WaitOne(1000, true)) //old timeoutvalue:5000
            {
                RecCmd = ftdiDevice.Read(); // Answer was got with the action ready2Read

                // The reply must echo the command character in lowercase, and its length must lie
                // between 6 and count + 5.
                Cmd = Cmd.ToLower();
                int tempLength = RecCmd.Length - 1;
                if (RecCmd.Length < 0x06 || RecCmd[0] != Cmd[0] || RecCmd.Length > (count + 0x05))
                    return 0xFFFD;

                uint CheckSum;
                uint CSum2;
                // The last four bytes are the reply's CRC, most significant first, computed over
                // everything before them. For count = 128, a 133-byte reply has its CRC over
                // indices 0–128 and its payload at 1–128.
                CheckSum = (uint)(RecCmd[tempLength - 3] << 24) |
                    (uint)(RecCmd[tempLength - 2] << 16) |
                    (uint)(RecCmd[tempLength - 1] << 8) |
                    (RecCmd[tempLength]);
                CSum2 = cs.crctablefast(RecCmd, 0, tempLength - 4);
                if (CheckSum == CSum2 && RecCmd.Length == count + 5)
                {
                    byte[] tempDatas;
                    int k;
                    tempDatas = new byte[RecCmd.Length - 5];
                    for (k = 0; k < RecCmd.Length - 5; k++)
                    {
                        tempDatas[k] = RecCmd[k + 1];
                    }
                    Datas.AddRange(tempDatas);
                    return 0;
                }
                else
                {
                    // A six-byte reply is the echo, one status byte and the CRC; when the CRC
                    // matches, that status byte is returned.
                    if (RecCmd.Length == 6)
                    {
                        if (CheckSum == CSum2)
                        {
                            return (ushort)RecCmd[1];
                        }
                    }
                    return 1;
                }
            }
            else
            {
                RecCmd = null;
                return 0xFFFC;
            }
        }

        /// <summary>
        /// Resets the device, then sets 57600 baud, 8 data bits, one stop bit, no parity and CTS
        /// flow control. It is virtual and called from the constructor, so a subclass override
        /// replaces this setup.
        /// </summary>
        protected virtual void InitFtdiDevice(ref FTDIAccess ftdiDev)
        {
            ftdiDev.ResetDevice();
            ftdiDev.SetBaudRate(FTBaudRates.Baud57600);
            ftdiDev.SetDataCharacteristics(FTWordLength.Bits8, FTStopBits.StopBit1, FTPartity.None);
            ftdiDev.SetTimeouts(15, 200); //15 ms
            ftdiDev.SetFlowControl(FTFlowControl.Cts);
        }



        /// <summary>
        /// Only the first call disposes the device; it then clears ftdiDevice, so no command can be
        /// sent afterwards.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                // free other state (managed objects)
                this.disposed = true;

                // dispose own ressources
                if (this.ftdiDevice != null)
                {
                    this.ftdiDevice.Dispose();
                    this.ftdiDevice = null;
                }
            }
        }
        #region Device Resources

        /// <summary>
        ///		description methode FindFTDIDevices
        /// </summary>
        /// <param name="DeviceDescription">
        /// <see cref="sFTDIDeviceDescription"/>
        /// </param>
        public static void FindFTDIDevices(out sFTDIDeviceDescription[] DeviceDescription)
        {
            // Element 0 of DeviceDescription serves as scratch space for each device, and only
            // supported devices are added to ftdiDescriptions. The returned array can therefore be
            // empty when devices exist but none is supported.
            ArrayList ftdiDescriptions = new ArrayList();
            DeviceDescription = new sFTDIDeviceDescription[1];
            try
            {
                int count = FTDIAccess.DeviceCount();
                if (count < 1)
                {
                    DeviceDescription = new sFTDIDeviceDescription[0];
                    // Having no connected device is reported as an exception rather than an empty
                    // result; the outer catch rethrows it with the same message.
                    throw new System.Exception("No Device found!\n\nPossible causes could be for example: \n- Default USB-Connection between the device and PC.\n- There is no device driver installed on the PC for the battery charger.");
                }
                else
                {
                    // i runs from 1 to count, but the driver is queried with the zero-based index
                    // i - 1, which is also stored as DeviceNr.
                    for (int i = 1; i <= count; i++)
                    {
                        try
                        {
                            DeviceDescription[0].DeviceName = FTDIAccess.GetDeviceName(i - 1);
                            // A device is kept only when its name is found in
                            // NorreVan.SupportedFTDIDevices.
                            if (DeviceDescription[0].DeviceName != null && NorreVan.SupportedFTDIDevices.IndexOf(DeviceDescription[0].DeviceName) >= 0)
                            {
                                DeviceDescription[0].DeviceNr = i - 1;
                                DeviceDescription[0].SerialNumber = FTDIAccess.GetDeviceSerialNumber(i - 1);
                                ftdiDescriptions.Add(DeviceDescription[0]);
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure while querying one device is reported with this single
                            // message, and the original exception is dropped.
                            throw new System.Exception("The number of FTDI - devices has changed during reading the data of the devices. \nIn function FindFTDIDevices");
                        }
                    }
                    DeviceDescription = (sFTDIDeviceDescription[])ftdiDescriptions.ToArray(typeof(sFTDIDeviceDescription));
                }
            }
            catch (Exception ex)
            {
                // Every exception leaves as a plain System.Exception carrying only the message;
                // the original type and stack trace are not kept.
                throw new System.Exception(ex.Message);
            }
        }
        #endregion
    }
}
