/*
 * Driver settings read from JSON; all five values are required: image width and height, exposure,
 * and sensor width and height.
 */
using Newtonsoft.Json;
using System;

namespace DeviceCamera.Drivers
{
	class SoftwareCameraSettings
	{
		[JsonRequired]
		public Int32 Width { get; set; }
		[JsonRequired]
		public Int32 Height { get; set; }
		[JsonRequired]
		public Int32 Exposure { get; set; }
		[JsonRequired]
		public Int32 SensorWidth { get; set; }
		[JsonRequired]
		public Int32 SensorHeight { get; set; }
	}
}
