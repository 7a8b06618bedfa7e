using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using DeviceCamera.ImageData;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;


namespace DeviceCamera.Mvvm
{
    public partial class ImageLayerViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared with each channel model; the bitmap size and channel count are re-read from its
        /// Size on every Update.
        /// </summary>
        private readonly ImageBuffer _imageBuffer;
        /// <summary>
        /// Guards the flags, _imageDataLength and _updatedStats, which are shared between the
        /// UI-thread Update and the background ComputeImageData task.
        /// </summary>
        private readonly object _computeLock = new object();
        private List<ChannelInfoViewModel> _channels = new List<ChannelInfoViewModel>();
        private bool _needImageDataUpdate;
        /// <summary>
        /// RGB staging buffer that the background task fills and the UI thread copies into the
        /// bitmap; it is only safe to read while _isComputingImageData is false.
        /// </summary>
        private byte[] _imageData;
        private int _imageDataLength;
        private bool _imageDataChanged;
        private bool _isComputingImageData;
        private Dictionary<int, ChannelStats> _updatedStats;
        private WriteableBitmap _image;

        /// <summary>
        /// Model of single image layer.
        /// </summary>
        /// <param name="imageBuffer">Camera image buffer.</param>
        /// <param name="maxWidth">Maximum image width.</param>
        /// <param name="maxHeight">Maximum image height.</param>
        public ImageLayerViewModel(ImageBuffer imageBuffer, int maxWidth, int maxHeight)
        {
            _imageBuffer = imageBuffer;

            // allocate image data buffer
            int length = maxWidth * maxHeight * 3;
            // Sized once for the largest frame at 3 bytes per pixel, e.g. 2048 x 2048 gives
            // 12,582,912 bytes; a larger frame makes ComputeImageData throw instead of growing the
            // buffer.
            _imageData = new byte[length];

        }
     
        /// <summary>
        /// Image bitmap.
        /// </summary>
        public WriteableBitmap Image
        {
            get => _image;
            private set
            {
                SetProperty(nameof(Image), ref _image, value);
                OnPropertyChanged(nameof(ImageWidth));
                OnPropertyChanged(nameof(ImageHeight));
            }
        }

        /// <summary>
        /// List of image channels inluding volor, visibility and storage settings.
        /// </summary>
        public List<ChannelInfoViewModel> Channels
        {
            get => _channels;
            private set => SetProperty(nameof(Channels), ref _channels, value);
        }

        /// <summary>
        /// Image width.
        /// </summary>
        public int ImageWidth => Image?.PixelWidth ?? 0;

        /// <summary>
        /// Image height.
        /// </summary>
        public int ImageHeight => Image?.PixelHeight ?? 0;

        /// <summary>
        /// Is current image empty (width or height equals 0).
        /// </summary>
        public bool IsEmpty => ImageWidth == 0 || ImageHeight == 0;

        /// <summary>
        /// Update image layer.
        /// </summary>
        /// <param name="plane">Plane number.</param>
        /// <param name="view">View number.</param>
        public void Update(int plane, int view)
        {
            // Order matters: the bitmap and channel list are resized first so that UpdateImageData
            // renders at the current size and picks up finished statistics.
            UpdateBitmapImage();
            UpdateChannels(plane, view);
            UpdateImageData(plane, view);
        }

        /// <summary>
        /// Update bitmap image if size is different and Write pixels if needed.
        /// </summary>
        private void UpdateBitmapImage()
        {
            if (ImageWidth != _imageBuffer.Size.Width ||
                ImageHeight != _imageBuffer.Size.Height)
            {
                Image = new WriteableBitmap(_imageBuffer.Size.Width, _imageBuffer.Size.Height,
                    96, 96, System.Windows.Media.PixelFormats.Rgb24, null);
                // A new bitmap starts blank, so a re-render is forced even if no channel data
                // changed.
                _needImageDataUpdate = true;
            }

            lock (_computeLock)
            {
                // Data in _imageData array is changed (just one time).
                if (!_imageDataChanged)
                {
                    return;
                }

                // Writing now would copy a buffer the background task is overwriting; the pending
                // change is kept and picked up on a later Update.
                if (_isComputingImageData)
                {
                    return;
                }

                // Cleared before the size check, so a finished frame whose size no longer matches
                // the bitmap is dropped, not retried.
                _imageDataChanged = false;

                // Bytes in _imageData array does not correspond with the image size.
                if (ImageWidth * ImageHeight * 3 != _imageDataLength)
                {
                    // The frame was rendered at an earlier size; it stays discarded until the
                    // re-render forced by the resize completes.
                    return;
                }

                // Rgb24 has no row padding, so the stride is exactly 3 bytes per pixel, e.g. 640
                // px wide gives 1920.
                int stride = ImageWidth * 3;

                // Write corresponding pixels from array with new image data.
                Image.WritePixels(new Int32Rect(0, 0, ImageWidth, ImageHeight),
                    _imageData, stride, 0);
            }
        }

        /// <summary>
        /// Update channels including updated values of channel statistics.
        /// </summary>
        /// <param name="plane">Plane number.</param>
        /// <param name="view">View number.</param>
        private void UpdateChannels(int plane, int view)
        {
            // create channel models if number of channels differ
            if (Channels.Count != _imageBuffer.Size.Channels)
            {
                // The channel list is rebuilt in full and swapped in, so bindings see one Channels
                // change rather than several.
                List<ChannelInfoViewModel> tempChannels = new List<ChannelInfoViewModel>();
                for (int i = 0; i < _imageBuffer.Size.Channels; i++)
                {
                    ChannelInfoViewModel channel = new ChannelInfoViewModel(_imageBuffer, i);
                    channel.PropertyChanged += Channel_PropertyChanged;
                    tempChannels.Add(channel);
                }

                Channels = tempChannels;

                // The new channel models have no rendered output yet.
                _needImageDataUpdate = true;
            }

            // update channel models' images
            foreach (ChannelInfoViewModel channel in Channels)
            {
                channel.Update(plane, view);
                // Hidden channels that change do not trigger a re-render, because they contribute
                // nothing to the image.
                if (channel.DataChanged && channel.Show)
                {
                    _needImageDataUpdate = true;
                }
            }

            // update channel statistics
            lock (_computeLock)
            {
                if (_updatedStats != null)
                {
                    foreach (KeyValuePair<int, ChannelStats> stats in _updatedStats)
                    {
                        // A background result may refer to more channels than exist after a
                        // rebuild; those entries are ignored.
                        if (stats.Key < Channels.Count)
                        {
                            Channels[stats.Key].Stats = stats.Value;
                        }
                    }
                    // Cleared so that each set of computed statistics is applied only once.
                    _updatedStats = null;
                };
            }
        }

        /// <summary>
        /// Update image data.
        /// </summary>
        /// <param name="plane">Plane number.</param>
        /// <param name="view">View number.</param>
        private void UpdateImageData(int plane, int view)
        {
            if (!_needImageDataUpdate)
            {
                return;
            }

            // Update creates the bitmap first, so this only skips a buffer of zero width or
            // height.
            if (IsEmpty)
            {
                return;
            }

            lock (_computeLock)
            {
                // Only one render runs at a time; _needImageDataUpdate stays true, so the request
                // is retried on the next Update.
                if (_isComputingImageData)
                {
                    return;
                }
                _isComputingImageData = true;
            }

            ChannelDisplaySettings[] displaySettings = new ChannelDisplaySettings[Channels.Count];
            ChannelStats[] channelStats = new ChannelStats[Channels.Count];
            for (int i = 0; i < Channels.Count; i++)
            {
                // Settings are captured on the UI thread so the task never touches the view
                // models.
                displaySettings[i] = Channels[i].ChannelSettings;

                // Channels with unchanged data keep their statistics; changed ones are left null,
                // which tells WriteChannel to recompute them.
                if (!Channels[i].DataChanged)
                {
                    channelStats[i] = Channels[i].Stats;
                }

                if (Channels[i].Show)
                {
                    // Hidden channels keep DataChanged, so their statistics are recomputed once
                    // they are shown again.
                    Channels[i].DataChanged = false;
                }
            }

            // Captured now because the task must not read the bitmap, which belongs to the UI
            // thread.
            int width = ImageWidth;
            int height = ImageHeight;

            System.Threading.Tasks.Task.Run(() => {
                ComputeImageData(plane, view, width, height, displaySettings, channelStats);
            });
            // Cleared after launch; property changes that arrive during the render set it again
            // and queue another pass.
            _needImageDataUpdate = false;
        }

        /// <summary>
        /// Rendering image layer (create RGB image from all displayed channels), compute updated channel statistics
        /// (if needed).
        /// </summary>
        /// <param name="plane">Plane number.</param>
        /// <param name="view">View number.</param>
        /// <param name="width">Image width.</param>
        /// <param name="height">Image height.</param>
        /// <param name="channelDisplaySettings">Display settings for image channels.</param>
        /// <param name="channelStats">Channel statistics.</param>
        private unsafe void ComputeImageData(int plane, int view,
            int width, int height, ChannelDisplaySettings[] channelDisplaySettings, ChannelStats[] channelStats)
        {
            Dictionary<int, ChannelStats> updatedStats = new Dictionary<int, ChannelStats>();
            int length = width * height * 3;

            try
            {
                // The exception escapes the task, but finally still resets the flags so rendering
                // is not blocked forever.
                if (length > _imageData.Length)
                {
                    throw new Exception("Image size is bigger than maximum.");
                }

                // Cleared because channels are drawn into the same buffer in turn; stale pixels
                // from the previous frame must not remain.
                Array.Clear(_imageData, 0, length);
                fixed (byte* channelBytePointer = &_imageData[0])
                {
                    for (int i = 0; i < channelDisplaySettings.Length; i++)
                    {
                        if (channelDisplaySettings[i].Show)
                        {
                            // compute statistics
                            bool newStats = channelStats[i] == null;

                            // write channel (if channel show: true)
                            WriteChannel(i, plane, view, width, height, channelBytePointer,
                                channelDisplaySettings[i], ref channelStats[i]);

                            // Only statistics computed in this pass are reported back; statistics
                            // passed in are not re-sent.
                            if (newStats)
                            {
                                updatedStats.Add(i, channelStats[i]);
                            }
                        }
                    }
                }
            }
            finally
            {
                lock (_computeLock)
                {
                    // A frame larger than the buffer is not published, so the bitmap is never
                    // written from a buffer too small for it.
                    _imageDataLength = length;
                    _updatedStats = updatedStats;
                    _imageDataChanged = length <= _imageData.Length;
                    _isComputingImageData = false;
                }
            }
        }

        /// <summary>
        /// Compute cannel statistics.
        /// </summary>
        /// <param name="width">Channel width.</param>
        /// <param name="height">Channel height.</param>
        /// <param name="channelUshortPointer">Channel 2-byte pointer.</param>
        private unsafe ChannelStats ComputeChannelStats(int width, int height, ushort* channelUshortPointer)
        {
            // Starts at the extremes, so an empty channel returns min 65535 and max 0.
            ushort min = ushort.MaxValue;
            int max = 0;
            // Reads width * height 16-bit samples; the caller must supply at least that many.
            for (int px = 0; px < width * height; px++)
            {
                ushort value = channelUshortPointer[px];

                if (value < min)
                {
                    min = value;
                }

                if (value > max)
                {
                    max = value;
                }
            }

            return new ChannelStats(min, max);
        }

        /// <summary>
        /// Update image data if color, autoscale, min, max or show properties were changed.
        /// </summary>
        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only display-affecting properties re-render; Stats assignments from UpdateChannels
            // do not loop back here.
            if (e.PropertyName == nameof(ChannelInfoViewModel.Color) ||
                e.PropertyName == nameof(ChannelInfoViewModel.Autoscale) ||
                e.PropertyName == nameof(ChannelInfoViewModel.Min) ||
                e.PropertyName == nameof(ChannelInfoViewModel.Max) ||
                e.PropertyName == nameof(ChannelInfoViewModel.Show))
            {
                _needImageDataUpdate = true;
            }
        }
    }
}
