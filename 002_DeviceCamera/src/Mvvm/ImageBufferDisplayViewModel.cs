/*
 * Turns one camera's image buffer into bindable display state. Update polls the buffer and the
 * camera device, resets plane and view when the image size changes, hands that size to the view
 * transform, refreshes the image layer for the current plane and view, and then rebuilds the
 * photomanipulation overlay. Setting Metadata raises notifications for all the strings derived
 * from it. The mouse methods convert between 1-based image pixels and physical offsets from the
 * image centre using voxel sizes. They use this to show pixel intensities, place a
 * photomanipulation region, and add or update stage positions through the device.
 */
using DeviceCamera.ImageData;
using DevicePhotomanipulation.Mvvm;
using DeviceStageXYZ.Mvvm;
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace DeviceCamera.Mvvm
{
    public class ImageBufferDisplayViewModel : ViewModelBase
    {
        /// <summary>
        /// Overlays are read from the device settings once, here. The image layer is sized from the
        /// sensor, while the view transform gets an image size only from Update.
        /// </summary>
        public ImageBufferDisplayViewModel(ImageBuffer imageBuffer, Devices.CameraDevice cameraDevice)
        {
            this.imageBuffer = imageBuffer;
            this.cameraDevice = cameraDevice;
            Overlays = cameraDevice.DeviceSettings.Overlays;
            Image = new ImageLayerViewModel(imageBuffer, cameraDevice.SensorWidth, cameraDevice.SensorHeight);
            ViewTransform = new ViewTransformViewModel();
        }

        private ImageBuffer imageBuffer;
        private Devices.CameraDevice cameraDevice;
        /// <summary>
        /// Size seen by the last non-empty Update. It is null before any image, which makes
        /// ShowPixelInfo and the coordinate conversions return early.
        /// </summary>
        private ImageSize _imageSize;

        #region Data bindings

        // Photomanipulation overlay variables for detecting change, to avoid unnecessary updates
        private ImageMetadata photomanMetadata;
        private ImageSize photomanImageSize;
        private int photomanPlane;
        private int photomanPlaneCount;
        private double photomanOffsetX;
        private double photomanOffsetY;
        private double photomanOffsetZ;
        private string photomanRegion;
        private double photomanWidth;
        private double photomanHeight;
        private double photomanRotation;
        private PhotomanRegionType photomanRegionType;

        /// <summary>
        /// Overlay in image pixels, written only by UpdatePhotomanipulationOverlay.
        /// </summary>
        private OverlayRegion photomanipulationRegion;
        /// <summary>
        /// Starts at 1, the same value Update restores for an empty buffer.
        /// </summary>
        private int viewCount = 1;
        private ImageMetadata metadata;
        private int plane;
        private int view;
        private int planeCount;
        private bool showCoordinates;
        /// <summary>
        /// 1-based pixel under the mouse, as set by ShowPixelInfo.
        /// </summary>
        private Tuple<int, int> mouseCoordinates = new Tuple<int, int>(1, 1);

        public ImageLayerViewModel Image { get; }

        public List<List<string>> Overlays { get; }

        public ImageMetadata Metadata
        {
            get => metadata;
            set
            {
                // The derived strings have no fields of their own, so each one is announced here
                // to make bindings reread it.
                SetProperty(ref metadata, value);
                OnPropertyChanged(nameof(Position));
                OnPropertyChanged(nameof(Settings));
                OnPropertyChanged(nameof(TimePoint));
                OnPropertyChanged(nameof(Interval));
                OnPropertyChanged(nameof(PixelX));
                OnPropertyChanged(nameof(PixelY));
                OnPropertyChanged(nameof(PixelZ));
                OnPropertyChanged(nameof(PhotomanipulationRegions));
            }
        }

        public int Plane
        {
            get => plane;
            set
            {
                // PixelZ shows the plane while coordinates are displayed, so it is announced too.
                SetProperty(ref plane, value);
                OnPropertyChanged(nameof(PlaneText));
                OnPropertyChanged(nameof(PixelZ));
            }
        }

        public int View
        {
            get => view;
            set
            {
                SetProperty(ref view, value);
                // The device holds the shared view index and Update copies it back, so either side
                // can change it.
                cameraDevice.DisplayedView = value;
            }
        }

        public int ViewCount
        {
            get => viewCount;
            set
            {
                SetProperty(ref viewCount, value);
            }
        }

        public int PlaneCount
        {
            get => planeCount;
            set
            {
                SetProperty(ref planeCount, value);
                OnPropertyChanged(nameof(PlaneText));
            }
        }

        public string PlaneText
        {
            // A zero plane or count means no image and gives an empty string. Plane 3 of 12 gives
            // " 3/12", with a leading space for appending to a label.
            get => (Plane == 0 || PlaneCount == 0) ? "" : $" {Plane}/{PlaneCount}";
        }

        public string Position => Metadata?.Position ?? "Undefined";
        public string Settings => Metadata?.Settings ?? "N/A";
        public string TimePoint => Metadata?.TimePoint.ToString() ?? "N/A";

        public string Interval
        {
            get
            {
                if (Metadata == null || !Metadata.TimeInterval.HasValue)
                    return "N/A";
                // Example: 135.2 s gives 15.2 s remainder and 2 whole minutes, shown as "2min
                // 15.2s". The interval is rounded to tenths first, so 59.97 s shows as "1min 0.0s".
                double total = Math.Round(Metadata.TimeInterval.Value, 1);
                // N1 formats with the current culture, so the decimal separator follows the system
                // settings.
                string interval = (total % 60).ToString("N1") + "s";
                if (total >= 60)
                    interval = ((int)total / 60).ToString() + "min " + interval;
                return interval;
            }
        }

        /// <summary>
        /// Private: only ShowPixelInfo and HidePixelInfo switch the pixel fields between mouse
        /// coordinates and voxel sizes.
        /// </summary>
        bool ShowCoordinates
        {
            get => showCoordinates;
            set
            {
                if (value == showCoordinates) return;
                SetProperty(ref showCoordinates, value);
                OnPropertyChanged(nameof(PixelLabel));
                OnPropertyChanged(nameof(PixelX));
                OnPropertyChanged(nameof(PixelY));
                OnPropertyChanged(nameof(PixelZ));
            }
        }
        Tuple<int, int> MouseCoordinates
        {
            get => mouseCoordinates;
            set
            {
                if (value == mouseCoordinates) return;
                SetProperty(ref mouseCoordinates, value);
                OnPropertyChanged(nameof(PixelX));
                OnPropertyChanged(nameof(PixelY));
            }
        }

        public string PixelLabel => ShowCoordinates ? "Coordinates" : "Voxel size";

        public string PixelX => Metadata == null ? "N/A" : ShowCoordinates ?
            MouseCoordinates.Item1.ToString() :
            $"{Metadata.VoxelXSize:N3}μm";

        public string PixelY => Metadata == null ? "N/A" : ShowCoordinates ?
            MouseCoordinates.Item2.ToString() :
            $"{Metadata.VoxelYSize:N3}μm";

        /// <summary>
        /// Unlike X and Y, this gives the plane while coordinates are shown, even without metadata.
        /// The Z voxel size is optional, so a missing one reads N/A.
        /// </summary>
        public string PixelZ => ShowCoordinates ? Plane.ToString() : Metadata?.VoxelZSize == null ? "N/A" :
            $"{Metadata.VoxelZSize.Value:N3}μm";

        public OverlayRegion PhotomanipulationRegion
        {
            get => photomanipulationRegion;
            private set
            {
                if (photomanipulationRegion == value) return;
                SetProperty(ref photomanipulationRegion, value);
            }
        }

        public List<string> PhotomanipulationRegions
        {
            // Builds a new list on each read. It is null for images without a position name or
            // when the device has no region settings.
            get => Metadata?.Position != null ? cameraDevice.PhotomanipulationRegionSettings?.NamesCollection.ToList() : null;
        }

        public ViewTransformViewModel ViewTransform { get; }

        #endregion

        #region Methods

        public void Update()
        {
            // The device's view is adopted first so that the image layer below draws it.
            if (cameraDevice.DisplayedView != View)
            {
                View = cameraDevice.DisplayedView;
            }
            if (imageBuffer.IsEmpty)
            {
                // Runs once per emptying: afterwards Plane is 0 and later empty polls do nothing.
                if (Plane != 0)
                {
                    Metadata = null;
                    Plane = 0;
                    View = 0;
                    ViewCount = 1;
                    PlaneCount = 0;
                }
            }
            else
            {
                ImageSize newImageSize = imageBuffer.Size;
                // A first image or a new size restarts at plane 1 and view 1 and refits the
                // transform. An unchanged size keeps the user's plane and view.
                if (!newImageSize.Equals(_imageSize))
                {
                    _imageSize = newImageSize;
                    Plane = 1;
                    View = 1;
                    ViewCount = _imageSize.Views;
                    PlaneCount = _imageSize.Planes;
                    ViewTransform.UpdateImageSize(_imageSize.Width, _imageSize.Height);
                }
                ImageMetadata newMetadata = imageBuffer.GetMetadata();
                // Uses reference comparison, so only a new metadata object sets off the
                // notification cascade.
                if (!imageBuffer.IsEmpty && !ReferenceEquals(Metadata, newMetadata))
                {
                    Metadata = newMetadata;
                }
            }
            // Both run on every call, after plane, view and metadata are settled, since both read
            // them.
            Image.Update(Plane, View);
            UpdatePhotomanipulationOverlay();
        }

        public void SwitchView()
        {
            // Cycles through 1..ViewCount: with 3 views, view 3 wraps to 1. An empty buffer's view
            // 0 steps to 1.
            if (view < ViewCount)
            {
                View++;
            }
            else
            {
                View = 1;
            }
        }

        public void ShowPixelInfo(double mouseX, double mouseY)
        {
            // Outside the image, or before any image, the previous coordinates stay shown;
            // nothing is hidden here.
            if (_imageSize == null || mouseX < 0 || mouseY < 0 ||
                mouseX >= _imageSize.Width ||
                mouseY >= _imageSize.Height)
                return;
            ShowCoordinates = true;
            // Floor plus one gives 1-based pixels: mouse x from 0.0 to 0.99 is pixel 1, and 511.5
            // is pixel 512. The channels get the same 1-based pair.
            var roundedMouseX = (int)Math.Floor(mouseX) + 1;
            var roundedMouseY = (int)Math.Floor(mouseY) + 1;
            MouseCoordinates = new Tuple<int, int>(roundedMouseX, roundedMouseY);
            foreach (var channel in Image.Channels)
            {
                channel.ShowPixelIntensity(roundedMouseX, roundedMouseY);
            }
        }

        public void HidePixelInfo()
        {
            // Returns the pixel fields to voxel sizes and clears each channel's intensity.
            ShowCoordinates = false;
            foreach (var channel in Image.Channels)
            {
                channel.HidePixelIntensity();
            }
        }

        // Update the photomanipulation overlay if any relevant parameters have changed since the most recent update
        private void UpdatePhotomanipulationOverlay()
        {
            // Missing settings leave the current overlay as it is rather than clearing it.
            if (cameraDevice.PhotomanipulationPositionSettings == null || cameraDevice.PhotomanipulationRegionSettings == null)
                return;
            if (Metadata?.Position != null && Metadata?.Coordinates != null)
            {
                // The position's entry names the region shape and holds the region offset relative
                // to the stored position.
                var item = cameraDevice.PhotomanipulationPositionSettings.GetItem(Metadata.Position);
                var regionName = item?.Region;
                if (regionName != null)
                {
                    var shape = cameraDevice.PhotomanipulationRegionSettings.GetItem(regionName);
                    var point = cameraDevice.GetPosition(Metadata.Position);
                    if (shape != null && point != null)
                    {
                        // Check if image parameters have changed since we last updated
                        if (PhotomanipulationRegion != null && photomanMetadata == Metadata && photomanImageSize == imageBuffer.Size && photomanPlane == Plane && photomanPlaneCount == PlaneCount && photomanOffsetX == item.OffsetX && photomanOffsetY == item.OffsetY && photomanOffsetZ == item.OffsetZ && photomanRegion == regionName && photomanWidth == shape.Width && photomanHeight == shape.Height && photomanRotation == shape.Rotation && photomanRegionType == shape.Type) return;

                        var pixelSizeX = Metadata.VoxelXSize;
                        var pixelSizeY = Metadata.VoxelYSize;
                        var pixelSizeZ = Metadata.VoxelZSize;
                        // The device gives the offset between the stage coordinates the image was
                        // taken at and the stored position. Added to the entry offset, this gives
                        // the region centre relative to the image centre.
                        cameraDevice.ComputeOffsetBetweenPositions(
                            Metadata.Coordinates.Item1, Metadata.Coordinates.Item2, Metadata.Coordinates.Item3,
                            point.PositionX, point.PositionY, point.PositionZ,
                            out double positionOffsetX, out double positionOffsetY, out double positionOffsetZ);
                        // A non-null return means there is no image size or metadata, so the old
                        // overlay and cache stay.
                        if (PhysicalOffsetToImageCoords(
                            item.OffsetX + positionOffsetX, item.OffsetY + positionOffsetY,
                            out double centerX, out double centerY) != null)
                            return;
                        bool exactZPosition = false;
                        if (PlaneToPhysicalZOffset(out double scopeZ) != null)
                            return;
                        var relativeZ = Math.Abs(scopeZ - (item.OffsetZ + positionOffsetZ));
                        if (pixelSizeZ != null)
                        {
                            // The region counts as on this plane within half a Z step, but at most
                            // 5: a Z step of 2 allows 1, and a step of 20 allows 5. Without a Z
                            // size the tolerance is 1.
                            if (relativeZ <= pixelSizeZ.Value / 2 && relativeZ <= 5)
                                exactZPosition = true;
                        }
                        else
                        {
                            if (relativeZ <= 1)
                                exactZPosition = true;
                        }
                        // The cache is written only after a full rebuild, so later calls return
                        // early until one of the compared values changes.
                        photomanMetadata = Metadata;
                        photomanImageSize = imageBuffer.Size;
                        photomanPlane = Plane;
                        photomanPlaneCount = PlaneCount;
                        photomanOffsetX = item.OffsetX;
                        photomanOffsetY = item.OffsetY;
                        photomanOffsetZ = item.OffsetZ;
                        photomanRegion = regionName;
                        photomanWidth = shape.Width;
                        photomanHeight = shape.Height;
                        photomanRotation = shape.Rotation;
                        photomanRegionType = shape.Type;
                        // Physical width and height become pixels by dividing by voxel size: 10 at
                        // 0.5 per pixel is 20 px.
                        PhotomanipulationRegion = new OverlayRegion(
                            centerX, centerY, shape.Width / pixelSizeX, shape.Height / pixelSizeY, shape.Rotation, shape.Type, exactZPosition);
                        return;
                    }
                }
            }
            // Any missing position, coordinates, region name, shape or stored point clears the
            // overlay. The null also defeats the cache check on the next rebuild.
            PhotomanipulationRegion = null;
        }

        public void DisablePhotomanRegion()
        {
            // Detaches the region from the current position's entry and zeroes its offsets between
            // Lock and Unlock, then marks it modified. The overlay rebuild then finds no region
            // name and clears.
            var item = cameraDevice.PhotomanipulationPositionSettings?.GetItem(Metadata?.Position);
            if (item != null)
            {
                item.Lock();
                item.Region = null;
                item.Modified = true;
                item.OffsetX = 0;
                item.OffsetY = 0;
                item.OffsetZ = 0;
                item.Unlock();
            }
            UpdatePhotomanipulationOverlay();
        }

        public void SetPhotomanRegion(double mouseX, double mouseY, string region = null)
        {
            // Reads Metadata without a null check, so an image with metadata is a precondition.
            var positionName = Metadata.Position;
            if (positionName != null && Metadata.Coordinates != null)
            {
                var positionSettings = cameraDevice.GetPosition(positionName);
                var item = cameraDevice.PhotomanipulationPositionSettings?.GetItem(positionName);
                if (item != null && positionSettings != null)
                {
                    cameraDevice.ComputeOffsetBetweenPositions(
                        Metadata.Coordinates.Item1, Metadata.Coordinates.Item2, Metadata.Coordinates.Item3,
                        positionSettings.PositionX, positionSettings.PositionY, positionSettings.PositionZ,
                        out double positionOffsetX, out double positionOffsetY, out double positionOffsetZ);
                    if (ImageCoordsToPhysicalOffset(mouseX, mouseY,
                        out double scopeX, out double scopeY) == null &&
                        PlaneToPhysicalZOffset(out double scopeZ) == null)
                    {
                        item.Lock();
                        // A null region keeps the entry's current region, so the click only moves
                        // it.
                        if (region != null)
                        {
                            item.Region = region;
                        }
                        item.Modified = true;
                        // Inverse of the overlay placement: the click's offset from the image
                        // centre minus the image-to-position offset, rounded to 0.1. A click
                        // offset of 12.34 with a position offset of 2.0 stores 10.3. Z comes from
                        // the current plane.
                        item.OffsetX = Math.Round(scopeX - positionOffsetX, 1);
                        item.OffsetY = Math.Round(scopeY - positionOffsetY, 1);
                        item.OffsetZ = Math.Round(scopeZ - positionOffsetZ, 1);
                        item.Unlock();
                    }
                }
            }
            UpdatePhotomanipulationOverlay();
        }

        public string GetPositionToUpdate(double mouseX, double mouseY, out double distance)
        {
            distance = 0;
            // An image with a position name always answers with that name and distance 0.
            // Otherwise the click is converted to stage X and Y, and the device picks the nearest
            // stored position and sets the distance.
            if (Metadata?.Position != null)
            {
                return Metadata.Position;
            }
            if (Metadata?.Coordinates == null ||
                ImageCoordsToPhysicalOffset(mouseX, mouseY, out var scopeX, out var scopeY) != null)
            {
                return null;
            }
            var physicalX = Metadata.Coordinates.Item1 - scopeX;
            var physicalY = Metadata.Coordinates.Item2 - scopeY;
            return cameraDevice.GetClosestPosition(physicalX, physicalY, out distance);
        }

        public void AddNewPosition(double mouseX, double mouseY)
        {
            // Does nothing, silently, without stage coordinates or an image size. Otherwise the
            // device gets the image's stage coordinates and the click's offset from the image
            // centre, with Z taken from the current plane.
            if (Metadata?.Coordinates == null ||
                ImageCoordsToPhysicalOffset(mouseX, mouseY, out var scopeX, out var scopeY) != null ||
                PlaneToPhysicalZOffset(out var scopeZ) != null)
            {
                return;
            }
            cameraDevice.AddNewPosition(Metadata.Coordinates.Item1, Metadata.Coordinates.Item2, Metadata.Coordinates.Item3, scopeX, scopeY, scopeZ);
        }

        public void UpdatePosition(string positionName, double mouseX, double mouseY)
        {
            // Same inputs as AddNewPosition, applied to the named position.
            if (Metadata?.Coordinates == null ||
                ImageCoordsToPhysicalOffset(mouseX, mouseY, out var scopeX, out var scopeY) != null ||
                PlaneToPhysicalZOffset(out var scopeZ) != null)
            {
                return;
            }
            cameraDevice.UpdatePosition(positionName, Metadata.Coordinates.Item1, Metadata.Coordinates.Item2, Metadata.Coordinates.Item3, scopeX, scopeY, scopeZ);
        }

        private string ImageCoordsToPhysicalOffset(double x, double y, out double offsetX, out double offsetY)
        {
            offsetX = 0;
            offsetY = 0;
            if (_imageSize == null || Metadata == null)
                return "Metadata not defined";
            // Returns an error text or null. The centre is (W+1)/2 in 1-based pixels: width 512
            // gives 256.5, so x 356.5 with 0.5 voxels is +50. Y is negated, so rows above the
            // centre give positive offsets.
            double imageCenterX = (_imageSize.Width + 1) / 2.0;
            double imageCenterY = (_imageSize.Height + 1) / 2.0;
            offsetX = (x - imageCenterX) * Metadata.VoxelXSize;
            offsetY = -(y - imageCenterY) * Metadata.VoxelYSize;
            return null;
        }

        private string PlaneToPhysicalZOffset(out double offsetZ)
        {
            offsetZ = 0;
            if (_imageSize == null || Metadata == null)
                return "Metadata not defined";
            // Offset of the current plane from the stack middle: with 5 planes the middle index is
            // 2, and plane 1 gives (0 - 2) times the Z step. Without a Z voxel size the offset
            // stays 0 and the call still succeeds.
            double imageCenterZ = (_imageSize.Planes - 1) / 2.0;
            if (Metadata.VoxelZSize != null)
            {
                offsetZ = (plane - 1 - imageCenterZ) * Metadata.VoxelZSize.Value;
            }
            return null;
        }

        private string PhysicalOffsetToImageCoords(double offsetX, double offsetY, out double x, out double y)
        {
            x = 0;
            y = 0;
            if (_imageSize == null || Metadata == null)
                return "Metadata not defined";
            double imageCenterX = (_imageSize.Width + 1) / 2.0;
            double imageCenterY = (_imageSize.Height + 1) / 2.0;
            // Exact inverse of ImageCoordsToPhysicalOffset, including the Y sign flip.
            x = offsetX / Metadata.VoxelXSize + imageCenterX;
            y = -offsetY / Metadata.VoxelYSize + imageCenterY;
            return null;
        }

        #endregion

    }
}
