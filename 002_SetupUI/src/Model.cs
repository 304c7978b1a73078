/*
 * Drives a WiX Burn bootstrapper through detect, plan and apply, and turns its callbacks into
 * observable state for the UI. Initialize attaches the engine handlers and starts detection; the
 * detect handlers set State, and an Uninstall launch command plans at once, while DoInstall,
 * DoUninstall and DoRepair plan on request. A successful plan records the pre-apply state and
 * calls Apply. Progress, error and completion callbacks, which may arrive off the UI thread,
 * update fields under _gate and raise change notifications on the dispatcher captured at
 * construction. Cancelling only sets a flag, which the progress and error handlers report back to
 * the engine as Cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SetupUI.Framework;
using SetupUI.Framework.UI;
using BootstrapperResult = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result;

namespace SetupUI
{
    /// <summary>
    /// Detection picks one of the Detected values; planning and apply then move through Applying to
    /// Applied or Failed.
    /// </summary>
    public enum InstallState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        Applying,
        Applied,
        Failed,
        DetectedDifferentBuildWithSameVersion
    }

    public class Model : NotifyingObject
    {
        // The user has cancelled the install in the UI up in the UAC.
        private const int UserCancelledBurnError = 1223;
        /// <summary>
        /// Checked alongside UserCancelledBurnError in HandleError: either code while Applying
        /// rolls the UI back instead of reporting a failure.
        /// </summary>
        const int UserCancelledMsiError = 1602;

        /// <summary>
        /// Guards the backing fields that engine callbacks touch; setters hold it only for the
        /// field write and raise notifications outside it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Bootstrapper _bootstrapper;
        /// <summary>
        /// Captured in the constructor, so the Model must be created on the UI thread; it marshals
        /// notifications and user prompts and is stopped by Shutdown.
        /// </summary>
        private System.Windows.Threading.Dispatcher _dispatcher;
        private InstallState _state;
        /// <summary>
        /// Set by the Do* methods and passed to Engine.Apply as the parent window for engine UI.
        /// </summary>
        private IntPtr _windowHandle;
        private int _progress;
        private string _message;
        private bool _cancellationRequested;
        /// <summary>
        /// _executeProgress and _cacheProgress hold the latest percentages of the two apply phases,
        /// which UpdateProgress combines into Progress.
        /// </summary>
        private double _executeProgress;
        private double _cacheProgress;
        private string _applyingAction;
        private bool _isRestartRequired;
        private bool _restartOnShutdown;

        /// <summary>
        /// Friendlier texts for specific failing apply statuses, keyed by the status cast to uint;
        /// UpdateMessageIfFailed appends the code to the chosen text.
        /// </summary>
        private Dictionary<uint, string> _errorDictionary = new Dictionary<uint, string>
                                                    {
                                                        {0x80072EE7, "We need to download some additional files, but there was a problem with your internet connection.\n\nPlease check that you are connected and try again."},
                                                        {0x80070490, "There was a problem verifying some additional files.\n\nTry moving this setup file into an empty folder, then run it again."},
                                                        {0x80070652, "There is another installer already running.\n\nPlease wait until it has finished, then try again."},
                                                        {0x800700E8, "Your anti-virus software may be blocking installation."}
                                                    };

        public Model(Bootstrapper bootstrapper)
        {
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _bootstrapper = bootstrapper;
            // Starts with an empty label so bindings have text before Plan sets one.
            ApplyingAction = "";
        }

        /// <summary>
        /// Raised on the UI thread by HandleError; handlers set the args' Result to the user's
        /// choice, which HandleError reads back after the call returns.
        /// </summary>
        public event EventHandler<UserInteractionEventArgs> UserInteractionRequired;

        protected virtual void OnUserInteractionRequired(UserInteractionEventArgs e)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // a null delegate.
            EventHandler<UserInteractionEventArgs> handler = UserInteractionRequired;
            if (handler != null) handler(this, e);
        }

        public Engine Engine
        {
            get { return _bootstrapper.Engine; }
        }

        /// <summary>
        /// Holds the last status passed to HandleApplyComplete.
        /// </summary>
        public int Result { get; set; }

        public int Progress
        {
            get
            {
                lock (_gate)
                {
                    return _progress;
                }
            }
            set
            {
                lock (_gate)
                {
                    _progress = value;
                }
                DispatcherSafeRaisePropertyChanged(() => Progress);
            }
        }

        public bool IsRestartRequired
        {
            get
            {
                lock (_gate)
                {
                    return _isRestartRequired;
                }
            }
            set
            {
                lock (_gate)
                {
                    _isRestartRequired = value;
                }
                DispatcherSafeRaisePropertyChanged(() => IsRestartRequired);
            }
        }

        /// <summary>
        /// Read only by HandleShutdown, and unlike the other properties it raises no change
        /// notification.
        /// </summary>
        public bool RestartOnShutdown
        {
            get
            {
                lock (_gate)
                {
                    return _restartOnShutdown;
                }
            }
            set
            {
                lock (_gate)
                {
                    _restartOnShutdown = value;
                }
            }
        }

        /// <summary>
        /// On the dispatcher thread it raises at once; from any other thread it queues the
        /// notification with BeginInvoke, so the caller does not block and listeners may read a
        /// value that has changed again by then.
        /// </summary>
        private void DispatcherSafeRaisePropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> expression)
        {
            if (_dispatcher.CheckAccess())
            {
                RaisePropertyChanged(expression);
            }
            else
            {
                _dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(expression)));
            }
        }

        public string Message
        {
            get
            {
                lock (_gate)
                {
                    return _message;
                }
            }
            set
            {
                lock (_gate)
                {
                    _message = value;
                }
                DispatcherSafeRaisePropertyChanged(() => Message);
            }
        }

        /// <summary>
        /// Expands the engine's WixBundleLog variable through FormatString.
        /// </summary>
        public string LogPath
        {
            get { return GetBootstrapperVariable("WixBundleLog"); }
        }

        public InstallState State
        {
            get
            {
                lock (_gate)
                {
                    return _state;
                }
            }
            // Only the engine handlers change State; the UI can only observe it.
            private set
            {
                lock (_gate)
                {
                    _state = value;
                }
                DispatcherSafeRaisePropertyChanged(() => State);
            }
        }

        public Command Command
        {
            get { return _bootstrapper.Command; }
        }

        /// <summary>
        /// Called when the window closes and by HandleApplyComplete for runs without full display.
        /// </summary>
        public void Shutdown()
        {
            _dispatcher.InvokeShutdown();
        }

        public void Log(LogLevel level, string message)
        {
            Engine.Log(level, message);
        }

        /// <summary>
        /// Handlers must be attached before Engine.Detect or early detect callbacks would be
        /// missed; each call attaches another set, so call it once.
        /// </summary>
        public void Initialize()
        {
            Log(LogLevel.Verbose, "Begin");
            State = InstallState.Initializing;
            _bootstrapper.DetectBegin += HandleDetectBegin;
            _bootstrapper.DetectRelatedBundle += HandleDetectRelatedBundle;
            _bootstrapper.DetectComplete += HandleDetectComplete;
            _bootstrapper.PlanComplete += HandlePlanComplete;
            _bootstrapper.Progress += HandleProgress; _bootstrapper.CacheAcquireProgress += HandleCacheAcquireProgress;
            _bootstrapper.ExecuteProgress += HandleExecuteProgress;
            _bootstrapper.Error += HandleError;
            _bootstrapper.ApplyComplete += HandleApplyComplete;
            _bootstrapper.ResolveSource += HandleResolveSource;
            _bootstrapper.ExecuteFilesInUse += HandleFilesInUse;
            _bootstrapper.RestartRequired += HandleRestartRequired;
            _bootstrapper.Shutdown += HandleShutdown;
            Engine.Detect();
        }

        void HandleShutdown(object sender, ShutdownEventArgs e)
        {
            // Answering Restart makes the engine restart the machine as it shuts down; the flag is
            // only set from outside the Model.
            if (RestartOnShutdown)
            {
                e.Result = BootstrapperResult.Restart;
            }
        }

        void HandleRestartRequired(object sender, RestartRequiredEventArgs e)
        {
        }

        void HandleFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
        {
            Log(LogLevel.Verbose, "Detected Files in Use: " + string.Join(", ", e.Files.ToArray()));
        }

        void HandleResolveSource(object sender, ResolveSourceEventArgs e)
        {
            // If the package file is not on disk and a download URL exists, the engine is told to
            // download it; otherwise its default result stands.
            if (!File.Exists(e.LocalSource) && !string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = BootstrapperResult.Download;
            }
        }

        void HandleApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Result = e.Status;
            // After a UAC cancel, ResetUIAfterCancellation has already put State back to
            // PreApplyState, so this completion must not overwrite it with Applied or Failed.
            if (State != PreApplyState)
            {
                State = HResult.Succeeded(e.Status) ? InstallState.Applied : InstallState.Failed;
                // Fills Message only when HandleError left it empty.
                UpdateMessageIfFailed((uint)e.Status);
            }
            if (e.Restart == ApplyRestart.RestartRequired)
            {
                IsRestartRequired = true;
            }
            // Runs without full display shut down as soon as apply completes; a full-display run
            // stays open for the user.
            if (Command.Display != Display.Full || Command.Display == Display.Passive && !HResult.Succeeded(e.Status))
            {
                Shutdown();
            }
        }

        private void UpdateMessageIfFailed(uint status)
        {
            if (State == InstallState.Failed && string.IsNullOrEmpty(Message))
            {
                if (_errorDictionary.ContainsKey(status))
                {
                    // For example, status 0x80070652 gives the installer-running text followed by
                    // "(Error code 0x80070652)"; {0:x} prints lowercase hex.
                    Message = _errorDictionary[status] + string.Format("\n\n(Error code 0x{0:x})", status);
                }
                else
                    Message = string.Format("The error code is 0x{0:x} - sorry we can't be more helpful.", status);
                Log(LogLevel.Verbose, "Updated Message: " + Message);
            }
        }

        void HandleError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            var cancelling = false;
            // The flag is read once under the lock so the check below uses a single consistent
            // value.
            lock (_gate)
            {
                cancelling = _cancellationRequested;
            }
            if (cancelling)
            {
                // Answering Cancel makes the engine stop instead of asking the user.
                e.Result = BootstrapperResult.Cancel;
                return;
            }

            if (State == InstallState.Applying)
            {
                if (e.ErrorCode == UserCancelledBurnError || e.ErrorCode == UserCancelledMsiError) // means the user aborted in UAC
                {
                    ResetUIAfterCancellation();
                    return;
                }
            }
            // Stored first so that UpdateMessageIfFailed keeps the engine's text rather than a
            // generic one.
            Message = e.ErrorMessage;
            if (ErrorType.HttpServerAuthentication == e.ErrorType || ErrorType.HttpProxyAuthentication == e.ErrorType)
            {
                // Proxy and server authentication errors are retried without asking the user.
                e.Result = BootstrapperResult.TryAgain;
            }
            else
            {
                var args = new UserInteractionEventArgs
                               {
                                   Buttons = TranslateUIHintToButtons(e.UIHint),
                                   Message = e.ErrorMessage,
                                   Result = MessageBoxResult.None
                               };

                // Invoke blocks this callback until the UI handlers return, so args.Result holds
                // the user's answer when it is read below.
                _dispatcher.Invoke(new Action(() => OnUserInteractionRequired(args)));

                // The answer is forwarded only when the button translation was exact: hint 2 falls
                // back to OK (0), so the engine's default result is kept. The cast relies on
                // MessageBoxResult and the engine's Result sharing numbers, e.g. Yes and No are 6
                // and 7 in both.
                if ((e.UIHint & 0xF) == (int)args.Buttons)
                {
                    e.Result = (BootstrapperResult)args.Result;
                }
            }
        }

        public void SetBootstrapperNumericVariable(string variable, int value)
        {
            Engine.NumericVariables[variable] = value;
        }
        public long GetBootstrapperNumericVariable(string variable)
        {
            return Engine.NumericVariables[variable];
        }

        MessageBoxButton TranslateUIHintToButtons(int uiHint)
        {
            // Only the low four bits choose the buttons: hint 0x21 masks to 1 and gives OKCancel,
            // and any unlisted value, such as 2, falls back to OK.
            switch (uiHint & 0xF)
            {
                case 0:
                    return MessageBoxButton.OK;
                case 1:
                    return MessageBoxButton.OKCancel;
                case 3:
                    return MessageBoxButton.YesNoCancel;
                case 4:
                    return MessageBoxButton.YesNo;
            }
            return MessageBoxButton.OK;
        }

        /// <summary>
        /// Zeroes both phase percentages, clears the message and restores the state seen before
        /// Apply, so the UI looks as it did before the attempt.
        /// </summary>
        private void ResetUIAfterCancellation()
        {
            lock (_gate)
            {
                _cacheProgress = 0;
                _executeProgress = 0;
            }
            Message = "";
            UpdateProgress();
            State = PreApplyState;
        }

        void HandleExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            // Progress's setter takes _gate again inside this lock; Monitor locks are reentrant,
            // so this does not deadlock.
            lock (_gate)
            {
                _executeProgress = e.OverallPercentage;
                UpdateProgress();
                ApplyProgressResult(e);
            }
        }

        private void UpdateProgress()
        {
            // If the bundle was already present, only execute progress counts (60 gives 60);
            // otherwise the phases are averaged, e.g. cache 100 and execute 60 give 80.
            if (PreApplyState == InstallState.DetectedPresent)
            {
                Progress = (int) _executeProgress;
            }
            else
            {
                Progress = (int) ((_executeProgress + _cacheProgress)/2);
            }
        }

        void HandleCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            lock (_gate)
            {
                _cacheProgress = e.OverallPercentage;
                UpdateProgress();
                ApplyProgressResult(e);
            }

        }

        void HandleProgress(object sender, ProgressEventArgs e)
        {
            // Overall progress overwrites the combined value from the cache and execute handlers
            // until the next of their events overwrites it back.
            Progress = e.OverallPercentage;
            ApplyProgressResult(e);
        }

        void ApplyProgressResult(ResultEventArgs e)
        {
            // Checked on every progress callback, so CancelCurrentAction takes effect at the
            // engine's next progress report.
            e.Result = _cancellationRequested ? BootstrapperResult.Cancel : BootstrapperResult.Ok;
        }

        void HandlePlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (HResult.Succeeded(e.Status))
            {
                // Remembered so that UpdateProgress, WasInstalled and the cancel handling can tell
                // what was detected before Applying replaced it.
                PreApplyState = State;
                State = InstallState.Applying;
                // The engine reports the outcome through HandleApplyComplete.
                Engine.Apply(_windowHandle);
            }
            else
            {
                State = InstallState.Failed;
            }
        }

        private InstallState PreApplyState { get; set; }

        public string ApplyingAction
        {
            get { return _applyingAction; }
            set
            {
                _applyingAction = value;
                RaisePropertyChanged(() => ApplyingAction);                
            }
        }

        public bool WasInstalled
        {
            // True only when detection found nothing installed and the apply then succeeded.
            get { return PreApplyState == InstallState.DetectedAbsent && State == InstallState.Applied; }
        }

        void HandleDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // An Uninstall launch action plans at once without a user choice; otherwise the UI
            // stays in the detected state until a Do* call.
            if (Command.Action == LaunchAction.Uninstall)
            {
                Log(LogLevel.Verbose, "Doing automatic uninstall");
                Plan(LaunchAction.Uninstall);
            }
            else if (!HResult.Succeeded(e.Status))
            {
                State = InstallState.Failed;
            }
        }

        private void Plan(LaunchAction launchAction)
        {
            switch (launchAction)
            {
                case LaunchAction.Uninstall:
                    ApplyingAction = "Uninstalling";
                    break;
                case LaunchAction.Install:
                    ApplyingAction = "Installing";
                    break;
                case LaunchAction.Modify:
                    ApplyingAction = "Modifying";
                    break;
                case LaunchAction.Repair:
                    ApplyingAction = "Repairing";
                    break;
                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    ApplyingAction = "Updating";
                    break;
                default:
                    ApplyingAction = "";
                    break;
            }
            // Clears any cancel left from an earlier attempt so the new plan's progress callbacks
            // answer Ok.
            ResetCancellation();
            Engine.Plan(launchAction);
        }

        void HandleDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            Log(LogLevel.Verbose, string.Format("Detected related bundle: {0}, Operation: {1}, Relation: {2}, Version: {3}", e.BundleTag, e.Operation, e.RelationType, e.Version));
            // These overwrite the Present or Absent value that HandleDetectBegin set when
            // detection began.
            if (e.Operation == RelatedOperation.Downgrade)
            {
                State = InstallState.DetectedNewer;
            }
            else if (e.Operation == RelatedOperation.None)
            {
                State = InstallState.DetectedDifferentBuildWithSameVersion;
            }
        }

        void HandleDetectBegin(object sender, DetectBeginEventArgs e)
        {
            State = e.Installed ? InstallState.DetectedPresent : InstallState.DetectedAbsent;
        }

        public void DoInstall(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
            Plan(LaunchAction.Install);
        }

        public void DoUninstall(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
            Plan(LaunchAction.Uninstall);
        }

        public void DoRepair(IntPtr windowHandle)
        {
            ResetCancellation();
            _windowHandle = windowHandle;
            Plan(LaunchAction.Repair);
        }

        private void ResetCancellation()
        {
            lock (_gate)
            {
                _cancellationRequested = false;
            }
        }

        public void CancelCurrentAction()
        {
            // Only sets the flag; the engine stops when a progress or error callback next answers
            // Cancel.
            lock (_gate)
            {
                _cancellationRequested = true;
            }
        }

        public string GetBootstrapperVariable(string variable)
        {
            // FormatString expands any [Variable] references inside the stored value.
            return Engine.FormatString(Engine.StringVariables[variable]);
        }

        public void SetBootstrapperVariable(string variable, string value)
        {
            Engine.StringVariables[variable] = value;
        }
    }
}
