/*
 * Builds the reply to a command: a success flag, an optional error message and an optional time
 * value. Each constructor derives Success from whether an error is present, and ToJsonString turns
 * the result into text.
 */
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json;

namespace MicroscopeCommon.Commands
{
    public class ResponseGeneric
    {
        /// <summary>
        /// A null message means success; any non-null message marks failure.
        /// </summary>
        public ResponseGeneric(string errorMessage = null)
        {
            if (errorMessage == null)
                this.Success = true;
            else
                this.Success = false;

            this.ErrorMessage = errorMessage;
            this.Time = null;
        }

        public ResponseGeneric(double? time)
        {
            this.Success = true;
            this.ErrorMessage = null;
            this.Time = time;
        }

        /// <summary>
        /// Time is copied from the device result whether or not it reports an error.
        /// </summary>
        public ResponseGeneric(DeviceResult result)
        {
            if (result.CommandError == null)
            {
                this.Success = true;
                this.ErrorMessage = null;
            }
            else
            {
                this.Success = false;
                this.ErrorMessage = result.CommandError;
            }

            this.Time = result.Time;
        }

        [JsonRequired]
        public bool Success { get; protected set; }
        public string ErrorMessage { get; protected set; }
        public double? Time { get; protected set; }

        /// <summary>
        /// Newtonsoft includes null properties by default, so a null ErrorMessage or Time still
        /// appears in the indented output.
        /// </summary>
        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
