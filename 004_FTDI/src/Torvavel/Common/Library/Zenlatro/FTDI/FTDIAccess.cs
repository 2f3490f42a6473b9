using System;
using System.Runtime.CompilerServices;
using Torvavel.Common;
using Torvavel.Common.FTDIChip;
using Torvavel.Common.Library.Zenlatro.FTDI;

namespace Torvavel.Common.Library.Zenlatro.FTDI
{
	// Token: 0x02000024 RID: 36
	public enum FTBaudRates
	{
		// Token: 0x0400011B RID: 283
		Baud921600 = 921600,
		// Token: 0x0400011C RID: 284
		Baud460800 = 460800,
		// Token: 0x0400011D RID: 285
		Baud230400 = 230400,
		// Token: 0x0400011E RID: 286
		Baud115200 = 115200,
		// Token: 0x0400011F RID: 287
		Baud57600 = 57600,
		// Token: 0x04000120 RID: 288
		Baud38400 = 38400,
		// Token: 0x04000121 RID: 289
		Baud19200 = 19200,
		// Token: 0x04000122 RID: 290
		Baud14400 = 14400,
		// Token: 0x04000123 RID: 291
		Baud9600 = 9600,
		// Token: 0x04000124 RID: 292
		Baud4800 = 4800,
		// Token: 0x04000125 RID: 293
		Baud2400 = 2400,
		// Token: 0x04000126 RID: 294
		Baud1200 = 1200,
		// Token: 0x04000127 RID: 295
		Baud600 = 600,
		// Token: 0x04000128 RID: 296
		Baud300 = 300
	}

	// Token: 0x02000028 RID: 40
	public enum FTStopBits
	{
		// Token: 0x0400012C RID: 300
		StopBit2 = 2,
		// Token: 0x0400012D RID: 301
		StopBit1_5 = 1,
		// Token: 0x0400012E RID: 302
		StopBit1 = 0
	}

	// Token: 0x02000036 RID: 54
	public enum FTWordLength
	{
		// Token: 0x04000144 RID: 324
		Bits5 = 5,
		// Token: 0x04000145 RID: 325
		Bits6,
		// Token: 0x04000146 RID: 326
		Bits7,
		// Token: 0x04000147 RID: 327
		Bits8
	}

	// Token: 0x0200002B RID: 43
	[Flags]
	public enum FTPurge
	{
		// Token: 0x04000134 RID: 308
		Tx = 2,
		// Token: 0x04000135 RID: 309
		Rx = 1
	}

	// Token: 0x02000029 RID: 41
	public enum FTFlowControl
	{
		// Token: 0x04000130 RID: 304
		XonXoff = 1024,
		// Token: 0x04000131 RID: 305
		Dsr = 512,
		// Token: 0x04000132 RID: 306
		Cts = 256,
		// Token: 0x04000133 RID: 307
		None = 0
	}

	// Token: 0x0200002E RID: 46
	public enum FTEventMask
	{
		// Token: 0x0400013F RID: 319
		ModemStatus = 2,
		// Token: 0x04000140 RID: 320
		RxChar = 1
	}

	// Token: 0x0200002F RID: 47
	public enum FTPartity
	{
		// Token: 0x04000142 RID: 322
		Space = 4,
		// Token: 0x04000143 RID: 323
		Mark = 3,
		// Token: 0x0400013D RID: 317
		Even = 2,
		// Token: 0x0400013E RID: 318
		Odd = 1,
		// Token: 0x0400013C RID: 316
		None = 0
	}

	// Token: 0x02000030 RID: 48
	public class FTDIException : ApplicationException
	{
		// Token: 0x06000153 RID: 339 RVA: 0x00004912 File Offset: 0x00002B12
		public FTDIException(string Message, int Status) : base(Message)
		{
			// The native status code is turned into a typed value here so that callers can branch
			// on Status instead of raw integers.
			this.status = FTDIException.FTStatusFromFTDIStatus(Status);
		}

		// Token: 0x06000154 RID: 340 RVA: 0x0000492A File Offset: 0x00002B2A
		public FTDIException(string Message) : base(Message)
		{
			// With no driver code available, the status is reported as Other.
			this.status = FTStatus.Other;
		}

		// Token: 0x1700002A RID: 42
		// (get) Token: 0x06000155 RID: 341 RVA: 0x0000493B File Offset: 0x00002B3B
		public FTStatus Status
		{
			get
			{
				return this.status;
			}
		}

		// Token: 0x04000148 RID: 328
		private FTStatus status;

		// Token: 0x06000156 RID: 342 RVA: 0x00004944 File Offset: 0x00002B44
		private static FTStatus FTStatusFromFTDIStatus(int Status)
		{
			FTStatus result;
			// Codes 0 through 6 map onto the enum members with the same numeric values; any other
			// code, including a negative one, falls back to Other (7).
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

	// Token: 0x02000031 RID: 49
	public enum FTStatus
	{
		// Token: 0x0400014A RID: 330
		Other = 7,
		// Token: 0x0400014B RID: 331
		InvalidParameter = 6,
		// Token: 0x0400014C RID: 332
		InsufficientResources = 5,
		// Token: 0x0400014D RID: 333
		IOError = 4,
		// Token: 0x0400014E RID: 334
		DeviceNotOpened = 3,
		// Token: 0x0400014F RID: 335
		DeviceNotFound = 2,
		// Token: 0x04000150 RID: 336
		InvalidHandle = 1,
		// Token: 0x04000151 RID: 337
		Ok = 0
	}

	// Token: 0x02000034 RID: 52
	public partial class FTDIAccess : IDisposable
	{
		// Token: 0x0600017F RID: 383 RVA: 0x00004A8B File Offset: 0x00002C8B
		public virtual void Dispose()
		{
			// Passing true marks this as an explicit dispose, as opposed to the false passed by
			// __dtor.
			this.Dispose(true);
		}

		// Token: 0x06000189 RID: 393 RVA: 0x00005FCC File Offset: 0x000041CC
		public void SetBaudRate(FTBaudRates BaudRate)
		{
			// Each enum member's numeric value is the rate itself, so the cast gives the real baud
			// figure, for example Baud9600 becomes 9600.
			this.SetBaudRate((int)BaudRate);
		}

		// Token: 0x0600018E RID: 398 RVA: 0x00006130 File Offset: 0x00004330
		public void Write(byte[] Buffer, uint Count)
		{
			// Writes from offset 0, so Count must not exceed Buffer.Length.
			this.Write(Buffer, 0U, Count);
		}

		// Token: 0x0600018F RID: 399 RVA: 0x0000638C File Offset: 0x0000458C
		public void Write(byte[] Buffer)
		{
			// A null Buffer throws NullReferenceException here, before any write happens; an empty
			// array gives a count of 0.
			this.Write(Buffer, 0U, (uint)Buffer.Length);
		}

		// Token: 0x06000190 RID: 400 RVA: 0x0000639C File Offset: 0x0000459C
		public void __dtor()
		{
			// Finalization is suppressed before Dispose(false) runs, so the cleanup is not
			// repeated later by the finalizer.
			GC.SuppressFinalize(this);
			this.Dispose(false);
		}

		// Token: 0x06000179 RID: 377 RVA: 0x00004A81 File Offset: 0x00002C81
		static FTDIAccess()
		{
			// A shared zero-length array, created once for every instance of the class.
			byte[] array = new byte[0];
			array.Initialize();
			FTDIAccess.zeroDatas = array;
			// This runs once per AppDomain, before the first use of FTDIAccess.
			Module.dc();
		}

		// Token: 0x04000154 RID: 340
		private unsafe Torvavel.Common.FTDIChip.MyCFTDIDriver* pFTDIDriver;

		// Token: 0x04000155 RID: 341
		private static byte[] zeroDatas;
	}
}
