/*
 * Wraps one D2XX device behind managed calls. The static constructor loads the driver once before
 * any member runs. A constructor opens a device by index and keeps the driver's handle in a
 * malloc'd record. Every device method passes that handle to a Module extern and turns a nonzero
 * status into an FTDIException whose Status maps the driver's code. Reads, the optional watcher
 * thread that signals an event when received bytes arrive, and Dispose share a lock on the object,
 * so the handle is not closed while the watcher is querying it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Torvavel.Common;
using Torvavel.Common.FTDIChip;
using Torvavel.Common.Library.Zenlatro.FTDI;

namespace Torvavel.Common.Library.Zenlatro.FTDI
{
	public enum FTBaudRates
	{
		Baud921600 = 921600,
		Baud460800 = 460800,
		Baud230400 = 230400,
		Baud115200 = 115200,
		Baud57600 = 57600,
		Baud38400 = 38400,
		Baud19200 = 19200,
		Baud14400 = 14400,
		Baud9600 = 9600,
		Baud4800 = 4800,
		Baud2400 = 2400,
		Baud1200 = 1200,
		Baud600 = 600,
		Baud300 = 300
	}

	public enum FTStopBits
	{
		StopBit2 = 2,
		StopBit1_5 = 1,
		StopBit1 = 0
	}

	public enum FTWordLength
	{
		/// <summary>
		/// Bits6 to Bits8 count on as 6, 7 and 8, so SetDataCharacteristics passes the bit count
		/// itself as a byte.
		/// </summary>
		Bits5 = 5,
		Bits6,
		Bits7,
		Bits8
	}

	[Flags]
	public enum FTPurge
	{
		/// <summary>
		/// Flags combine: Rx | Tx is 3 and clears both queues in one FT_Purge call.
		/// </summary>
		Tx = 2,
		Rx = 1
	}

	public enum FTFlowControl
	{
		XonXoff = 1024,
		Dsr = 512,
		Cts = 256,
		None = 0
	}

	public enum FTEventMask
	{
		/// <summary>
		/// SetEventNotification acts only on RxChar; a mask of ModemStatus alone leaves no event to
		/// signal.
		/// </summary>
		ModemStatus = 2,
		RxChar = 1
	}

	public enum FTPartity
	{
		Space = 4,
		Mark = 3,
		Even = 2,
		Odd = 1,
		None = 0
	}

	public class FTDIException : ApplicationException
	{
		/// <summary>
		/// Status is the raw driver code, mapped to FTStatus; the message-only constructor below
		/// sets Other.
		/// </summary>
		public FTDIException(string Message, int Status) : base(Message)
		{
			this.status = FTDIException.FTStatusFromFTDIStatus(Status);
		}

		public FTDIException(string Message) : base(Message)
		{
			this.status = FTStatus.Other;
		}

		public FTStatus Status
		{
			get
			{
				return this.status;
			}
		}

		private FTStatus status;

		/// <summary>
		/// Codes 0 to 6 map to the like-numbered FTStatus members; anything else, such as 18,
		/// becomes Other (7).
		/// </summary>
		private static FTStatus FTStatusFromFTDIStatus(int Status)
		{
			FTStatus result;
			switch (Status)
			{
			case 0:
				result = FTStatus.Ok;
				break;
			case 1:
				result = FTStatus.InvalidHandle;
				break;
			case 2:
				result = FTStatus.DeviceNotFound;
				break;
			case 3:
				result = FTStatus.DeviceNotOpened;
				break;
			case 4:
				result = FTStatus.IOError;
				break;
			case 5:
				result = FTStatus.InsufficientResources;
				break;
			case 6:
				result = FTStatus.InvalidParameter;
				break;
			default:
				result = FTStatus.Other;
				break;
			}
			return result;
		}
	}

	public enum FTStatus
	{
		Other = 7,
		InvalidParameter = 6,
		InsufficientResources = 5,
		IOError = 4,
		DeviceNotOpened = 3,
		DeviceNotFound = 2,
		InvalidHandle = 1,
		Ok = 0
	}

	public partial class FTDIAccess : IDisposable
	{
		public virtual void Dispose()
		{
			this.Dispose(true);
		}

		public void SetBaudRate(FTBaudRates BaudRate)
		{
			this.SetBaudRate((int)BaudRate);
		}

		public void Write(byte[] Buffer, uint Count)
		{
			this.Write(Buffer, 0U, Count);
		}

		public void Write(byte[] Buffer)
		{
			this.Write(Buffer, 0U, (uint)Buffer.Length);
		}

		/// <summary>
		/// Suppresses finalization first, then runs the same close path as Dispose.
		/// </summary>
		public void __dtor()
		{
			GC.SuppressFinalize(this);
			this.Dispose(false);
		}

		/// <summary>
		/// Runs before the first constructor or static call, so DeviceCount, the name lookups and
		/// every open see the driver state that LoadDriver left.
		/// </summary>
		static FTDIAccess()
		{
			FTDIAccess.zeroDatas = new byte[0];
			Module.LoadDriver();
		}

		// D2XX values for FT_ListDevices and FT_Purge.
		private const uint FT_LIST_NUMBER_ONLY = 0x80000000;
		/// <summary>
		/// FT_LIST_BY_INDEX is ORed with one of the two open-by values to pick what ListDevices
		/// returns, e.g. 0x40000000 | 2 = 0x40000002 for a description.
		/// </summary>
		private const uint FT_LIST_BY_INDEX = 0x40000000;
		private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
		private const uint FT_OPEN_BY_DESCRIPTION = 2;

		/// <summary>
		/// Opens device DeviceNr, the zero-based index that DeviceCount counts.
		/// </summary>
		public unsafe FTDIAccess(int DeviceNr)
		{
			// Checking the driver first means no memory is allocated when it is missing; on a
			// failed open the record is freed before throwing, so there is nothing left to
			// dispose.
			FTDIAccess.CheckLoaded();
			this.pFTDIDriver = (Torvavel.Common.FTDIChip.MyCFTDIDriver*)Module.@new((uint)sizeof(Torvavel.Common.FTDIChip.MyCFTDIDriver));
			this.pFTDIDriver->ftHandle = null;
			uint status = Module.FT_Open(DeviceNr, &this.pFTDIDriver->ftHandle);
			if (status != 0)
			{
				Module.delete(this.pFTDIDriver);
				this.pFTDIDriver = null;
				throw new FTDIException("FT_Open failed for device " + DeviceNr, (int)status);
			}
		}

		/// <summary>
		/// The number of attached devices; 0 where no driver is loaded.
		/// </summary>
		public static unsafe int DeviceCount()
		{
			// Returns 0 instead of throwing when the driver is absent, so callers can enumerate on
			// systems without it; a driver error still throws.
			if (Module.AreFunctionsLoaded() == 0)
			{
				return 0;
			}
			uint count = 0;
			FTDIAccess.Check(Module.FT_ListDevices(&count, null, FT_LIST_NUMBER_ONLY), "FT_ListDevices");
			return (int)count;
		}

		public static string GetDeviceName(int DeviceNr)
		{
			return FTDIAccess.ListByIndex(DeviceNr, FT_OPEN_BY_DESCRIPTION);
		}

		public static string GetDeviceSerialNumber(int DeviceNr)
		{
			return FTDIAccess.ListByIndex(DeviceNr, FT_OPEN_BY_SERIAL_NUMBER);
		}

		/// <summary>
		/// The description or serial number of device DeviceNr, as the ASCII text before the
		/// first NUL.
		/// </summary>
		private static unsafe string ListByIndex(int DeviceNr, uint What)
		{
			FTDIAccess.CheckLoaded();
			byte[] text = new byte[64];
			fixed (byte* p = text)
			{
				// With FT_LIST_BY_INDEX the driver takes the index itself in the pointer argument
				// and writes the text into the 64-byte buffer.
				FTDIAccess.Check(Module.FT_ListDevices((void*)DeviceNr, p, FT_LIST_BY_INDEX | What), "FT_ListDevices");
			}
			// With bytes 'A', 'B', 0 the result is "AB"; a buffer without any zero byte is read in
			// full.
			int length = Array.IndexOf(text, (byte)0);
			return System.Text.Encoding.ASCII.GetString(text, 0, length < 0 ? text.Length : length);
		}

		/// <summary>
		/// All bytes received so far; the shared empty array when none wait.
		/// </summary>
		public unsafe byte[] Read()
		{
			// Callers must not write into the returned array when it is the empty one, since every
			// instance shares it.
			uint queued = this.QueueStatus();
			if (queued == 0)
			{
				return FTDIAccess.zeroDatas;
			}
			byte[] buffer = new byte[queued];
			uint got = this.ReadQueued(buffer, queued);
			// The driver may deliver fewer bytes than it reported; with 10 queued and 7 read, the
			// array is cut to 7.
			if (got < queued)
			{
				Array.Resize(ref buffer, (int)got);
			}
			return buffer;
		}

		/// <summary>
		/// Up to Buffer.Length of the bytes received so far; returns how many were read.
		/// </summary>
		public uint Read(byte[] Buffer)
		{
			// Count is the smaller of queue and buffer: with 100 waiting and a 16-byte buffer, 16
			// are read; an empty buffer reads nothing and returns 0.
			uint queued = this.QueueStatus();
			return this.ReadQueued(Buffer, Math.Min(queued, (uint)Buffer.Length));
		}

		private unsafe uint ReadQueued(byte[] Buffer, uint Count)
		{
			uint got = 0;
			if (Count > 0)
			{
				// The lock keeps the read and the lowering of notifiedCount from interleaving with
				// the watcher's poll. The subtraction is clamped so the unsigned count can't wrap:
				// seen 5 and read 8 gives 0.
				lock (this)
				{
					fixed (byte* p = Buffer)
					{
						FTDIAccess.Check(Module.FT_Read(this.Handle, p, Count, &got), "FT_Read");
					}
					// Bytes read no longer count as seen, so the next ones signal even when the
					// watcher missed the queue running empty.
					this.notifiedCount -= Math.Min(got, this.notifiedCount);
				}
			}
			return got;
		}

		private unsafe uint QueueStatus()
		{
			uint queued = 0;
			FTDIAccess.Check(Module.FT_GetQueueStatus(this.Handle, &queued), "FT_GetQueueStatus");
			return queued;
		}

		public unsafe void Write(byte[] Buffer, uint Offset, uint Count)
		{
			uint written = 0;
			fixed (byte* p = Buffer)
			{
				// The driver reads Count bytes starting Offset bytes into the pinned array, so
				// Offset plus Count has to lie within Buffer.
				FTDIAccess.Check(Module.FT_Write(this.Handle, p + Offset, Count, &written), "FT_Write");
			}
		}

		public unsafe void SetBaudRate(int BaudRate)
		{
			FTDIAccess.Check(Module.FT_SetBaudRate(this.Handle, (uint)BaudRate), "FT_SetBaudRate");
		}

		public unsafe void SetDataCharacteristics(FTWordLength WordLength, FTStopBits StopBits, FTPartity Parity)
		{
			FTDIAccess.Check(Module.FT_SetDataCharacteristics(this.Handle, (byte)WordLength, (byte)StopBits, (byte)Parity), "FT_SetDataCharacteristics");
		}

		/// <summary>
		/// Read and write timeouts in milliseconds.
		/// </summary>
		public unsafe void SetTimeouts(int ReadTimeout, int WriteTimeout)
		{
			FTDIAccess.Check(Module.FT_SetTimeouts(this.Handle, (uint)ReadTimeout, (uint)WriteTimeout), "FT_SetTimeouts");
		}

		/// <summary>
		/// XON 0x11 and XOFF 0x13 count only for XonXoff.
		/// </summary>
		public unsafe void SetFlowControl(FTFlowControl FlowControl)
		{
			FTDIAccess.Check(Module.FT_SetFlowControl(this.Handle, (ushort)FlowControl, 0x11, 0x13), "FT_SetFlowControl");
		}

		public unsafe void Purge(FTPurge Mask)
		{
			FTDIAccess.Check(Module.FT_Purge(this.Handle, (uint)Mask), "FT_Purge");
		}

		public unsafe void ResetDevice()
		{
			FTDIAccess.Check(Module.FT_ResetDevice(this.Handle), "FT_ResetDevice");
		}

		/// <summary>
		/// EventHandle is signalled when received bytes wait (mask RxChar). A driver can't signal
		/// a managed wait handle on every runtime, so a watcher thread does it whenever
		/// FT_GetQueueStatus shows more bytes than it saw before; bytes that already wait signal
		/// at once.
		/// </summary>
		public void SetEventNotification(FTEventMask Mask, WaitHandle EventHandle)
		{
			lock (this)
			{
				// A mask without RxChar clears the event, so the watcher keeps polling but signals
				// nothing; the cast throws if EventHandle is not an EventWaitHandle.
				this.notifyEvent = (Mask & FTEventMask.RxChar) != 0 ? (EventWaitHandle)EventHandle : null;
				this.notifiedCount = 0;
				// Only one watcher is started per object; later calls just swap the event and
				// reset the count under the lock.
				if (this.notifyThread == null)
				{
					this.notifyThread = new Thread(new ThreadStart(this.WatchQueue));
					this.notifyThread.IsBackground = true;
					this.notifyThread.Start();
				}
			}
		}

		private unsafe void WatchQueue()
		{
			while (!this.closing)
			{
				uint queued = 0;
				lock (this)
				{
					// Testing closing inside the lock matters: Dispose sets it under the same lock
					// and frees the record only after the join, so the handle read here is still
					// open. A failed status ends the thread.
					if (this.closing || Module.FT_GetQueueStatus(this.Handle, &queued) != 0)
					{
						return;
					}
					// Signals only on growth: a queue going from 0 to 3 sets the event, 3 to 3
					// does not, and 3 to 5 sets it again.
					if (queued > this.notifiedCount && this.notifyEvent != null)
					{
						this.notifyEvent.Set();
					}
					this.notifiedCount = queued;
				}
				// Sleeping outside the lock lets reads and Dispose take it between polls.
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Closes the device once; later calls do nothing.
		/// </summary>
		protected virtual unsafe void Dispose(bool Disposing)
		{
			Thread watcher;
			lock (this)
			{
				if (this.pFTDIDriver == null)
				{
					return;
				}
				// Setting closing under the lock stops the watcher at its next poll. The join
				// happens outside the lock because a watcher waiting for the lock could otherwise
				// never reach the flag and exit.
				this.closing = true;
				watcher = this.notifyThread;
			}
			// A Dispose running on the watcher thread skips the join, since a thread can't wait
			// for its own end.
			if (watcher != null && watcher != Thread.CurrentThread)
			{
				watcher.Join();
			}
			Module.FT_Close(this.pFTDIDriver->ftHandle);
			Module.delete(this.pFTDIDriver);
			this.pFTDIDriver = null;
		}

		private unsafe void* Handle
		{
			get
			{
				if (this.pFTDIDriver == null)
				{
					// Status 1 maps to InvalidHandle, so calls after Dispose fail with that
					// status.
					throw new FTDIException("The FTDI device is closed.", 1);
				}
				return this.pFTDIDriver->ftHandle;
			}
		}

		private static void CheckLoaded()
		{
			if (Module.AreFunctionsLoaded() == 0)
			{
				throw new FTDIException("The FTDI driver (ftd2xx) could not be loaded.");
			}
		}

		private static void Check(uint Status, string Function)
		{
			if (Status != 0)
			{
				// For example, FT_Write returning 4 throws "FT_Write failed." with Status IOError.
				throw new FTDIException(Function + " failed.", (int)Status);
			}
		}

		private EventWaitHandle notifyEvent;
		private Thread notifyThread;
		/// <summary>
		/// The queue length the watcher last saw, lowered by reads; the watcher signals only when
		/// the queue grows past it.
		/// </summary>
		private uint notifiedCount;
		/// <summary>
		/// Volatile because the watcher's loop test reads it without the lock.
		/// </summary>
		private volatile bool closing;

		/// <summary>
		/// Record from Module.@new that holds the driver handle; it is null after a failed open or
		/// after Dispose, which Handle and Dispose test.
		/// </summary>
		private unsafe Torvavel.Common.FTDIChip.MyCFTDIDriver* pFTDIDriver;

		private static byte[] zeroDatas;
	}
}
