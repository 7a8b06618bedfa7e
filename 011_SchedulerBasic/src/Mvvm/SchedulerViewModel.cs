/*
 * Root view model of the scheduler window. It wraps the settings model obtained from the
 * scheduler, owns the acquisition and photomanipulation child view models, and turns the
 * scheduler's running state into status text and enabled buttons. An edit in either child raises
 * Dirty, which sets this view model's Dirty flag; Save and Cancel push to or reload both children
 * and then clear it. Commands forward to the scheduler. Update compares the scheduler's state,
 * progress and pending requests with cached copies and sets only the bound properties that
 * changed. Settings files are read as JSON and copied into the existing model.
 */
using MicroscopeCommon;
using MicroscopeCommon.Mvvm;
using MicroscopeCommon.Utilities;
using SchedulerBasic.Scheduler;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SchedulerBasic.Mvvm
{
    public class SchedulerViewModel : ViewModelBase
    {
        #region Private members

        // Scheduler model
        private SchedulerModel schedulerModel;

        // Dirty flag
        private bool dirty;

        // Scheduler
        private Scheduler.Scheduler scheduler;

        // Scheduler state
        private SchedulerState schedulerState;
        /// <summary>
        /// Pending flags as last read from the scheduler; Update compares them with the current
        /// ones to see whether the pending message must be rebuilt.
        /// </summary>
        private bool schedulerPendingPause;
        private bool schedulerPendingStop;
        private bool schedulerPendingAbort;

        // Status
        private SchedulerStatus status;
        private string statusMessage;
        private string pendingMessage;
        /// <summary>
        /// Time point and position display text, null when nothing is running.
        /// </summary>
        private string timePoint;
        private string position;
        private string errorMessage;
        /// <summary>
        /// Cached progress; Update assigns the scheduler's value only when it differs from this
        /// one.
        /// </summary>
        private double progress;

        private bool photomanipulationSelected;

            #endregion

        #region Constructors

        /// <summary>
        /// The children receive this model and its Photomanipulation object, so their Save writes
        /// straight into the model taken from scheduler.SchedulerSettings.
        /// </summary>
        public SchedulerViewModel(List<DeviceComponents> deviceComponentsList, Scheduler.Scheduler scheduler)
        {
            // Initial values
            statusMessage = "Ready";
            // Set directly so the status line has text before the first state update.
            pendingMessage = "";            

            // Create model and view model
            this.schedulerModel = scheduler.SchedulerSettings;
            this.dirty = false;

            // Button commands
            SnapCommand = new ViewModelCommand(Snap);
            LiveCommand = new ViewModelCommand(Live);
            PreviewCommand = new ViewModelCommand(Preview);
            StartCommand = new ViewModelCommand(Start);
            PauseCommand = new ViewModelCommand(Pause);
            StopCommand = new ViewModelCommand(Stop);
            AbortCommand = new ViewModelCommand(Abort);

            // The buttons start in the ready layout; UpdateStateProperties at the end of the
            // constructor may change it.
            CommandsReady();

            // Save/cancel root viewmodel
            SaveCommand = new ViewModelCommand(Save);
            CancelCommand = new ViewModelCommand(Cancel);

            LoadSettingsCommand = new ViewModelCommand(LoadSettings);
            SaveSettingsCommand = new ViewModelCommand(SaveSettings);

            // Child view models

            // Acquisition
            AcquisitionSettings = new AcquisitionSettingsViewModel(this.schedulerModel, deviceComponentsList);
            // Child edits set Dirty here. Because this subscription happens before Cancel runs
            // below, Cancel's own Dirty = false must come after the children reload.
            AcquisitionSettings.Dirty += ViewModel_Dirty;
            AcquisitionSettings.ErrorsChanged += AcquisitionSettingsViewModel_ErrorsChanged;

            // PhotoManipulation
            PhotomanipulationSettings = new PhotomanipulationSettingsViewModel(this.schedulerModel.Photomanipulation, 
                deviceComponentsList, scheduler);
            PhotomanipulationSettings.Dirty += ViewModel_Dirty;
            PhotomanipulationSettings.ErrorsChanged += PhotomanipulationSettings_ErrorsChanged; ; 

        

            // Register properties (for dependency checking)
            RegisterProperty(nameof(Dirty), ValidateDirty, new List<ViewModelCommand>() { SaveCommand, CancelCommand });
            // Each registration names the commands that depend on the property: Save and Cancel
            // need unsaved edits, and Save also needs both children to be free of errors.
            RegisterProperty(nameof(AcquisitionSettings), ValidateAcquisitionSettings, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(PhotomanipulationSettings), ValidatePhotomanipulationSettings, new List<ViewModelCommand>() { SaveCommand });

            // Load model settings to viewmodel
            Cancel();

            // Scheduler
            this.scheduler = scheduler;
            // The scheduler's state and pending flags are cached here so that Update can later
            // tell which of them changed.
            schedulerState = scheduler.State;
            schedulerPendingPause = scheduler.PendingPause;
            schedulerPendingStop = scheduler.PendingStop;
            schedulerPendingAbort = scheduler.PendingAbort;
            UpdateStateProperties();
        }

        #endregion

        #region Public properties (bindable)

        public SchedulerModel Model
        {
            get { return schedulerModel; }
        }

        /// <summary>
        /// Last status shown. UpdateStateProperties compares it with the scheduler's status to
        /// decide whether to run the one-time work for a new state.
        /// </summary>
        public SchedulerStatus Status
        {
            get { return status; }
            set { SetProperty(nameof(Status), ref status, value); }
        }

        public string StatusMessage
        {
            get { return statusMessage; }
            set { SetProperty(nameof(StatusMessage), ref statusMessage, value); }
        }

        public string PendingMessage
        {
            get { return pendingMessage; }
            set { SetProperty(nameof(PendingMessage), ref pendingMessage, value); }
        }

        public string TimePoint
        {
            get { return timePoint; }
            set { SetProperty(nameof(TimePoint), ref timePoint, value); }
        }

        public string Position
        {
            get { return position; }
            set { SetProperty(nameof(Position), ref position, value); }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            set { SetProperty(nameof(ErrorMessage), ref errorMessage, value); }
        }

        public double Progress
        {
            get { return progress; }
            set { SetProperty(nameof(Progress), ref progress, value); }
        }

        public bool Dirty
        {
            get { return dirty; }
            set { SetProperty(nameof(Dirty), ref dirty, value); }
        }

        public bool PhotomanipulationSelected
        {
            get { return photomanipulationSelected; }
            set { SetProperty(nameof(PhotomanipulationSelected), ref photomanipulationSelected, value); }
        }

        public ViewModelCommand SnapCommand { get; set; }
        public ViewModelCommand LiveCommand { get; set; }
        public ViewModelCommand PreviewCommand { get; set; }
        public ViewModelCommand StartCommand { get; set; }
        public ViewModelCommand PauseCommand { get; set; }
        public ViewModelCommand StopCommand { get; set; }
        public ViewModelCommand AbortCommand { get; set; }

        /// <summary>
        /// Save settings command
        /// </summary>
        public ViewModelCommand SaveCommand { get; set; }

        /// <summary>
        /// Cancel settings command
        /// </summary>
        public ViewModelCommand CancelCommand { get; set; }

        /// <summary>
        /// Load json settings file command
        /// </summary>
        public ViewModelCommand LoadSettingsCommand { get; set; }

        /// <summary>
        /// Save json settings file command
        /// </summary>
        public ViewModelCommand SaveSettingsCommand { get; set; }

        /// <summary>
        /// Acquisition settings
        /// </summary>
        public AcquisitionSettingsViewModel AcquisitionSettings { get; }          
        
        public PhotomanipulationSettingsViewModel PhotomanipulationSettings { get; }
        #endregion

        #region Public methods

        public void TerminateSchedulerThread()
        {
            scheduler.TerminateSchedulerThread();
        }

        /// <summary>
        /// Save settings
        /// </summary>
        public void Save()
        {
            // Global settings
            AcquisitionSettings.Save();
            PhotomanipulationSettings.Save();
            // Both children write normalized text back during Save, which raises Dirty, so the
            // flag is cleared only after they finish.
            Dirty = false;          
        }

        /// <summary>
        /// Cancel settings
        /// </summary>
        public void Cancel()
        {
            // Global settings
            AcquisitionSettings.Cancel();
            PhotomanipulationSettings.Cancel();
            // The children's setters raise Dirty while reloading, so the flag is cleared last.
            Dirty = false;
        }

        /// <summary>
        /// Load json file
        /// </summary>
        public void LoadSettings()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.FileName = "AcquisitionSettings.json";
            openFileDialog.DefaultExt = ".json";
            openFileDialog.Filter = "Json files (.json)|*.json";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                SchedulerModel newModel;
                // A null result means the load succeeded; on failure, or when the dialog is
                // cancelled, the model and the unsaved edits are left as they were.
                if (Json.TryLoadFromJsonFile(openFileDialog.FileName, out newModel) == null)
                {
                    // Copying into the existing model instead of replacing it keeps the children
                    // and the scheduler pointing at the same object. Cancel then reloads the
                    // children from it and clears Dirty.
                    schedulerModel.CopyFrom(newModel);

                    // Refresh the view model
                    Cancel();
                }
            }
        }

        /// <summary>
        /// Save json file
        /// </summary>
        public void SaveSettings()
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();

            // Default file name
            saveFileDialog.FileName = "AcquisitionSettings.json";
            saveFileDialog.DefaultExt = ".json";
            saveFileDialog.Filter = "Json files (.json)|*.json";

            if (saveFileDialog.ShowDialog() == true)
            {                
                // The model is locked during serialization so its values cannot change halfway
                // through the write. A returned error is shown in a message box; success shows
                // nothing.
                schedulerModel.Lock();
                string error = Json.TrySaveToJsonFile(saveFileDialog.FileName, schedulerModel);
                schedulerModel.Unlock();
                if (error != null)
                {
                    System.Windows.MessageBox.Show(error, "Microscope Control Software", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        public void Snap()
        {
            // Needs a selected settings entry with a selected channel; if either is missing, the
            // chained access throws a NullReferenceException.
            scheduler.Snap(schedulerModel, AcquisitionSettings.SelectedSettings.Model, AcquisitionSettings.SelectedSettings.SelectedChannel.Model);
        }
        public void Live()
        {
            // Same precondition as Snap: a selected settings entry and a selected channel must
            // exist.
            scheduler.Live(schedulerModel, AcquisitionSettings.SelectedSettings.Model, AcquisitionSettings.SelectedSettings.SelectedChannel.Model);
        }

        public void Preview()
        {
            // The flag decides whether Preview runs a photomanipulation with the child's model or
            // a preview of the selected acquisition settings.
            if (PhotomanipulationSelected)
            {
                scheduler.Photomanipulation(PhotomanipulationSettings.Model, schedulerModel);
            }
            else
            {
                scheduler.Preview(AcquisitionSettings.SelectedSettings.Model, schedulerModel);
            }
        }

        public void Start()
        {
            scheduler.Start();
        }
        public void Pause()
        {
            scheduler.Pause();
        }
        public void Stop()
        {
            scheduler.Stop();
        }
        public void Abort()
        {
            scheduler.Abort();
        }

        #endregion

        // Property validation methods - called by RegisterProperty() in the constructor

        #region Validation methods

        private string ValidateDirty()
        {
            // Reports an error while there are no unsaved edits; this is what ties Save and Cancel
            // to the Dirty state.
            if (dirty)
            { return null; }
            return "Not dirty!";
        }

        private string ValidateAcquisitionSettings()
        {
            // Mirrors the child's HasErrors so that Save depends on it.
            if (AcquisitionSettings.HasErrors)
            { return "Errors in acquisition settings."; }
            else
            { return null; }
        }

        private string ValidatePhotomanipulationSettings()
        {
            if (PhotomanipulationSettings.HasErrors)
            { return "Errors in photomanipulation settings."; }
            else
            { return null; }
        }
        #endregion

        public void Update()
        {
            // Update state?
            bool changedState = false;
            // Runs only when the scheduler's State no longer equals the cached one; otherwise the
            // status text and buttons stay as they are.
            if( this.schedulerState != this.scheduler.State )
            {
                SchedulerState newState = this.scheduler.State;

                // A status change forces the pending message to be rebuilt below even if no
                // pending flag changed, because the Pause message depends on the status.
                if ( this.schedulerState.Status != newState.Status )
                { changedState = true; }

                this.schedulerState = newState;
                UpdateStateProperties();
            }

            // Update progress?
            if( this.scheduler.Progress != this.progress )
            {
                // Assigned only on change, so repeated calls with a steady value raise no property
                // change.
                this.Progress = this.scheduler.Progress;
            }

            // Update pendings?
            if (this.schedulerPendingAbort != this.scheduler.PendingAbort ||
                this.schedulerPendingStop != this.scheduler.PendingStop ||
                this.schedulerPendingPause != this.scheduler.PendingPause ||
               changedState)
            {
                // Priority is Abort, then Stop, then Pause, so Abort and Pause both pending shows
                // "Pending: Abort". A pending pause is shown only until the scheduler reports
                // Paused; then the message is cleared.
                this.schedulerPendingAbort = this.scheduler.PendingAbort;
                this.schedulerPendingStop = this.scheduler.PendingStop;
                this.schedulerPendingPause = this.scheduler.PendingPause;

                // Refresh pending message
                if (!this.schedulerPendingAbort && !this.schedulerPendingStop && this.schedulerPendingPause == false)
                { this.PendingMessage = ""; }
                else if (this.schedulerPendingAbort == true)
                { this.PendingMessage = "Pending: Abort"; }
                else if (this.schedulerPendingStop == true)
                { this.PendingMessage = "Pending: Stop"; }
                else if ( this.schedulerPendingPause == true && this.schedulerState.Status != SchedulerStatus.Paused)
                {
                    this.PendingMessage = "Pending: Pause";
                }
                else if( this.schedulerPendingPause == true && this.schedulerState.Status == SchedulerStatus.Paused )
                {
                    this.PendingMessage = "";
                }
            }
        }

        private void UpdateStateProperties()
        {
            // Each case does its entry work (button layout, Status, fixed messages) only when
            // Status differs from the new state, so repeated calls in the same state skip it. The
            // lines after each if run on every call.
            switch(this.schedulerState.Status)
            {
                case SchedulerStatus.Ready:
                    // Returning to Ready restores the ready buttons and clears the error, time
                    // point and position.
                    if (this.Status != SchedulerStatus.Ready)
                    {
                        this.CommandsReady();
                        this.Status = SchedulerStatus.Ready;
                        this.StatusMessage = "Ready";
                        this.ErrorMessage = null;
                        this.TimePoint = null;
                        this.Position = null;
                    }
                    break;
                case SchedulerStatus.Acquiring:
                    if(this.Status != SchedulerStatus.Acquiring)
                    {
                        this.CommandsBusy();
                        this.Status = SchedulerStatus.Acquiring;
                        this.StatusMessage = "Acquiring";
                        this.ErrorMessage = null;
                    }
                    // Acquiring refreshes the time point and position on every call, since they
                    // advance during a run; Waiting and Paused refresh them only on entry.
                    UpdateTimePoint();
                    UpdatePosition();
                    break;
                case SchedulerStatus.Photomanipulation:
                    if (this.Status != SchedulerStatus.Photomanipulation)
                    {
                        this.CommandsBusy();
                        this.Status = SchedulerStatus.Photomanipulation;
                        this.StatusMessage = "Photomanipulation";
                        this.ErrorMessage = null;
                    }
                    UpdateTimePoint();
                    UpdatePosition();
                    break;
                case SchedulerStatus.Waiting:
                    if (this.Status != SchedulerStatus.Waiting)
                    {
                        this.CommandsBusy();
                        this.Status = SchedulerStatus.Waiting;
                        this.ErrorMessage = null;
                        UpdateTimePoint();
                        UpdatePosition();
                    }
                    // The countdown is rebuilt on every call. From 60.05 s up it is split into
                    // minutes and seconds, e.g. 125.3 gives "Waiting (2min 5.3s remaining)". Below
                    // that, 59.2 gives "Waiting (59.2s remaining)". A null time shows plain
                    // "Waiting".
                    Double? remaining = schedulerState.RemainingTime;
                    if (remaining == null)
                    { this.StatusMessage = "Waiting"; }
                    else if (remaining >= 60.05)
                    {
                        this.StatusMessage = "Waiting ("
                            + ((int)(remaining.Value / 60)).ToString() + "min "
                            + ((remaining.Value % 60).ToString("N1")) + "s remaining)";
                    }
                    else
                    {
                        this.StatusMessage = "Waiting (" + ((remaining.Value).ToString("N1")) + "s remaining)";
                    }
                    break;
                case SchedulerStatus.Error:
                    if (this.Status != SchedulerStatus.Error)
                    {
                        // Error uses the ready button layout so a new run can start, and shows the
                        // scheduler's error message until the status changes.
                        this.CommandsReady();
                        this.Status = SchedulerStatus.Error;
                        this.StatusMessage = "Error";
                        this.ErrorMessage = schedulerState.ErrorMessage;
                        this.TimePoint = null;
                        this.Position = null;
                    }
                    break;
                case SchedulerStatus.Paused:
                    if(this.Status != SchedulerStatus.Paused)
                    {
                        // While paused, the buttons switch to the paused layout, where Start stays
                        // enabled.
                        this.CommandsPaused();
                        this.Status = SchedulerStatus.Paused;
                        this.ErrorMessage = null;
                        UpdateTimePoint();
                        UpdatePosition();
                    }
                    Double? remainingPaused = schedulerState.RemainingTime; 
                    if(remainingPaused == null)
                    { this.StatusMessage = "Paused"; }
                    else
                    {
                        string modifier = "remaining";
                        // A negative remaining time is shown with its sign dropped and the word
                        // "late", e.g. -75 gives "Paused (1min 15.0s late)". A positive 30 gives
                        // "Paused (30.0s remaining)".
                        if(remainingPaused < 0)
                        {
                            remainingPaused = - remainingPaused;
                            modifier = "late"; 
                        }

                        if (remainingPaused >= 60.05)
                        {
                            this.StatusMessage = "Paused ("
                                + ((int)(remainingPaused.Value / 60)).ToString() + "min "
                                + ((remainingPaused.Value % 60).ToString("N1")) + "s " + modifier + ")";
                        }
                        else
                        {
                            this.StatusMessage = "Paused (" + ( remainingPaused.Value.ToString("N1") )
                                 + "s " + modifier + ")";
                        }
                    }
                    break;
            }
        }

        private void UpdateTimePoint()
        {
            var tp = this.schedulerState.TimePoint;
            // The state's time point is shown as its number, or cleared when the state has none.
            if (tp == null)
            { this.TimePoint = null; }
            else
            { this.TimePoint = tp.ToString(); }
        }

        private void UpdatePosition()
        {
            string pos = this.schedulerState.Position;
            // The position is prefixed with "Position: ", or cleared when the state has none.
            if (pos == null)
            { this.Position = null; }
            else
            { this.Position = "Position: " + pos; }
        }


        /// <summary>
        /// Ready layout: Snap, Live, Preview and Start are enabled; Pause, Stop and Abort are
        /// disabled.
        /// </summary>
        private void CommandsReady()
        {
            SnapCommand.Enable = true;
            LiveCommand.Enable = true;
            PreviewCommand.Enable = true;
            StartCommand.Enable = true;
            PauseCommand.Enable = false;
            StopCommand.Enable = false;
            AbortCommand.Enable = false;
        }

        /// <summary>
        /// Busy layout: only Pause, Stop and Abort are enabled while the scheduler runs.
        /// </summary>
        private void CommandsBusy()
        {
            SnapCommand.Enable = false;
            LiveCommand.Enable = false;
            PreviewCommand.Enable = false;
            StartCommand.Enable = false;
            PauseCommand.Enable = true;
            StopCommand.Enable = true;
            AbortCommand.Enable = true;
        }

        /// <summary>
        /// Paused layout: Start, Stop and Abort are enabled; Snap, Live, Preview and Pause are
        /// disabled.
        /// </summary>
        private void CommandsPaused()
        {
            SnapCommand.Enable = false;
            LiveCommand.Enable = false;
            PreviewCommand.Enable = false;
            StartCommand.Enable = true;
            PauseCommand.Enable = false;
            StopCommand.Enable = true;
            AbortCommand.Enable = true;
        }

        #region ViewModel event handler

        /// <summary>
        /// AcquisitionSettings changed - set dirty flag
        /// </summary>
        private void ViewModel_Dirty(object sender, EventArgs e)
        {
            // Any child edit marks unsaved changes. Save, Cancel and LoadSettings clear the flag
            // again through Save or Cancel.
            Dirty = true;
        }

        private void AcquisitionSettingsViewModel_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Re-validating AcquisitionSettings makes ValidateAcquisitionSettings read the child's
            // current HasErrors, which re-evaluates SaveCommand.
            ValidateProperty(nameof(AcquisitionSettings));
        }

        private void PhotomanipulationSettings_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Same as above, for the photomanipulation child's errors.
            ValidateProperty(nameof(PhotomanipulationSettings));
        }

        #endregion

    }
}
