using System.Runtime.CompilerServices;
using System.Security;

// Token: 0x0200000F RID: 15
internal partial class Module
{
	// Token: 0x06000031 RID: 49
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* @new(uint p0);

	// Token: 0x06000032 RID: 50
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void delete(void* p0);

	// Token: 0x06000036 RID: 54
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0);

	// Token: 0x0600001C RID: 28
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FreeLibrary(HINSTANCE__* p0);

	// Token: 0x0600001E RID: 30 RVA: 0x0000326C File Offset: 0x0000146C
	public static unsafe int AreFunctionsLoaded()
	{
		int result;
		// Returns 1 only when every one of these eighteen static pointers is non-null; a single
		// missing entry makes the whole set count as not loaded.
		if (Module.cf != null && Module.ce != null && Module.cd != null && Module.cc != null && Module.cb != null && Module.ca != null && Module.bz != null && Module.bx != null && Module.bw != null && Module.bv != null && Module.bu != null && Module.bt != null && Module.bs != null && Module.br != null && Module.bq != null && Module.bp != null && Module.bo != null && Module.bn != null)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	// Token: 0x0600001F RID: 31 RVA: 0x0000340C File Offset: 0x0000160C
	public static unsafe void UnloadLibrary()
	{
		// The library handle is released before the entry pointers are cleared, and every pointer
		// is then reset to null so that the load check reports 0 afterwards.
		Module.FreeLibrary(Module.cf);
		// Clearing this handle alone is already enough to make the load check return 0.
		Module.cf = null;
		Module.bz = null;
		Module.bx = null;
		Module.bt = null;
		Module.bu = null;
		Module.bv = null;
		Module.bw = null;
		Module.ca = null;
		Module.cb = null;
		Module.cc = null;
		Module.ce = null;
		Module.bs = null;
		Module.br = null;
		Module.bq = null;
		Module.bp = null;
		Module.cd = null;
		Module.bo = null;
		Module.bn = null;
	}
}
