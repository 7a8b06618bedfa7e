/*
 * Keeps a running per-pixel maximum of 16-bit frames, which OMETiffStackWriter uses to build its
 * projection images.
 */
using System;

namespace DeviceCamera.ImageWriters
{
    static class ImageFunctions
    {
        /// <summary>
        /// Walks both byte arrays as width*height UInt16 values in native byte order and raises
        /// each projection value wherever the image is brighter, e.g. stored 120 against new 300
        /// becomes 300, while 500 against 300 stays 500. Only pixelBytes 2 is accepted, and an
        /// empty array fails at &amp;array[0].
        /// </summary>
        public static unsafe void MaxProjectImage(Byte[] maxProjection, Byte[] image, Int32 with, Int32 height, Int32 pixelBytes)
        {
            if (pixelBytes != 2)
            {
                throw new ArgumentException("Argument pixelBytes must have value of 2.");
            }

            Int32 imageCount = with * height;

            fixed (Byte* maxProjectionPointer = &maxProjection[0])
            {
                fixed (Byte* imagePointer = &image[0])
                {
                    UInt16* maxProjectionPointerMemory = (UInt16*)maxProjectionPointer;
                    UInt16* imagePointerMemory = (UInt16*)imagePointer;

                    for (Int32 i = 0; i < imageCount; i++)
                    {
                        if(*imagePointerMemory > *maxProjectionPointerMemory)
                        {
                            *maxProjectionPointerMemory = *imagePointerMemory;
                        }

                        maxProjectionPointerMemory++;
                        imagePointerMemory++;
                    }
                }
            }
        }
    }
}
