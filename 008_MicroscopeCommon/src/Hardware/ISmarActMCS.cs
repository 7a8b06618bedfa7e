/*
 * Declares operations for a positioning controller with numbered axes, covering connecting,
 * moving, setting speed and reading positions, and enumerates its error kinds.
 */
namespace MicroscopeCommon.Hardware
{
    public interface ISmarActMCS
    {
        string MovePositionAbosulte(int position, int axis);

        string MoveAngleAbosulte(int position, int axis);

        string SetSpeed(int speed, int axis);

        string GetPosition(out int a0, out int a1, out int a2);

        string Connect(bool findRef, string warningMessage, bool[] reverseRefDirection, int holdTime0, int holdTime1,
            int holdTime2, string referenceOrder);

        void Disconnect();

    }

    /// <summary>
    /// None is 0, so default(SmarActError) means no error.
    /// </summary>
    public enum SmarActError
    {
        None = 0,
        TimeOutError,
        WaitingError,
        MoveError
    }

}
