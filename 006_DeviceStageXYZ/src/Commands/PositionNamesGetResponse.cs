/*
 * A response listing position names. The list constructor passes a null error message, and the
 * error constructor keeps the message and gives an empty list.
 */
using System.Collections.Generic;
using MicroscopeCommon.Commands;

namespace DeviceStageXYZ.Commands
{
    public class PositionNamesGetResponse : ResponseGeneric
    {
        public PositionNamesGetResponse(List<string> positions) : base((string)null)
        {
            this.Names = positions;
        }

        public PositionNamesGetResponse(string errorMessage) : base(errorMessage)
        {
            this.Names = new List<string>();
        }

        public List<string> Names { get; }
    }
}
