using System;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Hardware.DCAM4
{
    /// <summary>
    /// Layout must match the native camera structure exactly; field order and packing cannot be
    /// changed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DCAM_TIMESTAMP
    {
        public uint sec;
        public int microsec;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DCAMBUF_ATTACH
    {
        /// <summary>
        /// Set to Marshal.SizeOf of the structure before the call; the native side uses it to check
        /// the layout version.
        /// </summary>
        public int size;
        public int iKind;
        public IntPtr buffer;
        public int buffercount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DCAMDEV_CAPABILITY
    {
        public int size;
        /// <summary>
        /// Kept as a field only so the layout lines up with the native structure.
        /// </summary>
        public int reserved;	// reserved value must be 0 (zero)
        public int capflag;
        public int reserved2;	// will set DCAMDEV_CAPABILITY_MODELINDEX
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DCAMREC_STATUS
    {
        /// <summary>
        /// Set to the structure size before calling, as with the other DCAM structures.
        /// </summary>
        public int size;

        // current session_index of recorded frames.
        // the number starts from 0 for the first session.
        // number in current session is shown by DCAM_IDPROP_RECORD_CURRENTSESSIONINDEX property.
        public int currentsession_index;

        /// <summary>
        /// Upper limit on the frames in one session, read together with currentframe_index to size
        /// loops over recorded frames.
        /// </summary>
        public int maxframecount_per_session;

        // shows available frame number in the buffer. starts with 0.
        // indicates latest frame index while DCAMCAP_STATUS_BUSY.
        // can refer until DCAMCAP_STATUS_READY and DCAMCAP_STATUS_STABLE ( means finished capturing )
        public int currentframe_index;

        // count of missing frames.
        // 0 if no missing.
        // always 0 if DCAMREC_OPEN.maxframepersession >= topdown buffer count when recording.
        // if no topdown buffer allocation, confirm this flag after DCAMCAP_STATUS_STABLE.
        public int missingframe_count;

        // recording status flags when DCAM_IDPROP_RECORD_STATUS
        public int flags;

        /// <summary>
        /// Counts frames across all sessions, unlike currentframe_index, which counts only within
        /// the current session.
        /// </summary>
        public int totalframecount;
        public int reserved;
    }

    /*
        DCAMREC_OPEN
        dcamrec_open() parameter structure

        this structure can be used in HDCAMREC_* related functions

        DCAMREC_HANDLE value causes error if not the value returned by dcamrec_open()
        ( private value is added every time dcamrec_openg() success )
        ex.
            dcamrec_idle() / stop() returns errod if wrong DCAMREC_OPEN::hrec value is set
    */

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct DCAMREC_OPEN
    {
        // [in] must be size of this structure
        public int size;

        /// <summary>
        /// Padding field; keeps hrec at offset 8 on both 32-bit and 64-bit builds, since Pack = 8
        /// aligns the pointer.
        /// </summary>
        public int reserved;

        // [out] recording handle filled by dcamrec_open()
        public IntPtr hrec;

        // [in] obsolete. in future, the value will be ignored. specify the file path using via DCAM_IDSTR_FILEPATH with dcamrec_setparam_string()
        public String path;

        // [in] obsolete. in future, the value will be ignored. specify the extension of multi-image TIFF separately using DCAM_IDSTR_EXT_EXTENSION.
        public String ext;

        // [in/out] basically not used.
        // the value is huge, there is no point of assigning the value usually.
        // input value is usable ( can be changed if it's bigger than default ). output value is always the same value as input one.
        public int maxframepersession;

        // [in] session user data size in bytes to be remained on memory, not saved in file.
        public int userdatasize;

        // [in/out] actual session user data size of the file being opened in bytes at dcamrec_open().
        // output value depends on how size it is rounded off. set 0 if no session user data in the file.
        // output value is 0 if no input. some string size may be set if there were on input.
        public int userdatasize_session;

        // [in/out] actual file user data size of the file being opened in bytes at dcamrec_open().
        // output value depends on how size it is rounded off. set 0 if no session user data in the file.
        // output value is 0 if no input.
        // output value if there were input.
        // if it's bigger than 4 GB, shows 0xFF FF F F. in this case use DCAMREC_OPEN::userdatasize_file.
        public int userdatasize_file;

        // [in] session user text size in bytes to be remained on memory, not saved in file.
        // user text must be utf-8 string ends with '\0'. session text must be string.
        public int usertextsize;

        // [in/out] actual session user text size of the file being opened in bytes at dcamrec_open().
        // output value depends on how size it is rounded off. set 0 if no session user text in the file.
        // output value is 0 if no input. some string size may be set if there were input.
        public int usertextsize_session;

        // [in/out] actual file user text size of the file being opened in bytes at dcamrec_open().
        // output value depends on how size it is rounded off. set 0 if no session user data in the file.
        // output value is 0 if no input. output value if there were input.
        // if it's bigger than 4 GB, shows 0xFF FF F F. in this case use DCAMREC_OPEN::usertextsize_file.
        public int usertextsize_file;
    };
}
