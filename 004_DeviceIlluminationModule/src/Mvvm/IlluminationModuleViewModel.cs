/*
 * Presents an illumination module device to the user interface through two settings columns, one
 * for lightsheet settings and one for position alignment. Its commands forward connect, disconnect
 * and set requests to the device's Begin methods and report any command error. Update polls the
 * device for its current settings name, position and Z translation, raising change notifications
 * only on change, then refreshes the columns. CalculateBaseOffsets folds the offsets held in each
 * lightsheet setting into the device's base scanner offsets, zeroes them, and hands the totals to
 * the user as JSON.
 */
using DeviceIlluminationModule.Devices;
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DeviceIlluminationModule.Mvvm
{
    public class IlluminationModuleViewModel : DeviceViewModel, ISettableViewModel
    {
        private readonly IlluminationModuleDevice illuminationModuleDevice;
        private readonly DeviceColumnViewModel<IlluminationSettingsModel, IlluminationSettingsViewModel> illuminationColumnViewModel;
        private readonly DeviceColumnViewModel<PositionAlignmentSettingsModel, PositionAlignmentSettingsViewModel> positionAlignmentColumnViewModel;

        /// <summary>
        /// Raw value behind the formatted CurrentTranslationZUser text, compared with the device
        /// value to detect change.
        /// </summary>
        private double currentTranslationZUser;

        public IlluminationModuleViewModel(IlluminationModuleDevice illuminationModuleDevice) : base(illuminationModuleDevice)
        {
            this.illuminationModuleDevice = illuminationModuleDevice;
            illuminationColumnViewModel = new IlluminationColumnViewModel(illuminationModuleDevice.IlluminationSettings, illuminationModuleDevice.BypassIlluminationValidation);
            positionAlignmentColumnViewModel = new PositionAlignmentColumnViewModel(illuminationModuleDevice.PositionAlignmentSettings);
            SetCommand = new ViewModelCommand(Set);
            ConnectCommand = new ViewModelCommand(Connect);
            DisconnectCommand = new ViewModelCommand(Disconnect);
            CalculateBaseOffsetsCommand = new ViewModelCommand(CalculateBaseOffsets);
            // The device setting ShowTranslationY decides once, at construction, whether the Y
            // translation input is shown.
            TranslationYVisibility = illuminationModuleDevice.DeviceSettings.ShowTranslationY ? Visibility.Visible : Visibility.Collapsed;
            currentTranslationZUser = 0;
            CurrentTranslationZUser = "0 μm";
        }

        public DeviceColumnViewModel<IlluminationSettingsModel, IlluminationSettingsViewModel> IlluminationSettingsColumnViewModel => illuminationColumnViewModel;
        public DeviceColumnViewModel<PositionAlignmentSettingsModel, PositionAlignmentSettingsViewModel> PositionAlignmentSettingsColumnViewModel => positionAlignmentColumnViewModel;
        public ViewModelCommand SetCommand { get; }
        public ViewModelCommand ConnectCommand { get; }
        public ViewModelCommand DisconnectCommand { get; }
        public ViewModelCommand CalculateBaseOffsetsCommand { get; }
        public string CurrentSettings { get; private set; }
        public string CurrentPosition { get; private set; }
        public string CurrentTranslationZUser { get; private set; }
        public Visibility TranslationYVisibility { get; private set; }

        public void Connect()
        {
            DeviceResult deviceResult = illuminationModuleDevice.BeginConnect();

            // Only a command error returned at once by the device is reported here.
            if (deviceResult.CommandError != null)
            {
                Message.CommandError("Connect", deviceResult.CommandError);
            }
        }

        public void Disconnect()
        {
            DeviceResult deviceResult = illuminationModuleDevice.BeginDisconnect();

            if (deviceResult.CommandError != null)
            {
                Message.CommandError("Disconnect", deviceResult.CommandError);
            }
        }

        public void CalculateBaseOffsets()
        {
            // All four factors are nullable and the formulas below use every one of them, so the
            // whole calculation is skipped if any is missing.
            if (illuminationModuleDevice.Scanner1Factor == null ||
                illuminationModuleDevice.Scanner2Factor == null ||
                illuminationModuleDevice.Scanner3Factor == null ||
                illuminationModuleDevice.Scanner4Factor == null)
            {
                Message.Exclamation("Scanner factors are not available.");
                return;
            }

            // For a module whose name contains the character 2, every RotationZ term has its sign
            // flipped.
            bool isB2Module = illuminationModuleDevice.Name.Contains("2");
            var offsetsBase = illuminationModuleDevice.DeviceSettings.OffsetsBase;

            // Every lightsheet setting whose branch matches a base offset entry adds to that
            // entry, so two settings on one branch both accumulate into it. Example with
            // TranslationX 2, RotationX 1, Scanner2Factor 10 and Scanner3Factor 5: Scanner2Offset
            // gains -20 + 5 = -15 and Scanner3Offset gains -5.
            foreach (var offsetBase in offsetsBase)
            {
                foreach (var illuminationSettingsModel in illuminationModuleDevice.IlluminationSettings)
                {
                    if (offsetBase.Branch == illuminationSettingsModel.Branch)
                    {
                        if (isB2Module)
                        {
                            offsetBase.Scanner1Offset += illuminationSettingsModel.TranslationZ * illuminationModuleDevice.Scanner1Factor.Value +
                                                         -1 * illuminationSettingsModel.RotationZ * illuminationModuleDevice.Scanner4Factor.Value;
                        }
                        else
                        {
                            offsetBase.Scanner1Offset += illuminationSettingsModel.TranslationZ * illuminationModuleDevice.Scanner1Factor.Value +
                                                          illuminationSettingsModel.RotationZ * illuminationModuleDevice.Scanner4Factor.Value;
                        }
                        offsetBase.Scanner2Offset += -1 * illuminationSettingsModel.TranslationX * illuminationModuleDevice.Scanner2Factor.Value +
                                                     illuminationSettingsModel.RotationX * illuminationModuleDevice.Scanner3Factor.Value;
                        offsetBase.Scanner3Offset += -1 * illuminationSettingsModel.RotationX * illuminationModuleDevice.Scanner3Factor.Value;
                        if (isB2Module)
                        {
                            offsetBase.Scanner4Offset += -1 * illuminationSettingsModel.RotationZ * illuminationModuleDevice.Scanner4Factor.Value;
                        }
                        else
                        {
                            offsetBase.Scanner4Offset += illuminationSettingsModel.RotationZ * illuminationModuleDevice.Scanner4Factor.Value;
                        }
                        // Once folded in, these four values are zeroed on the model so they are
                        // not counted again; Branch and TranslationY are left unchanged.
                        illuminationSettingsModel.TranslationX = 0;
                        illuminationSettingsModel.RotationX = 0;
                        illuminationSettingsModel.TranslationZ = 0;
                        illuminationSettingsModel.RotationZ = 0;
                    }
                }
            }

            // Serialized after the loops, so the text holds the updated totals.
            string text = JsonConvert.SerializeObject(offsetsBase, Formatting.Indented);
            System.Windows.Clipboard.SetText(text);
            MessageBox.Show(text, "Calculated base offsets copied to clipboard.");

            // Reloads the selected entry's text fields from the model so they show the zeroed
            // values.
            IlluminationSettingsColumnViewModel.SelectedSettingsViewModel?.Cancel();
        }

        public void Set()
        {
            // The device is addressed by the settings name, not by the model object.
            if (illuminationColumnViewModel.SelectedSettingsModel != null)
            {
                Set(illuminationColumnViewModel.SelectedSettingsModel.Name);
            }
            else
            {
                Message.CommandError("Set", "No lightsheet settings is currently selected.");
            }
        }

        private void Set(string settings)
        {
            DeviceResult result = illuminationModuleDevice.BeginSet(settings);

            if (result.CommandError != null)
            {
                Message.CommandError("Set", result.CommandError);
            }
        }

        public override void Update()
        {
            base.Update();

            // Each displayed value raises a change notification only when it differs from the
            // device's value.
            if (CurrentSettings != illuminationModuleDevice.CurrentSettings)
            {
                CurrentSettings = illuminationModuleDevice.CurrentSettings;
                OnPropertyChanged(nameof(CurrentSettings));
            }

            if (CurrentPosition != illuminationModuleDevice.CurrentPosition)
            {
                CurrentPosition = illuminationModuleDevice.CurrentPosition;
                OnPropertyChanged(nameof(CurrentPosition));
            }

            if (currentTranslationZUser != illuminationModuleDevice.CurrentTranslationZUser)
            {
                currentTranslationZUser = illuminationModuleDevice.CurrentTranslationZUser;
                // Rounded to one decimal for display; for example, 3.14159 becomes "3.1 μm".
                CurrentTranslationZUser = Math.Round(currentTranslationZUser, 1).ToString() + " μm";
                OnPropertyChanged(nameof(CurrentTranslationZUser));
            }

            // The alignment column is refreshed first. Then the selected entry of each column runs
            // its own Update, which reloads or flags entries whose model changed.
            positionAlignmentColumnViewModel.Update();

            if (IlluminationSettingsColumnViewModel.SelectedSettingsViewModel != null)
            {
                IlluminationSettingsColumnViewModel.SelectedSettingsViewModel.Update();
            }
            if (PositionAlignmentSettingsColumnViewModel.SelectedSettingsViewModel != null)
            {
                PositionAlignmentSettingsColumnViewModel.SelectedSettingsViewModel.Update();
            }
        }

        public override List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            // The first string of each entry equals the name of a command property of this class.
            return new List<DeviceMenuItemInfo>
            {
                new DeviceMenuItemInfo("ConnectCommand", "Connect"),
                new DeviceMenuItemInfo("DisconnectCommand", "Disconnect"),
                new DeviceMenuItemInfo("CalculateBaseOffsetsCommand", "Calculate base offsets")
            };
        }

        public override void SelectStartupSettings()
        {
            // With no current settings name the lightsheet selection is left as it is, while the
            // alignment column always selects its first entry.
            if (illuminationModuleDevice.CurrentSettings != null)
            {
                IlluminationSettingsModel illuminationSettings = illuminationModuleDevice.IlluminationSettings.GetItem(illuminationModuleDevice.CurrentSettings);
                IlluminationSettingsColumnViewModel.SelectedSettingsModel = illuminationSettings;
            }

            PositionAlignmentSettingsColumnViewModel.SelectedSettingsModel = illuminationModuleDevice.PositionAlignmentSettings.First();
        }
    }
}
