/*
 * Runs a background reader thread that collects each chunk the FTDI device delivers and hands the
 * chunks to callers through a locked queue. The constructor opens and configures the device,
 * starts read, and spins until that thread has armed readEvent, which the retry paths later
 * re-register. Write methods frame a command into the shared writeBuffer under a lock, with CRC-32
 * appended; send_1 writes it and waits on ReadBytes up to five times, recovering the device
 * between attempts. Read sets read_count_device before sending, so the reader requests one reply's
 * length per chunk, then validates the echo, length and CRC. Dispose stops the reader before
 * releasing the device.
 */
using System;
using System.Collections;
using Torvavel.Common.Library.Zenlatro.FTDI;
using System.Threading;

namespace NorreVan
{
    internal class FTDIReadWrite : IDisposable
    {
        protected FTDIAccess FTDIDevice
        {
            get
            {
                return this.ftdiDevice;
            }
        }

        private FTDIAccess ftdiDevice;
        /// <summary>
        /// Number of bytes the reader requests per notification; zero or less makes it take all
        /// available bytes. Read overwrites it with its expected reply size, and the value persists
        /// for later reads.
        /// </summary>
        private int read_count_device;
        /// <summary>
        /// Created and armed by the reader thread; send_1 and send re-register it as the RxChar
        /// notification after recovering the device.
        /// </summary>
        private WaitHandle readEvent;
        public Thread readThread = null;
        /// <summary>
        /// Set by the reader once readEvent is armed; the constructor spins until it is true.
        /// </summary>
        private bool readIsRunning = false;
        /// <summary>
        /// Set by Dispose(true); the reader checks it after each wait of up to 30 ms and then
        /// leaves its loop.
        /// </summary>
        private bool threadsShouldClose = false;

        /// <summary>
        /// Holds one byte array per notification; read enqueues and ReadBytes drains, both under a
        /// lock on the queue.
        /// </summary>
        private Queue messageQueue = new Queue();					// the Message-buffer for real-time priority
        /// <summary>
        /// Set after each enqueue; because it auto-resets, one ReadBytes wait consumes it however
        /// many chunks have arrived.
        /// </summary>
        private AutoResetEvent messageQueueEvent = new AutoResetEvent(false);

        /// <summary>
        /// Shared frame buffer, locked while a frame is built; send_1 writes the same bytes again
        /// on each retry.
        /// </summary>
        byte[] writeBuffer = new byte[384];						// write buffer for start-byte, adress, command, csum and data


        /// <summary>
        /// Does not return until the reader thread has reset the device and armed readEvent, so the
        /// reply to a command sent right after construction is captured.
        /// </summary>
        public FTDIReadWrite(int Device, int read_count)
        {
            ftdiDevice = new FTDIAccess(Device);
            InitDevice();
            read_count_device = read_count;
            readThread = new Thread(new ThreadStart(read));
            readThread.Start();
            while (readIsRunning == false)
            {
                // Yields the time slice while waiting for readIsRunning.
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Runs on readThread at above-normal priority until threadsShouldClose is set, then closes
        /// readEvent. The 30 ms wait only bounds how long a close request goes unnoticed; a timeout
        /// simply loops.
        /// </summary>
        public void read()
        {
            int i = 0; //counter for timeout
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            readEvent = new AutoResetEvent(false);
            // Resets the device a second time, after InitDevice, on the reader thread before
            // notification is armed.
            ftdiDevice.ResetDevice();
            ftdiDevice.SetEventNotification(FTEventMask.RxChar, readEvent);
            readIsRunning = true;
            while (this.threadsShouldClose != true)
            {
                i = i + 1;
                if (readEvent.WaitOne(30, false)) // timeout = 30 ms
                {
                    byte[] tempDatas;

                    //read number of read_count byte out of device
                    if (read_count_device > 0)
                    {
                        // Requests up to read_count_device bytes and copies only the count
                        // actually returned; for example, 133 requested and 40 returned gives a
                        // 40-byte chunk.
                        byte[] array_help = new byte[read_count_device]; //array with size of bytes
                        uint read_count_ok = ftdiDevice.Read(array_help);
                        tempDatas = new byte[read_count_ok]; //array is copyed to tempData
                        for (uint k = 0; k < read_count_ok; k++)
                            tempDatas[k] = array_help[k];
                    }
                    else
                        tempDatas = ftdiDevice.Read();

                    // A chunk is enqueued and signalled even when it holds zero bytes.
                    lock (messageQueue)
                    {
                        messageQueue.Enqueue(tempDatas); // read results in the buffer
                    }
                    messageQueueEvent.Set();
                }
            }
            readEvent.Close();
        }

        /// <summary>
        /// Waits up to Timeout ms for a signal, then drains every queued chunk and concatenates
        /// them in arrival order; chunks of 3 and 4 bytes give one 7-byte array. On timeout it
        /// returns false with null.
        /// </summary>
        public bool ReadBytes(out byte[] ReceivedBytes, int Timeout)
        {
            if (messageQueueEvent.WaitOne(Timeout, true) == false)
            {
                ReceivedBytes = null;
                return false;
            }
            else
            {
                ArrayList tempRecDatas = new ArrayList();
                int QueuCount;
                int i;
                lock (messageQueue)
                {
                    // The count is taken under the lock, so the reader cannot add chunks
                    // mid-drain; chunks arriving afterwards stay queued for the next call.
                    QueuCount = messageQueue.Count;
                    for (i = 0; i < QueuCount; i++)
                    {
                        tempRecDatas.AddRange((byte[])messageQueue.Dequeue());
                    }
                }
                ReceivedBytes = (byte[])tempRecDatas.ToArray(typeof(byte));
                return true;
            }
        }

        protected bool ThreadsShouldClose
        {
            get { return this.threadsShouldClose; }
        }

        /// <summary>
        /// Join blocks until read leaves its loop, which requires threadsShouldClose to be set
        /// already; Abort is then called on a thread that has finished.
        /// </summary>
        protected virtual void JoinAllThreads()
        {
            if (this.readThread != null)
            {
                this.readThread.Join();
                this.readThread.Abort();
            }
        }

        #region Dispose
        /// <summary>
        /// Dispose(false) skips all cleanup, so only an explicit Dispose stops the reader and
        /// closes the device.
        /// </summary>
        ~FTDIReadWrite()
        {
            Dispose(false);
        }

        /// <summary>
        /// Order matters: the reader must stop before the device is disposed and nulled, because
        /// read keeps calling the device until its loop ends.
        /// </summary>
        protected virtual void Dispose(bool Disposing)
        {
            if (Disposing)
            {
                // signal threads
                this.threadsShouldClose = true;

                // join all threads
                JoinAllThreads();

                // dispose own objects
                if (this.ftdiDevice != null)
                {
                    this.ftdiDevice.Dispose();
                    this.ftdiDevice = null;
                }

                // suppress the finalizer
                System.GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region InitOfDevice
        /// <summary>
        /// Sets 57600 baud, 8 data bits, one stop bit, no parity and CTS flow control; the timeouts
        /// here are 100 and 100, unlike the 15 and 200 in FTDICommunication.
        /// </summary>
        protected virtual void InitDevice()
        {
            ftdiDevice.ResetDevice();
            ftdiDevice.SetBaudRate(FTBaudRates.Baud57600);
            ftdiDevice.SetDataCharacteristics(FTWordLength.Bits8, FTStopBits.StopBit1, FTPartity.None);
            ftdiDevice.SetTimeouts(100, 100);
            ftdiDevice.SetFlowControl(FTFlowControl.Cts);
        }
        #endregion


        #region Send a command
        /// <summary>
        /// Writes count bytes of writeBuffer and, if TimeOut is nonzero, waits for a reply through
        /// ReadBytes up to five times. Each timeout resets the device, switches flow control to DSR
        /// and back to CTS, re-arms readEvent, pauses 50 ms and resends; the fifth timeout also
        /// resends before 0xFFFC is returned. It returns 0 when TimeOut is 0 and 0xFFFF for a reply
        /// under six bytes. Otherwise it returns byte 1, except that a reply not starting with ack
        /// gives 0xFFFD when byte 1 is zero.
        /// </summary>
        private ushort send_1(uint count, ushort TimeOut, string ack)
        {
            int i = 0;
            ftdiDevice.Write(writeBuffer, count);
            if (TimeOut != 0)
            {
                byte[] TempDatas = null;
                bool considered = false;

                for (i = 0; (i < 5) && (considered == false); i++)  //was 13 changed because of string of update.hex 02.01.007 is to long
                {
                    if (!ReadBytes(out TempDatas, TimeOut))
                    {
                        ftdiDevice.ResetDevice();
                        ftdiDevice.SetFlowControl(FTFlowControl.Dsr);
                        ftdiDevice.SetFlowControl(FTFlowControl.Cts);
                        ftdiDevice.SetEventNotification(FTEventMask.RxChar, readEvent);
                        Thread.Sleep(50);
                        ftdiDevice.Write(writeBuffer, count);
                    }
                    else
                        considered = true;
                }
                if (considered == true)
                {
                    if (TempDatas.Length < 6)
                        return 0xFFFF;
                    if (TempDatas[0] != ack[0])
                    {
                        if (TempDatas[1] != 0)
                            return (ushort)TempDatas[1];
                        else
                            return 0xFFFD;
                    }
                    return (ushort)TempDatas[1];
                }
                return 0xFFFC;
            }
            return 0;
        }


        /// <summary>
        /// Same retry scheme as send_1, but recovery purges both buffers, toggles flow control,
        /// re-arms readEvent and resets the device last, with no pause. Any reply not starting with
        /// ack gives 0xFFFD.
        /// </summary>
        private ushort send(uint count, ushort TimeOut, string ack)
        {
            int i = 0;
            ftdiDevice.Write(writeBuffer, count);
            if (TimeOut != 0)
            {
                byte[] TempDatas = null;
                bool considered = false;

                for (i = 0; (i < 5) && (considered == false); i++)
                {
                    if (!ReadBytes(out TempDatas, TimeOut))
                    {
                        ftdiDevice.Purge(FTPurge.Rx);
                        ftdiDevice.Purge(FTPurge.Tx);
                        ftdiDevice.SetFlowControl(FTFlowControl.Dsr);
                        ftdiDevice.SetFlowControl(FTFlowControl.Cts);
                        ftdiDevice.SetEventNotification(FTEventMask.RxChar, readEvent);
                        ftdiDevice.ResetDevice();
                        ftdiDevice.Write(writeBuffer, count);
                    }
                    else
                        considered = true;
                }
                if (considered == true)
                {
                    if (TempDatas.Length < 6)
                        return 0xFFFF;
                    if (TempDatas[0] != ack[0])
                        return 0xFFFD;
                    return (ushort)TempDatas[1];
                }
                return 0xFFFC;
            }
            return 0;
        }
        #endregion

        #region Methods to use in Application
        /// <summary>
        /// Sends a five-byte frame, the command character plus its CRC, and passes the lowercase
        /// command as the expected ack.
        /// </summary>
        public ushort Write(String Cmd, ushort AckTimeout)
        {
            int i = 0;

            //CRC Init
            CRC cs;
            cs = new CRC();
            cs.InitCRC(CRC.CRCCode.CRC_32);

            // get write buffer lock...
            lock (this.writeBuffer)
            {
                //	Building the Message
                System.Text.Encoding.ASCII.GetBytes(Cmd, 0, 1, writeBuffer, 0);
                i++; // Built up StartByte & command type
                uint CSum;
                // i is 1, so the CRC covers only index 0 and is written to indices 1–4, most
                // significant byte first.
                CSum = cs.crctablefast(writeBuffer, 0, i - 1);
                writeBuffer[i++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[i++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[i++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[i++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum
            }

            return send_1((uint)i, AckTimeout, Cmd.ToLower());
        }


        /// <summary>
        /// Frame layout: the command, then Adr at 1–4 and count at 5–6 (both big-endian), Datas
        /// from 7, and the CRC after; count = 16 puts the CRC at 23–26 and sends 27 bytes. Datas is
        /// copied whole while count alone places the CRC, so Datas is expected to hold count bytes,
        /// and at most 373 of them fit the 384-byte buffer.
        /// </summary>
        public ushort Write(String Cmd, uint Adr, int count, Byte[] Datas, ushort AckTimeout)
        {
            ushort Len;

            //	-----------------------------------------------------------------------------
            //	Building the Message
            lock (writeBuffer)
            {
                Len = (ushort)count;
                System.Text.Encoding.ASCII.GetBytes(Cmd, 0, 1, writeBuffer, 0);
                count++;
                writeBuffer[1] = (byte)((Adr & 0xFF000000) >> 24);
                writeBuffer[2] = (byte)((Adr & 0x00FF0000) >> 16);
                writeBuffer[3] = (byte)((Adr & 0x0000FF00) >> 8);
                writeBuffer[4] = (byte)(Adr & 0x000000FF);
                count = count + 4; // Built up address
                writeBuffer[5] = (byte)((Len & 0xFF00) >> 8);
                writeBuffer[6] = (byte)(Len & 0x00FF);
                count = count + 2; // Built up length of data

                Datas.CopyTo(writeBuffer, 7);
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
            }

            return send_1((uint)count, AckTimeout, Cmd.ToLower());
        }


        /// <summary>
        /// Frame without an address: the command at 0, Datas at 1 to count and the CRC right after;
        /// count = 10 puts the CRC at 11–14 and gives a 15-byte write.
        /// </summary>
        public ushort Write(String Cmd, Int32 count, byte[] Datas, ushort AckTimeout)
        {
            //CRC Init
            CRC cs;
            cs = new CRC();
            cs.InitCRC(CRC.CRCCode.CRC_32);
            //	-----------------------------------------------------------------------------
            //	Building the Message
            lock (writeBuffer)
            {
                System.Text.Encoding.ASCII.GetBytes(Cmd, 0, 1, writeBuffer, 0);
                count++;
                Datas.CopyTo(writeBuffer, 1);
                //	-----------------------------------------------------------------------------
                uint CSum;
                CSum = cs.crctablefast(writeBuffer, 0, count - 1);
                writeBuffer[count++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[count++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[count++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[count++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum
            }

            return send_1((uint)count, AckTimeout, Cmd.ToLower());
        }


        /// <summary>
        /// Requests count bytes from Adr and, unlike the Write methods, waits once without
        /// retrying. It returns 0xFFFE on timeout, and 0xFFFA when the reply lacks the lowercase
        /// echo or falls outside 6 to count + 5 bytes. A CRC-valid reply of exactly count + 5 bytes
        /// returns 0 with its payload appended to Datas. A CRC-valid six-byte reply returns its
        /// byte 1, and anything else gives 0xFFFB.
        /// </summary>
        public ushort Read(String Cmd, uint Adr, Int32 count, ArrayList Datas, ushort AckTimeout)
        {
            byte[] RecCmd;
            int i = 0;

            //CRC Init
            CRC cs;
            cs = new CRC();
            cs.InitCRC(CRC.CRCCode.CRC_32);

            lock (writeBuffer)
            {

                ushort Len;
                System.Text.Encoding.ASCII.GetBytes(Cmd, 0, 1, writeBuffer, 0);
                i++; // Built up StartByte & command type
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
                CSum = cs.crctablefast(writeBuffer, 0, i - 1);
                writeBuffer[i++] = (byte)((CSum & 0xFF000000) >> 24);
                writeBuffer[i++] = (byte)((CSum & 0x00FF0000) >> 16);
                writeBuffer[i++] = (byte)((CSum & 0x0000FF00) >> 8);
                writeBuffer[i++] = (byte)(CSum & 0x000000FF); // Compute & build up CheckSum
            }
            //set read_count for FTDI: commandbyte + requested bytes + 4x checksum bytes (4-Bytes)
            read_count_device = 1 + count + 4; //1-Byte: ACC-info-byte or command byte

            //now send cmd
            ftdiDevice.Write(writeBuffer, (uint)i);

            byte[] TempDatas = null;
            Cmd = Cmd.ToLower();

            // The reader thread already uses the new read_count_device, so for count = 128 it
            // requests 133 bytes per notification. ReadBytes returns only the chunks queued by the
            // time it wakes.
            if (!ReadBytes(out TempDatas, AckTimeout))
                return 0xFFFE;

            if ((TempDatas.Length < 0x06) || (TempDatas[0] != Cmd[0]) || (TempDatas.Length > (count + 0x05)))
                return 0xFFFA;

            int tempLength = TempDatas.Length - 1;
            uint CheckSum;
            uint CSum2;
            // The CRC is read from the last four bytes and compared with one computed over indices
            // 0 to length − 5, that is, the command echo plus the payload.
            CheckSum = (uint)(TempDatas[tempLength - 3] << 24) |
                (uint)(TempDatas[tempLength - 2] << 16) |
                (uint)(TempDatas[tempLength - 1] << 8) |
                (TempDatas[tempLength]);
            CSum2 = cs.crctablefast(TempDatas, 0, tempLength - 4);
            if ((CheckSum == CSum2) && (TempDatas.Length == count + 5))
            {
                byte[] tempDatas;
                int k;
                tempDatas = new byte[TempDatas.Length - 5];
                for (k = 0; k < TempDatas.Length - 5; k++)
                {
                    tempDatas[k] = TempDatas[k + 1];
                }
                Datas.AddRange(tempDatas);
                return 0;
            }
            else
            {
                // A six-byte reply is the echo, a status byte and the CRC; a CRC-valid one returns
                // that status byte.
                if (TempDatas.Length == 6)
                {
                    if (CheckSum == CSum2)
                    {
                        return (ushort)TempDatas[1];
                    }
                }
                return 0xFFFB;
            }
        }

        #endregion

        #region Device Resources
        /// <summary>
        ///		description methode FindFTDIDevices
        /// </summary>
        /// <param name="DeviceDescription">
        /// <see cref="sFTDIDeviceDescription"/>
        /// </param>
        public static void FindFTDIDevices(out sFTDIDeviceDescription[] DeviceDescription)
        {
            // Uses element 0 of DeviceDescription as scratch space and returns only supported
            // devices, possibly none. Here a null device name aborts the scan with an exception,
            // and driver exceptions pass through unchanged.
            ArrayList ftdiDescriptions = new ArrayList();

            DeviceDescription = new sFTDIDeviceDescription[1];
            int count = FTDIAccess.DeviceCount();
            if (count < 1)
            {
                DeviceDescription = new sFTDIDeviceDescription[0];
                throw new System.Exception("No Device found!\n\nPossible causes could be for example: \n- Default USB-Connection between the device and PC.\n- There is no device driver installed on the PC for the battery charger.");
            }
            else
            {
                for (int i = 1; i <= count; i++)
                {
                    // The driver is queried with the zero-based index i - 1, which is also the
                    // DeviceNr that the constructor takes.
                    DeviceDescription[0].DeviceName = FTDIAccess.GetDeviceName(i - 1);
                    if (DeviceDescription[0].DeviceName == null)
                    {
                        throw new System.Exception("Connection Failure! Please connect again!");
                    }
                    if (NorreVan.SupportedFTDIDevices.IndexOf(DeviceDescription[0].DeviceName) >= 0)
                    {
                        DeviceDescription[0].DeviceNr = i - 1;
                        DeviceDescription[0].SerialNumber = FTDIAccess.GetDeviceSerialNumber(i - 1);
                        ftdiDescriptions.Add(DeviceDescription[0]);
                    }
                }
                DeviceDescription = (sFTDIDeviceDescription[])ftdiDescriptions.ToArray(typeof(sFTDIDeviceDescription));
            }
        }
        #endregion
    }
}
