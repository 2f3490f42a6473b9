namespace Torvavel.Common.FTDIChip
{
	/// <summary>
	/// The native driver object of one open device, allocated by FTDIAccess with Module.new and
	/// released with Module.delete.
	/// </summary>
	internal unsafe struct MyCFTDIDriver
	{
		/// <summary>The FT_HANDLE from FT_Open; null once the device is closed.</summary>
		public void* ftHandle;
	}
}
