/*
 * Provides change notification and per-property validation for view models, and enables or
 * disables commands from the validation results. Derived classes register each property once with
 * a function returning an error message, or null when valid, plus optional commands that need it
 * valid and linked properties whose validity depends on it. SetProperty raises PropertyChanged and
 * then revalidates the property and its linked properties; only properties whose error text
 * changed raise ErrorsChanged and have their commands re-evaluated. GetErrors and HasErrors read
 * the stored errors and never run validation themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace EnvironmentControl
{
    public class ViewModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// Maps each registered property name to its validation function, current error, dependent
        /// commands and linked names; a null current error means the property is valid.
        /// </summary>
        private Dictionary<string, PropertyValidationInfo> validatedProperties = new Dictionary<string, PropertyValidationInfo>();

        /// <summary>
        /// Reverse index from each command to every property registered with it, used to enable a
        /// command only when all of those properties are valid.
        /// </summary>
        private Dictionary<ViewModelCommand, List<string>> dependentProperties = new Dictionary<ViewModelCommand, List<string>>();

        /// <summary>
        /// The shorter overloads pass empty lists so that all registration goes through the full
        /// overload.
        /// </summary>
        protected void RegisterProperty(string propertyName, Func<string> valicationFunction)
        {
            var dependentCommands = new List<ViewModelCommand>();
            var linkedProperties = new List<string>();
            RegisterProperty(propertyName, valicationFunction, dependentCommands, linkedProperties);
        }

        protected void RegisterProperty(string propertyName, Func<string> valicationFunction, List<ViewModelCommand> dependentCommands)
        {
            var linkedProperties = new List<string>();
            RegisterProperty(propertyName, valicationFunction, dependentCommands, linkedProperties);
        }

        protected void RegisterProperty(string propertyName, Func<string> valicationFunction, List<string> linkedProperties)
        {
            var dependentCommands = new List<ViewModelCommand>();
            RegisterProperty(propertyName, valicationFunction, dependentCommands, linkedProperties);
        }

        protected void RegisterProperty(string propertyName, Func<string> valicationFunction, List<ViewModelCommand> dependentCommands, List<string> linkedProperties)
        {
            var propertyValidationInfo = new PropertyValidationInfo(valicationFunction, dependentCommands, linkedProperties);
            // Dictionary.Add throws if the same property name is registered twice.
            validatedProperties.Add(propertyName, propertyValidationInfo);

            foreach (var dependentCommand in dependentCommands)
            {
                if (dependentProperties.ContainsKey(dependentCommand))
                {
                    dependentProperties[dependentCommand].Add(propertyName);
                }
                else
                {
                    dependentProperties.Add(dependentCommand, new List<string>() { propertyName });
                }
            }
        }

        /// <summary>
        /// No equality check is made, so PropertyChanged and validation run even when the value is
        /// unchanged; the field is written first so listeners read the new value.
        /// </summary>
        protected void SetProperty<T>(string propertyName, ref T storageVariable, T setValue)
        {
            storageVariable = setValue;
            OnPropertyChanged(propertyName);
            ValidateProperty(propertyName);
        }

        protected void ValidateProperty(string propertyName)
        {
            // Properties that were never registered are ignored, so SetProperty also works for
            // properties without validation.
            if (validatedProperties.ContainsKey(propertyName))
            {
                string newErrorMessage;
                var changedPropertyNames = new List<string>();

                // Check the property itself
                var oldErrorMessage = validatedProperties[propertyName].CurrentError;
                newErrorMessage = validatedProperties[propertyName].ValicationFunction();
                // Comparing old and new text keeps ErrorsChanged and command updates from firing
                // when nothing changed, for example when a valid property goes from null to null
                // again.
                if (oldErrorMessage != newErrorMessage)
                {
                    validatedProperties[propertyName].CurrentError = newErrorMessage;
                    OnErrorsChanged(propertyName);
                    changedPropertyNames.Add(propertyName);
                }

                // Now the other linked properties
                foreach (var linkedPropertyName in validatedProperties[propertyName].LinkedProperties)
                {
                    // Linked properties are revalidated only one level deep, with their own linked
                    // properties left alone; linked names that were never registered are skipped.
                    if (validatedProperties.ContainsKey(linkedPropertyName))
                    {
                        oldErrorMessage = validatedProperties[linkedPropertyName].CurrentError;
                        newErrorMessage = validatedProperties[linkedPropertyName].ValicationFunction();
                        if (oldErrorMessage != newErrorMessage)
                        {
                            validatedProperties[linkedPropertyName].CurrentError = newErrorMessage;
                            OnErrorsChanged(linkedPropertyName);
                            changedPropertyNames.Add(linkedPropertyName);
                        }
                    }
                }

                // Check if dependent commands shall be enabled or disabled after the update
                foreach (var changedPropertyName in changedPropertyNames)
                {
                    // Example: a command registered with properties A and B; A turns valid while B
                    // still has an error, so the loop below finds B and keeps the command
                    // disabled; once B turns valid too, the command is enabled.
                    if (validatedProperties[changedPropertyName].CurrentError == null)
                    {
                        // Set the commands enable flag depending on whether all dependent properties of the command are valid
                        foreach (var dependentCommand in validatedProperties[changedPropertyName].DependentCommands)
                        {
                            var enable = true;
                            // This lookup succeeds because registration added every dependent
                            // command to dependentProperties.
                            foreach (var dependentProperty in dependentProperties[dependentCommand])
                            {
                                if (validatedProperties[dependentProperty].CurrentError != null)
                                {
                                    enable = false;
                                    break;
                                }
                            }
                            dependentCommand.Enable = enable;
                        }
                    }
                    else
                    {
                        // Disable the dependent commands
                        foreach (var dependentCommand in validatedProperties[changedPropertyName].DependentCommands)
                        {
                            // One invalid property is enough to disable each command that depends
                            // on it, so no other property needs checking.
                            dependentCommand.Enable = false;
                        }
                    }
                }
            }
        }

        #region INotifyPropertyChanged events

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region INotifyDataErrorInfo events

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        #endregion

        #region INotifyDataErrorInfo - Validation

        public IEnumerable GetErrors(string propertyName)
        {
            var error = new List<string>();
            // A null name, which asks for whole-object errors, and unregistered names yield an
            // empty list; a registered property yields at most its one current message.
            if (propertyName != null)
            {
                if (validatedProperties.ContainsKey(propertyName))
                {
                    if (validatedProperties[propertyName].CurrentError != null)
                    {
                        error.Add(validatedProperties[propertyName].CurrentError);
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Computed from the stored errors on each read without running any validation function, so
        /// it reflects the results of the last ValidateProperty calls.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                var hasError = false;
                foreach (var p in validatedProperties.Values)
                {
                    if (p.CurrentError != null)
                    {
                        hasError = true;
                        break;
                    }
                }
                return hasError;
            }
        }

        #endregion INotifyDataErrorInfo - Validation
    }
}
