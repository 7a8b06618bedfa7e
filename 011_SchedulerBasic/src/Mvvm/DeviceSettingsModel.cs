using System;

using MicroscopeCommon;

using Newtonsoft.Json;


namespace SchedulerBasic.Mvvm
{
  /// <summary>
  /// Settings of one device stored by name; a null Settings means the device defaults.
  /// </summary>
  public class DeviceSettingsModel : ObjectLock
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">device name</param>
    /// <param name="label">device label</param>
    public DeviceSettingsModel(string name, string label)
    {
      if ((name == null) || (name == ""))
        throw new ArgumentException("Argument can not be null or empty.", "name");

      // store values
      Label = label;
      Name = name;
      Settings = null;
    }

    //
    // public properties
    //

    #region Label property

    [JsonIgnore]
    public string Label { get; }

    #endregion


    #region Name property

    [JsonRequired]
    public string Name { get; }

    #endregion

    #region Settings property

    public string Settings { get; set; }

    #endregion


    /// <summary>
    /// Creates a clone of device settings model.
    /// </summary>
    /// <returns>new instance of device settings model</returns>      
    public DeviceSettingsModel Clone()
    {
      Lock();

      DeviceSettingsModel deviceSettingsModel = new DeviceSettingsModel(Name, Label);
      deviceSettingsModel.Settings = Settings;

      Unlock();

      return deviceSettingsModel;
    }

    /// <summary>
    /// Replaces all settings in this model with the default ones.
    /// </summary>
    public void Reset()
    {
      Lock();

      Settings = null;

      Unlock();
    }

    /// <summary>
    /// Replaces all changeable parameters of device setting model by copying
    /// from the given one.
    /// </summary>
    /// <param name="deviceSettings">device settings model to be copied from</param>
    public void CopyFrom(DeviceSettingsModel deviceSettings)
    {
      // Settings may only be copied between entries for the same device; this check runs before
      // either lock is taken, so a throw leaves neither locked.
      if (Name != deviceSettings.Name)
        throw new ArgumentException("Can copy settings only from class with identical Name property", "deviceSettings");

      Lock();
      deviceSettings.Lock();

      Settings = deviceSettings.Settings;

      deviceSettings.Unlock();
      Unlock();
    }
  }
}
