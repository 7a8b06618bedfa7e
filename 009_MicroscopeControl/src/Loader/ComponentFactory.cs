using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.ReflectionModel;
using System.Reflection;
using System.Windows;

namespace MicroscopeControl.Loader
{
    /// <summary>
    /// Creates microscope components based on what is found in the plugin directory.
    /// </summary>
    public class ComponentFactory
    {
        /// <summary>
        /// Keyed by the short type name only, so two plugin types with the same name in different
        /// namespaces cannot both be registered.
        /// </summary>
        private Dictionary<string, Type> components = new Dictionary<string, Type>();
        /// <summary>
        /// Registers the component types found in the DLLs in 'directory'.
        /// </summary>
        /// <param name="directory">Directory that contains microscope components</param>
        /// <remarks>Call this once after application startup to register components.</remarks>
        public void LoadComponents(string directory)
        {
            DirectoryCatalog catalog = new DirectoryCatalog(directory);
            // Each MEF part in the catalog is one exported type; the catalog only reads the DLLs
            // present in the directory when it is created.
            foreach (var part in catalog)
            {
                Type type = ReflectionModelServices.GetPartType(part).Value;
                // Dictionary.Add throws on a duplicate name, so calling this twice, or having two
                // parts with the same type name, stops loading with an ArgumentException.
                components.Add(type.Name, type);
            }
        }
        /// <summary>
        /// Attempts to create a new instance of a component with a given name and knows the component's expected type at compile time.
        /// </summary>
        /// <typeparam name="T">What the component's type should be.</typeparam>
        /// <param name="componentType">What should be called on to create the component instance.</param>
        /// <param name="component">The created instance, or null if there was an error.</param>
        /// <returns>Error that occurred, or null if there was no error.</returns>
        public string TryCreateComponent<T>(string componentType, out T component, params object[] args) where T : class
        {
            component = null;
            // Lookup is by exact, case-sensitive type name as registered, not by the requested T.
            if (!components.ContainsKey(componentType))
            {
                return "Component type " + componentType + " not found.";
            }
            try
            {
                // The args must match a public constructor of the registered type; a mismatch
                // throws MissingMethodException, which is reported by the general catch below.
                object newComponent = Activator.CreateInstance(components[componentType], args);
                component = newComponent as T;
                // A type that was created but does not derive from or implement T is reported as
                // an error, and the out value stays null.
                if (component == null) return "Component was loaded but is not the expected type.";
            }
            catch (TargetInvocationException innerException)
            {
                component = null;
                // Exceptions thrown inside the component's constructor arrive wrapped, so the
                // inner message is the one that describes the real failure.
                return innerException.InnerException.Message; //Remove TargetInvocationException
            }
            catch (Exception otherException)
            {
                component = null;
                return otherException.Message;
            }

            return null; //Success
        }
        /// <summary>
        /// Attempts to create a new instance of a component with a given name and knows the component's expected type at compile time.
        /// Creates the component using the application's dispatcher.
        /// </summary>
        /// <typeparam name="T">What the component's type should be.</typeparam>
        /// <param name="componentType">What should be called on to create the component instance.</param>
        /// <param name="component">The created instance, or null if there was an error.</param>
        /// <returns>Error that occurred, or null if there was no error.</returns>
        public string TryCreateUIComponent<T>(string componentType, out T component, params object[] args) where T : class
        {
            // Invoke blocks until the lambda has run on the UI thread, so WPF objects get that
            // thread's affinity; calling this from the UI thread runs the lambda directly.
            var tuple = System.Windows.Application.Current.Dispatcher.Invoke(
                () =>
                {
                    T guiComponent;
                    // Out parameters cannot be captured across the lambda, so the error and the
                    // instance are returned together as a tuple.
                    return new Tuple<string, T>(TryCreateComponent<T>(componentType, out guiComponent, args), guiComponent);
                }
            );
            component = tuple.Item2;
            return tuple.Item1;
        }
    }
}
