using MicroscopeCommon.Mvvm;
using System;
using System.Collections.ObjectModel;

namespace SchedulerBasic.Mvvm
{
    /// <summary>
    /// View model for edit of device settings.
    /// </summary>
    /// <seealso cref="MicroscopeCommon.Mvvm.ViewModelBase" />
    public class DeviceSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The model
        /// </summary>
        private DeviceSettingsModel model;

        /// <summary>
        /// The setting
        /// </summary>
        private string setting;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceSettingsViewModel"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="settings">The settings.</param>
        public DeviceSettingsViewModel(DeviceSettingsModel model, ObservableCollection<string> settings)
        {
            // The model is kept, not copied; Save writes straight back into it and Cancel reads
            // from it.
            this.model = model;

            // The list of allowed values comes from the settable device and is shared with it, so
            // additions there show up in the choice list.
            this.Settings = settings;

            this.setting = null;

            // Registers the validator so an empty selection is reported as an error through the
            // base class error notification.
            this.RegisterProperty("Setting", this.ValidateSetting);

            return;
        }

        /// <summary>
        /// Occurs when [dirty].
        /// </summary>
        public event EventHandler Dirty;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name => this.model.Name;

        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <value>The label.</value>
        public string Label => this.model.Label;

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>The settings.</value>
        public ObservableCollection<string> Settings { get; }

        /// <summary>
        /// Gets or sets the setting.
        /// </summary>
        /// <value>The setting.</value>
        public string Setting
        {
            get
            {
                return this.setting;
            }

            set
            {
                this.SetProperty("Setting", ref this.setting, value);
                // Dirty is raised on every assignment, including the one made by Cancel, so
                // listeners see a reload as a change too.
                this.OnDirty();
            }
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public void Cancel()
        {
            // The model lock is held only while its value is read, so a concurrent writer cannot
            // change it halfway.
            this.model.Lock();

            this.Setting = this.model.Settings;

            this.model.Unlock();
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            // The lock brackets the write so readers of the model never see it mid-change.
            this.model.Lock();

            this.model.Settings = this.Setting;

            this.model.Unlock();
        }

        /// <summary>
        /// Validates the setting.
        /// </summary>
        /// <returns>System.String.</returns>
        public string ValidateSetting()
        {
            // Both null and empty count as undefined; any other string passes, even one missing
            // from Settings.
            if (string.IsNullOrEmpty(this.Setting))
                return this.Label + " must be defined.";

            return null;
        }


        /// <summary>
        /// Called when [dirty].
        /// </summary>
        private void OnDirty()
        {
            // A new EventArgs is sent each time; raising with no subscribers does nothing.
            this.Dirty?.Invoke(this, new EventArgs());
        }
    }
}
