// Stand-in for the camera maker's DCAM-API .NET wrapper (dcamapi, dcamdev, dcamprop, dcambuf,
// dcamcap and their structures), which no package registry serves. It is compiled into
// MicroscopeCommon beside Hardware/DCAM4/DCAM.cs and holds only what HamamatsuCameraDriver calls.
// It behaves as the cameras whose serial strings the environment variable DCAM4_CAMERAS lists,
// separated by ';': it keeps the properties it is set, allocates the frame buffer, and while a
// sequence capture runs it records one MONO16 frame of the sub-array size each time the host asks
// for the transfer state, as if the camera had been triggered. On a real system the maker's
// wrapper takes its place.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Hardware.DCAM4
{
    public enum DCAMERR
    {
        SUCCESS = 1,
        NOTINITIALIZED = -1,
        INVALIDHANDLE = -2,
        NOCAMERA = -3,
        NOBUFFER = -4,
        BUSY = -5,
    }

    public static class DCAMERRExtensions
    {
        public static bool failed(this DCAMERR err)
        {
            return (int)err < 0;
        }
    }

    public enum DCAMIDSTR
    {
        CAMERAID,
    }

    public enum DCAMIDPROP
    {
        READOUTSPEED,
        TRIGGERSOURCE,
        TRIGGERACTIVE,
        TRIGGERPOLARITY,
        SENSORTEMPERATURE,
        SUBARRAYMODE,
        SUBARRAYHPOS,
        SUBARRAYHSIZE,
        SUBARRAYVPOS,
        SUBARRAYVSIZE,
        TIMING_READOUTTIME,
    }

    public static class DCAMPROP
    {
        public enum MODE { OFF = 1, ON = 2 }

        public enum TRIGGERSOURCE { INTERNAL = 1, EXTERNAL = 2 }

        public enum TRIGGERACTIVE { EDGE = 1, LEVEL = 2 }

        public enum TRIGGERPOLARITY { NEGATIVE = 1, POSITIVE = 2 }
    }

    public enum DCAMCAP_START
    {
        SEQUENCE,
    }

    public enum DCAM_PIXELTYPE
    {
        NONE = 0,
        MONO16 = 2,
    }

    public struct DCAMAPI_INIT
    {
        public int iDeviceCount;

        public DCAMAPI_INIT(int deviceCount)
        {
            iDeviceCount = deviceCount;
        }
    }

    public struct DCAMDEV_OPEN
    {
        public int index;
        public IntPtr hdcam;

        public DCAMDEV_OPEN(int index)
        {
            this.index = index;
            hdcam = IntPtr.Zero;
        }
    }

    public struct DCAMBUF_FRAME
    {
        public int iFrame;
        public IntPtr buf;
        public int rowbytes;
        public DCAM_PIXELTYPE type;
        public int width;
        public int height;

        public DCAMBUF_FRAME(int iFrame)
        {
            this.iFrame = iFrame;
            buf = IntPtr.Zero;
            rowbytes = 0;
            type = DCAM_PIXELTYPE.NONE;
            width = 0;
            height = 0;
        }
    }

    public struct DCAMCAP_TRANSFERINFO
    {
        public int nNewestFrameIndex;
        public int nFrameCount;

        public DCAMCAP_TRANSFERINFO(int frameCount)
        {
            nNewestFrameIndex = -1;
            nFrameCount = frameCount;
        }
    }

    /// <summary>
    /// One camera of the stand-in: its serial string, properties, frame buffer and capture state.
    /// </summary>
    internal class DcamCamera
    {
        private const int HandleBase = 0x1000;

        internal static readonly object Lock = new object();
        internal static List<DcamCamera> Cameras;

        internal readonly string Id;
        /// <summary>
        /// The sensor temperature stays at -20 and the sub-array at 2048 by 2048 unless they are
        /// set, whereas a real camera reports its measured temperature and its own sensor size.
        /// </summary>
        internal readonly Dictionary<DCAMIDPROP, double> Properties = new Dictionary<DCAMIDPROP, double>
        {
            { DCAMIDPROP.SUBARRAYMODE, (double)DCAMPROP.MODE.OFF },
            { DCAMIDPROP.SUBARRAYHSIZE, 2048 },
            { DCAMIDPROP.SUBARRAYVSIZE, 2048 },
            { DCAMIDPROP.SENSORTEMPERATURE, -20 },
        };
        internal bool Open;
        internal IntPtr Buffer;
        internal int BufferFrames;
        internal int FrameWidth;
        internal int FrameHeight;
        internal bool Capturing;
        internal int FrameCount;

        internal DcamCamera(string id)
        {
            Id = id;
        }

        internal static IntPtr Handle(int index)
        {
            return (IntPtr)(HandleBase + index);
        }

        /// <summary>
        /// Runs the call on the open camera of the handle, under the stand-in's lock.
        /// </summary>
        internal static DCAMERR Call(IntPtr handle, Func<DcamCamera, DCAMERR> call)
        {
            lock (Lock)
            {
                DcamCamera camera = Opened(handle);
                return camera == null ? DCAMERR.INVALIDHANDLE : call(camera);
            }
        }

        internal static DcamCamera Opened(IntPtr handle)
        {
            int index = (int)handle - HandleBase;
            if (Cameras == null || index < 0 || index >= Cameras.Count || !Cameras[index].Open) return null;
            return Cameras[index];
        }

        internal void Release()
        {
            if (Buffer != IntPtr.Zero) Marshal.FreeHGlobal(Buffer);
            Buffer = IntPtr.Zero;
            BufferFrames = 0;
        }

        /// <summary>
        /// Records the next frame: each pixel holds its sensor column and row and the frame number.
        /// </summary>
        internal int RecordFrame()
        {
            int slot = FrameCount % BufferFrames;
            int left = (int)Properties[DCAMIDPROP.SUBARRAYHPOS];
            int top = (int)Properties[DCAMIDPROP.SUBARRAYVPOS];
            var row = new short[FrameWidth];
            for (int y = 0; y < FrameHeight; y++)
            {
                for (int x = 0; x < FrameWidth; x++)
                    row[x] = (short)(left + x + 2 * (top + y) + 100 * FrameCount);
                Marshal.Copy(row, 0, Buffer + (slot * FrameHeight + y) * FrameWidth * 2, FrameWidth);
            }
            FrameCount++;
            return slot;
        }
    }

    public static class dcamapi
    {
        public static DCAMERR init(ref DCAMAPI_INIT param)
        {
            lock (DcamCamera.Lock)
            {
                if (DcamCamera.Cameras == null)
                {
                    DcamCamera.Cameras = new List<DcamCamera>();
                    string ids = Environment.GetEnvironmentVariable("DCAM4_CAMERAS") ?? "";
                    foreach (string id in ids.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        DcamCamera.Cameras.Add(new DcamCamera(id.Trim()));
                }
                param.iDeviceCount = DcamCamera.Cameras.Count;
                return DCAMERR.SUCCESS;
            }
        }

        public static DCAMERR uninit()
        {
            lock (DcamCamera.Lock)
            {
                if (DcamCamera.Cameras == null) return DCAMERR.NOTINITIALIZED;
                foreach (var camera in DcamCamera.Cameras) camera.Release();
                DcamCamera.Cameras = null;
                return DCAMERR.SUCCESS;
            }
        }
    }

    public static class dcamdev
    {
        /// <summary>
        /// Before a camera is open its device index takes the place of the handle.
        /// </summary>
        public static DCAMERR getstring(IntPtr handle, DCAMIDSTR idstr, ref string value)
        {
            lock (DcamCamera.Lock)
            {
                if (DcamCamera.Cameras == null) return DCAMERR.NOTINITIALIZED;
                DcamCamera camera = DcamCamera.Opened(handle);
                int index = (int)handle;
                if (camera == null && index >= 0 && index < DcamCamera.Cameras.Count) camera = DcamCamera.Cameras[index];
                if (camera == null) return DCAMERR.INVALIDHANDLE;
                value = "S/N: " + camera.Id;
                return DCAMERR.SUCCESS;
            }
        }

        public static DCAMERR open(ref DCAMDEV_OPEN param)
        {
            lock (DcamCamera.Lock)
            {
                if (DcamCamera.Cameras == null) return DCAMERR.NOTINITIALIZED;
                if (param.index < 0 || param.index >= DcamCamera.Cameras.Count) return DCAMERR.NOCAMERA;
                DcamCamera.Cameras[param.index].Open = true;
                param.hdcam = DcamCamera.Handle(param.index);
                return DCAMERR.SUCCESS;
            }
        }

        public static DCAMERR close(IntPtr handle)
        {
            return DcamCamera.Call(handle, camera =>
            {
                camera.Capturing = false;
                camera.Release();
                camera.Open = false;
                return DCAMERR.SUCCESS;
            });
        }
    }

    public static class dcamprop
    {
        public static DCAMERR setvalue(IntPtr handle, DCAMIDPROP property, double value)
        {
            return DcamCamera.Call(handle, camera =>
            {
                if (camera.Capturing) return DCAMERR.BUSY;
                // Any property takes any value here, with no range check, unlike DCAM-API, which
                // rejects a value outside the property's range.
                camera.Properties[property] = value;
                return DCAMERR.SUCCESS;
            });
        }

        /// <summary>
        /// The readout time follows the rows read: 10 µs a row.
        /// </summary>
        public static DCAMERR getvalue(IntPtr handle, DCAMIDPROP property, ref double value)
        {
            lock (DcamCamera.Lock)
            {
                DcamCamera camera = DcamCamera.Opened(handle);
                if (camera == null) return DCAMERR.INVALIDHANDLE;
                if (property == DCAMIDPROP.TIMING_READOUTTIME)
                    value = camera.Properties[DCAMIDPROP.SUBARRAYVSIZE] * 10e-6;
                else if (!camera.Properties.TryGetValue(property, out value))
                    value = 0;
                return DCAMERR.SUCCESS;
            }
        }
    }

    public static class dcambuf
    {
        public static DCAMERR alloc(IntPtr handle, int frames)
        {
            return DcamCamera.Call(handle, camera =>
            {
                if (camera.Capturing) return DCAMERR.BUSY;
                camera.Release();
                camera.FrameWidth = (int)camera.Properties[DCAMIDPROP.SUBARRAYHSIZE];
                camera.FrameHeight = (int)camera.Properties[DCAMIDPROP.SUBARRAYVSIZE];
                camera.Buffer = Marshal.AllocHGlobal(frames * camera.FrameWidth * camera.FrameHeight * 2);
                camera.BufferFrames = frames;
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR release(IntPtr handle, int flags)
        {
            return DcamCamera.Call(handle, camera =>
            {
                if (camera.Capturing) return DCAMERR.BUSY;
                camera.Release();
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR lockframe(IntPtr handle, ref DCAMBUF_FRAME frame)
        {
            lock (DcamCamera.Lock)
            {
                DcamCamera camera = DcamCamera.Opened(handle);
                if (camera == null) return DCAMERR.INVALIDHANDLE;
                if (camera.BufferFrames == 0) return DCAMERR.NOBUFFER;
                // A frame index of -1, which DCAM-API takes as the newest frame, has no such
                // meaning here; the index is only reduced modulo the buffer's frame count.
                int slot = frame.iFrame % camera.BufferFrames;
                frame.buf = camera.Buffer + slot * camera.FrameWidth * camera.FrameHeight * 2;
                frame.rowbytes = camera.FrameWidth * 2;
                frame.width = camera.FrameWidth;
                frame.height = camera.FrameHeight;
                frame.type = DCAM_PIXELTYPE.MONO16;
                return DCAMERR.SUCCESS;
            }
        }
    }

    public static class dcamcap
    {
        public static DCAMERR start(IntPtr handle, DCAMCAP_START mode)
        {
            return DcamCamera.Call(handle, camera =>
            {
                if (camera.BufferFrames == 0) return DCAMERR.NOBUFFER;
                camera.Capturing = true;
                camera.FrameCount = 0;
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR stop(IntPtr handle)
        {
            return DcamCamera.Call(handle, camera =>
            {
                camera.Capturing = false;
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR transferinfo(IntPtr handle, ref DCAMCAP_TRANSFERINFO info)
        {
            lock (DcamCamera.Lock)
            {
                DcamCamera camera = DcamCamera.Opened(handle);
                if (camera == null) return DCAMERR.INVALIDHANDLE;
                if (camera.Capturing)
                {
                    info.nNewestFrameIndex = camera.RecordFrame();
                }
                else if (camera.FrameCount > 0)
                {
                    info.nNewestFrameIndex = (camera.FrameCount - 1) % camera.BufferFrames;
                }
                info.nFrameCount = camera.FrameCount;
                return DCAMERR.SUCCESS;
            }
        }
    }
}
