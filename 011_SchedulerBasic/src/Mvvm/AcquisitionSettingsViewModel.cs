/*
 * Edits a SchedulerModel's timing, repetitions, experiment name, per-device settings and settings
 * sets through text fields and nested view models, then writes them back or restores them. The
 * constructor wraps each model device entry in a DeviceSettingsViewModel and each settings entry
 * in a SettingsViewModel. It forwards their Dirty events and re-runs the parent's aggregate
 * validation when their errors change. Save parses the text fields into the model and then saves
 * every nested view model. Cancel copies the model's values back into the fields and cancels every
 * nested view model, and both run between the model's Lock and Unlock calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using MicroscopeInterfaces.Devices;
using MicroscopeCommon;
using MicroscopeCommon.Utilities;
using MicroscopeCommon.Mvvm;


namespace SchedulerBasic.Mvvm
{
  public class AcquisitionSettingsViewModel : ViewModelBase
  {
    /// <summary>
    /// Target of Save and source of Cancel; SelectedSettings writes its selection into it at once
    /// rather than waiting for Save.
    /// </summary>
    private SchedulerModel _schedulerModel;

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="schedulerModel">SchedulerModel containing scheduling</param>
    /// <param name="deviceComponentsList">list of all available devices</param>
    public AcquisitionSettingsViewModel(SchedulerModel schedulerModel, List<DeviceComponents> deviceComponentsList)
    {
      // store scheduler model, it is used in all public methods
      _schedulerModel = schedulerModel;

      // create device settings
      DeviceSettingsViewModels = new ObservableCollection<DeviceSettingsViewModel>();
      foreach (DeviceSettingsModel deviceSettings in schedulerModel.DeviceSettings)
      {
        // find device components
        DeviceComponents deviceComponents = deviceComponentsList.Find(x => x.Name == deviceSettings.Name);
        // Every device entry in the model must match a device name in the supplied list; the first
        // unmatched name aborts construction.
        if (deviceComponents == null)
          throw new ArgumentException("Scheduler model contains device which does not exist.", "schedulerModel");

        // check that is setable before position
        ISettableDevice settableDevice = deviceComponents.Device as ISettableDevice;
        // Only devices that implement ISettableDevice with SetMode.BeforePosition are accepted,
        // because their Settings are handed to the DeviceSettingsViewModel below.
        if ((settableDevice == null) || (settableDevice.SetMode != SetMode.BeforePosition))
          throw new ArgumentException("Settings model contains device '" + deviceSettings.Name +
              "' which is not settable before position.", "schedulerModel");

        // create device settings view model
        DeviceSettingsViewModel deviceSettingsViewModel = new DeviceSettingsViewModel(deviceSettings, settableDevice.Settings);
        deviceSettingsViewModel.Dirty += ViewModel_Dirty;
        deviceSettingsViewModel.ErrorsChanged += SettableDeviceViewModel_ErrorsChanged;

        DeviceSettingsViewModels.Add(deviceSettingsViewModel);
      }

      // create channels clone
      List<ChannelModel> channelPresetsClone = new List<ChannelModel>();
      // The presets are deep-copied once and that one copied list goes to every SettingsViewModel,
      // so changes to these copies leave schedulerModel.ChannelPresets untouched.
      foreach (ChannelModel item in schedulerModel.ChannelPresets)
        channelPresetsClone.Add(item.Clone());

      // create settings
      Settings = new SettingsViewModel[schedulerModel.Settings.Count];
      for (int i = 0; i < schedulerModel.Settings.Count; i++)
      {
        // Display names are one-based: index 0 becomes "Settings 1".
        SettingsViewModel settingsViewModel = new SettingsViewModel("Settings " + (i + 1).ToString(), schedulerModel.Settings[i], deviceComponentsList, channelPresetsClone);
        settingsViewModel.Dirty += ViewModel_Dirty;
        settingsViewModel.ErrorsChanged += SettingsViewModel_ErrorsChanged;

        // After this loop the first entry is selected, which needs the model to hold at least one
        // settings entry.
        Settings[i] = settingsViewModel;
      }

      // set selected settings
      this.SelectedSettings = this.Settings[0];

      // register veriable properties
      RegisterProperty(nameof(TimeIntervalMin), ValidateTimeIntervalMin, new List<string>() { nameof(TimeIntervalSec) });
      // Each interval property names the other as dependent because both validators parse both
      // fields and share the shortest-interval rule.
      RegisterProperty(nameof(TimeIntervalSec), ValidateTimeIntervalSec, new List<string>() { nameof(TimeIntervalMin) });
      RegisterProperty(nameof(Repetitions), ValidateRepetitions);
      RegisterProperty(nameof(ExperimentName), ValidateExperimentName);
      // Settings and DeviceSettingsViewModels are validated as aggregates; the ErrorsChanged
      // handlers below re-run these checks when a child's errors change.
      RegisterProperty(nameof(Settings), ValidateSettings);
      RegisterProperty(nameof(DeviceSettingsViewModels), ValidateDeviceSettings);
    }


    //
    // public properties
    //

    #region TimeIntervalMin property

    private string _timeIntervalMin;
    /// <summary>
    /// The four text fields start null because the constructor does not fill them; Cancel loads
    /// them from the model.
    /// </summary>
    public string TimeIntervalMin
    {
      get { return _timeIntervalMin; }
      set
      {
        SetProperty<string>(nameof(TimeIntervalMin), ref _timeIntervalMin, value);
        // Dirty is raised on every assignment, even when the value is unchanged, including the
        // assignments made by Cancel.
        OnDirty();
      }
    }

    #endregion

    #region TimeIntervalSec property

    private string _timeIntervalSec;
    public string TimeIntervalSec
    {
      get { return _timeIntervalSec; }
      set
      {
        SetProperty<string>(nameof(TimeIntervalSec), ref _timeIntervalSec, value);
        OnDirty();
      }
    }

    #endregion

    #region Repetitions property

    private string _repetitions;
    public string Repetitions
    {
      get { return _repetitions; }
      set
      {
        SetProperty<string>(nameof(Repetitions), ref _repetitions, value);
        OnDirty();
      }
    }

    #endregion

    #region ExperimentName property

    private string _experimentName;
    public string ExperimentName
    {
      get { return _experimentName; }
      set
      {
        SetProperty<string>(nameof(ExperimentName), ref _experimentName, value);
        OnDirty();
      }
    }

    #endregion

    #region DeviceSettingsViewModels property

    public ObservableCollection<DeviceSettingsViewModel> DeviceSettingsViewModels { get; private set; }

    #endregion

    #region Settings property

    public SettingsViewModel[] Settings { get; private set; }

    #endregion

    #region SelectedSettings property

    private SettingsViewModel _selectedSettings;
    public SettingsViewModel SelectedSettings
    {
      get { return _selectedSettings; }
      set
      {
        // The model's selection is updated before the view model field, and value must not be null
        // because its Model is read.
        _schedulerModel.SelectedSettings = value.Model;
        SetProperty<SettingsViewModel>(nameof(SelectedSettings), ref _selectedSettings, value);
      }
    }


    #endregion


    /// <summary>
    /// Save the acquisition settings model and nested view models.
    /// </summary>
    public void Save()
    {
      _schedulerModel.Lock();

      // Parse throws on text it cannot read, so these fields must pass validation before Save is
      // called.
      _schedulerModel.TimeIntervalMin = Int32.Parse(TimeIntervalMin);
      _schedulerModel.TimeIntervalSec = Double.Parse(TimeIntervalSec);
      _schedulerModel.Repetitions = Int32.Parse(Repetitions);
      _schedulerModel.ExperimentName = ExperimentName;

      foreach (DeviceSettingsViewModel deviceSettingsViewModels in DeviceSettingsViewModels)
        deviceSettingsViewModels.Save();

      // Nested view models are saved after the top-level fields, inside the same lock.
      foreach (SettingsViewModel settingsViewModel in Settings)
        settingsViewModel.Save();

      _schedulerModel.Unlock();
    }

    /// <summary>
    /// Cancel all changes in acquisition settings view model and nested view models.
    /// </summary>
    public void Cancel()
    {
      _schedulerModel.Lock();

      // Assigning through the setters raises Dirty once per field.
      TimeIntervalMin = _schedulerModel.TimeIntervalMin.ToString();
      TimeIntervalSec = _schedulerModel.TimeIntervalSec.ToString();
      Repetitions = _schedulerModel.Repetitions.ToString();
      ExperimentName = _schedulerModel.ExperimentName;

      foreach (DeviceSettingsViewModel deviceSettingsViewModels in DeviceSettingsViewModels)
        deviceSettingsViewModels.Cancel();

      foreach (SettingsViewModel settingsViewModel in Settings)
        settingsViewModel.Cancel();

      _schedulerModel.Unlock();
    }

    #region Validation

    private string ValidateTimeIntervalMin()
    {
      // Number.Validate checks the minutes text first; only if it passes are both fields parsed
      // for the combined interval check.
      string result = Number.Validate(TimeIntervalMin, "min", 0, 0, 600, false);
      if (result != null)
        return result;

      double timeIntervalSec;
      if (!Double.TryParse(TimeIntervalSec, out timeIntervalSec))
        return "Value can not be validated, interval in seconds is not valid.";

      int timeIntervalMin;
      if (!Int32.TryParse(TimeIntervalMin, out timeIntervalMin))
        return "Value can not be validated, interval in minutes is not valid.";

      // Zero minutes needs at least 0.1 s: minutes 0 with seconds 0.05 fails, minutes 0 with
      // seconds 0.1 passes, and minutes 1 with seconds 0 passes.
      if ((timeIntervalMin <= 0) && (timeIntervalSec < 0.1))
        return "Interval can not be shorter than 0.1s.";

      return null;
    }

    private string ValidateTimeIntervalSec()
    {
      string result = Number.Validate(TimeIntervalSec, "s", 1, 0, 60, false);
      if (result != null)
        return result;

      int timeIntervalMin;
      if (!Int32.TryParse(TimeIntervalMin, out timeIntervalMin))
        return "Value can not be validated, interval in minutes is not valid.";

      double timeIntervalSec;
      if (!Double.TryParse(TimeIntervalSec, out timeIntervalSec))
        return "Value can not be validated, interval in seconds is not valid.";

      if ((timeIntervalMin <= 0) && (timeIntervalSec < 0.1))
        return "Interval can not be shorter than 0.1s.";

      return null;
    }

    private string ValidateRepetitions()
    {
      string result = Number.Validate(Repetitions, "", 0, 1, 9999, false);
      if (result != null)
        return result;

      return null;
    }

    private string ValidateExperimentName()
    {
      if (string.IsNullOrWhiteSpace(ExperimentName))
        return "Experiment name can not be empty.";

      if (!Validation.IsValidFileName(ExperimentName))
        return "Experiment name can not contain characters not allowed in file names.";

      // Underscores are rejected on top of invalid file-name characters, so "Run_1" fails here
      // while "Run 1" passes this check.
      if (ExperimentName.Contains("_"))
        return "Experiment name can not contain '_' character.";

      return null;
    }

    private string ValidateSettings()
    {
      // Only the first settings entry that has errors is reported.
      foreach (SettingsViewModel item in Settings)
        if (item.HasErrors)
          return "The setting " + item.Name + " has errors.";

      return null;
    }

    private string ValidateDeviceSettings()
    {
      foreach (DeviceSettingsViewModel item in DeviceSettingsViewModels)
        if (item.HasErrors)
          return "Errors for device setting " + item.Name + ".";

      return null;
    }

    #endregion


    public event EventHandler Dirty;
    /// <summary>
    /// Raised for local field edits and also forwarded from every nested view model's Dirty event.
    /// </summary>
    private void OnDirty()
    {
      Dirty?.Invoke(this, new EventArgs());
    }

    private void ViewModel_Dirty(object sender, EventArgs e)
    {
      OnDirty();
    }

    private void SettableDeviceViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
      // Re-validates the aggregate property so the parent's error state follows each child's
      // HasErrors.
      ValidateProperty(nameof(DeviceSettingsViewModels));
    }

    private void SettingsViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
      ValidateProperty(nameof(Settings));
    }
  }
}
