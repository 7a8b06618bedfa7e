/*
 * Backs one column of a settings editor. It holds a shared DeviceSettingsCollection, the selected
 * model, and a view model built for that selection. Commands create, delete, reorder, load and
 * save entries. Each selection change rebuilds the selected view model, and ValidateCommands then
 * works out from the selection's index which of delete, move up and move down are enabled. Loading
 * and saving go through WPF file dialogs and the collection's JSON methods, and Update is polled
 * to raise a Reset on the collection only when its Modified flag has been set.
 */
using System;
using Microsoft.Win32;

namespace MicroscopeCommon.Mvvm
{
    public class DeviceColumnViewModel<M, VM> : ViewModelBase
        where M : DeviceSettingsModel
        where VM : DeviceSettingsViewModel<M>
    {
        private M selectedSettingsModel;

        private VM selectedSettingsViewModel;

        private DeviceSettingsCollection<M> deviceSettingsCollection;

        public DeviceColumnViewModel(DeviceSettingsCollection<M> deviceSettingsModelCollection)
        {
            deviceSettingsCollection = deviceSettingsModelCollection;
            selectedSettingsModel = null;
            selectedSettingsViewModel = null;

            NewSettingsCommand = new ViewModelCommand(NewSettings);
            DeleteSettingsCommand = new ViewModelCommand(DeleteSettings);
            MoveSettingsUpCommand = new ViewModelCommand(MoveSettingsUp);
            MoveSettingsDownCommand = new ViewModelCommand(MoveSettingsDown);

            LoadSettingsCommand = new ViewModelCommand(LoadSettings);
            SaveSettingsCommand = new ViewModelCommand(SaveSettings);

            ValidateCommands();
        }

        // from models
        public DeviceSettingsCollection<M> DeviceSettingsCollection => deviceSettingsCollection;

        /// <summary>
        /// SelectedSettingsViewModel has no setter, so this is the only path that changes it and
        /// the two always change together. A null value clears both. A non-null value gets a fresh
        /// view model, built between the model's Lock and Unlock calls.
        /// </summary>
        public M SelectedSettingsModel
        {
            get => selectedSettingsModel;
            set
            {
                if (value == null)
                {
                    SetProperty(nameof(SelectedSettingsModel), ref selectedSettingsModel, null);
                    SetProperty(nameof(SelectedSettingsViewModel), ref selectedSettingsViewModel, null);
                }
                else
                {
                    SetProperty(nameof(SelectedSettingsModel), ref selectedSettingsModel, value);

                    value.Lock();
                    // The default CreateDeviceSettingsViewModel passes value and the collection to
                    // the view model's constructor. DeviceSettingsViewModel throws if value is not
                    // a member, so only entries already in the collection can be selected.
                    VM viewModel = CreateDeviceSettingsViewModel(value);
                    value.Unlock();

                    SetProperty(nameof(SelectedSettingsViewModel), ref selectedSettingsViewModel, viewModel);
                }

                // Runs on both branches so the enabled states follow the new selection, including
                // when it is cleared.
                ValidateCommands();
            }
        }

        public VM SelectedSettingsViewModel => selectedSettingsViewModel;

        // commands
        public ViewModelCommand NewSettingsCommand { get; }

        public ViewModelCommand DeleteSettingsCommand { get; }

        public ViewModelCommand MoveSettingsUpCommand { get; }

        public ViewModelCommand MoveSettingsDownCommand { get; }

        public ViewModelCommand LoadSettingsCommand { get; }

        public ViewModelCommand SaveSettingsCommand { get; }

        public void NewSettings()
        {
            // Create has already added the entry under the next free numbered name before
            // InitializeNewSettins sees it, so the entry is in the collection by the time it
            // becomes selected.
            SelectedSettingsModel = InitializeNewSettins(deviceSettingsCollection.Create());
        }

        /// <summary>
        /// Hook for subclasses to fill in a freshly created entry. The default returns it
        /// unchanged, and whatever is returned becomes the selection.
        /// </summary>
        protected virtual M InitializeNewSettins(M settings)
        {
            return settings;
        }

        /// <summary>
        /// With nothing selected this does nothing. After deleting, the item now at the same index
        /// is selected; if the last item was deleted, the new last item is selected. Deleting the
        /// only item clears the selection.
        /// </summary>
        public void DeleteSettings()
        {
            if (selectedSettingsModel != null)
            {
                // select settings next to deleted
                int index = DeviceSettingsCollection.IndexOf(selectedSettingsModel);
                DeviceSettingsCollection.Remove(selectedSettingsModel);

                if (DeviceSettingsCollection.Count > index)
                {
                    SelectedSettingsModel = DeviceSettingsCollection[index];
                }
                else if (DeviceSettingsCollection.Count > 0)
                {
                    // Last is the collection's own method, which returns null on an empty
                    // collection rather than throwing. The Count check above keeps the result
                    // non-null here.
                    SelectedSettingsModel = DeviceSettingsCollection.Last();
                }
                else
                {
                    SelectedSettingsModel = null;
                }
            }
        }

        public void MoveSettingsUp()
        {
            // With nothing selected, IndexOf gives -1, and with the first entry selected it gives
            // 0; in both cases the guard skips the move. The selection stays on the same object,
            // so only the command states need refreshing.
            int index = DeviceSettingsCollection.IndexOf(selectedSettingsModel);
            if (index > 0)
            {
                DeviceSettingsCollection.Move(index, index - 1);
                ValidateCommands();
            }
        }

        public void MoveSettingsDown()
        {
            int index = DeviceSettingsCollection.IndexOf(selectedSettingsModel);
            // Moves the selected entry one slot later; the last entry fails the guard and stays in
            // place.
            if (index < DeviceSettingsCollection.Count - 1)
            {
                DeviceSettingsCollection.Move(index, index + 1);
                ValidateCommands();
            }
        }

        public void LoadSettings()
        {
            var dialog = new OpenFileDialog
            {
                FileName = "settings.json",
                DefaultExt = ".json",
                Filter = "Json files (.json)|*.json"
            };

            if (dialog.ShowDialog() == true)
            {
                // Replaces the collection's whole contents. If the file can't be read, the
                // collection is left as it was and nothing is shown to the user.
                deviceSettingsCollection.LoadItemsFromJsonFile(dialog.FileName);
            }
        }

        public void SaveSettings()
        {
            var dialog = new SaveFileDialog
            {
                FileName = "settings.json",
                DefaultExt = ".json",
                Filter = "Json files (.json)|*.json"
            };

            if (dialog.ShowDialog() == true)
            {
                string error = deviceSettingsCollection.SaveItemsToJsonFile(dialog.FileName);
                // A non-null result is the reason the write failed, shown in an error box; null
                // means the file was written.
                if (error != null)
                {
                    System.Windows.MessageBox.Show(error, "Microscope Control Software", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Example with three entries: selecting index 0 enables delete and move down but not move
        /// up, and index 2 enables delete and move up but not move down. With no selection, or a
        /// selection no longer in the collection, the index stays -1 and all three are disabled.
        /// </summary>
        protected virtual void ValidateCommands()
        {
            int index = -1;
            if (selectedSettingsModel != null)
            {
                index = DeviceSettingsCollection.IndexOf(selectedSettingsModel);
            }

            if (index != -1)
            {
                DeleteSettingsCommand.Enable = true;
            }
            else
            {
                DeleteSettingsCommand.Enable = false;
            }

            if (index != -1 && index < DeviceSettingsCollection.Count - 1)
            {
                MoveSettingsDownCommand.Enable = true;
            }
            else
            {
                MoveSettingsDownCommand.Enable = false;
            }

            if (index > 0)
            {
                MoveSettingsUpCommand.Enable = true;
            }
            else
            {
                MoveSettingsUpCommand.Enable = false;
            }
        }

        // Virtual method which can be overriden if more than one ViewModel
        // is associated with one Model.
        protected virtual VM CreateDeviceSettingsViewModel(M model)
        {
            // Create VM object
            return (VM)Activator.CreateInstance(typeof(VM), model, deviceSettingsCollection);
        }

        /// <summary>
        /// Cheap to call repeatedly. It raises a Reset only when something has set Modified on the
        /// collection, and ResetCollection clears that flag again.
        /// </summary>
        public void Update()
        {
            if (DeviceSettingsCollection.Modified)
            {
                DeviceSettingsCollection.ResetCollection();
            }
        }
    }
}
