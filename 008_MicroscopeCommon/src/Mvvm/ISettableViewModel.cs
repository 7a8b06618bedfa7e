namespace MicroscopeCommon.Mvvm
{
    /// <summary>
    /// Marks the view model of a settable device, whose presets can be chosen for a scheduler channel.
    /// </summary>
    public interface ISettableViewModel
    {
    }
}
