/*
 * Sends the device's one-letter bootloader commands. Each static method opens its own
 * FTDIReadWrite on device n and writes "E", "X", "P" or "L". A non-zero result becomes an
 * exception, and a finally block disposes the connection, so no connection outlives a call and the
 * methods share nothing.
 */
using System;

namespace NorreVan.SellaLia
{
	public class Bootloader
	{
		public Bootloader()
		{}
		
		public static void EnterBootloader(int n)
		{
			FTDIReadWrite FtdiReadWrite = null;

			try
			{
				FtdiReadWrite = new FTDIReadWrite(n, 6);

				UInt16 error;
				error = FtdiReadWrite.Write("E", 1000);
				// Any non-zero code counts as failure; e.g. 26 is reported as "(0x1A)" here, while
				// the programming-mode methods print it in decimal.
				if(error != 0)
				{
					throw new Exception("EnterBootloader failed!(0x" + error.ToString("X") + ")");
				}
			}
			finally
			{
				if(FtdiReadWrite != null)
					FtdiReadWrite.Dispose();
			}
		}
		
		public static void ExitBootloader(int n)
		{
			FTDIReadWrite FtdiReadWrite = null;

			try
			{
				FtdiReadWrite = new FTDIReadWrite(n, 6);
				UInt16 error;
				error = FtdiReadWrite.Write("X", 1000);
				if(error != 0)
				{
					throw new Exception("ExitBootloader failed!(0x" + error.ToString("X") + ")");
				}
			}
			finally
			{
				if(FtdiReadWrite != null)
					FtdiReadWrite.Dispose();
			}

		}
		
		public static void EnterProgrammingMode(byte algo, byte key, int n)
		{
			FTDIReadWrite FtdiReadWrite = null;

			try
			{
				FtdiReadWrite = new FTDIReadWrite(n, 6);

				// The payload is exactly two bytes, algo then key, sent with the "P" command.
				byte[] data = new byte[2];
				data[0] = algo;
				data[1] = key;
				UInt16 error;
				error = FtdiReadWrite.Write("P", data.Length, data, 1000);
				if(error != 0)
				{
					throw new Exception("EnterProgrammingMode failed!(" + error + ")");
				}
			}
			finally
			{
				if(FtdiReadWrite != null)
					FtdiReadWrite.Dispose();
			}
		}
		
		public static void LeaveProgrammingMode(int n)
		{
			FTDIReadWrite FtdiReadWrite = null;

			try
			{
				FtdiReadWrite = new FTDIReadWrite(n, 6);

				UInt16 error;
				error = FtdiReadWrite.Write("L", 2000);
				if(error != 0)
				{
					throw new Exception("LeaveProgrammingMode failed!(" + error + ")");
				}
			}
			finally
			{
				if(FtdiReadWrite != null)
					FtdiReadWrite.Dispose();
			}
		}
	}
}
