/*
 * Checks the program's wiring without hardware or a window. LoadDeviceList reads the device list
 * embedded in the loader's assembly, and one test resolves every type name in that list by
 * reflection. Another test copies the shipped settings into a fresh folder and builds, connects
 * and loads each configured device the way the loader does, then stops every thread it started.
 * The last two tests cover the scheduler's copying of settings between device entries, and its
 * conversion of the supported Nth-time-point values to and from their labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MicroscopeCommon.Utilities;
using MicroscopeControl.Loader;
using MicroscopeControl.Settings;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;
using Newtonsoft.Json.Linq;
using SchedulerBasic.Mvvm;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device list the loader resolves, the settings MicroscopeControl ships, and the
    /// scheduler's rules that need no window.
    /// </summary>
    public class MicroscopeProgramTests
    {
        private static DeviceList LoadDeviceList()
        {
            var assembly = typeof(DeviceList).Assembly;
            // The list is a manifest resource of the assembly that defines DeviceList, so no file
            // beside the program is read.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream("MicroscopeControl.Loader.DeviceList.json")))
            {
                return Json.LoadFromJsonString<DeviceList>(reader.ReadToEnd());
            }
        }

        [Fact]
        public void DeviceListResolvesEveryDriverDeviceAndViewModel()
        {
            DeviceList list = LoadDeviceList();
            foreach (string driver in list.Drivers.Values)
            {
                // Type.GetType returns null for a name it can not resolve, and the next assert
                // reports that name as its message.
                Type type = Type.GetType(driver);
                Assert.True(type != null, driver);
                Assert.True(typeof(IDeviceDriver).IsAssignableFrom(type), driver);
                // Drivers need a constructor taking two strings, the folder and the file name,
                // matching how they are built further down.
                Assert.NotNull(type.GetConstructor(new[] { typeof(string), typeof(string) }));
            }
            foreach (var device in list.Devices)
            {
                Type type = Type.GetType(device.Value);
                Assert.True(type != null, device.Value);
                Assert.True(typeof(IDevice).IsAssignableFrom(type), device.Value);
                // GetConstructors returns only public constructors, and Single throws unless there
                // is exactly one. Its first three parameters are the name and the two folders, and
                // the fourth must accept the driver.
                var parameters = type.GetConstructors().Single().GetParameters();
                Assert.Equal(new[] { typeof(string), typeof(string), typeof(string) }, parameters.Take(3).Select(p => p.ParameterType));
                Assert.True(typeof(IDeviceDriver).IsAssignableFrom(parameters[3].ParameterType));

                // The view model is looked up under the device's key and takes the device.
                Type viewModel = Type.GetType(list.ViewModels[device.Key]);
                Assert.True(viewModel != null, list.ViewModels[device.Key]);
                // The view model's only constructor takes exactly one parameter, of the device's
                // own type.
                Assert.Equal(type, viewModel.GetConstructors().Single().GetParameters().Single().ParameterType);
            }
            Assert.Equal(5, list.Panels.Count);
            Assert.Single(list.Windows);
        }

        [Fact]
        public void ShippedSettingsLoadEveryDevice()
        {
            string settings = TestFolder.Create();
            // The shipped Settings folder in the test output is copied into a fresh folder, so the
            // devices work on copies.
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                // Removing the shipped root and the leading separator leaves a relative path. For
                // example, …/Settings/Microscope/MicroscopeDevices.json becomes
                // Microscope/MicroscopeDevices.json.
                string target = Path.Combine(settings, file.Substring(shipped.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string microscope = Path.Combine(settings, "Microscope");
            string drivers = Path.Combine(settings, "Drivers");
            string user = Path.Combine(settings, "User");

            var devicesSettings = Json.LoadFromJsonFile<List<MicroscopeDeviceSettings>>(microscope, "MicroscopeDevices.json");
            Assert.NotNull(Json.LoadFromJsonFile<MicroscopeSettings>(microscope, "MicroscopeSettings.json"));
            // The shipped script table must be empty.
            Assert.Empty(Json.LoadFromJsonFile<Dictionary<Version, List<Tuple<string, string, string>>>>(microscope, "PyMCSScripts.json"));
            // The scheduler's photomanipulation needs these three filter wheels.
            Assert.Subset(new HashSet<string>(devicesSettings.Select(d => d.DeviceName)), new HashSet<string> { "ILFW", "EMFW1", "EMFW2" });

            DeviceList list = LoadDeviceList();
            var devices = new List<IDevice>();
            try
            {
                foreach (var deviceSettings in devicesSettings)
                {
                    Assert.Null(deviceSettings.Error());
                    // Every device needs an image file named after it in the microscope folder.
                    Assert.True(File.Exists(Path.Combine(microscope, deviceSettings.DeviceName + "_Image.png")));
                    Assert.True(deviceSettings.PanelType == null || list.Panels.ContainsKey(deviceSettings.PanelType));
                    Assert.True(deviceSettings.WindowType == null || list.Windows.ContainsKey(deviceSettings.WindowType));

                    // Built as DeviceLoader builds it.
                    string driverType = (string)JObject.Parse(File.ReadAllText(Path.Combine(drivers, deviceSettings.DeviceName + "_Driver.json")))["DriverType"];
                    // A null DriverType yields a null driver, which is passed to the device
                    // constructor as it is.
                    object driver = driverType == null ? null : Activator.CreateInstance(Type.GetType(list.Drivers[driverType]), drivers, deviceSettings.DeviceName + "_Driver.json");
                    var device = (IDevice)Activator.CreateInstance(Type.GetType(list.Devices[deviceSettings.DeviceType]), deviceSettings.DeviceName, microscope, user, driver);
                    // The device is added before its thread starts, so the finally block stops it
                    // even when a later assert fails.
                    devices.Add(device);
                    device.StartDeviceThread();
                    Assert.Null(device.Connect().CommandError);
                    Assert.Null(device.LoadUserSettings(user));
                    Assert.Equal(DeviceStatus.Ready, device.DeviceState.Status);
                }

                // The scheduler's photomanipulation sets both emission wheels to this preset.
                foreach (var wheel in devices.Where(d => d.Name == "EMFW1" || d.Name == "EMFW2"))
                {
                    // The cast requires each emission wheel to be settable, and Set requires it to
                    // know the Photomanipulation preset.
                    Assert.Null(((ISettableDevice)wheel).Set("Photomanipulation").CommandError);
                }
            }
            finally
            {
                devices.ForEach(d => d.TerminateDeviceThread());
            }
            // Every entry in MicroscopeDevices.json produced a device.
            Assert.Equal(devicesSettings.Count, devices.Count);
        }

        [Fact]
        public void DeviceSettingsCopyOnlyBetweenEntriesOfOneDevice()
        {
            var target = new DeviceSettingsModel("EMFW1", "Emission 1");
            var source = new DeviceSettingsModel("EMFW2", "Emission 2") { Settings = "GFP" };
            // Entries of different devices are refused with ArgumentException, and the target
            // keeps its null settings.
            Assert.Throws<ArgumentException>(() => target.CopyFrom(source));
            Assert.Null(target.Settings);
            // The refused copy left neither model locked.
            Assert.True(Task.Run(() => { target.Lock(); source.Lock(); source.Unlock(); target.Unlock(); }).Wait(1000));

            // A source for the same device is accepted, and its preset is copied.
            target.CopyFrom(new DeviceSettingsModel("EMFW1", "Emission 1") { Settings = "RFP" });
            Assert.Equal("RFP", target.Settings);
        }

        [Fact]
        public void NthTimePointConvertsSupportedValuesOnly()
        {
            // 1 has its own label; the other values get ordinal suffixes such as 2nd, 3rd and
            // 12th.
            Assert.Equal("Time point", 1.NthTimePointToString());
            Assert.Equal("2nd time point", 2.NthTimePointToString());
            Assert.Equal("3rd time point", 3.NthTimePointToString());
            Assert.Equal("12th time point", 12.NthTimePointToString());
            Assert.Equal(24, NthTimePointUtils.NthTimePointToInt("24th time point"));
            // The labels map back to exactly these ten supported values, in this order.
            Assert.Equal(new[] { 1, 2, 3, 4, 6, 8, 10, 12, 18, 24 }, NthTimePointUtils.NthTimePointStringValues.Select(NthTimePointUtils.NthTimePointToInt));

            // An unsupported value such as 5 throws in both directions.
            Assert.Throws<ArgumentException>(() => 5.NthTimePointToString());
            Assert.Throws<ArgumentException>(() => NthTimePointUtils.NthTimePointToInt("5th time point"));
        }
    }
}
