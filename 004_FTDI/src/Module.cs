/*
 * Loads the D2XX driver at run time and keeps its handle and entry addresses in static fields that
 * FTDIAccess checks before it touches a device. LoadDriver opens the library with the system's
 * loader and resolves each D2XX name into one or more entry fields. AreFunctionsLoaded reports
 * whether the library and every entry came back non-null, and UnloadLibrary frees the library and
 * clears them all again. The device calls themselves go through the DllImport externs at the end.
 * malloc and free give FTDIAccess unmanaged memory for its driver record.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module
{
	/// <summary>
	/// Allocates p0 bytes on the C runtime heap; FTDIAccess sizes its driver record with sizeof and
	/// must release it with delete, since the garbage collector never sees this memory.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt", EntryPoint = "malloc")]
	public static extern unsafe void* @new(uint p0);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt", EntryPoint = "free")]
	public static extern unsafe void delete(void* p0);

	/// <summary>
	/// Takes a NUL-terminated ANSI name and returns null when the library can't be found, which
	/// LoadDriver treats as no driver.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern unsafe int FreeLibrary(HINSTANCE__* p0);

	/// <summary>
	/// Returns 1 only if the library handle and all 17 entry fields are non-null, else 0. Because
	/// one D2XX name fills several fields, 12 distinct names must resolve; a driver lacking, say,
	/// FT_ResetDevice leaves pResetDevice null and turns the whole check to 0.
	/// </summary>
	public static unsafe int AreFunctionsLoaded()
	{
		int result;
		if (Module.driverLibrary != null && Module.pSetEventNotification != null && Module.pResetDevice != null && Module.pPurge != null && Module.pSetFlowControl != null && Module.pSetTimeouts != null && Module.pSetDataCharacteristics != null && Module.pSetBaudRate != null && Module.pWrite != null && Module.pReadBuffer != null && Module.pReadBufferQueueStatus != null && Module.pRead != null && Module.pReadQueueStatus != null && Module.pClose != null && Module.pOpen != null && Module.pGetDeviceSerialNumber != null && Module.pGetDeviceName != null && Module.pDeviceCount != null)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Clearing every field returns the module to its unloaded state: AreFunctionsLoaded then gives
	/// 0, so DeviceCount returns 0 and the FTDIAccess constructor and name lookups throw until
	/// LoadDriver fills the fields again.
	/// </summary>
	public static unsafe void UnloadLibrary()
	{
		Module.FreeLibrary(Module.driverLibrary);
		Module.driverLibrary = null;
		Module.pSetDataCharacteristics = null;
		Module.pSetBaudRate = null;
		Module.pRead = null;
		Module.pReadBufferQueueStatus = null;
		Module.pReadBuffer = null;
		Module.pWrite = null;
		Module.pSetTimeouts = null;
		Module.pSetFlowControl = null;
		Module.pPurge = null;
		Module.pSetEventNotification = null;
		Module.pReadQueueStatus = null;
		Module.pClose = null;
		Module.pOpen = null;
		Module.pGetDeviceSerialNumber = null;
		Module.pResetDevice = null;
		Module.pGetDeviceName = null;
		Module.pDeviceCount = null;
	}

	// The driver library and its entry points, one for each FTDIAccess member that calls it;
	// LoadDriver() fills them, and all stay null where no driver can be loaded.
	internal static unsafe HINSTANCE__* driverLibrary;
	internal static unsafe void* pDeviceCount, pGetDeviceName, pGetDeviceSerialNumber, pOpen, pClose, pReadQueueStatus, pRead, pReadBufferQueueStatus, pReadBuffer, pWrite, pSetBaudRate, pSetDataCharacteristics, pSetTimeouts, pSetFlowControl, pPurge, pResetDevice, pSetEventNotification;

	// Windows loads the driver as ftd2xx.dll through kernel32, other systems as libftd2xx.so
	// through the dynamic linker.
	private static readonly bool unix = Environment.OSVersion.Platform == PlatformID.Unix;

	[DllImport("kernel32", EntryPoint = "GetProcAddress")]
	private static extern unsafe void* GetProcAddress(HINSTANCE__* module, string name);

	[DllImport("libdl.so.2")]
	private static extern unsafe HINSTANCE__* dlopen(string file, int mode);

	[DllImport("libdl.so.2")]
	private static extern unsafe void* dlsym(HINSTANCE__* module, string name);

	/// <summary>
	/// Resolves an exported name in driverLibrary, so it must run only after the handle is set; a
	/// name the library lacks yields null, which AreFunctionsLoaded then reports.
	/// </summary>
	private static unsafe void* Entry(string name)
	{
		return unix ? dlsym(Module.driverLibrary, name) : GetProcAddress(Module.driverLibrary, name);
	}

	/// <summary>
	/// Loads the D2XX driver once. Without it every entry stays null, so AreFunctionsLoaded
	/// reports 0 and FTDIAccess finds no device.
	/// </summary>
	public static unsafe void LoadDriver()
	{
		try
		{
			if (unix)
			{
				Module.driverLibrary = dlopen("libftd2xx.so", 2);
			}
			else
			{
				// The literal carries its own trailing NUL because LoadLibraryA reads up to the
				// first zero byte; fixed pins the array so the pointer stays valid during the
				// call.
				fixed (byte* name = System.Text.Encoding.ASCII.GetBytes("ftd2xx.dll\0"))
				{
					Module.driverLibrary = Module.LoadLibraryA((sbyte*)name);
				}
			}
			// With no handle every entry keeps its null, so the driver counts as missing without
			// any further lookups.
			if (Module.driverLibrary == null)
			{
				return;
			}
			Module.pDeviceCount = Module.pGetDeviceName = Module.pGetDeviceSerialNumber = Entry("FT_ListDevices"); // DeviceCount, GetDeviceName, GetDeviceSerialNumber
			Module.pOpen = Entry("FT_Open");
			Module.pClose = Entry("FT_Close");
			Module.pReadQueueStatus = Module.pReadBufferQueueStatus = Module.pSetEventNotification = Entry("FT_GetQueueStatus"); // both Reads, SetEventNotification
			Module.pRead = Module.pReadBuffer = Entry("FT_Read"); // both Reads
			Module.pWrite = Entry("FT_Write");
			Module.pSetBaudRate = Entry("FT_SetBaudRate");
			Module.pSetDataCharacteristics = Entry("FT_SetDataCharacteristics");
			Module.pSetTimeouts = Entry("FT_SetTimeouts");
			Module.pSetFlowControl = Entry("FT_SetFlowControl");
			Module.pPurge = Entry("FT_Purge");
			Module.pResetDevice = Entry("FT_ResetDevice");
		}
		catch (Exception)
		{
			// No loader on this system: the driver counts as missing.
			Module.driverLibrary = null;
		}
	}

	// The D2XX calls, reached by P/Invoke as "ftd2xx" (ftd2xx.dll, libftd2xx.so).
	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_ListDevices(void* arg1, void* arg2, uint flags);

	/// <summary>
	/// Writes the opened device's handle through the second argument; FTDIAccess passes the
	/// ftHandle field of its malloc'd record.
	/// </summary>
	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_Open(int device, void** handle);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_Close(void* handle);

	/// <summary>
	/// Reports through got how many bytes were actually copied, which FTDIAccess uses to trim or
	/// return its result.
	/// </summary>
	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_Read(void* handle, byte* buffer, uint count, uint* got);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_Write(void* handle, byte* buffer, uint count, uint* written);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_GetQueueStatus(void* handle, uint* queued);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_Purge(void* handle, uint mask);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_ResetDevice(void* handle);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_SetBaudRate(void* handle, uint baud);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_SetDataCharacteristics(void* handle, byte wordLength, byte stopBits, byte parity);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_SetFlowControl(void* handle, ushort flow, byte xon, byte xoff);

	[DllImport("ftd2xx")]
	internal static extern unsafe uint FT_SetTimeouts(void* handle, uint readTimeout, uint writeTimeout);
}

/// <summary>A loaded library's handle; only its address is used.</summary>
internal struct HINSTANCE__
{
	public int unused;
}
