using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using MicroscopeCommon;


// this file contains classes related to acquisition scheduling


namespace SchedulerBasic.Mvvm
{
  /// <summary>
  /// Channel acquisition settings, saved as JSON; Clone, Reset and CopyFrom hold the object lock
  /// while reading or writing fields.
  /// </summary>
  public class ChannelModel : ObjectLock
  {
    /// <summary>
    /// Constructor for deserialization
    /// </summary>
    /// <param name="name">acquisition name</param>
    [JsonConstructor]
    public ChannelModel(string name)
    {
      // The name is required because it is a JSON required field and identifies the channel.
      if ((name == null) || (name == ""))
        throw new ArgumentException("Argument can not be null or empty.", "name");

      // store settings
      Name = name;
      Enabled = false;
      AcquireNthTimePoint = 1;
      Color = DeviceCamera.ImageData.ImageColor.None;
      DeviceSettings = new List<DeviceSettingsModel>();
      IlluminationSetting = null;
      ExposureSetting = null;
      Camera = 0;
    }

    /// <summary>
    /// Default constructor
    /// </summary>
    /// <param name="index">index used for the default channel name</param>
    /// <param name="deviceNames">list of device names</param>
    /// <param name="labels">list of device labels</param>
    public ChannelModel(int index, List<string> deviceNames, List<string> labels)
    {
      // store settings
      Name = GetDefaultName(index);
      Enabled = false;
      AcquireNthTimePoint = 1;
      Color = DeviceCamera.ImageData.ImageColor.None;
      DeviceSettings = new List<DeviceSettingsModel>();
      // The labels list must be at least as long as deviceNames, otherwise the index goes out of
      // range.
      for (int i = 0; i < deviceNames.Count; i++)
        DeviceSettings.Add(new DeviceSettingsModel(deviceNames[i], labels[i]));
      IlluminationSetting = null;
      ExposureSetting = null;
      Camera = 0;
    }


    //
    // public properties
    //

    #region Name property

    [JsonRequired]
    public string Name { get; set; }

    #endregion

    #region Enabled property

    [JsonRequired]
    public bool Enabled { get; set; }

    #endregion

    #region AcquireNthTimePoint property

    public int AcquireNthTimePoint { get; set; }

    #endregion

    #region Color property

    [JsonRequired]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public DeviceCamera.ImageData.ImageColor Color { get; set; }

    #endregion

    #region DeviceSettings property

    [JsonRequired]
    public List<DeviceSettingsModel> DeviceSettings { get; set; }

    #endregion

    #region IlluminationSetting property

    public string IlluminationSetting { get; set; }

    #endregion

    #region ExposureSetting property

    public string ExposureSetting { get; set; }

    #endregion

    #region Camera property

    public int Camera { get; set; }

    #endregion


    /// <summary>
    /// Creates a clone of channel acquisition model.
    /// </summary>
    /// <returns>new instance of channel acquisition model</returns>
    public ChannelModel Clone()
    {
      Lock();

      // The clone gets new device settings entries instead of sharing the originals.
      ChannelModel channelModel = new ChannelModel(Name);
      channelModel.Enabled = Enabled;
      channelModel.AcquireNthTimePoint = AcquireNthTimePoint;
      channelModel.Color = Color;
      foreach (DeviceSettingsModel deviceSettings in DeviceSettings)
        channelModel.DeviceSettings.Add(deviceSettings.Clone());
      channelModel.IlluminationSetting = IlluminationSetting;
      channelModel.ExposureSetting = ExposureSetting;
      channelModel.Camera = Camera;

      Unlock();

      return channelModel;
    }

    /// <summary>
    /// Resets channel acquisition model.
    /// </summary>
    /// <param name="index">index of this scheduling model</param>
    public void Reset(int index)
    {
      Lock();

      Name = GetDefaultName(index);
      Enabled = false;
      AcquireNthTimePoint = 1;
      Color = DeviceCamera.ImageData.ImageColor.None;
      // Device entries are kept and only their settings are cleared, so the list of devices stays
      // the same.
      foreach (DeviceSettingsModel item in DeviceSettings)
        item.Reset();
      IlluminationSetting = null;
      ExposureSetting = null;
      Camera = 0;

      Unlock();
    }

    /// <summary>
    /// Replaces all changeable parameters of channel acquisition model by copying
    /// from the given one.
    /// </summary>
    /// <param name="channelModel">channel acquisition model to be copied from</param>
    public void CopyFrom(ChannelModel channelModel)
    {
      // This object's lock is taken first and the source's second; copying a model into itself
      // takes the same lock twice.
      Lock();
      channelModel.Lock();

      Name = channelModel.Name;
      Enabled = channelModel.Enabled;
      AcquireNthTimePoint = channelModel.AcquireNthTimePoint;
      Color = channelModel.Color;
      // overwrite only devices which are available in both channel acquisition models
      foreach (DeviceSettingsModel item in this.DeviceSettings)
      {
        DeviceSettingsModel foundDevice = channelModel.DeviceSettings.Find(x => x.Name == item.Name);
        if (foundDevice != null)
          item.CopyFrom(foundDevice);
        else
          item.Reset();
      }
      IlluminationSetting = channelModel.IlluminationSetting;
      ExposureSetting = channelModel.ExposureSetting;
      Camera = channelModel.Camera;

      channelModel.Unlock();
      Unlock();
    }


    private string GetDefaultName(int index)
    {
      return "Channel " + index;
    }
  }
}
