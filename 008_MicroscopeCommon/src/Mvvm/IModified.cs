namespace MicroscopeCommon.Mvvm
{
    /// <summary>
    /// An object whose changes are flagged so that views polling it can refresh.
    /// </summary>
    public interface IModified
    {
        bool Modified { get; set; }
    }
}
