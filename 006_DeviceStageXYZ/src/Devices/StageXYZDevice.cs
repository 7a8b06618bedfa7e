/*
 * Wraps an XYZ stage driver as a microscope device: it loads stage limits, stack direction and the
 * load and imaging spots from a JSON file, keeps named positions and z-stacks as user settings,
 * and turns moves to named positions, stack planes, fixed spots or raw coordinates into driver
 * calls. Each public move or speed method hands a private Device* method to the base class,
 * blocking through InvokeDeviceCommand or queued through BeginInvokeDeviceCommand. A Device*
 * method caches the target coordinates and names after a driver success, and on a driver command
 * error it clears all cached status. The periodic Update reads the real position and keeps or
 * drops the cached position, z-stack and plane names depending on how close the stage still is to
 * them. StageAtPosition gives Update a one-time hint under a lock, and moveOffsetX/Y carry the XY
 * offset of the last named move so Update compares against the shifted target.
 */
using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using MicroscopeInterfaces.Devices;
using MicroscopeInterfaces.Drivers;
using MicroscopeCommon;
using MicroscopeCommon.Commands;
using MicroscopeCommon.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using DeviceStageXYZ.Commands;
using DeviceStageXYZ.Drivers;
using DeviceStageXYZ.Mvvm;

namespace DeviceStageXYZ.Devices
{
	/// <summary>
	/// Stage device whose Current* properties are null whenever the state is unknown: before
	/// connect, after disconnect, and after a failed driver command.
	/// </summary>
	public class StageXYZDevice : MicroscopeCommon.Devices.DeviceBase, MicroscopeInterfaces.Devices.IDevice
	{
		static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		private IStageXYZDriver stageXYZDriver;
		/// <summary>
		/// Loaded once from "&lt;name&gt;_Device.json" in the microscope folder; supplies the axis
		/// limits, StackDirection, the load and imaging coordinates and their move orders.
		/// </summary>
		private	DeviceSettings settings;

		/// <summary>
		/// Pending hint written by StageAtPosition and consumed once by Update; the lock keeps
		/// position, z-stack and plane written and taken as one set.
		/// </summary>
		private String stageAtPosition;
		private String stageAtZStack;
		private int? stageAtPlane;
		private object stageAtPositionLock = new object();

		/// <summary>
		/// Throws if the device settings file cannot be loaded; the position and z-stack
		/// collections start empty until LoadUserSettings fills them.
		/// </summary>
		public StageXYZDevice(String name, String microscopeFolder, String userFolder, IStageXYZDriver deviceDriver) :
			base(name, deviceDriver) {
			String err = Json.TryLoadFromJsonFile(microscopeFolder, name + "_Device.json", out this.settings);
			if (err != null) {
				throw new Exception("Device settings file '" + name + "_Device.json' is not valid. " + err);
			}
			this.PositionSettings = new DeviceSettingsCollection<PositionSettingsModel>("Position");
			this.ZStackSettings = new DeviceSettingsCollection<ZStackSettingsModel>("Stack");
			this.stageXYZDriver = deviceDriver;
		}

		public DeviceSettingsCollection<PositionSettingsModel> PositionSettings { get; }
		public DeviceSettingsCollection<ZStackSettingsModel> ZStackSettings { get; }
		public double? CurrentPositionX { get; private set; }
		public double? CurrentPositionY { get; private set; }
		public double? CurrentPositionZ { get; private set; }
		public double? CurrentSpeedX { get; private set; }
		public double? CurrentSpeedY { get; private set; }
		public double? CurrentSpeedZ { get; private set; }
		public String CurrentPosition { get; private set; }
		public String CurrentZStack { get; private set; }
		public int? CurrentPlane { get; private set; }

		/// <summary>
		/// Every reply is a JSON string, and a ResponseGeneric built from a null message reports
		/// success; names not handled here fall through to the base class.
		/// </summary>
		public override String ExecuteJsonCommand(String command) {
			String name = CommandGeneric.GetCommandName(command);
			if (name == null) {
				return new ResponseGeneric("JSON representation of command is not valid.").ToJsonString();
			}
			switch (name) {
				case "PositionNamesGet": {
					List<String> positionNames = new List<string>();
						foreach (var pos in this.PositionSettings)
							positionNames.Add(pos.Name);
					return new PositionNamesGetResponse(positionNames).ToJsonString();
				}
				case "Move": {
					MoveCommand cmd;
					String err = Json.TryLoadFromJsonString(command, out cmd);
					if (err != null) {
						return new ResponseGeneric("Json representation of 'Move' command is not valid. " + err).ToJsonString();
					}
					// Goes through the blocking Move, so the reply is sent only after the stage
					// move and its read-back check have finished.
					return new ResponseGeneric(this.Move(cmd.Name, cmd.ZStackName, cmd.Plane, cmd.Offset)).ToJsonString();
				}
				// Only the names are cleared; cached coordinates stay, and Update will not bring
				// the names back unless a StageAtPosition hint is pending.
				case "ForgetCurrentPosition": {
					this.CurrentPosition = null;
					this.CurrentZStack = null;
					this.CurrentPlane = null;
					return new ResponseGeneric((string)null).ToJsonString();
				}
				case "PositionGet": {
					PositionGetCommand cmd;
					String err = Json.TryLoadFromJsonString(command, out cmd);
					if (err != null) {
						return new ResponseGeneric("Json representation of 'PositionGet' command is not valid. " + err).ToJsonString();
					}
					PositionSettingsModel position = PositionSettings.GetItem(cmd.Name);
					if (position == null) {
						return new ResponseGeneric("Position setting '" + cmd.Name + "' does not exist.").ToJsonString();
					}
					return new PositionGetResponse(position).ToJsonString();
				}
				case "PositionSet": {
					PositionSetCommand cmd;
					String err = Json.TryLoadFromJsonString(command, out cmd);
					if (err != null) {
						return new ResponseGeneric("Json representation of 'PositionSet' command is not valid. " + err).ToJsonString();
					}
					PositionSettingsModel position = PositionSettings.GetItem(cmd.Name);
					if (position == null) {
						return new ResponseGeneric("Position '" + cmd.Name + "' does not exist.").ToJsonString();
					}
					// Axes left null are not checked; the first axis out of range puts its message
					// in err and stops the remaining checks.
					if (cmd.PositionX != null && !ValidatePositionX(cmd.PositionX.Value, out err) ||
						cmd.PositionY != null && !ValidatePositionY(cmd.PositionY.Value, out err) ||
						cmd.PositionZ != null && !ValidatePositionZ(cmd.PositionZ.Value, out err)) {
						return new ResponseGeneric(err).ToJsonString();
					}
					cmd.SetPosition(position);
					return new ResponseGeneric((string)null).ToJsonString();
				}
				default: {
					return base.ExecuteJsonCommand(command);
				}
			}
		}

		/// <summary>
		/// Writes "&lt;Name&gt;_PositionSettings.json" and "&lt;Name&gt;_ZStackSettings.json" into
		/// the given directory; always returns null.
		/// </summary>
		public String SaveUserSettings(String directory) {
			this.PositionSettings.SaveItemsToJsonFile(Path.Combine(directory, this.Name + "_PositionSettings.json"));
			this.ZStackSettings.SaveItemsToJsonFile(Path.Combine(directory, this.Name + "_ZStackSettings.json"));
			return null;
		}

		/// <summary>
		/// Reads the same two file names that SaveUserSettings writes; always returns null.
		/// </summary>
		public String LoadUserSettings(String directory) {
			this.PositionSettings.LoadItemsFromJsonFile(Path.Combine(directory, this.Name + "_PositionSettings.json"));
			this.ZStackSettings.LoadItemsFromJsonFile(Path.Combine(directory, this.Name + "_ZStackSettings.json"));
			return null;
		}

		/// <summary>
		/// Returns an error message or null; a failed position read clears all status and returns
		/// the device error in preference to the command error.
		/// </summary>
		protected override String Update() {
			DriverResult result;

			double x, y, z;

			result = this.stageXYZDriver.GetPosition(out x, out y, out z);
			if (result.DeviceError != null || result.CommandError != null) {
				this.ClearXYZStageStatus();
				if (result.DeviceError != null)
					return result.DeviceError;
				else if (result.CommandError != null)
					return result.CommandError;
			}

			// Only coordinates are refreshed here; speeds keep the values set by connect or the
			// speed setters.
			this.CurrentPositionX = x;
			this.CurrentPositionY = y;
			this.CurrentPositionZ = z;

			String position = null;
			String zStack = null;
			int? plane = null;

			// A pending hint takes priority over the names from the last move; it is checked again
			// inside the lock so the three fields are taken and cleared together.
			if (this.stageAtPosition != null) {
				lock (this.stageAtPositionLock) {
					if (this.stageAtPosition != null) {
						position = this.stageAtPosition;
						zStack = this.stageAtZStack;
						plane = this.stageAtPlane;
						this.stageAtPosition = null;
						this.stageAtZStack = null;
						this.stageAtPlane = null;
					}
				}
				// A hinted position carries no move offset, so the comparison in
				// CoordinatesAtPositionZStack uses the unshifted stored coordinates.
				this.moveOffsetX = 0;
				this.moveOffsetY = 0;
			}
			else if (this.CurrentPosition != null) {
				position = this.CurrentPosition;
				zStack = this.CurrentZStack;
				plane = this.CurrentPlane;
			}
			// A hint or cached name that is not in PositionSettings gives (false, false) and
			// clears all three names; a z-stack name with a null plane makes
			// CoordinatesAtPositionZStack throw.
			if (position != null) {
				// The position is kept while X and Y match it, and the z-stack and plane while Z
				// matches the plane too.
				var res = this.CoordinatesAtPositionZStack(x, y, z, position, zStack, plane);
				if (res.Item1) {
					this.CurrentPosition = position;
				}
				else {
					this.CurrentPosition = null;
				}
				if (res.Item2) {
					this.CurrentZStack = zStack;
					this.CurrentPlane = plane;
				}
				else {
					this.CurrentZStack = null;
					this.CurrentPlane = null;
				}
			}

		return null;
		}

		/// <summary>
		/// Does not move the stage; it only tells the next Update which position, z-stack and plane
		/// to check the reading against. A null position leaves Update ignoring the hint.
		/// </summary>
		public void StageAtPosition(String position, String zstack = null, int? plane = null) {
			lock (this.stageAtPositionLock) {
				this.stageAtPosition = position;
				this.stageAtZStack = zstack;
				this.stageAtPlane = plane;
			}
		}

		/// <summary>
		/// Compares X and Y only, Z is ignored. With no stored positions it returns null and
		/// distance 0. Ties keep the first item because the test is strict. Example: A at (0,0), B
		/// at (3,4), query (3,0) gives distances 3 and 4, so A with distance 3.
		/// </summary>
		public String GetClosestPosition(double x, double y, out double distance) {
			String closestPositionName = null;
			distance = 0;
			var closestDistance = double.PositiveInfinity;
			foreach (var item in this.PositionSettings) {
				distance = Math.Sqrt(Math.Pow(item.PositionX - x, 2) + Math.Pow(item.PositionY - y, 2));
				if (distance < closestDistance) {
					closestDistance = distance;
					closestPositionName = item.Name;
				}
			}
			// During the loop distance holds the last item's value, so it is reset here to the
			// minimum found.
			if (closestPositionName != null) distance = closestDistance;
			return closestPositionName;
		}

		/// <summary>
		/// Returns an error message or null; the outputs are the stored coordinates with the
		/// offsets removed through ApplyOffsets, so the Z offset is scaled by StackDirection.
		/// </summary>
		public String ComputePositionWithOffset(String positionName,
				double offsetX, double offsetY, double offsetZ,
				out double x, out double y, out double z) {

			x = 0;
			y = 0;
			z = 0;

			if (positionName == null) {
				return "Position name must be specified.";
			}
			PositionSettingsModel position = PositionSettings.GetItem(positionName);
			if (position == null) {
				return "Position '" + positionName + "' does not exist.";
			}
			// Lock and Unlock make the three coordinates read as one set while other code may be
			// editing the position.
			position.Lock();
			x = position.PositionX;
			y = position.PositionY;
			z = position.PositionZ;
			position.Unlock();

			ApplyOffsets(ref x, ref y, ref z, offsetX, offsetY, offsetZ);

			return null;
		}

		/// <summary>
		/// With StackDirection 1 or -1, passing these offsets to ApplyOffsets for the first point
		/// gives back the second point. Example: x1 100, x2 90 gives offsetX 10, and 100 - 10 = 90.
		/// </summary>
		public void ComputeOffsetBetweenPositions(double x1, double y1, double z1,
				double x2, double y2, double z2, out double offsetX, out double offsetY, out double offsetZ) {
			offsetX = x1 - x2;
			offsetY = y1 - y2;
			offsetZ = (z1 - z2) * this.settings.StackDirection;
		}

		/// <summary>
		/// Stores the offset-removed coordinates in a newly created item, rounded to 0.1 µm and
		/// marked modified. Math.Round rounds halves to even, so 12.25 becomes 12.2.
		/// </summary>
		public void AddNewPosition(double x, double y, double z,
				double offsetX, double offsetY, double offsetZ) {

			PositionSettingsModel position = PositionSettings.Create();

			this.ApplyOffsets(ref x, ref y, ref z, offsetX, offsetY, offsetZ);

			position.Lock();
			position.PositionX = Math.Round(x, 1);
			position.PositionY = Math.Round(y, 1);
			position.PositionZ = Math.Round(z, 1);
			position.Modified = true;
			position.Unlock();
		}

		/// <summary>
		/// Same storage rule as AddNewPosition, applied to an existing item; a null or unknown name
		/// does nothing and reports nothing.
		/// </summary>
		public void UpdatePosition(String positionName,
			double x, double y, double z,
			double offsetX, double offsetY, double offsetZ) {

			if (positionName == null) {
				return;
			}
			PositionSettingsModel position = PositionSettings.GetItem(positionName);
			if (position == null) {
				return;
			}

			this.ApplyOffsets(ref x, ref y, ref z, offsetX, offsetY, offsetZ);

			position.Lock();
			position.PositionX = Math.Round(x, 1);
			position.PositionY = Math.Round(y, 1);
			position.PositionZ = Math.Round(z, 1);
			position.Modified = true;
			position.Unlock();
		}

		/// <summary>
		/// Bounds are inclusive, index 0 being the lower and index 1 the upper limit. With limits
		/// [0, 100], 100 passes and 100.1 fails with the range message.
		/// </summary>
		public bool ValidatePositionX(double x, out String error) {
			error = null;
			if (x < settings.PositionXLimit[0] || x > settings.PositionXLimit[1]) {
				error = "Position X is out of range (" + settings.PositionXLimit[0].ToString() + "µm to " + settings.PositionXLimit[1].ToString() + "µm).";
			}
			return error == null;
		}

		public bool ValidatePositionY(double y, out String error) {
			error = null;
			if (y < settings.PositionYLimit[0] || y > settings.PositionYLimit[1]) {
				error = "Position Y is out of range (" + settings.PositionYLimit[0].ToString() + "µm to " + settings.PositionYLimit[1].ToString() + "µm).";
			}
			return error == null;
		}

		public bool ValidatePositionZ(double z, out String error) {
			error = null;
			if (z < settings.PositionZLimit[0] || z > settings.PositionZLimit[1]) {
				error = "Position Z is out of range (" + settings.PositionZLimit[0].ToString() + "µm to " + settings.PositionZLimit[1].ToString() + "µm).";
			}
			return error == null;
		}

		/// <summary>
		/// Offsets are subtracted; the Z offset is first multiplied by StackDirection, so with -1 a
		/// positive offsetZ raises z. Example: x 500, offsetX 20 gives 480.
		/// </summary>
		private void ApplyOffsets(ref double x, ref double y, ref double z,
				double offsetX, double offsetY, double offsetZ) {
			x = x - offsetX;
			y = y - offsetY;
			z = z - this.settings.StackDirection * offsetZ;
		}

		/// <summary>
		/// Returns (near XY, at z-stack plane). Item2 is true only when a z-stack name was given
		/// and all three axes are within tolerance. An unknown position gives (false, false); an
		/// unknown z-stack name falls back to the position Z, and Item2 can still be true.
		/// </summary>
		private Tuple<bool, bool> CoordinatesAtPositionZStack(double x, double y, double z,
			String positionName, String zStackName, int? plane) {

			if (positionName == null) {
				throw new ArgumentException("Argument positionName can not be null.");
			}
			if (zStackName != null && plane == null) {
				throw new ArgumentException("Argument plane can not be null if zStack is not null.");
			}

			PositionSettingsModel position = PositionSettings.GetItem(positionName);
			if (position == null) {
				return new Tuple<bool, bool>(false, false);
			}
			ZStackSettingsModel zStack = zStackName == null ? null : ZStackSettings.GetItem(zStackName);

			var cameraX = position.PositionX;
			var cameraY = position.PositionY;
			double cameraZ;
			if (zStack == null) {
				cameraZ = position.PositionZ;
			}
			else {
				// The plane formula of DeviceMove: planes are centred on the position Z, spaced by
				// Step, and StackDirection decides which end plane 1 lies at. Example: PositionZ
				// 100, Planes 5, Step 2, StackDirection 1 gives plane 1 at 104 and plane 5 at 96.
				cameraZ = position.PositionZ + this.settings.StackDirection * (
					(zStack.Planes - 1) * zStack.Step / 2 - (plane.Value - 1) * zStack.Step);
			}

			// Only the XY offsets of the last move are applied; Z is compared with no offset.
			this.ApplyOffsets(ref cameraX, ref cameraY, ref cameraZ, this.moveOffsetX, this.moveOffsetY, 0);

			// Tolerances are 20 in X and Y and 0.3 in Z. Example: target X 480 after offsets and a
			// reading of 495 still counts as at the position.
			if (Math.Abs(x - cameraX) <= 20 && Math.Abs(y - cameraY) <= 20 && Math.Abs(z - cameraZ) <= 0.3) {
				return new Tuple<bool, bool>(true, zStackName != null);
			}

			else if (Math.Abs(x - cameraX) <= 20 && Math.Abs(y - cameraY) <= 20) {
				return new Tuple<bool, bool>(true, false);
			}

			return new Tuple<bool, bool>(false, false);
		}

		/// <summary>
		/// Resets every coordinate, speed and name to unknown and drops the last move's offsets.
		/// </summary>
		private void ClearXYZStageStatus() {
			this.CurrentPositionX = null;
			this.CurrentPositionY = null;
			this.CurrentPositionZ = null;
			this.CurrentSpeedX = null;
			this.CurrentSpeedY = null;
			this.CurrentSpeedZ = null;
			this.CurrentPosition = null;
			this.CurrentZStack = null;
			this.CurrentPlane = null;
			this.moveOffsetX = 0;
			this.moveOffsetY = 0;
		}

		/// <summary>
		/// Set by DeviceMove from its offset list and reset to zero by every other move, by a
		/// consumed hint and by ClearXYZStageStatus; read only by CoordinatesAtPositionZStack.
		/// </summary>
		private double moveOffsetX = 0;
		private double moveOffsetY = 0;

		/// <summary>
		/// Status is cleared first so no value from an earlier session survives; after the base
		/// connect the position is read and speeds are recorded as 0.
		/// </summary>
		protected override DeviceResult DeviceConnect() {
			this.ClearXYZStageStatus();

			DeviceResult result = base.DeviceConnect();
			if (result.CommandError == null) {
				double x, y, z;
				var driverResult = this.stageXYZDriver.GetPosition(out x, out y, out z);
				// Only the command error of the position read is checked here.
				if (driverResult.CommandError == null) {
					this.CurrentPositionX = x;
					this.CurrentPositionY = y;
					this.CurrentPositionZ = z;
					this.CurrentSpeedX = 0;
					this.CurrentSpeedY = 0;
					this.CurrentSpeedZ = 0;

					return new DeviceResult();
				}
				else {
					return new DeviceResult(driverResult);
				}
			}
			return result;
		}

		protected override DeviceResult DeviceDisconnect() {
			this.ClearXYZStageStatus();
			return base.DeviceDisconnect();
		}

		/// <summary>
		/// Move waits for the result; BeginMove queues the same DeviceMove under the command name
		/// "Move".
		/// </summary>
		public DeviceResult Move(String position, String zstack = null, int? plane = null, List<double> offset = null) {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMove(position, zstack, plane, offset);
			}, "Move");
		}

		public DeviceResult BeginMove(String position, String zstack = null, int? plane = null, List<double> offset = null) {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMove(position, zstack, plane, offset);
			}, "Move");
		}

		/// <summary>
		/// The z-stack is checked before queuing, so an unknown name is reported at once.
		/// StackDirection 1 picks the last plane, any other value picks plane 1.
		/// </summary>
		public DeviceResult BeginMoveTop(String position, String zstack) {
			ZStackSettingsModel zStackSettings = ZStackSettings.GetItem(zstack);
			if (zStackSettings == null) {
				return new DeviceResult("Z-Stack setting '" + zstack + "' does not exit.");
			}
			if (this.settings.StackDirection == 1) {
				return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
					return this.DeviceMove(position, zstack, zStackSettings.Planes);
				}, "MoveTop");
			}
			else {
				return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
					return this.DeviceMove(position, zstack, 1);
				}, "MoveTop");
			}
		}

		/// <summary>
		/// Mirror of BeginMoveTop: StackDirection 1 picks plane 1, any other value picks the last
		/// plane.
		/// </summary>
		public DeviceResult BeginMoveBottom(String position, String zstack) {
			ZStackSettingsModel zStackSettings = ZStackSettings.GetItem(zstack);
			if (zStackSettings == null) {
				return new DeviceResult("Z-Stack setting '" + zstack + "' does not exit.");
			}
			if (this.settings.StackDirection == 1) {
				return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
					return this.DeviceMove(position, zstack, 1);
				}, "MoveBottom");
			}
			else {
				return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
					return this.DeviceMove(position, zstack, zStackSettings.Planes);
				}, "MoveBottom");
			}
		}

		/// <summary>
		/// Validates the names and plane, computes the target, applies the optional offset, moves,
		/// checks the read-back and retries once, then caches the target and names; the result
		/// carries the elapsed time.
		/// </summary>
		private DeviceResult DeviceMove(String position, String zstack, int? plane, List<double> offset = null) {

			base.TimerReset();

			if (zstack != null && plane == null) {
				return new DeviceResult("Plane is not specified.");
			}

			PositionSettingsModel positionSettings = this.PositionSettings.GetItem(position);
			if (positionSettings == null) {
				return new DeviceResult("Position setting '" + position + "' does not exit.");
			}

			DriverResult result;
			double positionZ = 0, x, y;
			x = positionSettings.PositionX;
			y = positionSettings.PositionY;
			if (zstack != null) {
				ZStackSettingsModel zStackSettings = ZStackSettings.GetItem(zstack);
				if (zStackSettings == null) {
					return new DeviceResult("Z-Stack setting '" + zstack + "' does not exit.");
				}
				// plane is already known to be non-null here, because a z-stack without a plane
				// was rejected above.
				if (plane < 1) {
					return new DeviceResult("Z-Stack plane must be larger than zero.");
				}
				if (plane > zStackSettings.Planes) {
					return new DeviceResult("Can not move to plane " + plane.ToString() + ". " +
						"Z-Stack '" + zstack + "' contains only " + zStackSettings.Planes.ToString() + " planes.");
				}
				// Example: PositionZ 50, Planes 3, Step 2, plane 3, StackDirection -1 gives 50 +
				// (-1) * (2 - 4) = 52.
				positionZ = positionSettings.PositionZ + this.settings.StackDirection * (
					(zStackSettings.Planes - 1) * zStackSettings.Step / 2 - (plane.Value - 1) * zStackSettings.Step);
			}
			else {
				positionZ = positionSettings.PositionZ;
			}

			// The list needs at least three entries for X, Y and Z; a shorter list makes the
			// indexer throw.
			if (offset != null) {
				this.ApplyOffsets(ref x, ref y, ref positionZ, offset[0], offset[1], offset[2]);
				this.moveOffsetX = offset[0];
				this.moveOffsetY = offset[1];
			}
			else {
				this.moveOffsetX = 0;
				this.moveOffsetY = 0;
			}

			// If the read-back is off by more than 0.2 on any axis the move is sent once more; the
			// second move's result is not read back again.
			result = this.stageXYZDriver.Move(x, y, positionZ);
			if (result.CommandError == null) {
				double sz, sx, sy;
				result = this.stageXYZDriver.GetPosition(out sx, out sy, out sz);
				if (result.CommandError == null) {
					if (Math.Abs(x - sx) > 0.2 || Math.Abs(y - sy) > 0.2 || Math.Abs(positionZ - sz) > 0.2) {
						log.Warn(string.Format("Stage did not reach desired position {0}um, {1}um, {2}um. ", x, y, positionZ) +
							string.Format("Current stage position is {0}um, {1}um, {2}um. Starting movement again.", sx, sy, sz));
						result = this.stageXYZDriver.Move(x, y, positionZ);
					}
				}
			}
			// A failed read-back also lands here, because its error is held in result.
			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
				return new DeviceResult(result);
			}

			// The cached coordinates are the target, not the read-back values.
			this.CurrentPositionX = x;
			this.CurrentPositionY = y;
			this.CurrentPositionZ = positionZ;

			this.CurrentPosition = position;
			if (zstack != null) {
				this.CurrentZStack = zstack;
				this.CurrentPlane = plane;
			}
			else {
				this.CurrentZStack = null;
				this.CurrentPlane = null;
			}

			return new DeviceResult(result, base.TimerElapsed());
		}

		public DeviceResult MoveZ(String position, String zstack, int plane) {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveZ(position, zstack, plane);
			}, "MoveZ");
		}

		public DeviceResult BeginMoveZ(String position, String zstack, int plane) {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveZ(position, zstack, plane);
			}, "MoveZ");
		}

		/// <summary>
		/// Moves only Z to the plane; X, Y and the move offsets are left as they were, and the
		/// names are cached on the assumption that Update will check them later.
		/// </summary>
		private DeviceResult DeviceMoveZ(String position, String zstack, int plane) {

			base.TimerReset();

			PositionSettingsModel positionSettings = this.PositionSettings.GetItem(position);
			if (positionSettings == null) {
				return new DeviceResult("Position setting '" + position + "' does not exit.");
			}
			ZStackSettingsModel zStackSettings = ZStackSettings.GetItem(zstack);
			if (zStackSettings == null) {
				return new DeviceResult("Z-Stack setting '" + zstack + "' does not exit.");
			}
			if (plane < 1) {
				return new DeviceResult("Z-Stack plane must be larger than zero.");
			}
			if (plane > zStackSettings.Planes) {
				return new DeviceResult("Can not move to plane " + plane.ToString() + ". " +
					"Z-Stack '" + zstack + "' contains only " + zStackSettings.Planes.ToString() + " planes.");
			}

			DriverResult result;
			double positionZ = positionSettings.PositionZ + this.settings.StackDirection * (
				(zStackSettings.Planes - 1) * zStackSettings.Step / 2 - (plane - 1) * zStackSettings.Step);
			result = this.stageXYZDriver.MoveZ(positionZ);
			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
				return new DeviceResult(result);
			}

			this.CurrentPositionZ = positionZ;

			this.CurrentPosition = position;
			if (zstack != null) {
				this.CurrentZStack = zstack;
				this.CurrentPlane = plane;
			}
			else {
				this.CurrentZStack = null;
				this.CurrentPlane = null;
			}

			return new DeviceResult(result, base.TimerElapsed());
		}

		public DeviceResult MoveLoad() {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveLoad();
			}, "MoveLoad");
		}

		public DeviceResult BeginMoveLoad() {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveLoad();
			}, "MoveLoad");
		}

		/// <summary>
		/// Sets all three axis speeds to 1000, moves one axis at a time in the order of the letters
		/// in LoadPositionMoveOrder, then restores the speeds cached before the move. Example:
		/// "ZXY" lowers Z before X and Y move. Letters other than X, Y and Z are ignored.
		/// </summary>
		private DeviceResult DeviceMoveLoad() {
			base.TimerReset();

			this.moveOffsetX = 0;
			this.moveOffsetY = 0;

			DriverResult result;
			double? originalSpeedX = this.CurrentSpeedX;
			double? originalSpeedY = this.CurrentSpeedY;
			double? originalSpeedZ = this.CurrentSpeedZ;

			// Each later step runs only while result has no command error, so the first failure
			// skips all remaining steps, including the speed restore.
			result = this.stageXYZDriver.SetSpeedX(1000);
			if (result.CommandError == null)
				result = this.stageXYZDriver.SetSpeedY(1000);
			if (result.CommandError == null)
				result = this.stageXYZDriver.SetSpeedZ(1000);

			String moveOrder = this.settings.LoadPositionMoveOrder;

			for (int i = 0; i < moveOrder.Length; i++) {
				char axis = moveOrder[i];
				if (axis == 'X' && result.CommandError == null) {
					result = this.stageXYZDriver.MoveX(this.settings.LoadPositionX);
				}
				if (axis == 'Y' && result.CommandError == null) {
					result = this.stageXYZDriver.MoveY(this.settings.LoadPositionY);
				}
				if (axis == 'Z' && result.CommandError == null) {
					result = this.stageXYZDriver.MoveZ(this.settings.LoadPositionZ);
				}
			}

			// A speed that was unknown (null) before the move is left at 1000.
			if (result.CommandError == null && originalSpeedX != null)
				result = this.stageXYZDriver.SetSpeedX(originalSpeedX.Value);

			if (result.CommandError == null && originalSpeedY != null)
				result = this.stageXYZDriver.SetSpeedY(originalSpeedY.Value);

			if (result.CommandError == null && originalSpeedZ != null)
				result = this.stageXYZDriver.SetSpeedZ(originalSpeedZ.Value);

			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
				return new DeviceResult(result);
			}

			this.CurrentPositionX = this.settings.LoadPositionX;
			this.CurrentPositionY = this.settings.LoadPositionY;
			this.CurrentPositionZ = this.settings.LoadPositionZ;

			// The load spot is not a named position, so all names are cleared.
			this.CurrentPosition = null;
			this.CurrentZStack = null;
			this.CurrentPlane = null;

			return new DeviceResult(result, base.TimerElapsed());
		}

		public DeviceResult MoveImaging() {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveImaging();
			}, "MoveImaging");
		}

		public DeviceResult BeginMoveImaging() {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveImaging();
			}, "MoveImaging");
		}

		/// <summary>
		/// Same sequence as DeviceMoveLoad, using the imaging coordinates and
		/// ImagingPositionMoveOrder.
		/// </summary>
		private DeviceResult DeviceMoveImaging() {
			base.TimerReset();

			this.moveOffsetX = 0;
			this.moveOffsetY = 0;

			DriverResult result;
			double? originalSpeedX = this.CurrentSpeedX;
			double? originalSpeedY = this.CurrentSpeedY;
			double? originalSpeedZ = this.CurrentSpeedZ;

			result = this.stageXYZDriver.SetSpeedX(1000);
			if (result.CommandError == null)
				result = this.stageXYZDriver.SetSpeedY(1000);
			if (result.CommandError == null)
				result = this.stageXYZDriver.SetSpeedZ(1000);

			String moveOrder = this.settings.ImagingPositionMoveOrder;

			for (int i = 0; i < moveOrder.Length; i++) {
				char axis = moveOrder[i];
				if (axis == 'X' && result.CommandError == null) {
					result = this.stageXYZDriver.MoveX(this.settings.ImagingPositionX);
				}
				if (axis == 'Y' && result.CommandError == null) {
					result = this.stageXYZDriver.MoveY(this.settings.ImagingPositionY);
				}
				if (axis == 'Z' && result.CommandError == null) {
					result = this.stageXYZDriver.MoveZ(this.settings.ImagingPositionZ);
				}
			}

			if (result.CommandError == null && originalSpeedX != null)
				result = this.stageXYZDriver.SetSpeedX(originalSpeedX.Value);

			if (result.CommandError == null && originalSpeedY != null)
				result = this.stageXYZDriver.SetSpeedY(originalSpeedY.Value);

			if (result.CommandError == null && originalSpeedZ != null)
				result = this.stageXYZDriver.SetSpeedZ(originalSpeedZ.Value);

			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
				return new DeviceResult(result);
			}

			this.CurrentPositionX = this.settings.ImagingPositionX;
			this.CurrentPositionY = this.settings.ImagingPositionY;
			this.CurrentPositionZ = this.settings.ImagingPositionZ;

			this.CurrentPosition = null;
			this.CurrentZStack = null;
			this.CurrentPlane = null;

			return new DeviceResult(result, base.TimerElapsed());
		}

		public DeviceResult MoveTo(double x, double y, double z) {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveTo(x, y, z);
			}, "MoveTo");
		}

		public DeviceResult BeginMoveTo(double x, double y, double z) {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceMoveTo(x, y, z);
			}, "MoveTo");
		}

		/// <summary>
		/// Moves straight to raw coordinates with no offset; names and move offsets are cleared
		/// because the target is not tied to a stored position.
		/// </summary>
		private DeviceResult DeviceMoveTo(double x, double y, double z) {
			base.TimerReset();

			this.moveOffsetX = 0;
			this.moveOffsetY = 0;

			DriverResult result;
			result = this.stageXYZDriver.Move(x, y, z);
			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
				return new DeviceResult(result);
			}

			this.CurrentPositionX = x;
			this.CurrentPositionY = y;
			this.CurrentPositionZ = z;

			this.CurrentPosition = null;
			this.CurrentZStack = null;
			this.CurrentPlane = null;

			return new DeviceResult(result, base.TimerElapsed());
		}

		public DeviceResult SetSpeedX(double speed) {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceSetSpeedX(speed);
			}, "SetSpeedX");
		}

		public DeviceResult BeginSetSpeedX(double speed) {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceSetSpeedX(speed);
			}, "SetSpeedX");
		}

		/// <summary>
		/// On success only the cached speed changes; a failure clears all status. The result
		/// carries no elapsed time.
		/// </summary>
		private DeviceResult DeviceSetSpeedX(double speed) {
			DriverResult result;
			result = this.stageXYZDriver.SetSpeedX(speed);
			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
			}
			else {
				this.CurrentSpeedX = speed;
			}
			return new DeviceResult(result);
		}

		public DeviceResult SetSpeedY(double speed) {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceSetSpeedY(speed);
			}, "SetSpeedY");
		}

		public DeviceResult BeginSetSpeedY(double speed) {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceSetSpeedY(speed);
			}, "SetSpeedY");
		}

		private DeviceResult DeviceSetSpeedY(double speed) {
			DriverResult result;
			result = this.stageXYZDriver.SetSpeedY(speed);
			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
			}
			else {
				this.CurrentSpeedY = speed;
			}
			return new DeviceResult(result);
		}

		public DeviceResult SetSpeedZ(double speed) {
			return base.InvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceSetSpeedZ(speed);
			}, "SetSpeedZ");
		}

		public DeviceResult BeginSetSpeedZ(double speed) {
			return base.BeginInvokeDeviceCommand<DeviceResult>(() => {
				return this.DeviceSetSpeedZ(speed);
			}, "SetSpeedZ");
		}

		private DeviceResult DeviceSetSpeedZ(double speed) {
			DriverResult result;
			result = this.stageXYZDriver.SetSpeedZ(speed);
			if (result.CommandError != null) {
				this.ClearXYZStageStatus();
			}
			else {
				this.CurrentSpeedZ = speed;
			}
			return new DeviceResult(result);
		}

		/// <summary>
		/// Runs directly, without going through the device command queue; planeCount stays 0 for an
		/// unknown z-stack.
		/// </summary>
		public DeviceResult GetZStackPlanes(String zStack, out int planeCount) {
			planeCount = 0;
			ZStackSettingsModel zStackSettings = ZStackSettings.GetItem(zStack);
			if (zStackSettings == null) {
				return new DeviceResult("Z-Stack setting '" + zStack + "' does not exit.");
			}
			planeCount = zStackSettings.Planes;
			return new DeviceResult();
		}
	}
}
