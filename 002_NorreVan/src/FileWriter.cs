/*
 * Writes a byte array to a file, replacing any existing file, and closes the file even if the
 * write fails.
 */
using System.IO;

namespace NorreVan
{
    public class FileWriter
    {
        public static void Bin(string FileName, byte[] b)
        {
            FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write);
            BinaryWriter bw = new BinaryWriter(fs);

            try
            {
                bw.Write(b);
            }
            finally
            {
                bw.Close();
            }
        }
    }
}
