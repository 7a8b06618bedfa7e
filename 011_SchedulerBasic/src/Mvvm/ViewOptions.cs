using MicroscopeCommon.Mvvm;

namespace SchedulerBasic.Mvvm
{
    /// <summary>Different view options</summary>
    public enum ViewOptions
    {
        /// <summary>Display only view of camera one</summary>
        View1,
        /// <summary>Display only view of camera two</summary>
        View2,
        /// <summary>Display views of camera one and two</summary>
        View1and2
    }
}
