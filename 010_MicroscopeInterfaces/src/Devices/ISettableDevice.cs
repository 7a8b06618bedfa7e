using System.Collections.ObjectModel;


namespace MicroscopeInterfaces.Devices
{
	/// <summary>
	///  Computer Controlled Microscope (CCM) is an instrument that is partially or fully controlled by a computer.
	///  With respect to the control software those instruments can be classified into devices and only settable devices.
	///  Devices are in essence instruments that have their own logical intelligence that allows them to be operate an a
	///  fairly automated fashion. The control software simply issues commends to them at proper intervals.
	///  Settable devices are instruments that have a significant logic intelligence. Those instruments are mostly speed
	///  limited or are low performance. Simultaneous operation of settable instruments would result in excessive overhead
	///  or contention for resources. They are operated iteratively to perform a pre-planned programmable sequence. 
	///  This interface is used by settable modules within Fusion, such as filters, dichroics, objective lenses and any other
	///  module created for the Fusion framework that has images settings associated with them. 
	/// </summary>
	public interface ISettableDevice
	{
		/// <summary>
		/// Contains a list of all user-modifiable settings that affect the stack image collection operation. 
		/// It is used to populate buttons in the GUI which allow them to be toggled. 
		/// These buttons are exclusive, meaning that only one can be enabled at a time.
		/// </summary>
		ObservableCollection<string> Settings { get; }

		/// <summary>
		/// Specifies at which stage in the sequential execution of the device image collection control logic the settings should be applied (changed) during a programmable experiment.
		/// </summary>
		SetMode SetMode { get; }

		/// <summary>
		/// The friendly name how the device will appear in the WellPlate tab.
		/// </summary>
		string SetLabel { get; }

		/// <summary>
		/// Reference to the position controller module to which the settings module should be linked when performing hardware automated three dimensional image stack collection during a programmable experiment.
		/// </summary>
		string SetLinkedDevice { get; }

		/// <summary>
		/// This function is used to switch between different settings within the set mode. If it was a filter setting, that would indicate 
		/// the device is being moved/rotated to the position of the filter in question. At microscope-interfaces level the system only 
		/// communicates over HTTP way, meaning that the string setting is a string deviation in micro-manager language (not yet defined for use of other microscopic
		/// applications though. Could be done through a dictionary for other types of MicroscopeInterfaces environments). 
		/// The string position is not yet implemented in the system, but is designed for usage of this extra operator. Might be useful in the future.
		/// </summary>
		/// <param name="settings">The string which indicates settings</param>
		/// <param name="position">The string which indicates position (not yes implemented) </param>
		/// <returns></returns>
		DeviceResult Set(string settings, string position = null);

		/// <summary>
		/// There are no descriptions used as of today 2017-05-19. This method was designed to provide experiment designers with a coherent workflow 
		/// when setting experimental system settings at the hardware level. Best usage would be able to info panel description (HTML) when making a selection
		/// in the "WelPlate" tab. Not yet implemented.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="description"></param>
		/// <returns></returns>
		string GetSettingsDescription(string settings, out string description);
	}

	/// <summary>
	/// Modes for when the SetMode in settable devices should be applied to the system.
	/// BeforePosition 	means that the setting 	should be applied before a position on 	the multiwell plate is visited
	/// BeforeSettings 	means that the setting 	should be applied before all settings have been visited	for the current position of the multiwell plate
	/// BeforeStack 	mans that the setting 	should be applied before a stack is 	imaged at a selected position on the multiwell plate
	/// </summary>
	public enum SetMode
	{
		/// <summary>
		/// Values are implicit, so BeforePosition is 0 and None is 3; reordering these changes any
		/// stored numeric values.
		/// </summary>
		BeforePosition,
		BeforeSettings,
		BeforeStack,
		/// <summary>
		/// None is not described in the summary above; the other three name points in a plate run
		/// where Set is to be called.
		/// </summary>
		None
	};
}
