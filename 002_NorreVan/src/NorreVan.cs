/*
 * Holds shared constants; FileReader.Bin rejects files at or above maxFileSize.
 */
namespace NorreVan
{
    public class NorreVan
    {
        public const string SupportedFTDIDevices = "ACSE_USB,Battery Charger ACSE_1000_01;";
        public const int maxFileSize = 16777216;
        public const int USB_Packet_Size = 62;
    }
}
