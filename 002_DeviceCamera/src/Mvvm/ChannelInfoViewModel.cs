/*
 * Presents one channel of an ImageBuffer to the view: its display settings, its acquisition and
 * save progress, and the pixel value under the mouse. Display settings pass through the
 * ChannelSettings property, which writes them back to the buffer and raises notifications only for
 * the parts that differ. Color, Show, Autoscale and the Min/Max edit boxes each derive a new
 * settings value and assign it there. Update is the periodic refresh: it detects a new image or a
 * change of plane or view, reloads settings from the buffer, recomputes percentages and reads a
 * pending pixel value. ShowPixelIntensity and HidePixelIntensity only set flags or visibility, and
 * the value itself is read on the next Update.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using DeviceCamera.ImageData;
using Color = System.Windows.Media.Color;

namespace DeviceCamera.Mvvm
{
    public class ChannelInfoViewModel : MicroscopeCommon.Mvvm.ViewModelBase
    {
        #region Fields

        private readonly ImageBuffer _imageBuffer;
        private readonly int _channelIndex;
        /// <summary>
        /// Id of the image last seen for the current view and plane, as returned by GetImageId;
        /// CheckData compares it to notice new data.
        /// </summary>
        private int? _channelId;
        /// <summary>
        /// 1-based plane and view last passed to Update.
        /// </summary>
        private int _channelPlane;
        private int _channelView;
        /// <summary>
        /// 1-based pixel coordinates under the mouse; 1 is subtracted from each before the buffer
        /// is read.
        /// </summary>
        private Tuple<int, int> _mouseCoordinates;
        /// <summary>
        /// Set while the shown pixel value is out of date; UpdatePixelIntensity reads a new value
        /// only while it is set.
        /// </summary>
        private bool _needUpdatePixelIntensity;

        private ChannelDisplaySettings _channelSettings;
        /// <summary>
        /// Text of the min and max boxes; it may hold invalid input that has not been committed to
        /// the settings.
        /// </summary>
        private string _minEdit;
        private string _maxEdit;

        private double _percentAcquired;
        private double _percentSaved;

        private bool _isPixelIntensityVisible;
        private string _pixelIntensity;

        private ChannelStats _stats;

        #endregion

        #region Constructors

        public ChannelInfoViewModel(ImageBuffer imageBuffer, int channelIndex)
        {
            _mouseCoordinates = new Tuple<int, int>(1, 1);

            _imageBuffer = imageBuffer;
            _channelIndex = channelIndex;
            _channelSettings = _imageBuffer.GetChannelSettings(_channelIndex);

            _minEdit = _channelSettings.Min.ToString();
            _maxEdit = _channelSettings.Max.ToString();
            // Starts as true so the first consumer treats the channel's data as new.
            DataChanged = true;

            // Each edit box is registered with its validator and with the other box's name,
            // because each check depends on the other bound.
            RegisterProperty(nameof(MinEdit), ValidateMinEdit, new List<string> { nameof(MaxEdit) });
            RegisterProperty(nameof(MaxEdit), ValidateMaxEdit, new List<string> { nameof(MinEdit) });
        }

        #endregion

        #region Properties

        public ChannelDisplaySettings ChannelSettings
        {
            get
            {
                return _channelSettings;
            }
            set
            {
                if (_channelSettings == value)
                {
                    return;
                }

                // The old value is kept so notifications are raised only for the derived
                // properties that actually changed.
                var oldChannelSettings = _channelSettings;

                SetProperty(nameof(ChannelSettings), ref _channelSettings, value);
                // Every accepted change is pushed to the buffer at once, which keeps the buffer's
                // copy current.
                _imageBuffer.SetChannelSettings(_channelIndex, value);

                if (oldChannelSettings.Name != _channelSettings.Name)
                {
                    OnPropertyChanged(nameof(Name));
                }
                if (oldChannelSettings.Color != _channelSettings.Color)
                {
                    OnPropertyChanged(nameof(Color));
                }
                if (oldChannelSettings.Show != _channelSettings.Show)
                {
                    OnPropertyChanged(nameof(Show));
                }
                if (oldChannelSettings.Autoscale != _channelSettings.Autoscale)
                {
                    OnPropertyChanged(nameof(Autoscale));
                }
                if (oldChannelSettings.Min != _channelSettings.Min)
                {
                    OnPropertyChanged(nameof(Min));
                }
                if (oldChannelSettings.Max != _channelSettings.Max)
                {
                    OnPropertyChanged(nameof(Max));
                }

                // Refreshes the edit text when Min changes by another route, such as settings
                // reloaded in Update; the MinEdit setter then commits that same value.
                if (MinEdit != _channelSettings.Min.ToString())
                {
                    MinEdit = _channelSettings.Min.ToString();
                }
                if (MaxEdit != _channelSettings.Max.ToString())
                {
                    MaxEdit = _channelSettings.Max.ToString();
                }
            }
        }

        public string Name
        {
            get
            {
                return _channelSettings.Name;
            }
        }

        public ImageColor Color
        {
            get
            {
                return _channelSettings.Color;
            }
            set
            {
                if (_channelSettings.Color == value)
                {
                    return;
                }

                // SetColor yields a new settings value; assigning it runs the ChannelSettings
                // setter, with its buffer write and notifications.
                ChannelSettings = _channelSettings.SetColor(value);
            }
        }

        public static List<ImageColor> Colors
        {
            get
            {
                // A new list of the seven selectable colors is built on each read.
                return new List<ImageColor>
                {
                    ImageColor.Red,
                    ImageColor.Green,
                    ImageColor.Blue,
                    ImageColor.Cyan,
                    ImageColor.Magenta,
                    ImageColor.Yellow,
                    ImageColor.White
                };
            }
        }

        public bool Show
        {
            get
            {
                return _channelSettings.Show;
            }
            set
            {
                if (_channelSettings.Show == value)
                {
                    return;
                }

                ChannelSettings = _channelSettings.SetShow(value);
            }
        }

        public bool Autoscale
        {
            get
            {
                return _channelSettings.Autoscale;
            }
            set
            {
                if (_channelSettings.Autoscale == value)
                {
                    return;
                }

                ChannelSettings = _channelSettings.SetAutoscale(value);
            }
        }

        public int Min
        {
            get
            {
                return _channelSettings.Min;
            }
        }

        public int Max
        {
            get
            {
                return _channelSettings.Max;
            }
        }

        public string MinEdit
        {
            get
            {
                return _minEdit;
            }
            set
            {
                // The text is stored even when invalid, so the box keeps what was typed, but only
                // valid text is parsed and committed. Example: with Max 1000, typing 1200 fails
                // validation and Min stays unchanged.
                SetProperty(nameof(MinEdit), ref _minEdit, value);

                if (ValidateMinEdit() == null)
                {
                    ChannelSettings = _channelSettings.SetMin(int.Parse(_minEdit));
                }
            }
        }

        public string MaxEdit
        {
            get
            {
                return _maxEdit;
            }
            set
            {
                SetProperty(nameof(MaxEdit), ref _maxEdit, value);

                if (ValidateMaxEdit() == null)
                {
                    ChannelSettings = _channelSettings.SetMax(int.Parse(_maxEdit));
                }
            }
        }

        public ChannelStats Stats
        {
            get
            {
                return _stats;
            }
            set
            {
                SetProperty(nameof(Stats), ref _stats, value);
            }
        }

        public double PercentAcquired
        {
            get
            {
                return _percentAcquired;
            }
            private set
            {
                // Equal values return early, so no notification is raised for an unchanged
                // percentage.
                if (_percentAcquired == value)
                {
                    return;
                }

                SetProperty(nameof(PercentAcquired), ref _percentAcquired, value);
            }
        }

        public double PercentSaved
        {
            get
            {
                return _percentSaved;
            }
            private set
            {
                if (_percentSaved == value)
                {
                    return;
                }

                SetProperty(nameof(PercentSaved), ref _percentSaved, value);
            }
        }

        public bool IsPixelIntensityVisible
        {
            get
            {
                return _isPixelIntensityVisible;
            }
            private set
            {
                if (_isPixelIntensityVisible == value)
                {
                    return;
                }

                SetProperty(nameof(IsPixelIntensityVisible), ref _isPixelIntensityVisible, value);
            }
        }

        public string PixelIntensity
        {
            get
            {
                return _pixelIntensity;
            }
            private set
            {
                SetProperty(nameof(PixelIntensity), ref _pixelIntensity, value);
            }
        }

        public bool DataChanged { get; set; }

        #endregion

        #region Methods

        public void Update(int plane, int view)
        {
            // CheckData runs first so that new data sets the pixel-refresh flag before
            // UpdatePixelIntensity checks it.
            CheckData(plane, view);
            // Settings are reloaded on every refresh so changes made in the buffer reach the view;
            // the setter raises notifications only for differences.
            ChannelSettings = _imageBuffer.GetChannelSettings(_channelIndex);
            UpdatePercentages();
            UpdatePixelIntensity();
        }

        private void CheckData(int plane, int view)
        {
            // Plane and view arrive 1-based and are converted to 0-based indices for the buffer.
            var channelId = _imageBuffer.GetImageId(_channelIndex, view - 1, plane - 1);
            if (_channelId != channelId || _channelPlane != plane || _channelView != view)
            {
                _channelId = channelId;
                _channelPlane = plane;
                _channelView = view;

                // The value is re-read for new data only while it is shown; a hidden value stays
                // hidden.
                if (IsPixelIntensityVisible)
                {
                    _needUpdatePixelIntensity = true;
                }

                // Nothing in this class sets DataChanged back to false; it stays true until a
                // caller does.
                DataChanged = true;
            }
        }

        private void UpdatePercentages()
        {
            // The expected count is planes times views, e.g. 20 planes x 2 views = 40; with 30
            // images acquired, PercentAcquired is 75.
            var imageExpected = _imageBuffer.Size.Planes * _imageBuffer.Size.Views;
            var imageAcquired = _imageBuffer.GetImageCount(_channelIndex);
            var imageSaved = _imageBuffer.GetImageSavedCount(_channelIndex);

            // With no expected images, or with no count from the buffer, the previous percentages
            // are kept; dividing by zero would give a non-finite value.
            if (imageExpected == 0)
            {
                return;
            }

            if (imageAcquired == null)
            {
                return;
            }

            if (imageSaved == null)
            {
                return;
            }

            PercentAcquired = (((double)imageAcquired.Value / (double)imageExpected)) * 100;
            PercentSaved = ((double)imageSaved.Value / (double)imageExpected) * 100;
        }

        private void UpdatePixelIntensity()
        {
            if (!_needUpdatePixelIntensity)
            {
                return;
            }

            // Mouse coordinates are converted to 0-based; a null value from the buffer shows as an
            // empty string.
            PixelIntensity = _imageBuffer.GetPixelValue(_channelIndex, _channelView, _channelPlane, _mouseCoordinates.Item1 - 1, _mouseCoordinates.Item2 - 1)?.ToString() ?? "";
            // Visibility is set here, so the value appears only once one has actually been read.
            IsPixelIntensityVisible = true;

            _needUpdatePixelIntensity = false;
        }

        public void ShowPixelIntensity(int mouseX, int mouseY)
        {
            var newMouseCoordinates = new Tuple<int, int>(mouseX, mouseY);
            if (_mouseCoordinates != newMouseCoordinates)
            {
                // The read is deferred, and the next Update fetches the value at these
                // coordinates.
                _mouseCoordinates = newMouseCoordinates;
                _needUpdatePixelIntensity = true;
            }
        }

        public void HidePixelIntensity()
        {
            // Clearing the flag stops a pending read from making the value visible again on the
            // next Update.
            _needUpdatePixelIntensity = false;
            IsPixelIntensityVisible = false;
        }

        public string ValidateMinEdit()
        {
            int min;
            if (!int.TryParse(_minEdit, out min))
            {
                return "Minimum must be numeric.";
            }
            if (min < 0)
            {
                return "Minimum can not be smaller than zero.";
            }
            // Min must be strictly below Max, so equal values are rejected.
            if (_channelSettings.Max <= min)
            {
                return "Minimum can not be larger than maximum.";
            }
            return null;
        }

        public string ValidateMaxEdit()
        {
            int max;
            if (!int.TryParse(_maxEdit, out max))
            {
                return "Maximum must be numeric.";
            }
            // The upper bound is the largest unsigned value the pixel size can hold: 2 bytes give
            // 2^16 - 1 = 65535.
            if (max > Math.Pow(2, _imageBuffer.PixelBytes * 8) - 1)
            {
                return "Maximum out of range.";
            }
            // Max must be strictly above Min.
            if (max <= _channelSettings.Min)
            {
                return "Maximum can not be smaller than maximum.";
            }
            return null;
        }

        #endregion
    }
}
