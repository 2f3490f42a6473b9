namespace NorreVan
{
    /// <summary>
    /// Table-driven checksum over every frame to and from the charger and over the firmware in
    /// a .bcf file. CRC-32: reflected polynomial 0xEDB88320, initial value and final xor
    /// 0xFFFFFFFF; "123456789" gives 0xCBF43926.
    /// </summary>
    public class CRC
    {
        public enum CRCCode
        {
            CRC_32
        }

        private uint[] table;

        /// <summary>
        /// Builds the table for the given code; call it before crctablefast.
        /// </summary>
        public void InitCRC(CRCCode code)
        {
            table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i;
                for (int k = 0; k < 8; k++)
                {
                    r = (r & 1) != 0 ? (r >> 1) ^ 0xEDB88320 : r >> 1;
                }
                table[i] = r;
            }
        }

        /// <summary>
        /// The checksum over the whole array.
        /// </summary>
        public uint crctablefast(byte[] p)
        {
            return crctablefast(p, 0, p.Length - 1);
        }

        /// <summary>
        /// The checksum over p[first] to p[last], last included.
        /// </summary>
        public uint crctablefast(byte[] p, int first, int last)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = first; i <= last; i++)
            {
                crc = table[(crc ^ p[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
