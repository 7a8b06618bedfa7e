using Newtonsoft.Json;

using MicroscopeCommon;


namespace SchedulerBasic.Mvvm
{
  /// <summary>
  /// Photomanipulation settings saved with the schedule; IlluminationInternal defaults to true.
  /// </summary>
  public class PhotomanipulationSettingsModel : ObjectLock
  {
    public bool IlluminationInternal { get; set; } = true;


    /// <summary>
    /// Constructor for serialization
    /// </summary>
    [JsonConstructor]
    public PhotomanipulationSettingsModel()
    {
      // Name always starts as "Photomanipulation"; JSON then overwrites it.
      Name = "Photomanipulation";
    }


    /// <summary>
    /// Photomanipulation name
    /// </summary>
    [JsonRequired]
    public string Name { get; set; }

    /// <summary>
    /// Photomanipulation illumination device state setting
    /// </summary>
    public string IlluminationSetting { get; set; }

    /// <summary>
    /// Photomanipulation illumination filter device state setting
    /// </summary>
    public string IlluminationFilterSetting { get; set; }

    /// <summary>
    /// External photomanipulation intensity
    /// </summary>
    public double IlluminationIntensityExternal { get; set; }


    /// <summary>
    /// Photomanipulation enable
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// CSV file path containing photomanipulation positions
    /// </summary>
    public string Positions { get; set; }

    /// <summary>
    /// Time point at which the photomanipulation should be performed
    /// </summary>
    public int TimePoint { get; set; }


    /// <summary>
    /// Creates a clone of photomanipulation settings model.
    /// </summary>
    /// <returns>new instance of photomanipulation settings model</returns>
    public PhotomanipulationSettingsModel Clone()
    {
      Lock();

      PhotomanipulationSettingsModel photomanipulationModel = new PhotomanipulationSettingsModel();
      photomanipulationModel.Name = Name;
      photomanipulationModel.Enabled = Enabled;
      photomanipulationModel.IlluminationInternal = IlluminationInternal;
      photomanipulationModel.IlluminationSetting = IlluminationSetting;
      photomanipulationModel.IlluminationFilterSetting = IlluminationFilterSetting;
      photomanipulationModel.IlluminationIntensityExternal = IlluminationIntensityExternal;
      photomanipulationModel.Positions = Positions;
      photomanipulationModel.TimePoint = TimePoint;

      Unlock();

      return photomanipulationModel;
    }

    /// <summary>
    /// Resets photomanipulation setings model.
    /// </summary>
    /// <param name="index">index of this scheduling model</param>
    public void Reset(int index)
    {
      // The index argument is not used; the name is always reset to the fixed default.
      Lock();

      Name = "Photomanipulation";
      Enabled = false;
      IlluminationInternal = true;
      IlluminationSetting = null;
      IlluminationFilterSetting = null;
      IlluminationIntensityExternal = 0;
      Positions = null;
      TimePoint = 0;

      Unlock();
    }

    /// <summary>
    /// Replaces all changeable parameters of photomanipulation model by copying
    /// from the given one.
    /// </summary>
    /// <param name="photomanipulationModel">photomanipulation model to be copied from</param>
    public void CopyFrom(PhotomanipulationSettingsModel photomanipulationModel)
    {
      // Locks are taken on this object first and the source second, and released in reverse order.
      Lock();
      photomanipulationModel.Lock();

      Name = photomanipulationModel.Name;
      Enabled = photomanipulationModel.Enabled;
      IlluminationInternal = photomanipulationModel.IlluminationInternal;
      IlluminationSetting = photomanipulationModel.IlluminationSetting;
      IlluminationFilterSetting = photomanipulationModel.IlluminationFilterSetting;
      IlluminationIntensityExternal = photomanipulationModel.IlluminationIntensityExternal;
      Positions = photomanipulationModel.Positions;
      TimePoint = photomanipulationModel.TimePoint;

      photomanipulationModel.Unlock();
      Unlock();
    }
  }
}
