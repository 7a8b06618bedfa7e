/*
 * Response for an X/Y offset query, built either from the two offsets or from an error message,
 * which leaves both offsets at 0.
 */
using MicroscopeCommon.Commands;


namespace DeviceCamera.Commands
{
    public class OffsetGetResponse : ResponseGeneric
    {
        /// <summary>
        /// Passing a null message to the base constructor marks this as the normal, non-error
        /// reply.
        /// </summary>
        public OffsetGetResponse(int offsetX, int offsetY) : base((string)null)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public OffsetGetResponse(string errorMessage) : base(errorMessage)
        {
            OffsetX = 0;
            OffsetY = 0;
        }

        public int OffsetX { get; }
        public int OffsetY { get; }
    }
}
