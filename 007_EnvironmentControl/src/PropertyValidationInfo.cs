/*
 * Holds validation data for one property: a function returning an error text, the commands that
 * depend on the result, the names of linked properties, and the error from the last check, which
 * starts as null.
 */
using System;
using System.Collections.Generic;

namespace EnvironmentControl
{
    internal class PropertyValidationInfo
    {
        public PropertyValidationInfo(Func<string> valicationFunction, List<ViewModelCommand> dependentCommands, List<string> linkedProperties)
        {
            this.ValicationFunction = valicationFunction;
            this.DependentCommands = dependentCommands;
            this.LinkedProperties = linkedProperties;
            this.CurrentError = null;
        }

        public Func<string> ValicationFunction { get; set; }

        public List<ViewModelCommand> DependentCommands { get; set; }

        public List<string> LinkedProperties { get; set; }

        public string CurrentError { get;  set; }
    }
}
