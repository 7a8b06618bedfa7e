/*
 * Builds one device from its settings. A JSON table embedded in the assembly maps type names to
 * class names, and the driver type is read from the device's own driver settings file. Every name
 * is checked against the table before anything is created. The driver, device, view model and
 * optional panel or window are then instantiated by reflection in that order, each receiving the
 * object created before it. The first failure returns an error message and leaves the out value
 * null; success returns null with all parts packed into DeviceComponents.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeCommon.Windows;
using MicroscopeControl.Settings;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;
using Newtonsoft.Json;

namespace MicroscopeControl.Loader
{

    public static class DeviceLoader
    {
        #region public methods

        public static string TryLoadDevice(string microscopeDirectory, string driversDirectory, string userDirectory, MicroscopeDeviceSettings deviceSettings, out DeviceComponents loadedDeviceComponents)
        {
            var thisAssembly = Assembly.GetExecutingAssembly(); // C# saeves the embedded resources as: "NameSpace" + "." + "Path" + "Name".
            string resourceName = "MicroscopeControl.Loader.DeviceList.json";

            string deviceListString;
            // The table is read and parsed again on each call rather than cached.
            using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream(resourceName)))
                deviceListString = reader.ReadToEnd();
            DeviceList deviceList = Json.LoadFromJsonString<DeviceList>(deviceListString);


            loadedDeviceComponents = null; // empty initalization in case of reading error
            
            string errorString;
            // The driver settings file is named after the device; for example, a device named
            // Stage uses Stage_Driver.json in the drivers directory.
            string driverFilePath = Path.Combine(driversDirectory, deviceSettings.DeviceName + "_Driver.json");

            string DRIVER_TYPE_PROPERTY_NAME = "DriverType";
            // A DriverType of JSON null gives driverType null with no error, so the driver table
            // check and driver creation below are skipped and the device is built without a
            // driver.
            string driverType = GetProperty(DRIVER_TYPE_PROPERTY_NAME, driverFilePath, out errorString);
            if (errorString != null)
                return "Can not load the driver of '" + deviceSettings.DeviceLabel + "' device. Driver settings file '" + driverFilePath + "' " + errorString + ".";

            // DeviceType must name both a device class and a view model class, because both are
            // created unconditionally below.
            if (!deviceList.Devices.ContainsKey(deviceSettings.DeviceType) || !deviceList.ViewModels.ContainsKey(deviceSettings.DeviceType))
                return "Device type '" + deviceSettings.DeviceType + "' does not exits.";

            if (driverType != null && !deviceList.Drivers.ContainsKey(driverType))
                return "Device driver type '" + driverType + "' does not exits.";

            if (deviceSettings.PanelType != null && !deviceList.Panels.ContainsKey(deviceSettings.PanelType))
                return "Device panel type '" + deviceSettings.PanelType + "' does not exits.";

            if (deviceSettings.WindowType != null && !deviceList.Windows.ContainsKey(deviceSettings.WindowType))
                return "Device window type '" + deviceSettings.WindowType + "' does not exits.";


            // create driver instance
            IDeviceDriver driver = null;
            if (driverType != null)
            {
                // The driver constructor receives the drivers directory and its settings file
                // name, so it can read its own settings.
                errorString = TryCreateClassInstance<IDeviceDriver>(deviceList.Drivers[driverType], out driver, driversDirectory, deviceSettings.DeviceName + "_Driver.json");
                if (errorString != null)
                    return "Can not load the driver '" + driverType + "'. " + errorString;
            }


            // create device instance
            IDevice device;
            // The device constructor receives its name, both directories and the driver, which is
            // null when DriverType is null.
            errorString = TryCreateClassInstance<IDevice>(deviceList.Devices[deviceSettings.DeviceType], out device, deviceSettings.DeviceName, microscopeDirectory, userDirectory, driver);
            if (errorString != null)
                return errorString;


            // create device view model instance
            DeviceViewModel viewModel;
            // The view model class is looked up by DeviceType, checked above against ViewModels.
            errorString = TryCreateClassInstance<DeviceViewModel>(deviceList.ViewModels[deviceSettings.DeviceType], out viewModel, device);
            if (errorString != null)
                return "Loading of internal device components failed. " + errorString;


            // create device panel instance 
            UserControl panel = null;
            if (deviceSettings.PanelType != null)
            {
                // Panel and window both get the view model plus the path of an image named after
                // the device in the microscope directory.
                errorString = TryCreateUIClassInstance<UserControl>(deviceList.Panels[deviceSettings.PanelType], out panel, viewModel, Path.Combine(microscopeDirectory, deviceSettings.DeviceName + "_Image.png"));
                if (errorString != null)
                    return "Can not load the device panel '" + deviceSettings.PanelType + "'. " + errorString;
            }

            // create device panel window
            DeviceWindow window = null;
            if (deviceSettings.WindowType != null)
            {
                errorString = TryCreateUIClassInstance<DeviceWindow>(deviceList.Windows[deviceSettings.WindowType], out window, viewModel, Path.Combine(microscopeDirectory, deviceSettings.DeviceName + "_Image.png"));
                if (errorString != null)
                {
                    loadedDeviceComponents = null;
                    return "Can not load the device window  '" + deviceSettings.WindowType + "'. " + errorString;
                }
            }


            loadedDeviceComponents = new DeviceComponents(deviceSettings.DeviceName, 
                                                          deviceSettings.DeviceType, 
                                                          deviceSettings.DeviceLabel, 
                                                          deviceSettings.Column,
                                                          deviceSettings.Tab,
                                                          device, viewModel, panel, window);
            return null;
        }



        #endregion

        #region private methods

        /// <summary>
        /// Resolves className with Type.GetType and calls the constructor matching args. Failures
        /// become a message with classInstance null; exception types other than the three caught
        /// here propagate to the caller.
        /// </summary>
        private static string TryCreateClassInstance<T>(string className, out T classInstance, params object[] args) where T : class
        {
            // Type.GetType returns null rather than throwing when the name cannot be resolved.
            Type theType = Type.GetType(className);
            if (theType == null)
            {
                classInstance = null;
                return "Can not find the specified class type.";
            }

            try
            {
                // A class without a matching constructor, or of another type, is reported like an
                // exception thrown inside the constructor.
                classInstance = (T)Activator.CreateInstance(theType, args);
            }
            catch (TargetInvocationException e)
            {
                classInstance = null;
                // The inner exception is the one thrown by the constructor itself, so its message
                // is reported instead of the wrapper's.
                return e.InnerException.Message;
            }
            catch (Exception e) when (e is MissingMethodException || e is InvalidCastException)
            {
                classInstance = null;
                return e.Message;
            }

            return null;
        }

        // UI components have to be created/instantiated on a separated thread.
        //  It required to use Dispatcher from an System.Windows.Application class (it contains that thread).
        //  (not from an application start thread).
        private static string TryCreateUIClassInstance<T>(string componentType, out T classInstance, params object[] args) where T : class
        {
            // Dispatcher.Invoke runs the lambda synchronously on the UI thread and returns its
            // value. Out parameters cannot be used inside a lambda, so the error and the instance
            // travel back together in a tuple.
            var resultTuple = System.Windows.Application.Current.Dispatcher.Invoke(() =>
           {
               T instance;
               System.Tuple<string, T> t = new System.Tuple<string, T>(TryCreateClassInstance<T>(componentType, out instance, args), instance);
               return t;

           });

            classInstance = resultTuple.Item2;
            return resultTuple.Item1;
        }


        #region GetProperty()
        // extract value of the specified property from JSON file.
        // if the property does not exists or valuse can't be read error is set and null value is be returned. 
        private static string GetProperty(string propertyName, string jsonFilePath, out string error)
        {
            // Starting with no error means that a found property, including one whose value is
            // JSON null, returns without setting it.
            error = null;
            string content;
            
            try
            {
                content = File.ReadAllText(jsonFilePath);
            }
            catch
            {
                error = "can not be read";
                return null;
            }

            // Every token is scanned at any nesting depth, and the first property with the given
            // name whose value is a string or null wins; for example {"DriverType":"Sim"} returns
            // "Sim". A match holding a number or object is skipped.
            JsonTextReader reader = new JsonTextReader(new StringReader(content));
            while (reader.Read())
            {
                // The extra Read inside the condition advances to the value token before its type
                // is checked.
                if (reader.Value != null && reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == propertyName && reader.Read())
                    if (reader.TokenType == JsonToken.String || reader.TokenType == JsonToken.Null)
                        return (string)reader.Value;
            }

            // Reached when the token stream ends without a match, which includes an empty file.
            error = "does not contain '" + propertyName + "' field";
            return null;
        }
        #endregion

        #endregion
    }
}
