/*
 * Stores camera frames in memory, indexed by view, channel and plane. The constructor allocates
 * every byte array once for the largest size, and SetSize picks the active size inside it. Writers
 * call WriteImage, which fills the next plane of a per-view, per-channel ring; it sets
 * ImageArrived before the copy and ImageAdded after it. Readers call GetImage and the other
 * getters, and use the per-plane id, raised on every write, Clear and SetSize, to tell whether a
 * plane has changed. Each member that touches the shared lists takes the same lock, and SetSize
 * also replaces the per-channel display settings and the current metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading;

namespace DeviceCamera.ImageData
{
    public class ImageBuffer
    {
        public ImageBuffer(ImageSize allocateBufferSize, int pixelBytes)
        {
            // Size starts at all zeros, so IsEmpty is true and the loops in Clear and the getters
            // see no channels until SetSize is called.
            Size = new ImageSize(0, 0, 0, 0, 0);
            AllocatedSize = allocateBufferSize;
            PixelBytes = pixelBytes;

            zerosData = new byte[allocateBufferSize.Width * allocateBufferSize.Height * PixelBytes];
            for (int i = 0; i < allocateBufferSize.Width * allocateBufferSize.Height * PixelBytes; i++)
                zerosData[i] = 0;

            bufferData = new List<List<List<byte[]>>>();
            bufferId = new List<List<List<int>>>();
            bufferValid = new List<List<List<bool>>>();
            bufferCount = new List<List<int>>();
            bufferWritten = new List<List<int>>();
            bufferSaved = new List<List<int>>();
            channelSettings = new List<ChannelDisplaySettings>();
            // The lists are nested as [view][channel][plane], and each plane array has room for
            // the allocated Width*Height*PixelBytes. SetSize never reallocates, so any later size
            // must fit within these counts and bytes.
            for (int v = 0; v < allocateBufferSize.Views; v++)
            {
                bufferData.Add(new List<List<byte[]>>());
                bufferId.Add(new List<List<int>>());
                bufferValid.Add(new List<List<bool>>());
                bufferCount.Add(new List<int>());
                bufferWritten.Add(new List<int>());
                bufferSaved.Add(new List<int>());
                for (int c = 0; c < allocateBufferSize.Channels; c++)
                {
                    var bufferChannel = new List<byte[]>();
                    var idChannel = new List<int>();
                    var validChannel = new List<bool>();
                    for (int p = 0; p < allocateBufferSize.Planes; p++)
                    {
                        bufferChannel.Add(new byte[allocateBufferSize.Width * allocateBufferSize.Height * PixelBytes]);
                        idChannel.Add(0);
                        validChannel.Add(false);
                    }
                    bufferData[v].Add(bufferChannel);
                    bufferId[v].Add(idChannel);
                    bufferValid[v].Add(validChannel);
                    bufferCount[v].Add(0);
                    // -1 means nothing has been written yet, so the first WriteImage lands on
                    // plane 0.
                    bufferWritten[v].Add(-1);
                    bufferSaved[v].Add(0);
                    // Display settings exist per channel only and are shared by all views, so they
                    // are created during the pass for view 0.
                    if (v == 0)
                        channelSettings.Add(new ChannelDisplaySettings("Channel " + c.ToString(), pixelBytes));
                }
            }

            // ImageAdded resets itself after releasing one waiting thread. ImageArrived stays set
            // once any write starts, since nothing in this class resets it.
            this.ImageAdded = new AutoResetEvent(false);
            this.ImageArrived = new ManualResetEvent(false);
        }

        public ImageSize AllocatedSize {get;}

        // Bufer dimentions
        public ImageSize Size { get; private set; }
        /// <summary>
        /// Unlike ImageSize.IsEmpty, this test ignores Views.
        /// </summary>
        public bool IsEmpty { get { lock (objectLock) { if (Size.Width == 0 || Size.Height == 0 || Size.Planes == 0 || Size.Channels == 0 ) return true; else return false; } } }
        public int PixelBytes { get; }
        

        public AutoResetEvent ImageAdded { get; }
        public ManualResetEvent ImageArrived { get; }

        // Buffer data
        List<List<List<byte[]>>> bufferData;
        List<List<List<bool>>> bufferValid;
        /// <summary>
        /// Per-plane counters raised on each write, Clear and SetSize; readers compare them to
        /// notice that a plane was refilled or invalidated.
        /// </summary>
        List<List<List<int>>> bufferId;
        /// <summary>
        /// Per view and channel, the index of the last written plane plus one; Clear and SetSize
        /// reset it to 0.
        /// </summary>
        List<List<int>> bufferCount;
        List<List<int>> bufferWritten;
        /// <summary>
        /// Written only by SetImageSavedCount and zeroed by SetSize; Clear leaves it alone.
        /// </summary>
        List<List<int>> bufferSaved;
        List<ChannelDisplaySettings> channelSettings;
        byte[] zerosData;
        ImageMetadata metadata;

        private object objectLock = new object();

        /// <summary>
        /// Clears the buffer
        /// </summary>
        public void Clear()
        {
            lock (objectLock)
            {
                // Walks only the current Size and marks planes invalid without touching their
                // bytes; planes outside Size keep their ids.
                for (int v = 0; v < Size.Views; v++)
                    for(int c = 0; c < Size.Channels; c++)
                    {
                        for (int p = 0; p < Size.Planes; p++)
                        {
                            bufferValid[v][c][p] = false;
                            bufferId[v][c][p]++;
                        }

                        bufferCount[v][c] = 0;
                        bufferWritten[v][c] = -1;

                    }
            }
        }
        /// <summary>
        /// size must not exceed AllocatedSize in any dimension, and channelNames and channelColors
        /// need at least size.Channels entries, or the indexing below throws.
        /// </summary>
        public void SetSize(ImageSize size, List<string> channelNames, List<ImageColor> channelColors, ImageMetadata metadata)
        {
            lock (objectLock)
            {
                var oldMetadata = this.metadata;
                var oldSize = Size;
                this.metadata = metadata;

                Size = size;
                for (int view = 0; view < size.Views; view++)
                    for (int channel = 0; channel < size.Channels; channel++)
                    {
                        for (int plane = 0; plane < size.Planes; plane++)
                        {
                            bufferId[view][channel][plane]++;
                            bufferValid[view][channel][plane] = false;
                        }
                        bufferCount[view][channel] = 0;
                        bufferWritten[view][channel] = -1;
                        bufferSaved[view][channel] = 0;
                        // Show, Autoscale, Min and Max carry over only when the channel was active
                        // before, its name is unchanged and the metadata Settings strings are
                        // equal. On the first call oldSize has no channels, so the test stops
                        // before reading oldMetadata, which is still null.
                        if (oldSize.Channels > channel && channelSettings[channel].Name == channelNames[channel] && oldMetadata.Settings == metadata.Settings)
                            channelSettings[channel] = new ChannelDisplaySettings(channelSettings[channel].Show, channelNames[channel], channelColors[channel], channelSettings[channel].Autoscale, channelSettings[channel].Min, channelSettings[channel].Max);
                        else
                            channelSettings[channel] = new ChannelDisplaySettings(channelNames[channel], channelColors[channel], PixelBytes);
                    }
               
            }
        }
        /// <summary>
        /// stride is the source row length in bytes, while offsetLeft counts pixels and offsetTop
        /// counts rows. The source must hold at least offsetTop + Size.Height rows, and rows are
        /// stored packed at Size.Width*PixelBytes with no padding.
        /// </summary>
        public void WriteImage(int channel, int view, IntPtr data, int stride, bool flipVertically = false, int offsetLeft = 0, int offsetTop = 0)
        {
            // Signalize that some image data has arrived
            ImageArrived.Set();
            lock (objectLock)
            {
                // The planes form a ring. With Planes 3, successive writes go to 0, 1, 2, 0, and
                // the fourth write sets the count back to 1.
                int plane = bufferWritten[view][channel] + 1;
                if (plane > Size.Planes - 1)
                    plane = 0;
                bufferWritten[view][channel] = plane;

                // When flipping, the copy starts at the last source row and steps back one stride
                // per row. For example, Height 4, offsetTop 2 and stride 1024 start at byte 5120
                // and read rows 5, 4, 3, 2 into stored rows 0 to 3.
                int index = flipVertically ? ((Size.Height - 1 + offsetTop) * stride) : (offsetTop*stride);
                int direction = flipVertically ? -1* stride : stride;
                for (int copyLine = 0; copyLine < Size.Height; ++copyLine)
                {
                    Marshal.Copy(data + index + offsetLeft * PixelBytes, bufferData[view][channel][plane], copyLine * Size.Width * PixelBytes, Size.Width * PixelBytes);
                    index += direction;
                }

                bufferValid[view][channel][plane] = true;
                bufferId[view][channel][plane]++;
                bufferCount[view][channel] = plane + 1;

                // Signalize that the image has been added
                ImageAdded.Set();
            }
        }
        /// <summary>
        /// data must hold at least Size.Width*Size.Height*PixelBytes bytes laid out as packed rows,
        /// since it is copied in one block from its start.
        /// </summary>
        public void WriteImage(int channel, int view, byte[] data)
        {
            // Signalize that some image data has arrived
            ImageArrived.Set();
            lock (objectLock)
            {
                int plane = bufferWritten[view][channel] + 1;
                if (plane > Size.Planes - 1)
                    plane = 0;
                bufferWritten[view][channel] = plane;

                Buffer.BlockCopy(data, 0, bufferData[view][channel][plane], 0, Size.Width * Size.Height * PixelBytes);
                bufferValid[view][channel][plane] = true;
                bufferId[view][channel][plane]++;
                bufferCount[view][channel] = plane + 1;

                // Signalize that the image has been added
                ImageAdded.Set();
            }
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so a later write to the same plane changes
        /// what the caller holds; the returned id lets the caller check for that. A channel or
        /// plane out of range gives nulls in all three results.
        /// </summary>
        public byte[] GetImage(int channel, int view, int plane, out int? id, out ImageSize size)
        {
            lock (objectLock)
            {
                if (Size.Channels < channel + 1 || Size.Planes < plane + 1 || channel < 0 || plane < 0)
                {
                    size = null;
                    id = null;
                    return null;
                }
                size = Size;
                id = bufferId[view][channel][plane];
                return bufferData[view][channel][plane];
            }
        }

        public int? GetImageId(int channel, int view, int image)
        {
            lock (objectLock)
            {
                if (Size.Channels < channel + 1 || Size.Planes < image + 1)
                    return null;

                return bufferId[view][channel][image];
            }
        }

        public int? GetImageCount(int channel, int view)
        {
            lock (objectLock)
            {
                if (Size.Channels < channel + 1 || Size.Views < view+1)
                    return null;

                return bufferCount[view][channel];
            }
        }

        public int? GetImageCount(int channel)
        {
            lock (objectLock)
            {
                if (Size.Channels < channel + 1)
                    return null;

                int count = 0;
                // Sums the counts over all views of the current size.
                for (int view = 0; view < Size.Views; view++)
                    count += bufferCount[view][channel];

                return count;
            }
        }

        public int? GetImageSavedCount(int channel)
        {
            lock (objectLock)
            {
                if (Size.Channels < channel + 1)
                    return null;

                int count = 0;
                // Sums the saved counts over all views of the current size.
                for (int view = 0; view < Size.Views; view++)
                    count += bufferSaved[view][channel];

                return count;
            }
        }
        public void SetImageSavedCount(int channel, int view, int count)
        {
            lock (objectLock)
            {
                // Only channel is checked against the current Size.
                if (Size.Channels < channel + 1)
                    throw new ArgumentOutOfRangeException("channel");

                bufferSaved[view][channel] = count;
            }
        }

        public ChannelDisplaySettings GetChannelSettings(int channel)
        {
            lock (objectLock)
            {
                // Checked against AllocatedSize rather than Size, so settings of channels outside
                // the current size can still be read and replaced.
                if (AllocatedSize.Channels < channel + 1)
                    throw new ArgumentOutOfRangeException("channel","Image buffer contains only " + AllocatedSize.Channels.ToString() + " channels.");

                return channelSettings[channel];
            }
        }
        public void SetChannelSettings(int channel, ChannelDisplaySettings settings)
        {
            lock (objectLock)
            {
                if (AllocatedSize.Channels < channel + 1)
                    throw new ArgumentOutOfRangeException("channel", "Image buffer contains only " + AllocatedSize.Channels.ToString() + " channels.");

                channelSettings[channel] = settings;
            }
        }

        public ImageMetadata GetMetadata()
        {
            lock (objectLock)
            {
                // Null until the first SetSize.
                return metadata;
            }
        }
        /// <summary>
        /// Here view and plane are 1-based while channel, x and y are 0-based. The pixel is read as
        /// an unsigned value of PixelBytes bytes at byte offset (y*Width + x)*PixelBytes; e.g.
        /// Width 512, PixelBytes 2, x 3, y 1 gives offset 1030.
        /// </summary>
        public int? GetPixelValue(int channel, int view, int plane, int x, int y)
        {
            lock(objectLock)
            {
                // plane is compared with Size.Planes directly because it is 1-based, so plane
                // equal to Planes passes; view is not range-checked here.
                if (Size.Channels < channel + 1 || Size.Planes < plane || Size.Width < x+1 || Size.Height < y+1)
                    return null;

                int offset = y * PixelBytes * Size.Width + x * PixelBytes;
                if (PixelBytes == 1)
                    return bufferData[view-1][channel][plane-1][offset];
                // Any PixelBytes other than 1 is read as two bytes through BitConverter, in the
                // machine's byte order.
                return (int)BitConverter.ToUInt16(bufferData[view-1][channel][plane-1], offset);
            }
        }
    }
}
