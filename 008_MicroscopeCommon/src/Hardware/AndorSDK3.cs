/*
 * Exposes functions of the native atcore library to managed code as public static methods. Each
 * method passes its arguments straight through and returns the library's integer status code
 * unchanged. Before each call, a string feature name is wrapped in a new StringBuilder and
 * marshalled as a wide string. The integer handle filled in by Open is passed to the later calls.
 * Nothing is checked or thrown here, and the class keeps no state, so callers compare every result
 * with AT_SUCCESS and decide the order of calls themselves.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Hardware
{
    public static class AndorSDK3
    {
        // Library initialization and destruction
        [DllImport("atcore.dll")]
        private static extern int AT_InitialiseLibrary();

        [DllImport("atcore.dll")]
        private static extern int AT_FinaliseLibrary();

        // Device list access and instantiation
        [DllImport("atcore.dll")]
        private static extern int AT_Open(int CameraIndex, ref int Hndl);

        [DllImport("atcore.dll")]
        private static extern int AT_Close(int Hndl);

        // Properties
        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetInt(int Hndl, StringBuilder Feature, ref Int64 Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetInt(int Hndl, StringBuilder Feature, Int64 Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetBool(int Hndl, StringBuilder Feature, ref int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetBool(int Hndl, StringBuilder Feature, int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetFloat(int Hndl, StringBuilder Feature, ref double Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetFloat(int Hndl, StringBuilder Feature, double Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetEnumIndex(int Hndl, StringBuilder Feature, ref int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetEnumStringByIndex(int Hndl, StringBuilder Feature,
          int Index, StringBuilder String, int StringLength);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_GetEnumCount(int Hndl, StringBuilder Feature, ref int Count);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetEnumIndex(int Hndl, StringBuilder Feature, int Value);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_SetEnumeratedString(int Hndl, StringBuilder Feature, StringBuilder String);

        [DllImport("atcore.dll", CharSet = CharSet.Unicode)]
        private static extern int AT_Command(int Hndl, StringBuilder Feature);

        // Buffer control
        [DllImport("atcore.dll")]
        private static extern int AT_QueueBuffer(int Hndl, IntPtr Buffer, int BufferSize);

        /// <summary>
        /// Buffer and BufferSize are ref parameters so the library can hand back which buffer was
        /// filled and its size.
        /// </summary>
        [DllImport("atcore.dll")]
        private static extern int AT_WaitBuffer(int Hndl, ref IntPtr Buffer,
          ref int BufferSize, uint Timeout);

        [DllImport("atcore.dll")]
        private static extern int AT_Flush(int Hndl);
        /// <summary>
        /// The fixed codes are exposed as read-only properties: AT_SUCCESS is 0 and AT_ERR_TIMEDOUT
        /// is 13.
        /// </summary>
        public static int AT_SUCCESS
        {
            get
            {
                return 0;
            }
        }
        public static int AT_ERR_TIMEDOUT
        {
            get
            {
                return 13;
            }
        }
        /// <summary>
        /// Unlike the two properties above, this is a handle value of 1 rather than a status code.
        /// </summary>
        public static int AT_HANDLE_SYSTEM
        {
            get
            {
                return 1;
            }
        }

        public static int InitialiseLibrary()
        {
            return AT_InitialiseLibrary();
        }
        public static int FinaliseLibrary()
        {
            return AT_FinaliseLibrary();
        }
        /// <summary>
        /// Hndl is passed by ref so the library can write the new device handle into the caller's
        /// variable; that handle is what the other methods take as Hndl and what Close releases.
        /// </summary>
        public static int Open(int CameraIndex, ref int Hndl)
        {
            return AT_Open(CameraIndex, ref Hndl);
        }
        public static int Close(int Hndl)
        {
            return AT_Close(Hndl);
        }

        public static int GetInt(int Hndl, string Feature, ref Int64 Value)
        {
            // A fresh StringBuilder is built from Feature on every call, so no builder is shared
            // between calls.
            return AT_GetInt(Hndl, new StringBuilder(Feature), ref Value);
        }
        public static int SetInt(int Hndl, string Feature, Int64 Value)
        {
            return AT_SetInt(Hndl, new StringBuilder(Feature), Value);
        }
        /// <summary>
        /// The flag comes back as an int rather than a bool, so callers test it against zero
        /// themselves.
        /// </summary>
        public static int GetBool(int Hndl, string Feature, ref int Value)
        {
            return AT_GetBool(Hndl, new StringBuilder(Feature), ref Value);
        }
        /// <summary>
        /// Maps the managed Boolean to the integer the native call expects: true sends 1 and false
        /// sends 0.
        /// </summary>
        public static int SetBool(int Hndl, string Feature, Boolean Value)
        {
            if (Value)
            {
                return AT_SetBool(Hndl, new StringBuilder(Feature), 1);
            }
            else
            {
                return AT_SetBool(Hndl, new StringBuilder(Feature), 0);
            }
        }
        public static int GetFloat(int Hndl, string Feature, ref double Value)
        {
            return AT_GetFloat(Hndl, new StringBuilder(Feature), ref Value);
        }
        public static int SetFloat(int Hndl, string Feature, double Value)
        {
            return AT_SetFloat(Hndl, new StringBuilder(Feature), Value);
        }
        public static int GetEnumIndex(int Hndl, string Feature, ref int Value)
        {
            return AT_GetEnumIndex(Hndl, new StringBuilder(Feature), ref Value);
        }
        /// <summary>
        /// Reads the option name at Index into a 100-character builder and converts it to a string.
        /// String is assigned even when ret is not AT_SUCCESS, so callers check ret before using
        /// it.
        /// </summary>
        public static int GetEnumStringByIndex(int Hndl, string Feature, int Index, out String String)
        {
            StringBuilder sBuilder = new StringBuilder(100);
            // Passing 100 matches the builder's capacity, so the library is told the real buffer
            // size.
            int ret = AT_GetEnumStringByIndex(Hndl, new StringBuilder(Feature), Index, sBuilder, 100);

            String = sBuilder.ToString();
            return ret;
        }
        public static int GetEnumCount(int Hndl, string Feature, ref int Count)
        {
            return AT_GetEnumCount(Hndl, new StringBuilder(Feature), ref Count);
        }
        public static int SetEnumIndex(int Hndl, string Feature, int Value)
        {
            return AT_SetEnumIndex(Hndl, new StringBuilder(Feature), Value);
        }
        public static int SetEnumeratedString(int Hndl, string Feature, String String)
        {
            // Both the feature name and the option text are wrapped, so the option is chosen by
            // its name rather than by its index as in SetEnumIndex.
            return AT_SetEnumeratedString(Hndl, new StringBuilder(Feature), new StringBuilder(String));
        }
        public static int Command(int Hndl, string Feature)
        {
            return AT_Command(Hndl, new StringBuilder(Feature));
        }

        // Buffer control
        public static int QueueBuffer(int Hndl, IntPtr Buffer, int BufferSize)
        {
            return AT_QueueBuffer(Hndl, Buffer, BufferSize);
        }
        /// <summary>
        /// Results arrive only through the ref parameters, and a timeout is reported as
        /// AT_ERR_TIMEDOUT rather than thrown.
        /// </summary>
        public static int WaitBuffer(int Hndl, ref IntPtr Buffer, ref int BufferSize, uint Timeout)
        {
            return AT_WaitBuffer(Hndl, ref Buffer, ref BufferSize, Timeout);
        }
        public static int Flush(int Hndl)
        {
            return AT_Flush(Hndl);
        }
    }
}
