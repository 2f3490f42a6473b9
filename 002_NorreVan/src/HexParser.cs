// Converts a ASCII-Hex-String into a decimal value
// bytes can be parsed as byte, ushort or uint

using System;

namespace NorreVan
{
    /// <summary>
    /// converts a hex string to decimal
    /// </summary>
    public class HexParser
    {
        /// <summary>
        /// converts a hex character to decimal
        /// 0-9 -> decimal
        /// a-f -> 10-15
        /// A-F -> 10-15
        /// </summary>
        /// <param name="AsciiHexChar">character to be converted</param>
        /// <returns>decimal value of the character, 0 for other characters</returns>
        static byte Hex2Dec(char AsciiHexChar)
        {
            // Invalid characters silently count as the digit 0, so "G1" parses as 0x01.
            byte bout = 0;

            if ((AsciiHexChar >= '0') && (AsciiHexChar <= '9')) bout = (byte)(AsciiHexChar - '0');                   // 0 - 9
            else if ((AsciiHexChar >= 'A') && (AsciiHexChar <= 'F')) bout = (byte)(AsciiHexChar - 'A' + 10);         // A - F
            else if ((AsciiHexChar >= 'a') && (AsciiHexChar <= 'f')) bout = (byte)(AsciiHexChar - 'a' + 10);         // a - f
            return bout;
        }
        #region parsing functions

        /// <summary>
        /// checks if a string contains only hex characters
        /// 0-9, A-F, a-f
        /// </summary>
        /// <param name="AsciiHex">string to check</param>
        /// <returns>true if contains only hex, false if contains also other characters</returns>
        public static bool IsHexChar(string AsciiHex)
        {
            // An empty string returns true.
            for (int i = 0; i < AsciiHex.Length; i++)
            {
                if ((AsciiHex[i] < '0') || (AsciiHex[i] > '9'))
                {
                    if ((AsciiHex[i] < 'A') || (AsciiHex[i] > 'F'))
                    {
                        if ((AsciiHex[i] < 'a') || (AsciiHex[i] > 'f'))
                        {
                            return (false);
                        }
                    }
                }
            }

            return (true);
        }

        /// <summary>
        /// hex to UInt32
        /// </summary>
        /// <param name="result">return value, it is 0 on failure</param>
        /// <param name="AsciiHex">string of the hex number</param>
        public static void HexParse(out uint result, string AsciiHex)
        {
            // Parses 1 to 8 digits, which fit exactly in 32 bits. An empty or longer string gives
            // 0, and non-hex characters count as 0, so "1Z" gives 0x10.
            uint myResult = 0;

            if (AsciiHex.Length > 0 && AsciiHex.Length <= 8)
            {
                for (int i = 0; i < AsciiHex.Length; i++)
                {
                    myResult = (myResult << 4) | Hex2Dec(AsciiHex[i]);
                }
            }

            result = myResult;
        }

        /// <summary>
        /// hex to Byte
        /// </summary>
        /// <param name="result">return value, it is 0 on failure</param>
        /// <param name="AsciiHex">string of the hex number</param>
        public static void HexParse(out byte result, string AsciiHex)
        {
            // Parses only 1 or 2 digits, so "123" gives 0, not 0x23.
            byte myResult = 0;

            if (AsciiHex.Length > 0 && AsciiHex.Length <= 2)
            {
                for (int i = 0; i < AsciiHex.Length; i++)
                {
                    myResult = (byte)((myResult << 4) | Hex2Dec(AsciiHex[i]));
                }
            }

            result = myResult;
        }

        /// <summary>
        /// hex to UInt16
        /// </summary>
        /// <param name="result">return value, it is 0 on failure</param>
        /// <param name="AsciiHex">string of the hex number</param>
        public static void HexParse(out ushort result, string AsciiHex)
        {
            // Parses 1 to 4 digits. An empty or longer string gives 0.
            ushort myResult = 0;

            if (AsciiHex.Length > 0 && AsciiHex.Length <= 4)
            {
                for (int i = 0; i < AsciiHex.Length; i++)
                {
                    myResult = (ushort)((myResult << 4) | Hex2Dec(AsciiHex[i]));
                }
            }

            result = myResult;
        }

        /// <summary>
        /// hex to Byte[] (array of bytes)
        /// </summary>
        /// <param name="result">return value, it is 0 on failure</param>
        /// <param name="AsciiHex">string of the hex number</param>
        public static void HexParse(out byte[] result, string AsciiHex)
        {
            // Two characters make one byte, high digit first, so "0A1B" gives 0x0A, 0x1B. An odd
            // length returns Length/2 zero bytes, so "ABC" gives one zero byte.
            byte[] myResult = new byte[AsciiHex.Length / 2];

            if (AsciiHex.Length % 2 == 0) // dumb aber wichtig (das IF)
            {
                for (int i = 0; i < AsciiHex.Length / 2; i++)
                {
                    myResult[i] = Hex2Dec(AsciiHex[i * 2]);
                    myResult[i] = (byte)((myResult[i] << 4) | Hex2Dec(AsciiHex[i * 2 + 1]));
                }
            }

            result = myResult;
        }

        #endregion

        #region parsing functions (Returnvalue!)
        /// <summary>
        /// hex to UInt32
        /// </summary>
        /// <param name="AsciiHex">string of the hex number</param>
        /// <returns>result as UInt32</returns>
        public static uint HexParse(string AsciiHex)
        {
            // Same rules as the uint out overload.
            uint result = 0;

            if (AsciiHex.Length > 0 && AsciiHex.Length <= 8)
            {
                for (int i = 0; i < AsciiHex.Length; i++)
                {
                    result = (result << 4) | Hex2Dec(AsciiHex[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// hex to Byte
        /// </summary>
        /// <param name="AsciiHex">string of the hex number</param>
        /// <returns>result as Byte</returns>
        public static byte HexParseByte(string AsciiHex)
        {
            // Same rules as the byte out overload.
            byte result = 0;

            if (AsciiHex.Length > 0 && AsciiHex.Length <= 2)
            {
                for (int i = 0; i < AsciiHex.Length; i++)
                {
                    result = (byte)((result << 4) | Hex2Dec(AsciiHex[i]));
                }
            }

            return result;
        }

        /// <summary>
        /// hex to UInt16
        /// </summary>
        /// <param name="AsciiHex">string of the hex number</param>
        /// <returns>result as UInt16</returns>
        public static ushort HexParseUInt16(string AsciiHex)
        {
            // Same rules as the ushort out overload.
            ushort result = 0;

            if (AsciiHex.Length > 0 && AsciiHex.Length <= 4)
            {
                for (int i = 0; i < AsciiHex.Length; i++)
                {
                    result = (ushort)((result << 4) | Hex2Dec(AsciiHex[i]));
                }
            }

            return result;
        }

        /// <summary>
        /// hex to Byte[] (array of bytes)
        /// </summary>
        /// <param name="AsciiHex">string of the hex number</param>
        /// <returns>result as Byte[]</returns>
        public static byte[] HexParseBytes(string AsciiHex)
        {
            // Same rules as the byte array out overload.
            byte[] result = new byte[AsciiHex.Length / 2];

            if (AsciiHex.Length % 2 == 0)
            {
                for (int i = 0; i < AsciiHex.Length / 2; i++)
                {
                    result[i] = Hex2Dec(AsciiHex[i * 2]);
                    result[i] = (byte)((result[i] << 4) | Hex2Dec(AsciiHex[i * 2 + 1]));
                }
            }

            return result;
        }
        #endregion
    }
}
