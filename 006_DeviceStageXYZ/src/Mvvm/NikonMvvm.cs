/*
 * View models for an XYZ stage with stored named positions and z-stack definitions. Each list of
 * positions or stacks sits in a column view model. A per-entry settings view model edits its entry
 * as text, checks it against the device's limits, and writes it back to the model on Save while
 * the model is locked. StageXYZViewModel is refreshed by repeated Update calls. Each call copies
 * device readings into bindable properties only when they differ, then refreshes the position
 * column and its selected entry. Its commands start device operations and report any CommandError
 * through Message.
 */
using DeviceStageXYZ.Devices;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Devices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStageXYZ.Mvvm
{
    /// <summary>
    /// Column of saved stage positions: new entries are seeded from the live stage coordinates, and
    /// the sort command is enabled only when there is something to reorder.
    /// </summary>
    internal class PositionColumnViewModel : DeviceColumnViewModel<PositionSettingsModel, PositionSettingsViewModel>
    {
        private StageXYZDevice stageXYZDevice;

        public PositionColumnViewModel(DeviceSettingsCollection<PositionSettingsModel> settingsCollection, StageXYZDevice stageXYZDevice) :
            base(settingsCollection)
        {
            // Kept for seeding new entries and handed to every PositionSettingsViewModel this
            // column creates.
            this.stageXYZDevice = stageXYZDevice;
            SortPositionsCommand = new ViewModelCommand(SortPositions);
            // Runs after SortPositionsCommand exists, so the sort command gets its initial enabled
            // state from the current entry count.
            ValidateCommands();
        }

        public ViewModelCommand SortPositionsCommand { get; }

        public void SortPositions()
        {
            // The X coordinate is the only sort key, so entries with equal X keep no defined Y or
            // Z order. The command state is re-checked afterwards.
            DeviceSettingsCollection.Sort(positionSettingsModel => positionSettingsModel.PositionX);
            ValidateCommands();
        }

        /// <summary>
        /// Copies the stage's current X, Y and Z into a new entry. All three must be known: if any
        /// reading is null, none is copied, so an entry never mixes live values with the values it
        /// already had.
        /// </summary>
        protected override PositionSettingsModel InitializeNewSettins(PositionSettingsModel settings)
        {
            double? positionX = stageXYZDevice.CurrentPositionX;
            double? positionY = stageXYZDevice.CurrentPositionY;
            double? positionZ = stageXYZDevice.CurrentPositionZ;
            if (positionX != null && positionY != null && positionZ != null)
            {
                settings.PositionX = (double)positionX;
                settings.PositionY = (double)positionY;
                settings.PositionZ = (double)positionZ;
            }
            return settings;
        }

        protected override void ValidateCommands()
        {
            // With zero or one entry, sorting cannot change the order, so the command is disabled.
            if (DeviceSettingsCollection.Count < 2)
            {
                // The null checks cover any call that comes before the constructor has assigned
                // the command.
                if (SortPositionsCommand != null)
                    SortPositionsCommand.Enable = false;
            }
            else
            {
                if (SortPositionsCommand != null)
                    SortPositionsCommand.Enable = true;

            }
            // Runs after the sort command is handled so that the base class can set the state of
            // its own commands.
            base.ValidateCommands();
        }

        protected override PositionSettingsViewModel CreateDeviceSettingsViewModel(PositionSettingsModel model)
        {
            // Each entry view model gets the shared collection plus the device, which it uses for
            // limit checks and for recording the stage position.
            return new PositionSettingsViewModel(model, DeviceSettingsCollection, stageXYZDevice);
        }
    }

    /// <summary>
    /// Stored stage position. All four values are required when the JSON is read, and ShowIcon is
    /// derived from SkipPosition, so it is not serialized.
    /// </summary>
    public class PositionSettingsModel : DeviceSettingsModel
    {
        public PositionSettingsModel(string name) :
            base(name)
        {
            PositionX = 0;
            PositionY = 0;
            PositionZ = 0;
            SkipPosition = false;
        }

        [JsonRequired]
        public double PositionX { get; set; }

        [JsonRequired]
        public double PositionY { get; set; }

        [JsonRequired]
        public double PositionZ { get; set; }

        [JsonRequired]
        public bool SkipPosition { get; set; }

        [JsonIgnore]
        public override bool ShowIcon
        {
            get { return (SkipPosition); }
        }

        /// <summary>
        /// Reads up to four trailing decimal digits of Name after skipping trailing spaces.
        /// Example: "Pos 12  " skips two spaces, takes 2, then 1×10, stops at the space and returns
        /// 12. A name that does not end in a digit returns 0.
        /// </summary>
        public int GetPositionNumber()
        {
            string text = Name;
            int ret = 0;
            int ii = text.Length - 1;
            // Trailing spaces are skipped only before the digits; a space between digits ends the
            // number.
            while (ii >= 0 && text[ii] == ' ')
                --ii;
            // Units digit; each later step reads one character further left with the next power of
            // ten.
            if (ii >= 0 && text[ii] >= '0' && text[ii] <= '9')
                ret += text[ii] - '0';
            else
                return ret;
            --ii;
            if (ii >= 0 && text[ii] >= '0' && text[ii] <= '9')
                ret += (text[ii] - '0') * 10;
            else
                return ret;
            --ii;
            if (ii >= 0 && text[ii] >= '0' && text[ii] <= '9')
                ret += (text[ii] - '0') * 100;
            else
                return ret;
            --ii;
            if (ii >= 0 && text[ii] >= '0' && text[ii] <= '9')
                ret += (text[ii] - '0') * 1000;
            else
                return ret;
            // A fifth digit is never examined, so "P12345" yields 2345.
            return ret;
        }

    }

    /// <summary>
    /// Edit view for one position. The coordinates are held as strings so that non-numeric input
    /// can be shown and flagged. Values reach the model only through Save, and Update reconciles
    /// pending edits with changes to the stored entry.
    /// </summary>
    public class PositionSettingsViewModel : DeviceSettingsViewModel<PositionSettingsModel>
    {
        private PositionSettingsModel positionSettingsModel;
        private StageXYZDevice stageXYZDevice;
        /// <summary>
        /// Editor text; parsed only by the validators and by Save.
        /// </summary>
        private string positionX;
        private string positionY;
        private string positionZ;
        private bool skipPosition; 
        public PositionSettingsViewModel(PositionSettingsModel positionSettingsModel,
            DeviceSettingsCollection<PositionSettingsModel> settings,
            StageXYZDevice stageXYZDevice) :
            base(positionSettingsModel, settings)
        {
            this.positionSettingsModel = positionSettingsModel;
            this.stageXYZDevice = stageXYZDevice;
            // Convert.ToString formats with the current culture, which the Number parse helpers
            // then have to read back.
            positionX = Convert.ToString(positionSettingsModel.PositionX);
            positionY = Convert.ToString(positionSettingsModel.PositionY);
            positionZ = Convert.ToString(positionSettingsModel.PositionZ);
            skipPosition = positionSettingsModel.SkipPosition;
            UpdatePositionCommand = new ViewModelCommand(UpdatePosition);
            // Each coordinate is registered with its validator and with SaveCommand. SkipPosition
            // is not registered because a boolean needs no numeric check.
            RegisterProperty("PositionX", ValidatePositionX, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("PositionY", ValidatePositionY, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("PositionZ", ValidatePositionZ, new List<ViewModelCommand>() { SaveCommand });
        }

        public string PositionX
        {
            get { return (positionX); }
            set 
            { 
                SetProperty("PositionX", ref positionX, value);
                // Dirty is set on every assignment, even when the value is unchanged and even when
                // ResetProperties reloads values from the model.
                Dirty = true;
            }
        }

        public string PositionY
        {
            get { return (positionY); }
            set 
            { 
                SetProperty("PositionY", ref positionY, value);
                Dirty = true;
            }
        }

        public string PositionZ
        {
            get { return (positionZ); }
            set 
            { 
                SetProperty("PositionZ", ref positionZ, value);
                Dirty = true;
            }
        }

        public bool SkipPosition
        {
            get { return (skipPosition); }
            set 
            { 
                SetProperty("SkipPosition", ref skipPosition, value);
                Dirty = true;
            }
        }

        public ViewModelCommand UpdatePositionCommand { get; }

        /// <summary>
        /// Writes the parsed coordinates and the skip flag into the model under its lock. It then
        /// reloads the text from the stored doubles, so the editor shows the model's own
        /// formatting. ResetProperties runs before base.Save because the setters it calls mark
        /// Dirty.
        /// </summary>
        public override void Save()
        {
            positionSettingsModel.Lock();
            positionSettingsModel.PositionX = Number.ParseDoubleArtmetic(positionX);
            positionSettingsModel.PositionY = Number.ParseDoubleArtmetic(positionY);
            positionSettingsModel.PositionZ = Number.ParseDoubleArtmetic(positionZ);
            // The collection is reset only when the skip flag really changes, since ShowIcon, and
            // so the list's icon, depends on it.
            if (positionSettingsModel.SkipPosition != skipPosition)
            {
                positionSettingsModel.SkipPosition = skipPosition;
                ResetCollection();
            }
            ResetProperties();
            base.Save();
            positionSettingsModel.Unlock();
        }

        /// <summary>
        /// Discards edits by reloading the model values before the base cancel logic runs.
        /// </summary>
        public override void Cancel()
        {
            ResetProperties();
            base.Cancel();
        }

        /// <summary>
        /// Handles a stored entry that was modified while this view is open. With no local edits it
        /// simply reloads by cancelling. With pending edits it keeps them and raises Modified
        /// instead.
        /// </summary>
        public override void Update()
        {
            positionSettingsModel.Lock();
            if (positionSettingsModel.Modified && !Dirty)
                Cancel();
            if (positionSettingsModel.Modified && Dirty)
                Modified = true;
            positionSettingsModel.Unlock();
        }

        /// <summary>
        /// Records the live stage coordinates as this entry's position. Nothing happens if any axis
        /// reading is unknown.
        /// </summary>
        public void UpdatePosition()
        {
            double? positionX = stageXYZDevice.CurrentPositionX;
            double? positionY = stageXYZDevice.CurrentPositionY;
            double? positionZ = stageXYZDevice.CurrentPositionZ;
            if (positionX != null && positionY != null && positionZ != null)
            {
                string validationResult;
                // Short-circuit evaluation stops at the first axis that fails, so validationResult
                // holds that axis's message.
                if (!stageXYZDevice.ValidatePositionX((double)positionX, out validationResult) ||
                    !stageXYZDevice.ValidatePositionY((double)positionY, out validationResult) ||
                    !stageXYZDevice.ValidatePositionZ((double)positionZ, out validationResult))
                {
                    Message.CommandError("Update position", "Can't update position. " + validationResult);
                    return;
                }
                // Goes through the property setters, so the editor text and Dirty are updated
                // before Save parses them back.
                PositionX = positionX.ToString();
                PositionY = positionY.ToString();
                PositionZ = positionZ.ToString();
                Save();
                // Tells the device the stage now sits at this named position, with no stack or
                // plane.
                stageXYZDevice.StageAtPosition(Name, null, null);
            }
        }

        /// <summary>
        /// Returns null when valid, otherwise a message. Parsing comes first, and only a numeric
        /// value is passed to the device's limit check.
        /// </summary>
        public string ValidatePositionX()
        {
            double positionX;
            if (!Number.TryParseDoubleArtmetic(this.positionX, out positionX))
                return ("Position X must be numeric.");
            string ret;
            if (!stageXYZDevice.ValidatePositionX(positionX, out ret))
                return (ret);
            return (null);
        }

        public string ValidatePositionY()
        {
            double positionY;
            if (!Number.TryParseDoubleArtmetic(this.positionY, out positionY))
                return ("Position Y must be numeric.");
            string ret;
            if (!stageXYZDevice.ValidatePositionY(positionY, out ret))
                return (ret);
            return (null);
        }

        public string ValidatePositionZ()
        {
            double positionZ;
            if (!Number.TryParseDoubleArtmetic(this.positionZ, out positionZ))
                return ("Position Z must be numeric.");
            string ret;
            if (!stageXYZDevice.ValidatePositionZ(positionZ, out ret))
                return (ret);
            return (null);
        }

        /// <summary>
        /// Copies the model back into the editor through the setters, so change notifications fire.
        /// Because this marks Dirty, callers follow it with the base Save or Cancel.
        /// </summary>
        private void ResetProperties()
        {
            positionSettingsModel.Lock();
            PositionX = Convert.ToString(positionSettingsModel.PositionX);
            PositionY = Convert.ToString(positionSettingsModel.PositionY);
            PositionZ = Convert.ToString(positionSettingsModel.PositionZ);
            SkipPosition = positionSettingsModel.SkipPosition;
            positionSettingsModel.Unlock();
        }

    }


    /// <summary>
    /// Top-level stage view model. It owns the position and z-stack columns, mirrors device
    /// readings for display, and turns move, plane-step and speed commands into device calls.
    /// </summary>
    public class StageXYZViewModel : DeviceViewModel
    {
        private StageXYZDevice stageXYZDevice;
        private DeviceColumnViewModel<PositionSettingsModel, PositionSettingsViewModel> positionColumnViewModel;
        private DeviceColumnViewModel<ZStackSettingsModel, ZStackSettingsViewModel> zStackColumnViewModel;
        // Stage parameters
        private double? currentPositionX = null;
        private double? currentPositionY = null;
        private double? currentPositionZ = null;
        private double? currentSpeedX = null;
        private double? currentSpeedY = null;
        private double? currentSpeedZ = null;
        // Stage workload
        private string currentPosition = "Undefined";
        /// <summary>
        /// Display strings that show placeholders while the device reports nothing.
        /// </summary>
        private string currentZStack = "N/A";
        private string currentPlane = "N/A";
        // Keep value from device
        private string currentDevicePosition = null;
        /// <summary>
        /// The raw device values are kept apart from the display strings, so that change detection
        /// compares against what the device reported rather than against placeholder text such as
        /// "Undefined".
        /// </summary>
        private string currentDeviceZStack = null;
        private int? currentDevicePlane = null;

        public StageXYZViewModel(StageXYZDevice stageXYZDevice) : base(stageXYZDevice)
        {
            this.stageXYZDevice = stageXYZDevice;
            // The z-stack column uses the generic column, while positions use
            // PositionColumnViewModel for seeding and sorting.
            zStackColumnViewModel = new DeviceColumnViewModel<ZStackSettingsModel, ZStackSettingsViewModel>(stageXYZDevice.ZStackSettings);
            positionColumnViewModel = new PositionColumnViewModel(stageXYZDevice.PositionSettings, stageXYZDevice);
            ConnectCommand = new ViewModelCommand(Connect);
            DisconnectCommand = new ViewModelCommand(Disconnect);
            MoveTopCommand = new ViewModelCommand(MoveTop);
            MoveCenterCommand = new ViewModelCommand(MoveCenter);
            MoveBottomCommand = new ViewModelCommand(MoveBottom);
            PlaneUpCommand = new ViewModelCommand(PlaneUp);
            PlaneDownCommand = new ViewModelCommand(PlaneDown);
            MoveLoadCommand = new ViewModelCommand(MoveLoad);
            MoveImagingCommand = new ViewModelCommand(MoveImaging);
            SetSpeedXCommand = new ViewModelCommand(SetSpeedX);
            SetSpeedYCommand = new ViewModelCommand(SetSpeedY);
            SetSpeedZCommand = new ViewModelCommand(SetSpeedZ);
        }

        public DeviceColumnViewModel<PositionSettingsModel, PositionSettingsViewModel> PositionSettingsColumnViewModel
        {
            get { return (positionColumnViewModel); }
        }

        public DeviceColumnViewModel<ZStackSettingsModel, ZStackSettingsViewModel> ZStackSettingsColumnViewModel
        {
            get { return (zStackColumnViewModel); }
        }

        // Stage parameters
        public string CurrentPositionX
        {
            get 
            {
                // Shown with a µm suffix, or as an empty string while the axis is unknown.
                if (currentPositionX != null)
                    return (currentPositionX.ToString() + "µm");
                return ("");
            }
        }

        public string CurrentPositionY
        {
            get
            {
                if (currentPositionY != null)
                    return (currentPositionY.ToString() + "µm");
                return ("");
            }
        }

        public string CurrentPositionZ
        {
            get 
            {
                if (currentPositionZ != null)
                    return (currentPositionZ.ToString() + "µm");
                return ("");
            }
        }

        public double? CurrentSpeedX
        {
            // Speeds are exposed as raw nullable numbers. The speed menu entries name these
            // properties next to their values.
            get { return (currentSpeedX); }
        }

        public double? CurrentSpeedY
        {
            get { return (currentSpeedY); }
        }

        public double? CurrentSpeedZ
        {
            get { return (currentSpeedZ); }
        }


        // Stage workload
        public string CurrentPosition
        {
            get { return (currentPosition); }
        }

        public string CurrentZStack
        {
            get { return (currentZStack); }
        }

        public string CurrentPlane
        {
            get { return (currentPlane); }
        }

        public ViewModelCommand ConnectCommand { get; }
        public ViewModelCommand DisconnectCommand { get; }
        public ViewModelCommand MoveTopCommand { get; }
        public ViewModelCommand MoveCenterCommand { get; }
        public ViewModelCommand MoveBottomCommand { get; }
        public ViewModelCommand PlaneUpCommand { get; }
        public ViewModelCommand PlaneDownCommand { get; }
        public ViewModelCommand MoveLoadCommand { get; }
        public ViewModelCommand MoveImagingCommand { get; }
        public ViewModelCommand SetSpeedXCommand { get; }
        public ViewModelCommand SetSpeedYCommand { get; }
        public ViewModelCommand SetSpeedZCommand { get; }

        public void Connect()
        {
            // Only CommandError is inspected; when it is set, it is shown under the "Connect"
            // title.
            var result = stageXYZDevice.BeginConnect();
            if (result.CommandError != null)
                Message.CommandError("Connect", result.CommandError);
        }

        public void Disconnect()
        {
            var result = stageXYZDevice.BeginDisconnect();
            if (result.CommandError != null)
                Message.CommandError("Disconnect", result.CommandError);
        }

        public void MoveTop()
        {
            // Needs both a selected position and a selected stack; otherwise nothing happens.
            if (positionColumnViewModel.SelectedSettingsModel != null && zStackColumnViewModel.SelectedSettingsModel!= null)
                MoveTop(positionColumnViewModel.SelectedSettingsModel.Name, zStackColumnViewModel.SelectedSettingsModel.Name);
        }

        public void MoveCenter()
        {
            // Moves to the selected position alone, with no stack or plane.
            if (positionColumnViewModel.SelectedSettingsModel != null)
                Move(positionColumnViewModel.SelectedSettingsModel.Name);
        }

        public void MoveBottom()
        {
            if (positionColumnViewModel.SelectedSettingsModel != null && zStackColumnViewModel.SelectedSettingsModel != null)
                MoveBottom(positionColumnViewModel.SelectedSettingsModel.Name, zStackColumnViewModel.SelectedSettingsModel.Name);
        }

        public void MoveLoad()
        {
            var result = stageXYZDevice.BeginMoveLoad();
            if (result.CommandError != null)
                Message.CommandError("MoveLoad", result.CommandError);
        }

        public void MoveImaging()
        {
            var result = stageXYZDevice.BeginMoveImaging();
            if (result.CommandError != null)
                Message.CommandError("MoveImaging", result.CommandError);
        }

        public void PlaneUp()
        {
            // Steps one plane up; PlaneStep decides between a named plane and a plain z move.
            PlaneStep(1);
        }

        public void PlaneDown()
        {
            PlaneStep(-1);
        }

        public void SetSpeedX(object speed)
        {
            // Command parameters arrive as object; a value that cannot be converted is ignored
            // without a message.
            double val;
            try { val = Convert.ToDouble(speed); }
            catch { return; }
            stageXYZDevice.SetSpeedX(val);
        }

        public void SetSpeedY(object speed)
        {
            double val;
            try { val = Convert.ToDouble(speed); }
            catch { return; }
            stageXYZDevice.SetSpeedY(val);
        }

        public void SetSpeedZ(object speed)
        {
            double val;
            try { val = Convert.ToDouble(speed); }
            catch { return; }
            stageXYZDevice.SetSpeedZ(val);
        }

        /// <summary>
        /// Each device value is compared before SetProperty, so notifications are raised only on
        /// change. A nullable comparison also counts a switch between null and a number as a
        /// change.
        /// </summary>
        public override void Update()
        {
            base.Update();
            // Stage parameters
            if (currentPositionX != stageXYZDevice.CurrentPositionX)
                SetProperty("CurrentPositionX", ref currentPositionX, stageXYZDevice.CurrentPositionX);
            if (currentPositionY != stageXYZDevice.CurrentPositionY)
                SetProperty("CurrentPositionY", ref currentPositionY, stageXYZDevice.CurrentPositionY);
            if (currentPositionZ != stageXYZDevice.CurrentPositionZ)
                SetProperty("CurrentPositionZ", ref currentPositionZ, stageXYZDevice.CurrentPositionZ);
            if (currentSpeedX != stageXYZDevice.CurrentSpeedX)
                SetProperty("CurrentSpeedX", ref currentSpeedX, stageXYZDevice.CurrentSpeedX);
            if (currentSpeedY != stageXYZDevice.CurrentSpeedY)
                SetProperty("CurrentSpeedY", ref currentSpeedY, stageXYZDevice.CurrentSpeedY);
            if (currentSpeedZ != stageXYZDevice.CurrentSpeedZ)
                SetProperty("CurrentSpeedZ", ref currentSpeedZ, stageXYZDevice.CurrentSpeedZ);
            // Stage workload
            if (currentDevicePosition != stageXYZDevice.CurrentPosition)
            {
                currentDevicePosition = stageXYZDevice.CurrentPosition;
                // The stored device value drives change detection, while the display falls back to
                // "Undefined" when the device reports null.
                SetProperty("CurrentPosition", ref currentPosition, currentDevicePosition != null ? currentDevicePosition : "Undefined");
            }
            if (currentDeviceZStack != stageXYZDevice.CurrentZStack)
            {
                currentDeviceZStack = stageXYZDevice.CurrentZStack;
                SetProperty("CurrentZStack", ref currentZStack, currentDeviceZStack != null ? currentDeviceZStack : "N/A");
            }
            if (currentDevicePlane != stageXYZDevice.CurrentPlane)
            {
                currentDevicePlane = stageXYZDevice.CurrentPlane;
                // The plane number is shown as text, or "N/A" when no plane is known.
                SetProperty("CurrentPlane", ref currentPlane, currentDevicePlane != null ? currentDevicePlane.ToString() : "N/A");
            }
            // Only the position column and its selected entry are refreshed here; the z-stack
            // column is not.
            positionColumnViewModel.Update();
            positionColumnViewModel.SelectedSettingsViewModel?.Update();
        }

        public override List<DeviceMenuItemInfo> GetDeviceMenuItemsInfo()
        {
            // The labels pair 10000 with 10 mm/s and 1000 with 1 mm/s, so speeds are in µm/s. The
            // value 0 is the entry labelled Maximum.
            List<DeviceMenuItemInfo> menuItems = new List<DeviceMenuItemInfo>()
            {
                new DeviceMenuItemInfo("ConnectCommand", "Connect"),
                new DeviceMenuItemInfo("DisconnectCommand", "Disconnect"),
                new DeviceMenuItemInfo("SetSpeedXCommand", "Maximum", "Speed X", 0, "CurrentSpeedX", 0),
                new DeviceMenuItemInfo("SetSpeedXCommand", "Fast (10mm/s)", "Speed X", 10000, "CurrentSpeedX", 10000),
                new DeviceMenuItemInfo("SetSpeedXCommand", "Slow (1mm/s)", "Speed X", 1000, "CurrentSpeedX", 1000),
                new DeviceMenuItemInfo("SetSpeedYCommand", "Maximum", "Speed Y", 0, "CurrentSpeedY", 0),
                new DeviceMenuItemInfo("SetSpeedYCommand", "Fast (10mm/s)", "Speed Y", 10000, "CurrentSpeedY", 10000),
                new DeviceMenuItemInfo("SetSpeedYCommand", "Slow (1mm/s)", "Speed Y", 1000, "CurrentSpeedY", 1000),
                new DeviceMenuItemInfo("SetSpeedZCommand", "Maximum", "Speed Z", 0, "CurrentSpeedZ", 0),
                new DeviceMenuItemInfo("SetSpeedZCommand", "Fast (10mm/s)", "Speed Z", 10000, "CurrentSpeedZ", 10000),
                new DeviceMenuItemInfo("SetSpeedZCommand", "Slow (1mm/s)", "Speed Z", 1000, "CurrentSpeedZ", 1000),
            };
            return (menuItems);
        }

        public override void SelectStartupSettings()
        {
            // Both collections must hold at least one entry, since First throws on an empty
            // sequence.
            PositionSettingsColumnViewModel.SelectedSettingsModel = stageXYZDevice.PositionSettings.First();
            ZStackSettingsColumnViewModel.SelectedSettingsModel = stageXYZDevice.ZStackSettings.First();
        }

        /// <summary>
        /// Moves one plane up (+1) or down (-1) using three cases in order. The first is a centred
        /// start, which is used when the current stack is unknown or the stage sits on the middle
        /// plane of an odd-plane stack. The second steps within the same stack. The third is a
        /// plain z offset.
        /// </summary>
        private void PlaneStep(int step)
        {
            string position = stageXYZDevice.CurrentPosition;
            int? plane = stageXYZDevice.CurrentPlane;
            string stack = stageXYZDevice.CurrentZStack;
            // Device state is read before this check, but nothing is moved when the step is
            // invalid.
            if (!(step == 1 || step == -1))
                throw new ArgumentException("Argument step must be 1 or -1.");
            ZStackSettingsModel selectedStackSettings = zStackColumnViewModel.SelectedSettingsModel;
            if (selectedStackSettings == null)
                return;
            ZStackSettingsModel stackModel = null;
            // The stack model is looked up only when the device reports a stack; the condition
            // below reads it only in that case.
            if (stack != null)
                stackModel = stageXYZDevice.ZStackSettings.GetItem(stack);
            bool stepDone = false;
            // Centred start: the target is the plane next to the centre of the selected stack. Six
            // planes gives up→4 and down→3; five planes gives up→3+1=4 and down→2.
            if (position != null && (stack == null ||
                (plane != null && stackModel.Planes % 2 == 1 && plane == (stackModel.Planes + 1) / 2)))
            {
                // position is known
                // stack is unknown or current plane is the mid-plane
                if (selectedStackSettings.Planes % 2 == 0 && step == 1)
                {
                    Move(position, selectedStackSettings.Name, selectedStackSettings.Planes / 2 + 1);
                }
                if (selectedStackSettings.Planes % 2 == 0 && step == -1)
                {
                    Move(position, selectedStackSettings.Name, selectedStackSettings.Planes / 2);
                }
                if (selectedStackSettings.Planes % 2 == 1)
                {
                    Move(position, selectedStackSettings.Name, (selectedStackSettings.Planes + 1) / 2 + step);
                }
                stepDone = true;
            }
            // Same stack as selected, with the target kept within 1..Planes. Plane 6 of 6 stepping
            // up gives 7, which fails here and falls through to the z move.
            if (position != null && stack != null && plane != null &&
                stack == selectedStackSettings.Name && !stepDone &&
                plane.Value + step <= selectedStackSettings.Planes && plane.Value + step >= 1)
            {
                // position is known
                // stack is known
                // known current plane
                // stacks are the same
                // final plane is in range
                Move(position, stack, plane.Value + step);
                stepDone = true;
            }
            // Fallback: moves z by step×Step from the live coordinates. For example, z=100 with
            // Step 1 stepping down goes to 99. All three axes must be known.
            if (!stepDone && selectedStackSettings != null)
            {
                double? x = stageXYZDevice.CurrentPositionX;
                double? y = stageXYZDevice.CurrentPositionY;
                double? z = stageXYZDevice.CurrentPositionZ;
                if (x != null && y != null && z != null)
                    MoveTo((double)x, (double)y, (double)z + step * selectedStackSettings.Step);
            }
        }

        /// <summary>
        /// Each private helper starts one device operation and reports any CommandError under its
        /// own title; MoveTo also uses "Move".
        /// </summary>
        private void Move(string position, string stack = null, int? plane = null)
        {
            var result = stageXYZDevice.BeginMove(position, stack, plane);
            if (result.CommandError != null)
                Message.CommandError("Move", result.CommandError);
        }

        private void MoveTop(string position, string stack)
        {
            var result = stageXYZDevice.BeginMoveTop(position, stack);
            if (result.CommandError != null)
                Message.CommandError("MoveTop", result.CommandError);
        }

        private void MoveBottom(string position, string stack)
        {
            var result = stageXYZDevice.BeginMoveBottom (position, stack);
            if (result.CommandError != null)
                Message.CommandError("MoveBottom", result.CommandError);
        }

        private void MoveTo(double x, double y, double z)
        {
            var result = stageXYZDevice.BeginMoveTo(x, y, z);
            if (result.CommandError != null)
                Message.CommandError("Move", result.CommandError);
        }



    }

    /// <summary>
    /// Z-stack definition: Step is the z distance between planes and Planes is the plane count
    /// PlaneStep works with. New entries default to 6 planes with a step of 1.
    /// </summary>
    public class ZStackSettingsModel : DeviceSettingsModel
    {
        public ZStackSettingsModel(string name) :
            base(name)
        {
            Step = 1;
            Planes = 6;
        }

        [JsonRequired]
        public double Step { get; set; }

        [JsonRequired]
        public int Planes { get; set; }
    }

}
