/*
 * Declares P/Invoke entry points into dpcore.dll, which OMETiffStackWriter uses to test the
 * configured device at construction and to prepare each Jetraw frame in place, plus a check that
 * the library can be bound.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceCamera.ImageWriters
{
    static class Dpcore
    {
        [DllImport(@"dpcore.dll")]
        public static extern int dpcore_init();

        [DllImport(@"dpcore.dll")]
        public static extern int dpcore_load_parameters([MarshalAs(UnmanagedType.LPWStr)]String file_path);                                            

        [DllImport(@"dpcore.dll")]
        public static extern int dpcore_prepare_image(IntPtr imgbuf, int imgsize, [MarshalAs(UnmanagedType.LPStr)]String identifier, float error_bound = 1);

        [DllImport(@"dpcore.dll")]
        public static extern int dpcore_embed_meta(IntPtr imgbuf, int imgsize, [MarshalAs(UnmanagedType.LPStr)]String identifier);

        /// <summary>
        /// Marshal.PrelinkAll binds every declared entry point now, so a missing DLL or function
        /// makes this return false instead of failing on first call.
        /// </summary>
        public static Boolean LibraryInstalled()
        {
            try
            {
                Marshal.PrelinkAll(typeof(Dpcore));

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
