// ReSharper disable InconsistentNaming

namespace DeviceCamera.ImageWriters
{    
#pragma warning disable 1591
    // ReSharper disable once UnusedMember.Global
    internal enum Dpstatus
    {
        /// <summary>
        /// Zero means success, and every other value names a failure.
        /// </summary>
        dp_success = 0,

        /// <summary>
        /// Codes one to four are general failures: memory, initialization, unknown and licence
        /// errors.
        /// </summary>
        dp_memory_error = 1,
        dp_not_initialized = 2,
        dp_unknown_error = 3,
        dp_license_error = 4,

        dp_file_read_error = 5,
        dp_file_write_error = 6,
        dp_file_corrupt = 7,

        dp_unknown_identifier = 8,
        dp_parameter_error = 9,
        dp_image_too_small = 10,
        dp_out_of_range = 11,

        /// <summary>
        /// Codes twelve to sixteen concern opening and updating TIFF files.
        /// </summary>
        dp_tiff_file_cannot_open = 12,
        dp_tiff_not_initialized = 13,
        dp_tiff_handle_in_use = 14,
        dp_tiff_file_update_error = 15,
        dp_tiff_wrong_file_mode = 16,

        dp_bad_image = 17,
    }
}
