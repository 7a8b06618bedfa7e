/*
 * Settings with a single option, whose default is false.
 */
using System.ComponentModel;

namespace MicroscopeControl.Settings
{
    public class MicroscopeSettings
    {
        [DefaultValue(false)]
        public bool VerifyCameraImageReceived { get; set; }
    }
}
