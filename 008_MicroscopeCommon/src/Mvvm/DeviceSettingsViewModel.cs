/*
 * An editable buffer over one settings model. Name edits a local copy and sets Dirty. Save
 * validates the copy through the collection's ValidateRename and renames the model only when it
 * differs, while Cancel restores the model's name. Both finish by clearing Dirty and Modified.
 * Validation functions are registered with the commands they affect: Name with SaveCommand, and
 * Dirty with both SaveCommand and CancelCommand.
 */
using System.Collections.Generic;
using MicroscopeCommon.Utilities;

namespace MicroscopeCommon.Mvvm
{
    public class DeviceSettingsViewModel<T> : ViewModelBase
        where T : DeviceSettingsModel
    {
        private T deviceSettingsModel;

        private DeviceSettingsCollection<T> deviceSettingsModelCollection;

        private string name;

        private bool modified;

        private bool dirty;

        public DeviceSettingsViewModel(T deviceSettingsModel, DeviceSettingsCollection<T> deviceSettingsModelCollection)
        {
            // A model outside the collection throws ArgumentException, since Save renames through
            // this collection.
            if (!deviceSettingsModelCollection.Contains(deviceSettingsModel))
            {
                throw new System.ArgumentException("Object deviceSettingsModel is not in deviceSettingsModelCollection!");
            }

            this.deviceSettingsModel = deviceSettingsModel;
            this.deviceSettingsModelCollection = deviceSettingsModelCollection;
            name = deviceSettingsModel.Name;
            // Opening an editor resets the model's Modified flag, so edits are counted from here.
            deviceSettingsModel.Modified = false;
            modified = false;
            dirty = false;

            // commands
            SaveCommand = new ViewModelCommand(Save);
            CancelCommand = new ViewModelCommand(Cancel);

            // properties
            RegisterProperty(nameof(Name), ValidateName, new List<ViewModelCommand>() { SaveCommand });
            // ValidateDirty reports an error while nothing has changed, tying SaveCommand and
            // CancelCommand to whether the buffer is dirty.
            RegisterProperty(nameof(Dirty), ValidateDirty, new List<ViewModelCommand>() { SaveCommand, CancelCommand });
        }

        // properties
        public string Name
        {
            get => name;
            set
            {
                SetProperty(nameof(Name), ref name, value);
                // Any assignment marks the buffer dirty, even one that leaves the text the same.
                Dirty = true;
            }
        }

        public bool Dirty
        {
            get => dirty;
            set
            {
                if (dirty != value)
                {
                    SetProperty(nameof(Dirty), ref dirty, value);
                }
            }
        }

        public bool Modified
        {
            get => modified;
            set
            {
                if (modified != value)
                {
                    SetProperty(nameof(Modified), ref modified, value);
                }
            }
        }

        // commands
        public ViewModelCommand SaveCommand { get; }

        public ViewModelCommand CancelCommand { get; }

        public virtual void Save()
        {
            string error = ValidateName();
            // On an invalid name, ValidateProperty is called for Name and the method returns,
            // leaving Dirty and Modified set.
            if (error != null)
            {
                ValidateProperty(nameof(Name));
                return;
            }

            if (deviceSettingsModel.Name != name)
            {
                deviceSettingsModelCollection.Rename(deviceSettingsModel, name);
            }

            deviceSettingsModel.Modified = false;
            Modified = false;
            Dirty = false;
        }

        public virtual void Cancel()
        {
            // Setting Name marks the buffer dirty again, so the Dirty = false below must come
            // after it.
            Name = deviceSettingsModel.Name;

            deviceSettingsModel.Modified = false;
            Modified = false;
            Dirty = false;
        }

        public void ResetCollection()
        {
            deviceSettingsModelCollection.ResetCollection();
        }

        // validationFunctions
        private string ValidateName()
        {
            return deviceSettingsModelCollection.ValidateRename(deviceSettingsModel, Name);
        }

        private string ValidateDirty()
        {
            if (Dirty)
            {
                return null;
            }
            else
            {
                return "Not dirty!";
            }
        }

        // virtual functions to be used in derivative classes
        public virtual void Update() { }
    }
}
