/*
 * Keeps device settings models in an observable list, in step with a dictionary keyed by name and
 * a parallel observable list of names in the same order. Each public mutator runs its private
 * worker directly when on the WPF dispatcher thread, and otherwise through a blocking
 * Dispatcher.Invoke. Every worker holds objectLock and changes the three structures together,
 * calling the base list methods so the public overloads are not re-entered. Sorting and ordering
 * suppress per-move notifications and raise one Reset at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using MicroscopeCommon.Utilities;

namespace MicroscopeCommon.Mvvm
{
    public class DeviceSettingsCollection<T> : ObservableCollection<T>, IModified
        where T : DeviceSettingsModel
    {
        /// <summary>
        /// A Monitor lock, so it is re-entrant. Methods holding it can call GetItem and
        /// ContainsName, which take it again, on the same thread.
        /// </summary>
        private object objectLock = new object();

        /// <summary>
        /// The name index used for uniqueness and lookup; it does not keep any order, so order
        /// lives in the list and in namesCollection.
        /// </summary>
        private Dictionary<string, T> deviceSettingsDictionary;

        /// <summary>
        /// Base text for generated names; GetUniqueName appends a space and a number to it.
        /// </summary>
        private string namePrefix;

        private ObservableCollection<string> namesCollection;

        /// <summary>
        /// While true, OnCollectionChanged drops this collection's notifications. The separate
        /// namesCollection still raises its own.
        /// </summary>
        private bool disableCollectionChanged;

        public DeviceSettingsCollection(string namePrefix)
        {
            deviceSettingsDictionary = new Dictionary<string, T>();
            namesCollection = new ObservableCollection<string>();
            this.namePrefix = namePrefix;
        }

        /// <summary>
        /// Collection of names can be passed to UI controls and used for example
        /// in comboboxes popup lists. Names in the collection are the same as in
        /// the settings collection.
        /// </summary>
        public ObservableCollection<string> NamesCollection => namesCollection;

        /// <summary>
        /// Not set anywhere in this class except cleared by ResetCollection.
        /// DeviceColumnViewModel.Update polls it to decide whether to raise a Reset.
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Null throws ArgumentNullException; an unknown name returns null rather than throwing.
        /// </summary>
        public T GetItem(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            lock (objectLock)
            {
                if (deviceSettingsDictionary.ContainsKey(name))
                {
                    return deviceSettingsDictionary[name];
                }

                return null;
            }
        }

        public T Create()
        {
            // Needs a running WPF Application, since it reads Application.Current. When called off
            // the UI thread, Invoke blocks until the item has been created there and returns it.
            if(Application.Current.Dispatcher.CheckAccess())
            {
                return CreateItem();
            }

            return Application.Current.Dispatcher.Invoke(CreateItem);
        }

        private T CreateItem()
        {
            lock (objectLock)
            {
                // create new item and add it to the collection
                T deviceSettingsModel = CreateDeviceSettingsModel(GetUniqueName());
                // Links the new model back to this collection before it is published through the
                // Add notification.
                deviceSettingsModel.SettingsCollection = this;

                // Inherited Add method from Collection - do not use Add!
                // Calling Add method here would cause deadlock since AddItem function
                // would be called twice.
                base.Add(deviceSettingsModel);

                namesCollection.Add(deviceSettingsModel.Name);
                deviceSettingsDictionary.Add(deviceSettingsModel.Name, deviceSettingsModel);

                return deviceSettingsModel;
            }
        }

        private T CreateDeviceSettingsModel(string name)
        {
            // T must have a public constructor taking just the name string.
            return (T)Activator.CreateInstance(typeof(T), new object[] { name });
        }

        /// <summary>
        /// Returns false without changing anything when an item with the same name is already
        /// present.
        /// </summary>
        public bool Add(T item)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                return AddItem(item);
            }
       
            return Application.Current.Dispatcher.Invoke(() =>
            {
                return AddItem(item);
            });
        }

        private bool AddItem(T item)
        {
            lock (objectLock)
            {
                if (deviceSettingsDictionary.ContainsKey(item.Name))
                {
                    return false;
                }

                // Set only after the duplicate check, so a rejected item keeps its previous
                // collection link.
                item.SettingsCollection = this;

                // Inherited Add method from Collection - do not use Add!
                // Calling Add method here would cause deadlock since AddItem function
                // would be called twice.
                base.Add(item);

                namesCollection.Add(item.Name);
                deviceSettingsDictionary.Add(item.Name, item);

                return true;
            }
        }

        /// <summary>
        /// An item that is not a member is ignored silently.
        /// </summary>
        public void Remove(T item)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                RemoveItem(item);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                RemoveItem(item);
            });
        }

        /// <summary>
        /// An unknown name is ignored silently.
        /// </summary>
        public void Remove(string name)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                RemoveItem(name);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                RemoveItem(name);
            });
        }

        private void RemoveItem(T item)
        {
            lock (objectLock)
            {
                // Contains uses the item's equality; the name list and dictionary are then cleaned
                // up by the item's current name.
                if (Contains(item))
                {
                    // Inherited Remove method from Collection - do not use Remove!
                    // Calling Remove method here would cause deadlock since RemoveItem function
                    // would be called twice.
                    base.Remove(item);

                    namesCollection.Remove(item.Name);
                    deviceSettingsDictionary.Remove(item.Name);
                }
            }
        }

        private void RemoveItem(string name)
        {
            lock (objectLock)
            {
                if (deviceSettingsDictionary.ContainsKey(name))
                {
                    base.Remove(deviceSettingsDictionary[name]);
                    namesCollection.Remove(name);
                    deviceSettingsDictionary.Remove(name);
                }
            }
        }

        /// <summary>
        /// Returns true when the name is unchanged or the rename succeeded, and false when another
        /// item already uses the name.
        /// </summary>
        public bool Rename(T item, string name)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                return RenameItem(item, name);
            }

            return Application.Current.Dispatcher.Invoke(() =>
            {
                return RenameItem(item, name);
            });
        }

        public bool Rename(string oldName, string newName)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                return RenameItem(oldName, newName);
            }

            return Application.Current.Dispatcher.Invoke(() =>
            {
                return RenameItem(oldName, newName);
            });
        }

        private bool RenameItem(T item, string name)
        {
            lock (objectLock)
            {
                if (item.Name == name)
                {
                    return true;
                }

                // Only uniqueness is checked here; the emptiness, length and character rules in
                // ValidateRename are left to callers.
                if (ContainsName(name))
                {
                    return false;
                }

                // The name is replaced in place, so namesCollection keeps the item's position.
                namesCollection[namesCollection.IndexOf(item.Name)] = name;
                deviceSettingsDictionary.Remove(item.Name);

                // PreviousName is set only while the Reset below is being raised, so handlers can
                // match the renamed item by its old name. It is cleared again afterwards.
                item.PreviousName = item.Name;
                item.Name = name;

                deviceSettingsDictionary.Add(item.Name, item);

                // Replace Reset event in order to update all view models linked to renamed item
                // without this, renamed items are automatically deleted and added to the collection again
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

                item.PreviousName = null;
            }
            return true;
        }

        /// <summary>
        /// Looks the item up by its old name. It returns false if that name is missing or the new
        /// one is taken, and true for an unchanged name even if it does not exist.
        /// </summary>
        private bool RenameItem(string oldName, string newName)
        {
            lock (objectLock)
            {
                if (oldName == newName)
                {
                    return true;
                }

                if (ContainsName(oldName) && !ContainsName(newName))
                {
                    return RenameItem(deviceSettingsDictionary[oldName], newName);
                }

                return false;
            }
        }

        // Returns null if everything is ok, otherwise returns error message
        public string ValidateRename(T deviceSettingsModel, string newName)
        {
            lock (objectLock)
            {
                if (newName != deviceSettingsModel.Name)
                {
                    if (string.IsNullOrEmpty(newName))
                    {
                        return "Name can not be empty.";
                    }

                    if (newName.Length > 30)
                    {
                        return "Name must be shorter or equal to 30 characters.";
                    }

                    if (deviceSettingsDictionary.ContainsKey(newName))
                    {
                        return "Name must be unique.";
                    }

                    if (!Validation.IsValidFileName(newName))
                    {
                        return "Name can not contain characters not allowed in file names.";
                    }

                    if (newName.Contains("_"))
                    {
                        return "Name can not contain '_' character.";
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Moves the same positions in both the item list and the name list, so the two stay
        /// aligned.
        /// </summary>
        public void Move(int oldIndex, int newIndex)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                MoveItem(oldIndex, newIndex);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                MoveItem(oldIndex, newIndex);
            });
        }

        private void MoveItem(int oldIndex, int newIndex)
        {
            lock (objectLock)
            {
                // Inherited Move method from Collection - do not use Move!
                // Calling Move method here would cause deadlock since MoveItem function
                // would be called twice.
                base.Move(oldIndex, newIndex);
                namesCollection.Move(oldIndex, newIndex);
            }
        }

        public void Sort(Func<T, double> keySelector)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                SortItems(keySelector);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                SortItems(keySelector);
            });
        }

        /// <summary>
        /// Worked example: items A, B and C with keys 3, 1 and 2 sort to B, C, A. B moves from 1 to
        /// 0, giving B, A, C; then C moves from 2 to 1, giving B, C, A; then A moves from 2 to 2.
        /// Each step fixes one more leading position.
        /// </summary>
        private void SortItems(Func<T, double> keySelector)
        {
            lock (objectLock)
            {
                // OrderBy is a stable sort, so items with equal keys keep their current relative
                // order.
                var sortedItems = this.OrderBy(keySelector).ToList();

                // disable collection changed until finished
                disableCollectionChanged = true;

                foreach (var item in sortedItems)
                {
                    // Inherited Move method from Collection - do not use Move!
                    // Calling Move method here would cause deadlock since MoveItem function
                    // would be called twice.
                    int oldIndex = IndexOf(item);
                    int newIndex = sortedItems.IndexOf(item);
                    base.Move(oldIndex, newIndex);
                    namesCollection.Move(oldIndex, newIndex);
                }

                disableCollectionChanged = false;

                // One Reset replaces the suppressed Move notifications so listeners rebuild once.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void Order(List<string> namesOrder)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                OrderItems(namesOrder);
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                OrderItems(namesOrder);
            });
        }

        /// <summary>
        /// Applies a saved order of names, such as one read from a settings file. If the count
        /// differs from Count or any name is unknown, nothing moves and nothing is reported.
        /// Example: items A, B, C with order C, A, B: C moves from 2 to 0, giving C, A, B, and the
        /// remaining moves are no-ops.
        /// </summary>
        private void OrderItems(List<string> namesOrder)
        {
            lock (objectLock)
            {
                // order settings according to settings file

                // if wrong items in settings file, do not proceed
                if (namesOrder.Count != Count)
                {
                    return;
                }

                // validate file
                for (int i = 0; i < namesOrder.Count; i++)
                {
                    if (GetItem(namesOrder[i]) == null)
                    {
                        return;
                    }
                }

                // disable collection changed until finished
                disableCollectionChanged = true;

                for (int i = 0; i < namesOrder.Count; i++)
                {
                    // Inherited Move method from Collection - do not use Move!
                    // Calling Move method here would cause deadlock since MoveItem function
                    // would be called twice.
                    int index = IndexOf(GetItem(namesOrder[i]));
                    base.Move(index, i);
                    NamesCollection.Move(index, i);
                }

                disableCollectionChanged = false;

                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Returns null when empty instead of throwing. As instance methods, First and Last take
        /// precedence over the LINQ extensions of the same name.
        /// </summary>
        public T First()
        {
            lock (objectLock)
            {
                if (Count > 0)
                {
                    return Items[0];
                }

                return null;
            }
        }

        public T Last()
        {
            lock (objectLock)
            {
                if (Count > 0)
                {
                    return Items[Count - 1];
                }

                return null;
            }
        }

        public bool ContainsName(string name)
        {
            lock (objectLock)
            {
                return deviceSettingsDictionary.ContainsKey(name);
            }
        }

        /// <summary>
        /// Tries suffixes 1, 2, 3 and so on and returns the first free one. With prefix "Preset"
        /// and existing "Preset 1" and "Preset 3", it returns "Preset 2".
        /// </summary>
        public string GetUniqueName()
        {
            lock (objectLock)
            {
                int i = 1;
                while (ContainsName(namePrefix + " " + i.ToString()))
                {
                    i++;
                }

                return namePrefix + " " + i.ToString();
            }
        }

        /// <summary>
        /// Runs on the calling thread without switching to the dispatcher. If the file can't be
        /// loaded, the current contents stay untouched.
        /// </summary>
        public void LoadItemsFromJsonFile(string fileName)
        {
            List<T> loadedSettings;
            if (Json.TryLoadFromJsonFile(fileName, out loadedSettings) == null)
            {
                lock (objectLock)
                {
                    // Clear raises a Reset, and each base.Add below raises its own Add
                    // notification.
                    Clear();
                    namesCollection.Clear();
                    deviceSettingsDictionary.Clear();

                    // When names repeat in the file, the first occurrence wins.
                    foreach (var settings in loadedSettings)
                    {
                        // skip settings with duplicate names
                        if (!deviceSettingsDictionary.ContainsKey(settings.Name))
                        {
                            settings.SettingsCollection = this;

                            // Inherited Add method from Collection - do not use Add!
                            // Calling Add method here would cause deadlock since AddItem function
                            // would be called twice.
                            base.Add(settings);

                            namesCollection.Add(settings.Name);
                            deviceSettingsDictionary.Add(settings.Name, settings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null on success, or why the file could not be written.
        /// </summary>
        public string SaveItemsToJsonFile(string fileName)
        {
            // Copies the items under the lock and writes the file outside it, so the lock is not
            // held during file I/O.
            var settingsList = new List<T>();
            lock (objectLock)
            {
                foreach (var item in Items)
                {
                    settingsList.Add(item);
                }
            }

            return Json.TrySaveToJsonFile(fileName, settingsList);
        }

        /// <summary>
        /// A snapshot in list order; later changes to the collection do not affect it.
        /// </summary>
        public List<String> GetSettingsNames()
        {
            lock (objectLock)
            {
                var names = new List<String>();
                foreach (DeviceSettingsModel model in this)
                {
                    names.Add(model.Name);
                }

                return names;
            }
        }

        /// <summary>
        /// Every notification this class raises passes through here and is dropped while
        /// disableCollectionChanged is set.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!disableCollectionChanged)
            {
                base.OnCollectionChanged(e);
            }
        }

        /// <summary>
        /// Clears Modified before raising the Reset. Calling the base method directly skips the
        /// disableCollectionChanged check.
        /// </summary>
        public void ResetCollection()
        {
            Modified = false;
            System.Threading.Thread.MemoryBarrier();

            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        // static
        public static DeviceSettingsCollection<T> LoadFromJsonFile(string fileName, string namePrefix)
        {
            // Goes through Add, so items with duplicate names after the first are skipped and each
            // insert is run on the dispatcher thread.
            var ret = new DeviceSettingsCollection<T>(namePrefix);
            foreach (var item in Json.LoadFromJsonFile<List<T>>(fileName))
            {
                ret.Add(item);
            }

            return ret;
        }

        // returns an error message or null if file is loaded
        public static string TryLoadFromJsonFile(string fileName, string namePrefix,
                                                out DeviceSettingsCollection<T> loadedCollection)
        {
            // On failure, the out collection is null and the error text is returned. On success,
            // duplicate names are dropped as in LoadFromJsonFile.
            var error = Json.TryLoadFromJsonFile(fileName, out List<T> settingsList);
            if (error != null)
            {
                loadedCollection = null;
                return error;
            }

            loadedCollection = new DeviceSettingsCollection<T>(namePrefix);
            foreach (var item in settingsList)
            {
                loadedCollection.Add(item);
            }

            return null;
        }
    }
}
