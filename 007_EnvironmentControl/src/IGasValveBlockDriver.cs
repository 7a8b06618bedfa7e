using System;

namespace EnvironmentControl
{
    /// <summary>
    /// A gas valve block driver as MainWindowViewModel uses it; flows are in hundredths of a
    /// percent.
    /// </summary>
    public interface IGasValveBlockDriver : IDisposable
    {
        bool Connected { get; }

        int? FlowCO2 { get; }

        int? FlowN2 { get; }

        bool? LidStatus { get; }

        void BeginConnect();

        void SetCO2Flow(double flow);

        void SetN2Flow(double flow);
    }
}
