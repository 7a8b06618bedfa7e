/*
 * Presents a FilterWheelDevice to the UI, forwarding the connect, disconnect and move commands to
 * the device's Begin methods and showing any command error in a message. Update copies the
 * device's current position and current filter name into bindable properties, raising change
 * notifications only when a value differs. A filter can be chosen either through the settings
 * column's selection plus MoveCommand or by assigning CurrentSettings, and both paths move by
 * filter name.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DeviceFilterWheel.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using Message = MicroscopeCommon.Utilities.Message;

namespace DeviceFilterWheel.Mvvm
{
    public class FilterWheelViewModel : DeviceViewModel, ISettableViewModel
    {
        #region Public members

        public FilterWheelViewModel(FilterWheelDevice filterWheelDevice) : base(filterWheelDevice)
        {
            this.filterWheelDevice = filterWheelDevice;
            filterColumnViewModel = new DeviceColumnViewModel<FilterSettingsModel, FilterSettingsViewModel>(filterWheelDevice.FilterSettings);
            // Listening to the column lets MoveCommand follow whether a filter is selected.
            filterColumnViewModel.PropertyChanged += FilterColumnViewModel_PropertyChanged;

            MoveCommand = new ViewModelCommand(Move);
            ConnectCommand = new ViewModelCommand(Connect);
            DisconnectCommand = new ViewModelCommand(Disconnect);
        }

        public DeviceColumnViewModel<FilterSettingsModel, FilterSettingsViewModel> FilterSettingsColumnViewModel
        {
            get
            {
                return filterColumnViewModel;
            }
        }

        /// <summary>
        /// currentPosition is a nullable int, so this returns an empty string until Update supplies
        /// a value.
        /// </summary>
        public string CurrentPosition
        {
            get
            {
                return currentPosition.ToString();
            }
        }

        public ViewModelCommand MoveCommand { get; }

        public ViewModelCommand ConnectCommand { get; }

        public ViewModelCommand DisconnectCommand { get; }

        public void Connect()
        {
            DeviceResult result = filterWheelDevice.BeginConnect();
            if (result.CommandError != null)
            {
                Message.CommandError("Connect", result.CommandError);
            }
        }

        public void Disconnect()
        {
            DeviceResult result = filterWheelDevice.BeginDisconnect();
            if (result.CommandError != null)
            {
                Message.CommandError("Disconnect", result.CommandError);
            }
        }

        /// <summary>
        /// Moves to the filter selected in the settings column, or reports an error when nothing is
        /// selected.
        /// </summary>
        public void Move()
        {
            if (filterColumnViewModel.SelectedSettingsModel != null)
            {
                Move(filterColumnViewModel.SelectedSettingsModel.Name);
            }
            else
            {
                Message.CommandError("Move", "No filter is currently selected.");
            }
        }

        #endregion

        #region Protected members

        public override void Update()
        {
            base.Update();
            // Each value is compared first so that SetProperty, and the change notification it
            // raises, runs only on a real change.
            if (currentPosition != filterWheelDevice.CurrentPosition)
            {
                SetProperty("CurrentPosition", ref currentPosition, filterWheelDevice.CurrentPosition);
            }
            if (currentSettings != filterWheelDevice.CurrentFilter)
            {
                SetProperty("CurrentSettings", ref currentSettings, filterWheelDevice.CurrentFilter);
            }
        }

        public override List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            return new List<DeviceMenuItemInfo> { new DeviceMenuItemInfo("ConnectCommand", "Connect", null, null, null, null),
                                      new DeviceMenuItemInfo("DisconnectCommand", "Disconnect", null, null, null, null)};
        }
        #endregion

        #region Private members
        /// <summary>
        /// MoveCommand is enabled exactly when the column has a selected filter.
        /// </summary>
        private void FilterColumnViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedSettingsModel")
            {
                if (filterColumnViewModel.SelectedSettingsModel == null)
                {
                    MoveCommand.Enable = false;
                }
                else
                {
                    MoveCommand.Enable = true;
                }
            }
        }

        /// <summary>
        /// Selects the device's current filter in the column at startup; nothing is selected when
        /// the device reports no current filter.
        /// </summary>
        public override void SelectStartupSettings()
        {
            if (filterWheelDevice.CurrentFilter != null)
            {
                FilterSettingsModel selected = filterWheelDevice.FilterSettings.GetItem(filterWheelDevice.CurrentFilter);
                FilterSettingsColumnViewModel.SelectedSettingsModel = selected;
            }
        }

        public ObservableCollection<string> SettingsCollection
        {
            get
            {
                return filterWheelDevice.FilterSettings.NamesCollection;
            }
        }

        /// <summary>
        /// Reading returns the last filter name seen by Update. Assigning a non-empty name starts a
        /// move but does not store the name, so the property changes only when Update sees the
        /// device's new filter.
        /// </summary>
        public string CurrentSettings
        {
            get
            {
                return currentSettings;
            }
            set
            {
                if (value != "")
                {
                    Move(value);
                }
            }
        }

        /// <summary>
        /// Passes the filter name to BeginMove and shows any failure as a Move command error.
        /// </summary>
        private void Move(string settings)
        {
            DeviceResult result = filterWheelDevice.BeginMove(settings, false);
            if (result.CommandError != null)
            {
                Message.CommandError("Move", result.CommandError);
            }
        }

        private FilterWheelDevice filterWheelDevice;
        private DeviceColumnViewModel<FilterSettingsModel, FilterSettingsViewModel> filterColumnViewModel;
        /// <summary>
        /// Both fields start null and are filled only by Update.
        /// </summary>
        public string currentSettings;
        public int? currentPosition;
        #endregion
    }
}
