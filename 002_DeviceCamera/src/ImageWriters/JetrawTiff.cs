/*
 * Declares P/Invoke entry points into jetraw_tiff.dll; OMETiffStackWriter sets the license and
 * initializes once, then for each file opens a handle, appends frames to it and closes it.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceCamera.ImageWriters
{
    static class JetrawTiff
    {
        [DllImport(@"jetraw_tiff.dll")]
        public static extern int jetraw_tiff_init();

        [DllImport(@"jetraw_tiff.dll")]
        public static extern int jetraw_tiff_set_license([MarshalAs(UnmanagedType.LPStr)]String key);

        /// <summary>
        /// The native handle comes back through the ref parameter; OMETiffStackWriter passes
        /// OME-XML text as tiff_description and "w" as mode.
        /// </summary>
        [DllImport(@"jetraw_tiff.dll")]
        public static extern int jetraw_tiff_open([MarshalAs(UnmanagedType.LPWStr)]String tiff_path, Int32 aoi_width, Int32 aoi_height, [MarshalAs(UnmanagedType.LPStr)]String tiff_description, ref IntPtr handle, [MarshalAs(UnmanagedType.LPStr)]String mode);

        [DllImport(@"jetraw_tiff.dll")]
        public static extern int jetraw_tiff_append(IntPtr handle, IntPtr img_buffer);

        [DllImport(@"jetraw_tiff.dll")]
        public static extern int jetraw_tiff_close(ref IntPtr handle);

        /// <summary>
        /// Returns false when PrelinkAll cannot bind the DLL or any declared entry point.
        /// </summary>
        public static Boolean LibraryInstalled()
        {
            try
            {
                Marshal.PrelinkAll(typeof(JetrawTiff));

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
