// Stand-in for the WibuKey dongle's interop library (WibuKeyLib). No dongle and no dongle
// subsystem exist here: every list is empty, so SellaLia.CheckPrivileges grants no privileges.
// Nothing changes that answer. Only the members that SellaLia calls are here.
namespace WibuKeyLib
{
    public class Wibukey
    {
        public bool WkBoxSimUsed;
        public readonly WkSubsystem UsedSubsystem = new WkSubsystem();
        public readonly WkBoxEntry UsedBoxEntry = new WkBoxEntry();
        public readonly WkBox UsedWibuBox = new WkBox();
        public readonly WkAddedEntry UsedAddedEntry = new WkAddedEntry();
    }

    /// <summary>A cursor over an empty list: before the first and after the last entry.</summary>
    public class WkList
    {
        public int MoveType;
        public bool BOF { get { return true; } }
        public bool EOF { get { return true; } }
        public void MoveFirst() { }
        public void MoveNext() { }
    }

    public class WkSubsystem : WkList
    {
        /// <summary>There is no subsystem to select.</summary>
        public void Select() { }
    }

    public class WkBoxEntry : WkList
    {
        public int Type { get { return 0; } }
        public int FirmCode { get { return 0; } }
        public int UserCode { get { return 0; } }
        public bool HasAddedDataEntry { get { return false; } }
    }

    public class WkBox
    {
        public string PortName { get { return ""; } }
        public string SerialText { get { return ""; } }
    }

    public class WkAddedEntry
    {
        public int AddedDataHigh { get { return 0; } }
        public int AddedDataLow { get { return 0; } }
        public void MoveToAddedDataEntry() { }
    }
}
