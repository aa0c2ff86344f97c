/*
 * Small shared helpers: a char-to-byte conversion, a timestamped append to KComm.log in the
 * program's base directory, and a fixed-length array copy.
 */
using System;
using System.IO;

namespace KComm
{
    public static class Utils
    {
        static readonly object logLock = new object();

        public static byte[] StrToByteArray(string str)
        {
            return Array.ConvertAll(str.ToCharArray(), c => (byte)c);
        }

        public static void writeToLogFile(string text)
        {
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "KComm.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }

        public static void copyBinData(byte[] source, ref byte[] target)
        {
            // Copies exactly target.Length bytes. A source shorter than the target makes
            // Array.Copy throw ArgumentException.
            Array.Copy(source, target, target.Length);
        }
    }
}
