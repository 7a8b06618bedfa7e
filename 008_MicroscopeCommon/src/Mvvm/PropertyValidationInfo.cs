/*
 * Ties one property's validation function to the commands that depend on it and to linked property
 * names. It also holds the latest error text, which starts as null.
 */
using System.Collections.Generic;

namespace MicroscopeCommon.Mvvm
{
    class PropertyValidationInfo
    {
        public PropertyValidationInfo(System.Func<string> valicationFunction,
                                      List<ViewModelCommand> dependentCommands,
                                      List<string> linkedProperties)

        {
            ValicationFunction = valicationFunction;
            DependentCommands = dependentCommands;
            LinkedProperties = linkedProperties;

            CurrentError = null;
        }

        public System.Func<string> ValicationFunction { get; set; }

        public List<ViewModelCommand> DependentCommands { get; set; }

        public List<string> LinkedProperties { get; set; }

        public string CurrentError { get; set; }
    }
}
