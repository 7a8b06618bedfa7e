/*
 * Base model for one named settings entry. Only Name is serialized, and it is marked JsonRequired,
 * so JSON without it fails to deserialize. Its setter is internal, so renames go through the
 * owning collection, while PreviousName, Modified and the collection link are runtime-only.
 */
using Newtonsoft.Json;

namespace MicroscopeCommon.Mvvm
{
    public class DeviceSettingsModel : ObjectLock, IModified
    {
        private string name;

        private bool modified;

        public DeviceSettingsModel(string name)
        {
            this.name = name;
            modified = false;
        }

        [JsonRequired]
        public string Name
        {
            get => name;
            internal set => name = value;
        }

        [JsonIgnore]
        public string PreviousName { get; internal set; }

        [JsonIgnore]
        public bool Modified { get => modified; set => modified = value; }

        /// <summary>
        /// Typed as IModified, so the model sees its owning collection only through that interface.
        /// </summary>
        [JsonIgnore]
        public IModified SettingsCollection { get; set; }

        [JsonIgnore]
        public virtual bool ShowIcon => false;

        public override string ToString()
        {
            return Name;
        }
    }
}
