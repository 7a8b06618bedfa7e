/*
 * Response that returns a list of OffsetsBase entries on success. On failure it carries only an
 * error message, and the list stays null.
 */
using MicroscopeCommon.Commands;
using Newtonsoft.Json;
using DeviceIlluminationModule.Devices;
using System.Collections.Generic;

namespace DeviceIlluminationModule.Commands
{
    public class OffsetsBaseGetResponse : ResponseGeneric
    {
        public OffsetsBaseGetResponse(List<OffsetsBase> offsetsBase) : base((string)null)
        {
            OffsetsBase = offsetsBase;
        }
        public OffsetsBaseGetResponse(string errorMessage) : base(errorMessage)
        {}
        public List<OffsetsBase> OffsetsBase { get; set; }
    }
}
