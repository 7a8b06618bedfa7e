/*
 * Asks for one set of offsets; OffsetsInternal defaults to true, which selects the internal set.
 */
using MicroscopeCommon.Commands;

namespace DevicePhotomanipulation.Commands
{
    public class OffsetsBaseGetCommand : CommandGeneric
    {
        public bool OffsetsInternal = true;
    }
}
