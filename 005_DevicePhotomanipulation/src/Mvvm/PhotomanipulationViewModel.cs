/*
 * Drives the photomanipulation device panel: it hosts a column of region presets and a column of
 * position presets, mirrors four live offsets read from the device, and exposes commands that
 * nudge those offsets by 0.2 within ±20. Update is the polling step that copies changed device
 * offsets into bindable properties and lets the selected position editor reconcile itself.
 * CalculateBaseOffsets folds the live offsets into the device's stored base offsets, zeroes the
 * live offsets and puts the new bases on the clipboard as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MicroscopeInterfaces.Devices;
using DevicePhotomanipulation.Devices;
using MicroscopeCommon.Utilities;
using MicroscopeCommon.Mvvm;
using Newtonsoft.Json;
using System.Windows;

namespace DevicePhotomanipulation.Mvvm
{
    public class PhotomanipulationViewModel : DeviceViewModel
    {
        // Model.

        PhotomanipulationDevice photomanipulationDevice;

        // Properties.

        public DeviceColumnViewModel<PhotomanRegionSettingsModel, PhotomanRegionSettingsViewModel> PhotomanRegionSettingsColumnViewModel { get; private set; }
        public DeviceColumnViewModel<PhotomanPositionSettingsModel, PhotomanPositionSettingsViewModel> PhotomanPositionSettingsColumnViewModel { get; private set; }

        /// <summary>
        /// Limit in both directions for every nudge command, so each live offset stays between −20
        /// and 20.
        /// </summary>
        private const int OffsetRange = 20;
        /// <summary>
        /// In this class these are written only in Update, so the read-only properties show device
        /// values as of the last poll, not the moment a command ran.
        /// </summary>
        public double offsetInternalX, offsetInternalY, offsetExternalX, offsetExternalY;
        public double OffsetInternalX { get { return offsetInternalX; } }
        public double OffsetInternalY { get { return offsetInternalY; } }
        public double OffsetExternalX { get { return offsetExternalX; } }
        public double OffsetExternalY { get { return offsetExternalY; } }

        // Commands.

        public ViewModelCommand OffsetInternalLeftCommand { get; }
        public ViewModelCommand OffsetInternalRightCommand { get; }
        public ViewModelCommand OffsetInternalUpCommand { get; }
        public ViewModelCommand OffsetInternalDownCommand { get; }

        public ViewModelCommand OffsetExternalLeftCommand { get; }
        public ViewModelCommand OffsetExternalRightCommand { get; }
        public ViewModelCommand OffsetExternalUpCommand { get; }
        public ViewModelCommand OffsetExternalDownCommand { get; }

        public ViewModelCommand CalculateBaseOffsetsCommand { get; }

        // Constructor.

        public PhotomanipulationViewModel( PhotomanipulationDevice photomanipulationDevice) : base(photomanipulationDevice)
        {
            // Set model.

            this.photomanipulationDevice = photomanipulationDevice;

            // Create settings columns.

            PhotomanRegionSettingsColumnViewModel = new DeviceColumnViewModel<PhotomanRegionSettingsModel, PhotomanRegionSettingsViewModel>(this.photomanipulationDevice.RegionSettings);
            PhotomanPositionSettingsColumnViewModel = new PhotomanRegionColumnViewModel(this.photomanipulationDevice.PositionCoordinatesSettings, photomanipulationDevice);

            // Commands.

            OffsetInternalLeftCommand = new ViewModelCommand(OffsetInternalLeft);
            OffsetInternalRightCommand = new ViewModelCommand(OffsetInternalRight);
            OffsetInternalUpCommand = new ViewModelCommand(OffsetInternalUp);
            OffsetInternalDownCommand = new ViewModelCommand(OffsetInternalDown);

            OffsetExternalLeftCommand = new ViewModelCommand(OffsetExternalLeft);
            OffsetExternalRightCommand = new ViewModelCommand(OffsetExternalRight);
            OffsetExternalUpCommand = new ViewModelCommand(OffsetExternalUp);
            OffsetExternalDownCommand = new ViewModelCommand(OffsetExternalDown);

            CalculateBaseOffsetsCommand = new ViewModelCommand(CalculateBaseOffsets);
        }

        /// <summary>
        /// First throws on an empty collection, so at least one region preset and one position
        /// preset must exist at startup.
        /// </summary>
        public override void SelectStartupSettings()
        {
            PhotomanRegionSettingsColumnViewModel.SelectedSettingsModel = photomanipulationDevice.RegionSettings.First();
            PhotomanPositionSettingsColumnViewModel.SelectedSettingsModel = photomanipulationDevice.PositionCoordinatesSettings.First();
            
        }

        // Commands interface.

        public override void Update()
        {
            // Update read only properties in base.

            base.Update();

            // Read properties from device and update if there is any change 

            if (offsetInternalX != photomanipulationDevice.OffsetInternalX)
                SetProperty(nameof(OffsetInternalX), ref offsetInternalX, photomanipulationDevice.OffsetInternalX);
            
            // As for X, comparing first lets an unchanged device offset skip SetProperty.
            if (offsetInternalY != photomanipulationDevice.OffsetInternalY)
                SetProperty(nameof(OffsetInternalY), ref offsetInternalY, photomanipulationDevice.OffsetInternalY);
            
            if (offsetExternalX != photomanipulationDevice.OffsetExternalX)
                SetProperty(nameof(OffsetExternalX), ref offsetExternalX, photomanipulationDevice.OffsetExternalX);
            
            if (offsetExternalY != photomanipulationDevice.OffsetExternalY)
                SetProperty(nameof(OffsetExternalY), ref offsetExternalY, photomanipulationDevice.OffsetExternalY);

            // Only the selected position editor is reconciled on each poll; region editors get no
            // Update call from here.
            PhotomanPositionSettingsColumnViewModel.SelectedSettingsViewModel?.Update();

        }

        // Commands.

        void OffsetInternalLeft()
        {
            // Steps down by 0.2, rounds to one decimal so repeated steps build up no floating
            // error, then clamps: 0.3 − 0.2 gives 0.1 rather than 0.0999…, and −19.9 − 0.2 = −20.1
            // is clamped to −20.
            photomanipulationDevice.OffsetInternalX = Math.Max(-OffsetRange, Math.Round(photomanipulationDevice.OffsetInternalX - 0.2, 1));
        }

        void OffsetInternalRight()
        {
            // Mirror of the left step: +0.2, rounded to one decimal, capped at 20; e.g. 19.9
            // becomes 20 and 20 stays 20.
            photomanipulationDevice.OffsetInternalX = Math.Min(OffsetRange, Math.Round(photomanipulationDevice.OffsetInternalX + 0.2, 1));
        }

        /// <summary>
        /// Down decreases Y and Up increases it, with the same step, rounding and limit as for X.
        /// </summary>
        void OffsetInternalDown()
        {
            photomanipulationDevice.OffsetInternalY = Math.Max(-OffsetRange, Math.Round(photomanipulationDevice.OffsetInternalY - 0.2, 1));
        }

        void OffsetInternalUp()
        {
            photomanipulationDevice.OffsetInternalY = Math.Min(OffsetRange, Math.Round(photomanipulationDevice.OffsetInternalY + 0.2, 1));
        }

        /// <summary>
        /// External offsets use the same 0.2 step, rounding and ±20 limit as the internal ones.
        /// </summary>
        void OffsetExternalLeft()
        {
            photomanipulationDevice.OffsetExternalX = Math.Max(-OffsetRange, Math.Round(photomanipulationDevice.OffsetExternalX - 0.2, 1));
        }

        void OffsetExternalRight()
        {
            photomanipulationDevice.OffsetExternalX = Math.Min(OffsetRange, Math.Round(photomanipulationDevice.OffsetExternalX + 0.2, 1));
        }

        void OffsetExternalDown()
        {
            photomanipulationDevice.OffsetExternalY = Math.Max(-OffsetRange, Math.Round(photomanipulationDevice.OffsetExternalY - 0.2, 1));
        }

        void OffsetExternalUp()
        {
            photomanipulationDevice.OffsetExternalY = Math.Min(OffsetRange, Math.Round(photomanipulationDevice.OffsetExternalY + 0.2, 1));
        }

        void CalculateBaseOffsets()
        {
            // Without a scanner factor nothing is changed and only a warning appears.
            if (!photomanipulationDevice.ScannerFactor.HasValue)
            {
                Message.Exclamation("Scanner factor is not available.");
                return;
            }

            // Index 0 is the internal base and index 1 the external one; the loop relies on this
            // order to pick the matching live offsets.
            var offsetBasesList = new List<OffsetsBase> { photomanipulationDevice.DeviceSettings.OffsetsBaseInternal, photomanipulationDevice.DeviceSettings.OffsetsBaseExternal};
            for (int i = 0; i < offsetBasesList.Count; i++)
            {
                bool isInternalColumn = (i == 0);
                double offsetXValue = i == 0 ? photomanipulationDevice.OffsetInternalX : photomanipulationDevice.OffsetExternalX;
                double offsetYValue = isInternalColumn ?  photomanipulationDevice.OffsetInternalY : photomanipulationDevice.OffsetExternalY;
                // X is added to scanner 1 and Y subtracted from scanner 2, both scaled by the
                // factor; e.g. factor 0.5, X 2.0 and Y 1.0 give Scanner1Offset +1.0 and
                // Scanner2Offset −0.5. Scanners 3 and 4 stay unchanged.
                offsetBasesList[i].Scanner1Offset += offsetXValue * photomanipulationDevice.ScannerFactor.Value;
                offsetBasesList[i].Scanner2Offset -= offsetYValue * photomanipulationDevice.ScannerFactor.Value;            
            }

            // Live offsets are reset only after being folded into the bases, so a second run does
            // not count the same shift twice.
            photomanipulationDevice.OffsetInternalX = 0;
            photomanipulationDevice.OffsetInternalY = 0;
            photomanipulationDevice.OffsetExternalX = 0;
            photomanipulationDevice.OffsetExternalY = 0;

            // The keys are the property names OffsetsBaseInternal and OffsetsBaseExternal, so the
            // text matches the JSON names of those two members of DeviceSettings.
            string jsonText = JsonConvert.SerializeObject(
                new Dictionary<string, OffsetsBase>
                {
                    { nameof(DeviceSettings.OffsetsBaseInternal), photomanipulationDevice.DeviceSettings.OffsetsBaseInternal },
                    { nameof(DeviceSettings.OffsetsBaseExternal), photomanipulationDevice.DeviceSettings.OffsetsBaseExternal }
                }, Formatting.Indented);

            Clipboard.SetText(jsonText);
            MessageBox.Show(jsonText, "Calculated base offsets copied to clipboard.");
        }

        /// <summary>
        /// Offers one menu entry, which refers to the command by the name of its property,
        /// CalculateBaseOffsetsCommand.
        /// </summary>
        public override List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            return new List<DeviceMenuItemInfo>
            {
                new DeviceMenuItemInfo(nameof(CalculateBaseOffsetsCommand), "Calculate base offsets", null,null,null,null),
            };
        }

    }

}
