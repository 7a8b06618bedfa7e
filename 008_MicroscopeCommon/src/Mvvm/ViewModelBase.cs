using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace MicroscopeCommon.Mvvm
{
    /// <summary>
    /// Base for view models whose properties are checked by validation functions that return null
    /// when valid or an error message otherwise. Each property holds at most one error, and
    /// commands are switched on or off from those errors.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {



        /// <summary>
        /// Keyed by property name. A name can be registered only once because Dictionary.Add throws
        /// on a duplicate key.
        /// </summary>
        private Dictionary<string, PropertyValidationInfo> _validatedProperties = new Dictionary<string, PropertyValidationInfo>();
        /// <summary>
        /// Reverse map listing, for each command, every property that named it. A command is
        /// re-enabled only when all of these are valid.
        /// </summary>
        private Dictionary<ViewModelCommand, List<string>> _dependentProperties = new Dictionary<ViewModelCommand, List<string>>();

        /// <summary>
        /// Registers a property without any commands and linked properties
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="valicationFunction"></param>
        protected void RegisterProperty(string propertyName, Func<string> valicationFunction)
        {
            var cl = new List<ViewModelCommand>();
            var pl = new List<string>();
            RegisterProperty(propertyName, valicationFunction, cl, pl);
        }


        /// <summary>
        /// Registers a property with commands but without linked properties
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="valicationFunction"></param>
        /// <param name="dependentCommands"></param>
        protected void RegisterProperty(string propertyName, Func<string> valicationFunction, List<ViewModelCommand> dependentCommands)
        {
            var pl = new List<string>();
            RegisterProperty(propertyName, valicationFunction, dependentCommands, pl);
        }

        /// <summary>
        /// Registers a property with linked properties but without any commands
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="valicationFunction"></param>
        /// <param name="linkedProperties"></param>
        protected void RegisterProperty(string propertyName, Func<string> valicationFunction, List<string> linkedProperties)
        {
            var cl = new List<ViewModelCommand>();
            RegisterProperty(propertyName, valicationFunction, cl, linkedProperties);
        }


        /// <summary>
        /// Registers a property with commands and linked properties
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="valicationFunction"></param>
        /// <param name="dependentCommands"></param>
        /// <param name="linkedProperties"></param>
        protected void RegisterProperty(string propertyName, Func<string> valicationFunction, List<ViewModelCommand> dependentCommands, List<string> linkedProperties)
        {
            PropertyValidationInfo Info = new PropertyValidationInfo(valicationFunction, dependentCommands, linkedProperties);
            _validatedProperties.Add(propertyName, Info);

            // add dependent commands to the _dependentProperties dictionary
            foreach (var command in dependentCommands)
            {
                if (_dependentProperties.ContainsKey(command))
                    _dependentProperties[command].Add(propertyName);
                else
                    _dependentProperties.Add(command, new List<string> { propertyName });
            }
            // Validates at once so the stored error matches the initial value. Commands are
            // touched only if this result differs from the stored error.
            ValidateProperty(propertyName);
        }


        /// <summary>
        /// Sets the property pointed to by storageVariable to the value setValue and raises the NotifyPropertyChanged event
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyName"></param>
        /// <param name="storageVariable"></param>
        /// <param name="setValue"></param>
        protected void SetProperty<T>(string propertyName, ref T storageVariable, T setValue)
        {
            // There is no equality check, so every set raises PropertyChanged and reruns
            // validation, even when the value is unchanged.
            storageVariable = setValue;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Same as the overload above, with the property name taken from the caller.
        /// </summary>
        protected void SetProperty<T>(ref T storageVariable, T setValue, [CallerMemberName] string propertyName = null)
        {
            SetProperty(propertyName, ref storageVariable, setValue);
        }

        /// <summary>
        /// Triggers the validation of the specified property
        /// </summary>
        /// <param name="propertyName"></param>
        protected void ValidateProperty(string propertyName)
        {
            // check if property is in validatedPropeties dictionary
            if (_validatedProperties.ContainsKey(propertyName))
            {
                string error;

                // Only properties whose error actually changed update commands. Otherwise a
                // command keeps its state, so it stays enabled from construction until a listed
                // property first reports an error.
                var propertiesWithChangedErrors = new List<string>();

                // validate the property itself
                var lastError = _validatedProperties[propertyName].CurrentError;
                // Without a validation function the result is null, so the property counts as
                // valid.
                error = _validatedProperties[propertyName].ValicationFunction?.Invoke();
                // Strings compare by value, so the same message again raises no ErrorsChanged and
                // leaves commands alone.
                if (lastError != error)
                {
                    _validatedProperties[propertyName].CurrentError = error;
                    OnErrorsChanged(propertyName);
                    propertiesWithChangedErrors.Add(propertyName);

                }

                // validate all linked properties
                foreach (string linkedProperty in _validatedProperties[propertyName].LinkedProperties)
                {
                    // Only one level deep: a linked property's own linked properties are not
                    // revalidated, and it gets no PropertyChanged. Linked names that were never
                    // registered are skipped.
                    if (_validatedProperties.ContainsKey(linkedProperty))
                    {
                        // validate property
                        lastError = _validatedProperties[linkedProperty].CurrentError;
                        error = _validatedProperties[linkedProperty].ValicationFunction?.Invoke();
                        if (lastError != error)
                        {
                            _validatedProperties[linkedProperty].CurrentError = error;
                            OnErrorsChanged(linkedProperty);
                            propertiesWithChangedErrors.Add(linkedProperty);
                        }
                    }
                }

                // check all dependent commands of the properties with changed errors
                foreach (string propertyWithChangedError in propertiesWithChangedErrors)
                {
                    // A new error disables every command listing this property without checking
                    // the others. Clearing an error re-enables a command only if all its
                    // properties are valid.
                    if (_validatedProperties[propertyWithChangedError].CurrentError == null)
                    {
                        // there is no error
                        // loop trough all Dependent Commands
                        foreach (ViewModelCommand command in _validatedProperties[propertyWithChangedError].DependentCommands)
                        {
                            // Every name in the command's list was registered, so the lookups
                            // below cannot miss.
                            bool newEnable = true;

                            // the command has to be enabled, so look if there is any dependent property with an error
                            // if there is any -> command has to be disabled
                            foreach (string dependentProperty in _dependentProperties[command])
                                if (_validatedProperties[dependentProperty].CurrentError != null)
                                {
                                    newEnable = false;
                                    break;
                                }
                            command.Enable = newEnable;

                        }
                    }
                    else
                    {
                        // there is an error, so set all dependent commands from property to disabled
                        foreach (ViewModelCommand command in _validatedProperties[propertyWithChangedError].DependentCommands)
                            command.Enable = false;
                    }
                }
            }

        }

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Runs after listeners are notified, so bindings read the new value before errors and
            // commands update.
            ValidateProperty(propertyName);
        }
        #endregion

        #region ErrorsChanged
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            // Makes bindings re-read HasErrors. This also calls ValidateProperty("HasErrors"),
            // which does nothing unless a property of that name is registered.
            OnPropertyChanged("HasErrors");
        }


        /// <summary>
        /// returns errors for a given property
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public IEnumerable GetErrors(string propertyName)
        {
            var Result = new List<string>();
            // A null name asks for object-level errors, which are not kept, so an empty list is
            // returned. The result is never null.
            if (propertyName != null)
            {
                if (_validatedProperties.ContainsKey(propertyName) && _validatedProperties[propertyName].CurrentError != null)
                    Result.Add(_validatedProperties[propertyName].CurrentError);
            }
            return Result;

        }

        public bool HasErrors
        {
            get
            {

                // Computed on each read and not cached.
                foreach (PropertyValidationInfo Property in _validatedProperties.Values)
                {
                    if (Property.CurrentError != null)
                        return true;
                }

                return false;
            }

        }
        #endregion
    }
}
