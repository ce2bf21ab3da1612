/*
 * Keeps the analyzer window's bindable state in step with AnalyzerAppLogic. The constructor wraps
 * the logic's analyzing engine, device info and parser settings in child view models, then
 * subscribes to the logic's PropertyChanged. When the logic reports a "State" change, UpdateState
 * turns that state into a full set of enable and visibility flags plus the start button text, and
 * then passes the connected flag to AnalyzerInfoViewModel. The busy, progress, file name and
 * autoscroll properties are simple notifying holders that other code writes. The constructor does
 * not call UpdateState, so every flag keeps its default until the first state change or an
 * explicit call.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Security.Permissions;
using System.Windows;

using Ellenex.IolinkAnalyzer.Gui;
using Ellenex.Wpf.Collections;
using System.Runtime.CompilerServices;


using NLog;


namespace Ellenex.IolinkAnalyzer
{
    internal class AnalyzerAppViewModel : INotifyPropertyChanged
    {
        public AnalyzingLogicViewModel AnalyzingModel { get; private set; }

        /// <summary>
        /// Nothing in this class adds items to this collection. It is only exposed for binding.
        /// </summary>
        public AsyncObservableCollection<string> AnalyzerDevices { get; } = new AsyncObservableCollection<string>();

        private AnalyzerAppLogic _appLogic;

        public IolinkDeviceInfoControlViewModel DeviceInfoModel { get; private set; }

        public IolinkParseSettingsViewModel ParseSettingsModel { get; set; }

        public AnalyzerInfoViewModel AnalyzerInfoViewModel { get; private set; }

        /// <summary>
        /// The setter also raises WindowTitle because that title is computed from this value.
        /// Without the second notification, the title bar would keep showing the old file name.
        /// </summary>
        public string CurrentFileName
        {
            get
            {
                return _currentFileName;
            }
            set
            {
                _currentFileName = value;
                NotifyPropertyChanged("CurrentFileName");
                NotifyPropertyChanged("WindowTitle");
            }
        }

        /// <summary>
        /// The title is rebuilt on every read from the entry assembly's file version. For example,
        /// version 2.3.5 with CurrentFileName "captures\run1.bin" gives "IO-Link Analyzer 2.3.5
        /// BETA 'run1.bin'".
        /// </summary>
        public string WindowTitle
        {
            get
            {
                string title = "";

                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                title += string.Format("IO-Link Analyzer");
                title += string.Format(" {0}.{1}.{2}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);
                // An odd build part marks a BETA build. Build 5 appends " BETA" and build 4 does
                // not.
                if (fvi.FileBuildPart % 2 != 0)
                    title += string.Format(" BETA");

                // Only the file name is shown, without its directory. A null, empty or whitespace
                // name adds no suffix.
                if (!string.IsNullOrWhiteSpace(CurrentFileName))
                    title += " '" + Path.GetFileName(CurrentFileName) + "'";

                return title;
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }
        public int Progress 
        {
            get
            {
                return _progress;
            }
            set
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Unlike Progress, this setter raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public int ProgressTotal
        {
            get
            {
                return _progressTotal;
            }
            set
            {
                if (_progressTotal != value)
                {
                    _progressTotal = value;
                    NotifyPropertyChanged("ProgressTotal");
                }
            }
        }

        public string BusyTitle
        {
            get
            {
                return _busyTitle;
            }
            set
            {
                _busyTitle = value;
                NotifyPropertyChanged("BusyTitle");
            }
        }

        public string BusyMessage
        {
            get
            {
                return _busyMessage;
            }
            set
            {
                _busyMessage = value;
                NotifyPropertyChanged("BusyMessage");
            }
        }

        /// <summary>
        /// Autoscroll starts enabled. The default button text matches the label that UpdateState
        /// uses in every state except PAUSED.
        /// </summary>
        private bool _isAutoscrollEnabled = true;
        private bool _isBusy;
        private string _busyTitle;
        private string _busyMessage;
        private string _currentFileName;
        private int _selectedDevice;
        private int _progress;
        private int _progressTotal;
        private string _startButtonText = "Start Capture";

        public bool IsAutoscrollEnabled
        {
            get
            {
                return _isAutoscrollEnabled;
            }
            set
            {
                _isAutoscrollEnabled = value;
                NotifyPropertyChanged("IsAutoscrollEnabled");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// appLogic and its AnalyzingLogic must be non-null, because they are dereferenced right
        /// away. The child view models wrap objects owned by appLogic instead of creating their
        /// own.
        /// </summary>
        public AnalyzerAppViewModel(AnalyzerAppLogic appLogic)
        {
            _appLogic = appLogic;

            AnalyzingModel = new AnalyzingLogicViewModel(appLogic.AnalyzingLogic);
            DeviceInfoModel = new IolinkDeviceInfoControlViewModel(appLogic.AnalyzingLogic.IolinkDeviceInfo);
            ParseSettingsModel = new IolinkParseSettingsViewModel(appLogic.ParserSettingsGui);

            // The info view model only learns about the connection through UpdateState. Until then
            // it treats the app as offline.
            this.AnalyzerInfoViewModel = new AnalyzerInfoViewModel();

            // The subscription is made after the child view models exist, so a State change raised
            // from now on can safely reach UpdateState.
            appLogic.PropertyChanged += appLogic_PropertyChanged;
        }

        /// <summary>
        /// Every named state assigns all thirteen flags and StartButtonText. This means no value
        /// can carry over from an earlier state. Each setter notifies unconditionally, so one call
        /// raises fourteen PropertyChanged events even when nothing changed. An unrecognised state
        /// leaves every flag as it was but still refreshes the info panel.
        /// </summary>
        public void UpdateState()
        {
            switch (_appLogic.State)
            {
                case AnalyzerAppLogic.AppState.OFFLINE:
                    StartButtonText = "Start Capture";
                    CanCreateNewSession = false;
                    CanDisconnect = false;
                    CanConnect = true;
                    CanStartCapture = false;
                    CanStopCapture = false;
                    CanClear = false;
                    CanLoadFile = true;
                    // Saving is allowed offline only when frames are already in AllRawFrames. This
                    // value is checked only when UpdateState runs, so frames added later do not
                    // enable saving until the next state change.
                    CanSaveFile = _appLogic.AnalyzingLogic.AllRawFrames.Count > 0;
                    CanConfigCaptureSettings = false;
                    IsConnected = false;
                    IsGuiVisible = true;
                    CanPause = false;
					IsCapturing = false;
					break;
                case AnalyzerAppLogic.AppState.CONNECTED:
                    StartButtonText = "Start Capture";
                    CanCreateNewSession = true;
                    CanDisconnect = true;
                    CanConnect = false;
                    CanStartCapture = true;
                    CanStopCapture = false;
                    CanClear = false;
                    CanLoadFile = false;
                    CanSaveFile = false;
                    CanConfigCaptureSettings = true;
                    IsConnected = true;
                    IsGuiVisible = true;
                    CanPause = false;
					IsCapturing = false;
					break;
                case AnalyzerAppLogic.AppState.CAPTURING:
                    StartButtonText = "Start Capture";
                    CanCreateNewSession = true;
                    CanDisconnect = true;
                    CanConnect = false;
                    CanStartCapture = false;
                    CanStopCapture = true;
                    CanClear = true;
                    CanLoadFile = false;
                    CanSaveFile = false;
                    CanConfigCaptureSettings = false;
                    IsConnected = true;
                    IsGuiVisible = true;
                    CanPause = true;
					IsCapturing = true;
					break;
                case AnalyzerAppLogic.AppState.PAUSED:
                    // While paused, the start button becomes "Resume Capture" and is enabled
                    // together with stop and clear. IsCapturing stays true, so the UI still counts
                    // this as a capture session.
                    StartButtonText = "Resume Capture";
                    CanCreateNewSession = true;
                    CanDisconnect = true;
                    CanConnect = false;
                    CanStartCapture = true;
                    CanStopCapture = true;
                    CanClear = true;
                    CanLoadFile = false;
                    CanSaveFile = _appLogic.AnalyzingLogic.AllRawFrames.Count > 0;
                    CanConfigCaptureSettings = false;
                    IsConnected = true;
                    IsGuiVisible = true;
                    CanPause = false;
					IsCapturing = true;
					break;
                // While analyzing, the device is connected but the user can neither start nor stop
                // a capture. Saving depends on whether any raw frames exist.
                case AnalyzerAppLogic.AppState.ANALYZING:
                    StartButtonText = "Start Capture";
                    CanCreateNewSession = true;
                    CanDisconnect = true;
                    CanConnect = false;
                    CanStartCapture = false;
                    CanStopCapture = false;
                    CanClear = false;
                    CanLoadFile = false;
                    CanSaveFile = _appLogic.AnalyzingLogic.AllRawFrames.Count > 0;
                    CanConfigCaptureSettings = false;
                    IsConnected = true;
                    IsGuiVisible = true;
                    CanPause = false;
					IsCapturing = false;
					break;
                // Quitting disables every action and hides the GUI through IsGuiVisible.
                case AnalyzerAppLogic.AppState.QUITTING:
                    StartButtonText = "Start Capture";
                    CanCreateNewSession = false;
                    CanDisconnect = false;
                    CanConnect = false;
                    CanStartCapture = false;
                    CanStopCapture = false;
                    CanClear = false;
                    CanLoadFile = false;
                    CanSaveFile = false;
                    CanConfigCaptureSettings = false;
                    IsConnected = false;
                    IsGuiVisible = false;
                    CanPause = false;
					IsCapturing = false;
					break;
                default:
                    break;
            }

            // This runs after the switch for every state, including unknown ones.
            // UpdateConnectedStatus makes the info panel refresh all of its bindings, for example
            // switching between "offline" and the capture status text.
            this.AnalyzerInfoViewModel.UpdateConnectedStatus(this.IsConnected);
        }

        /// <summary>
        /// Only "State" changes are acted on. Any other property name raised by appLogic is ignored
        /// here, and the handler runs on whichever thread raised the event.
        /// </summary>
        void appLogic_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State")
            {
                UpdateState();
            }
        }

        public int SelectedDevice
        {
            get
            {
                return _selectedDevice;
            }
            set
            {
                _selectedDevice = value;
                NotifyPropertyChanged("SelectedDevice");
            }
        }

        private bool canConnect;

        public bool CanConnect
        {
            get
            {
                return canConnect;
            }
            set
            {
                canConnect = value;
                NotifyPropertyChanged("CanConnect");
            }
        }

        private bool canPause;

        public bool CanPause
        {
            get
            {
                return canPause;
            }
            set
            {
                canPause = value;
                NotifyPropertyChanged("CanPause");
            }
        }

        private bool canDisconnect;

        public bool CanDisconnect
        {
            get
            {
                return canDisconnect;
            }
            set
            {
                canDisconnect = value;
                NotifyPropertyChanged("CanDisconnect");
            }
        }

        private bool canStartCapture;

        public bool CanStartCapture
        {
            get
            {
                return canStartCapture;
            }
            set
            {
                canStartCapture = value;
                NotifyPropertyChanged("CanStartCapture");
            }
        }

        private bool canStopCapture;

        public bool CanStopCapture
        {
            get
            {
                return canStopCapture;
            }
            set
            {
                canStopCapture = value;
                NotifyPropertyChanged("CanStopCapture");
            }
        }

        private bool canClear;

        public bool CanClear
        {
            get
            {
                return canClear;
            }
            set
            {
                canClear = value;
                NotifyPropertyChanged("CanClear");
            }
        }

        private bool canLoadFile;

        public bool CanLoadFile
        {
            get
            {
                return canLoadFile;
            }
            set
            {
                canLoadFile = value;
                NotifyPropertyChanged("CanLoadFile");
            }
        }

        private bool canSaveFile;

        public bool CanSaveFile
        {
            get
            {
                return canSaveFile;
            }
            set
            {
                canSaveFile = value;
                NotifyPropertyChanged("CanSaveFile");
            }
        }

        private bool canConfigCaptureSettings;

        public bool CanConfigCaptureSettings
        {
            get
            {
                return canConfigCaptureSettings;
            }
            set
            {
                canConfigCaptureSettings = value;
                NotifyPropertyChanged("CanConfigCaptureSettings");
            }
        }

        private bool canCreateNewSession;

        public bool CanCreateNewSession
        {
            get
            {
                return canCreateNewSession;
            }
            set
            {
                canCreateNewSession = value;
                NotifyPropertyChanged("CanCreateNewSession");
            }
        }

        private bool isGuiVisible;

        public bool IsGuiVisible
        {
            get
            {
                return isGuiVisible;
            }
            set
            {
                isGuiVisible = value;
                NotifyPropertyChanged("IsGuiVisible");
            }
        }

        private bool isCapturing;

        public bool IsCapturing
        {
            get
            {
                return isCapturing;
            }
            set
            {
                isCapturing = value;
                NotifyPropertyChanged("IsCapturing");
            }
        }

        private bool isConnected;

        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                isConnected = value;
                NotifyPropertyChanged("IsConnected");
            }
        }

        public string StartButtonText
        {
            get
            {
                return _startButtonText;
            }
            set
            {
                _startButtonText = value;
                NotifyPropertyChanged("StartButtonText");
            }
        }

        /// <summary>
        /// UpdateState never sets these two flags. They change only through their setters.
        /// </summary>
        bool _isSafetyLicensed = false;
        public bool IsSafetyLicensed
        {
            get
            {
                return _isSafetyLicensed;
            }
            set
            {
                _isSafetyLicensed = value;
                NotifyPropertyChanged("IsSafetyLicensed");
            }
        }

        bool _isCaptureFileLoaded = false;
        public bool IsCaptureFileLoaded
        {
            get
            {
                return _isCaptureFileLoaded;
            }
            set
            {
                _isCaptureFileLoaded = value;
                NotifyPropertyChanged("IsCaptureFileLoaded");
            }
        }

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The null-conditional call skips raising when there are no subscribers. Every setter
            // here passes an explicit name, so the CallerMemberName default is not used.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
