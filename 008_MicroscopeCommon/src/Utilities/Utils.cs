/*
 * Small helpers for device communication: the folder of the running assembly, the byte sequences
 * for CR, LF and CR LF line endings, and joining two byte arrays.
 */
using System.IO;
using System.Reflection;

namespace MicroscopeCommon.Utilities
{
    public static class Utils
    {
        public static string GetExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Each getter returns a new array, so a caller that changes it cannot affect other
        /// callers.
        /// </summary>
        public static byte[] CRLF { get { return new byte[] { 13, 10 }; } }
        public static byte[] CR { get { return new byte[] { 13 }; } }
        public static byte[] LF { get { return new byte[] { 10 }; } }

        /// <summary>
        /// Combine copies array1 and then array2 into a new array; [1,2] and [3] give [1,2,3].
        /// </summary>
        public static byte[] Combine(byte[] array1, byte[] array2)
        {
            byte[] combinedArray = new byte[array1.Length + array2.Length];

            System.Buffer.BlockCopy(array1, 0, combinedArray, 0, array1.Length);
            System.Buffer.BlockCopy(array2, 0, combinedArray, array1.Length, array2.Length);

            return combinedArray;
        }
    }
}
