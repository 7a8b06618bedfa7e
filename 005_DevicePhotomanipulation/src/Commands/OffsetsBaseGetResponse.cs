using MicroscopeCommon.Commands;
using DevicePhotomanipulation.Devices;

namespace DevicePhotomanipulation.Commands
{
    public class OffsetsBaseGetResponse : ResponseGeneric
    {
        /// <summary>
        /// A null message marks the response as a success that carries the offsets.
        /// </summary>
        public OffsetsBaseGetResponse(OffsetsBase offsetsBase) : base((string)null) //no error message, it is command response
        {
            OffsetsBase = offsetsBase;
        }

        /// <summary>
        /// Error response, with OffsetsBase left null.
        /// </summary>
        public OffsetsBaseGetResponse(string errorMessage) : base(errorMessage) //In this cas eresponse means error message.
        {
        }

        public OffsetsBase OffsetsBase { get; set; }
    }
}
