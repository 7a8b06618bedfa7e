/*
 * Edits storage settings on local copies so that changes can be saved or dropped. The constructor
 * copies each model value into a field and registers the properties with a validator, the save
 * command and a list of related property names. Every setter marks the view model dirty. Save
 * writes the fields to the model before the base save, and Cancel reloads them from the model
 * through the setters before the base cancel. The validators read the fields, not the model, so
 * their checks see unsaved edits.
 */
using System.Collections.Generic;
using System.IO;
using DeviceCamera.Devices;
using MicroscopeCommon.Mvvm;

namespace DeviceCamera.Mvvm
{
    public class StorageSettingsViewModel : DeviceSettingsViewModel<StorageSettingsModel>
    {
        private readonly StorageSettingsModel storageSettingsModel;
        private string path;
        private string directory;
        private string file;
        private string format;
        private string compression;
        private bool project;
        private bool autosave;

        /// <summary>
        /// The fields hold the pending edits, while the model keeps the saved values until Save.
        /// </summary>
        public StorageSettingsViewModel(StorageSettingsModel storageSettingsModel, DeviceSettingsCollection<StorageSettingsModel> settings)
            : base(storageSettingsModel, settings)
        {
            this.storageSettingsModel = storageSettingsModel;
            path = storageSettingsModel.Path;
            directory = storageSettingsModel.Directory;
            this.file = storageSettingsModel.File;
            format = storageSettingsModel.Format;
            compression = storageSettingsModel.Compression;
            project = storageSettingsModel.Project;
            autosave = storageSettingsModel.Autosave;
            // Path stands alone. Autosave is not registered and has no validator.
            RegisterProperty(nameof(Path), ValidatePath, new List<ViewModelCommand> {SaveCommand});
            // The name lists tie Format, Directory, File and Compression to one another, and
            // Project to Format.
            RegisterProperty(nameof(Directory), ValidateDirectory, new List<ViewModelCommand> {SaveCommand},
                new List<string> {nameof(File), nameof(Format), nameof(Compression)});
            RegisterProperty(nameof(File), ValidateFile, new List<ViewModelCommand> {SaveCommand},
                new List<string> {nameof(Directory), nameof(Format), nameof(Compression)});
            RegisterProperty(nameof(Format), ValidateFormat, new List<ViewModelCommand> { SaveCommand },
                new List<string> { nameof(File), nameof(Directory), nameof(Compression) });
            RegisterProperty(nameof(Compression), ValidateCompression, new List<ViewModelCommand> { SaveCommand },
                new List<string> { nameof(File), nameof(Directory), nameof(Format) });
            RegisterProperty(nameof(Project), ValidateProject, new List<ViewModelCommand> { SaveCommand },
                new List<string> { nameof(Format) });
        }

        public string Path
        {
            get => path;
            // Dirty is set even when SetProperty sees an unchanged value.
            set { SetProperty(ref path, value); Dirty = true; }
        }

        public string Directory
        {
            get => directory;
            set { SetProperty(ref directory, value); Dirty = true; }
        }

        public string File
        {
            get => file;
            set { SetProperty(ref file, value); Dirty = true; }
        }

        public string Format
        {
            get => format;
            set
            {
                SetProperty(ref format, value); Dirty = true;
            }
        }

        public string Compression
        {
            get => compression;
            set { SetProperty(ref compression, value); Dirty = true; }
        }

        public bool Project
        {
            get => project;
            set
            {
                SetProperty(ref project, value); Dirty = true;
            }
        }

        public bool Autosave
        {
            get => autosave;
            set { SetProperty(ref autosave, value); Dirty = true; }
        }

        public override void Save()
        {
            // Only here do the edited fields reach the model, before base.Save runs.
            storageSettingsModel.Path = path;
            storageSettingsModel.Directory = directory;
            storageSettingsModel.File = file;
            storageSettingsModel.Format = format;
            storageSettingsModel.Compression = compression;
            storageSettingsModel.Project = project;
            storageSettingsModel.Autosave = autosave;
            base.Save();
        }

        public override void Cancel()
        {
            // Going through the setters raises change notifications so that bound controls revert.
            // The setters also set Dirty before base.Cancel runs.
            Path = storageSettingsModel.Path;
            Directory = storageSettingsModel.Directory;
            File = storageSettingsModel.File;
            Format = storageSettingsModel.Format;
            Compression = storageSettingsModel.Compression;
            Project = storageSettingsModel.Project;
            Autosave = storageSettingsModel.Autosave;
            base.Cancel();
        }

        private string ValidatePath()
        {
            // Fully qualified because the Directory property hides System.IO.Directory here. A
            // null or missing path fails, and a null return means valid.
            if (!System.IO.Directory.Exists(path))
            {
                return "Specified directory does not exist.";
            }
            return null;
        }

        private string ValidateDirectory()
        {
            // The argument order differs between the ImageSaver checks: format comes first, then
            // the checked value.
            return ImageSaver.ValidateDirectory(format, directory, file);
        }

        private string ValidateFile()
        {
            return ImageSaver.ValidateFile(format, file, directory);
        }

        private string ValidateFormat()
        {
            return ImageSaver.ValidateFormat(format);
        }

        private string ValidateCompression()
        {
            // The compression and project checks both depend on the chosen format.
            return ImageSaver.ValidateCompression(format, compression);
        }

        private string ValidateProject()
        {
            return ImageSaver.ValidateProject(format, project);
        }
    }
}
