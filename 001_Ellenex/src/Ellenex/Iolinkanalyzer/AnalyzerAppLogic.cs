/*
 * Runs the analyzer application as a state machine over AppState, driven by Trigger values. Public
 * methods and device events each pass one trigger to stateMachine, which picks the action from the
 * current state, then runs any entry action before it sets State. While OFFLINE, a background
 * thread polls for attached analyzers and posts the list to the UI dispatcher. Connecting checks
 * the firmware label and version and either reads the device license or starts a firmware download
 * thread. Raw frames from the device go into AnalyzingLogic, and a one-second dispatcher timer
 * pushes its visible lists to the UI. Capture files are loaded, saved and exported to CSV from
 * either the loaded file or the live session.
 */
using Ellenex.IolinkAnalyzer.AnalyzerCom;
using Ellenex.IolinkAnalyzer.FileHandling;
using Ellenex.Iolinkanalyzer.Licensing;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Ellenex.IolinkAnalyzer
{
  class AnalyzerAppLogic : INotifyPropertyChanged
  {
    /// <summary>
    /// INIT is only the starting state and moves to OFFLINE on the first trigger. QUITTING has no
    /// case in stateMachine, so any trigger that arrives after quitting is only logged.
    /// </summary>
    public enum AppState { INIT, OFFLINE, DOWNLOADING, CONNECTED, PAUSED, CAPTURING, ANALYZING, QUITTING }
    /// <summary>
    /// A trigger that the current state does not handle makes stateMachine log an error and throw
    /// InvalidOperationException. For example, DISCONNECT while DOWNLOADING throws.
    /// </summary>
    private enum Trigger { NONE, CONNECT, START_CAPTURE, DEVICE_REMOVED, STOP_CAPTURE, QUIT, LOAD_FILE, SAVE_FILE_AS, SAVE_FILE_CSV, DOWNLOAD_COMPLETE, DOWNLOAD_FAILED_OR_DENIED, DISCONNECT, NEW_SESSION }

    #region FIRMWARE_TARGET_VERSION
    /// <summary>
    /// Target firmware version. It is passed as both the lower and the upper bound to
    /// VerifyFirmwareVersion, and it also builds the name of the embedded firmware image and the
    /// texts shown during a download.
    /// </summary>
    private const int FIRMWARE_MAJOR = 1;
    private const int FIRMWARE_MINOR = 17;
    private const int FIRMWARE_BUILD = 1;
    #endregion

    private AppState state;
    public AppState State
    {
      get { return state; }
      // Raises PropertyChanged named "State" on every assignment, even when the value does not
      // change.
      set
      {
        state = value;
        NotifyPropertyChanged();
      }
    }

    public IolinkParserSettings ParserSettingsGui { get; private set; }
    public AnalyzingLogic AnalyzingLogic { get; set; }
    public AnalyzerAppViewModel AppViewModel { get; private set; }
    public CaptureFilterSettings CaptureFilterSettings { get; set; }

    private IolinkAnalyzerCom _analyzerCom;

    /// <summary>
    /// Passes a path from the public LoadFile, SaveFileAs and SaveCsv methods to the state machine
    /// branches. It must be set before the trigger is sent.
    /// </summary>
    private string _filename = "";

    /// <summary>
    /// Holds default values until a connect passes the firmware check. It supplies the header
    /// values for saves made while no capture file is loaded.
    /// </summary>
    private DeviceInfoMessage _devInfo = new DeviceInfoMessage();
    /// <summary>
    /// Chooses whether saveFileAs and saveFileCsv take their metadata from the loaded file or from
    /// the connected device. It is set true after a successful LOAD_FILE and false by CONNECT.
    /// </summary>
    private bool _captureFileLoaded = false;
    private FileManager _fileMg;

    private Thread _connectorThread;
    /// <summary>
    /// connectorThreadStart replaces this source each time, and connectorThreadRun disposes it when
    /// its loop ends.
    /// </summary>
    private CancellationTokenSource _connectionThreadCancel = new CancellationTokenSource();
    private DispatcherTimer _updateTimer;

    /// <summary>
    /// Cleared on each CONNECT and filled only from a verified device license. It is passed to
    /// capture start and written into files saved from a live session.
    /// </summary>
    private List<SoftwareFeatureId> _licensedSoftwareFeatures = new List<SoftwareFeatureId>();

    private Logger _logger = LogManager.GetLogger("AnalyzerAppLogic");

    public AnalyzerAppLogic()
    {
      // The timer is created stopped; loadFile and startCapture start it. Application.Current must
      // exist when this class is constructed.
      _updateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1000), DispatcherPriority.Normal, timer_Tick, Application.Current.Dispatcher);

      ParserSettingsGui = new IolinkParserSettings() { Mode = ParserMode.AUTO };
      CaptureFilterSettings = new CaptureFilterSettings();
      AnalyzingLogic = new AnalyzingLogic();
      AppViewModel = new AnalyzerAppViewModel(this);
      _analyzerCom = new IolinkAnalyzerCom();
      _analyzerCom.RawFrameReceived += rawFrameReceivedHandler;
      _analyzerCom.DeviceRemoved += deviceRemovedHandler;
      _analyzerCom.StateReportReceived += _analyzerCom_StateReportReceived;

      AnalyzingLogic.OperateStateUpdate += AnalyzingLogic_OperateStateChanged;
      AnalyzingLogic.WaitForWakeupStateUpdate += AnalyzingLogic_WaitForWakeupStateChanged;
      AnalyzingLogic.SioStateUpdate += AnalyzingLogic_SioStateChanged;

      State = AppState.INIT;
      // The INIT branch ignores the trigger, runs the OFFLINE entry (which starts device
      // enumeration) and leaves the object in OFFLINE.
      stateMachine(Trigger.NONE).Wait();
    }

    private void timer_Tick(object sender, EventArgs e)
    {
      // Pushes the changes gathered by AnalyzingLogic into the bound lists. This runs on the UI
      // thread and not once per received frame.
      AnalyzingLogic.VisibleFrames.Update();
      AnalyzingLogic.VisibleIsdus.Update();
      AnalyzingLogic.VisibleEvents.Update();
      AnalyzingLogic.VisibleTransfers.Update();
      AnalyzingLogic.VisibleSafetyFrames.Update();
    }

    private void _analyzerCom_StateReportReceived(StateReportMessage stateReport)
    {
      // Either overflow flag marks the buffer as overflowed. A later report with both flags clear
      // resets the indicator.
      AppViewModel.AnalyzerInfoViewModel.BufferOverflow = stateReport.FrameBufferOverflow || stateReport.UsbOverflow;
    }

    private void AnalyzingLogic_WaitForWakeupStateChanged(bool isWaitingForWakeup)
    {
      AppViewModel.AnalyzerInfoViewModel.UpdateWaitForWakeupStatus(isWaitingForWakeup);
    }

    private void AnalyzingLogic_OperateStateChanged(OperateState operateState, IolinkRawFrame.ComSpeed speed)
    {
      AppViewModel.AnalyzerInfoViewModel.UpdateParserState(operateState, speed);
    }

    private void AnalyzingLogic_SioStateChanged(bool state)
    {
      AppViewModel.AnalyzerInfoViewModel.UpdateSioState(state);
    }

    private void rawFrameReceivedHandler(RawFrameMessage rawFrameMsg)
    {
      // Exceptions are caught and logged here, so a frame that fails to parse is dropped and does
      // not leave this handler; later frames are still processed.
      try
      {
        IolinkRawFrame frame = new IolinkRawFrame(rawFrameMsg.Payload, rawFrameMsg.SystemTimestamp);
        AnalyzingLogic.ProcessRawFrame(frame);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Exception parsing RawFrameMessage!");
      }
    }

    public void CreateNewSession()
    {
      stateMachine(Trigger.NEW_SESSION).Wait();
    }

    public void ToggleConnect()
    {
      // Any state other than OFFLINE sends DISCONNECT. In DOWNLOADING that trigger is not handled
      // and throws.
      if (State == AppState.OFFLINE) stateMachine(Trigger.CONNECT).Wait();
      else stateMachine(Trigger.DISCONNECT).Wait();
    }

    public bool StartCapture()
    {
      // The result is always true. When the device refuses to start, the state simply stays
      // CONNECTED or ANALYZING.
      stateMachine(Trigger.START_CAPTURE).Wait();
      return true;
    }

    public void StopCapture()
    {
      stateMachine(Trigger.STOP_CAPTURE).Wait();
    }

    public void ClearDisplay()
    {
      AnalyzingLogic.ClearDisplay();
    }

    public void Quit()
    {
      stateMachine(Trigger.QUIT).Wait();
    }

    public async Task LoadFile(string filename)
    {
      _filename = filename;
      // The path is stored first because the LOAD_FILE branch reads it from _filename. Only
      // OFFLINE accepts LOAD_FILE.
      await stateMachine(Trigger.LOAD_FILE);
    }

    private void deviceRemovedHandler(object sender, EventArgs e)
    {
      _logger.Info("Device disconnected by user");
      // Blocks until the transition finishes. OFFLINE and DOWNLOADING ignore this trigger, and
      // CONNECTED, CAPTURING and ANALYZING fall back to OFFLINE without calling Disconnect.
      stateMachine(Trigger.DEVICE_REMOVED).Wait();
    }

    private bool startCapture()
    {
      // AnalyzingLogic is reset with the current settings and the refresh timer starts before the
      // device is told to capture. When the device call fails, the method returns false, but the
      // timer keeps running.
      _logger.Info("  Start capture [{0}], [{1}]", ParserSettingsGui, CaptureFilterSettings);
      AnalyzingLogic.StartCapture(ParserSettingsGui, CaptureFilterSettings, _licensedSoftwareFeatures);
      _updateTimer.Start();
      try
      {
        // The boolean asks the device for automatic mode whenever the GUI parser mode is AUTO.
        _analyzerCom.StartCapture(ParserSettingsGui.Mode == ParserMode.AUTO, 200);
        AppViewModel.AnalyzerInfoViewModel.UpdateCaputringStatus(true);
        return true;
      }
      catch (Exception e)
      {
        AppViewModel.AnalyzerInfoViewModel.UpdateCaputringStatus(false);
        _logger.Error("Could not start capturing!");
        _logger.Error(e);
        return false;
      }
    }

    private void stopCapture()
    {
      _logger.Info("  Stop capture");
      try
      {
        // A failure is only logged. The capturing indicator is cleared in either case, and the
        // caller still changes state.
        _analyzerCom.StopCapture(500);
      }
      catch (Exception e)
      {
        _logger.Error("Could not stop capturing!");
        _logger.Error(e);
      }

      AppViewModel.AnalyzerInfoViewModel.UpdateCaputringStatus(false);
    }

    private void disconnect(bool stopCapture)
    {
      // The flag tells the communication layer whether to stop a running capture first. Only the
      // CAPTURING branch passes true.
      _analyzerCom.Disconnect(stopCapture);
      AppViewModel.AnalyzerInfoViewModel.UpdateCaputringStatus(false);
    }

    private async Task loadFile(string filename)
    {
      try
      {
        _filename = filename;
        // The timer is paused so the lists are not refreshed while they are replaced. The finally
        // block restarts it.
        _updateTimer.Stop();
        AppViewModel.BusyTitle = "Loading file...";
        AppViewModel.IsBusy = true;
        AppViewModel.BusyMessage = "Opening " + Path.GetFileName(filename) + " ...";
        // The loaded file is replaced only once the new one has been read.
        FileManager fileMg = new FileManager();
        await fileMg.LoadCaptureFileAsync(filename);
        _fileMg = fileMg;
        IolinkParserSettings parserSettings = _fileMg.GetSettings();

        AppViewModel.BusyMessage = "Parsing " + Path.GetFileName(filename) + " ...";
        // Both progress reporters route through loadFileProgressUpdate, which limits how many
        // updates reach the view model.
        List<IolinkRawFrame> rawFrames = await _fileMg.GetRawFramesAsync(new Progress<Tuple<int, int>>(p => loadFileProgressUpdate(p.Item1, p.Item2)));

        AppViewModel.BusyMessage = "Analyzing " + Path.GetFileName(filename) + " ...";
        // Frames are analysed with the settings and licensed features stored in the file, not with
        // ParserSettingsGui or _licensedSoftwareFeatures.
        await AnalyzingLogic.LoadRawFrames(rawFrames, parserSettings, new Progress<Tuple<int, int>>(p => loadFileProgressUpdate(p.Item1, p.Item2)), _fileMg.ValidFeatures);

        AppViewModel.BusyMessage = "Updating user interface ...";
        // Zero total clears the progress display before the final list refresh.
        AppViewModel.Progress = 0;
        AppViewModel.ProgressTotal = 0;
        await Task.Yield(); // make sure the gui has time to update
        AnalyzingLogic.VisibleFrames.Update();
        AnalyzingLogic.VisibleEvents.Update();
        AnalyzingLogic.VisibleIsdus.Update();
        AnalyzingLogic.VisibleTransfers.Update();
        AnalyzingLogic.VisibleSafetyFrames.Update();

        // Runs only when every step above succeeded. On an exception the caller's LOAD_FILE branch
        // does not mark the file as loaded.
        AppViewModel.UpdateState();
      }
      finally
      {
        // Always clears the busy overlay and restarts the refresh. If an exception occurred, it
        // still propagates to the caller.
        _updateTimer.Start();
        AppViewModel.IsBusy = false;
      }
    }

    private void loadFileProgressUpdate(int progress, int progressTotal)
    {
      // Updates the view model only at multiples of one fiftieth of the total. For example, a
      // total of 1000 gives a delta of 20, so updates happen at 0, 20, 40 and so on. Any total
      // below 50 gives a delta of 0, and then no update is made.
      int delta = progressTotal / 50;
      if (delta != 0 && progress % delta == 0)
      {
        AppViewModel.Progress = progress;
        AppViewModel.ProgressTotal = progressTotal;
      }
    }

    public async Task SaveFileAs(string filename)
    {
      _logger.Info("Save capture file as {0}...", filename);
      _filename = filename;
      // Accepted in OFFLINE and ANALYZING. In CONNECTED or CAPTURING the trigger throws.
      await stateMachine(Trigger.SAVE_FILE_AS);
      _logger.Info("...done");
    }

    /// <summary>
    /// async void, so callers cannot await it or catch its exceptions. The SAVE_FILE_CSV branches
    /// contain no await, so the save itself finishes before control returns.
    /// </summary>
    public async void SaveCsv(string filename)
    {
      _logger.Info("Save csv file as {0}...", filename);
      _filename = filename;
      await stateMachine(Trigger.SAVE_FILE_CSV);
      _logger.Info("...done");
    }

    private void saveFileAs()
    {
      // ProductVersion of the running assembly, written into the saved header.
      string guiSoftwareVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
      // A loaded file is saved again with its own device serial, firmware version, build number,
      // original storing software version and valid features. Only the GUI software version is the
      // current one.
      if (_captureFileLoaded)
      {
        IolinkParserSettings parserSettings = new IolinkParserSettings();
        parserSettings.Mode = _fileMg.CaptureFile.ParseSettings.Mode;
        parserSettings.FrameParserSettings = _fileMg.CaptureFile.ParseSettings.FrameParserSettings;
        FileManager.StoreCaptureFile(
          _filename, parserSettings,
          _fileMg.CaptureFile.Header.DeviceSerialNumber, _fileMg.CaptureFile.Header.FirmwareVersion,
          _fileMg.CaptureFile.Header.FirmwareBuildNr, _fileMg.CaptureFile.Header.StoringSoftwareVersion,
          guiSoftwareVersion, AnalyzingLogic.AllRawFrames, _fileMg.ValidFeatures);
      }
      else
      {
        // A live session uses the connected device's info and the current GUI version for both
        // version fields, with the features licensed at connect time.
        FileManager.StoreCaptureFile(
          _filename, ParserSettingsGui,
          _devInfo.SerialNumberString, _devInfo.FirmwareVersionString,
          _devInfo.UniqueBuildNr.ToString(), guiSoftwareVersion, guiSoftwareVersion,
          AnalyzingLogic.AllRawFrames, _licensedSoftwareFeatures);
      }
    }

    private void saveFileCsv()
    {
      CsvConverter converter;
      string guiSoftwareVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
      if (_captureFileLoaded)
      {
        // The header of the loaded file is changed in place, so the new storing version also stays
        // in _fileMg.CaptureFile.
        CaptureFileXml file = _fileMg.CaptureFile;
        file.Header.StoringSoftwareVersion = guiSoftwareVersion;
        IList<Frame> frames; IList<IolinkEvent> events; IList<Isdu> isdus; IList<IolinkTransfer> transfers; List<Ellenex.Iolinkanalyzer.Licensing.SoftwareFeatureId> validFeatures = new List<Ellenex.Iolinkanalyzer.Licensing.SoftwareFeatureId>(); 
        // The CSV is built from the items the file manager returns, not from AnalyzingLogic.
        // validFeatures starts empty here.
        _fileMg.GetParsedItems(out frames,out events, out isdus, out transfers, validFeatures);
        converter = new CsvConverter(file.ParseSettings, file.Header, frames, isdus, events, transfers);
      }
      else
      {
        // A new header is built from the connected device's info. The creation date is the time of
        // export, and the format version is fixed at 1.
        HeaderXml header = new HeaderXml();
        header.DateOfCreation = DateTime.Now;
        header.Comments = "";
        header.DeviceSerialNumber = _devInfo.SerialNumberString;
        header.FileFormatVersion = 1;
        header.FirmwareBuildNr = _devInfo.UniqueBuildNr.ToString();
        header.FirmwareVersion = _devInfo.FirmwareVersionString;
        header.SoftwareVersion = guiSoftwareVersion;
        header.StoringSoftwareVersion = guiSoftwareVersion;
        converter = new CsvConverter(new ParseSettingsXml(ParserSettingsGui), header, AnalyzingLogic.AllFrames, AnalyzingLogic.AllIsdus, AnalyzingLogic.AllEvents, AnalyzingLogic.AllTransfers);
      }
      converter.SaveToFile(_filename);
    }

    #region state machine/state handling

    #region state entries and exits
    private void stateMachine_OFFLINE_entry()
    {
      AppViewModel.AnalyzerInfoViewModel.UpdateCaputringStatus(false);
      // Every return to OFFLINE starts a new enumeration thread. Branches that reach OFFLINE on
      // another path must stop the old thread first or let it end.
      connectorThreadStart();
    }

    private void stateMachine_CONNECTED_entry()
    {
      // Clears all frames and results, so the data from a previous session is gone once CONNECTED
      // is entered.
      AnalyzingLogic.ClearAll();
    }

    private void stateMachine_QUITTING_entry(bool stopCapture)
    {
      // Enumeration is stopped before disconnecting. The flag decides whether the device's capture
      // is stopped during the disconnect.
      connectorThreadStop();
      disconnect(stopCapture);
      AnalyzingLogic.Quit();
    }

    private void stateMachine_DOWNLOADING_entry()
    {
      // The download runs on its own thread so the dialog and the transfer do not block the
      // caller. That thread sends the trigger that ends DOWNLOADING.
      Thread downloadThread = new Thread(downloadThreadRun);
      downloadThread.Name = "Downloader Thread";
      downloadThread.Start();
    }

    #endregion


    // NOTE: guard conditions during event execution are only valid to prevent the execution itself,
    //       not to post-process a completed event/transition!
    //       e.g. 'if (command == loadfile)' can not be used in exit() of capturing state to trigger
    //       loadfile after stop capture, because the guard is already checked to prevent the stop
    //       capture event in the first place.
    private async Task stateMachine(Trigger trigger)
    {
      // Branches run synchronously except LOAD_FILE, which awaits loadFile. Each transition calls
      // the entry action before State is assigned, so observers of State see the new state only
      // after its entry work is done.
      _logger.Info("SM Trigger: {0}, State:{1}", trigger.ToString(), State.ToString());
      switch (State)
      {
        case AppState.INIT:
          // INIT accepts any trigger.
          stateMachine_OFFLINE_entry();
          State = AppState.OFFLINE;
          break;


        case AppState.OFFLINE:
          switch (trigger)
          {

            case Trigger.DEVICE_REMOVED:
              break;

            case Trigger.LOAD_FILE:
              _logger.Info("  Loading file {0} ", _filename);
              // If loading throws, the flags below are not set and the exception reaches the
              // caller of LoadFile. Because the finally block has already run, the busy overlay is
              // cleared and the timer restarted.
              await loadFile(_filename);
              _logger.Info("  File loading finished, loaded {0} frames", AnalyzingLogic.AllRawFrames.Count);
              AppViewModel.CurrentFileName = _filename;
              AppViewModel.IsCaptureFileLoaded = true;
              AppViewModel.IsSafetyLicensed = _fileMg.ValidFeatures.Contains(SoftwareFeatureId.IO_LINK_SAFETY);
              _captureFileLoaded = true;
              break;

            case Trigger.CONNECT:
              {
                // Clears the previous session and any loaded file before the attempt, so even a
                // failed connect leaves an empty display.
                AnalyzingLogic.ClearAll();
                AppViewModel.CurrentFileName = "";
                _captureFileLoaded = false;
                AppViewModel.IsCaptureFileLoaded = false;
                _licensedSoftwareFeatures.Clear();
                AppViewModel.IsSafetyLicensed = false;
                _logger.Info("  Selected device index: {0}, number of devices: {1}", AppViewModel.SelectedDevice, AppViewModel.AnalyzerDevices.Count);
                for (int i = 0; i < AppViewModel.AnalyzerDevices.Count; i++)
                {
                  _logger.Info("    [{0}] {1}", i, AppViewModel.AnalyzerDevices[i]);
                }
                // An empty device list or an index out of range only logs. The enumeration thread
                // was not stopped, so it keeps updating the list.
                if (AppViewModel.AnalyzerDevices.Count > 0)
                {
                  if (AppViewModel.SelectedDevice < AppViewModel.AnalyzerDevices.Count)
                  {
                    try
                    {
                      // Enumeration is stopped before Connect. Only the unknown-label branch and
                      // the catch below restart it, or a later OFFLINE entry.
                      connectorThreadStop();
                      _analyzerCom.Connect(AppViewModel.AnalyzerDevices[AppViewModel.SelectedDevice]);
                      DeviceInfoMessage devInfo = _analyzerCom.GetDeviceInfo();
                      _logger.Info("  Connected to device {0}", devInfo.ToString());
                      if (devInfo.FirmwareLabel == "IOLINK_ANALYZER")
                      {
                        // With equal lower and upper bounds, only firmware 1.17.1 counts as valid.
                        if (IolinkAnalyzerCom.VerifyFirmwareVersion(devInfo, FIRMWARE_MAJOR, FIRMWARE_MINOR, FIRMWARE_BUILD, FIRMWARE_MAJOR, FIRMWARE_MINOR, FIRMWARE_BUILD))
                        {
                          _logger.Info("  Firmware Version valid");
                          // Capture on the device is stopped right after connecting, before the
                          // session begins.
                          _analyzerCom.StopCapture(1000);
                          // and gather device infos
                          _devInfo = devInfo;
                          // Shows the version and the build number as four hex digits. For
                          // example, firmware 1.17.1 with build number 0x00AB shows "1-17-1 00AB".
                          AppViewModel.AnalyzerInfoViewModel.FirmwareVersionWithBuildText = string.Format("{0}-{1}-{2} {3:X4}",
                            devInfo.FirmwareMajor, devInfo.FirmwareMinor, devInfo.FirmwareBuild, devInfo.UniqueBuildNr);
                          AppViewModel.AnalyzerInfoViewModel.SerialNumberText = devInfo.SerialNumberString;

                          // now do license verification, only if firmware is valid
                          AnalyzerProtocolMessage received = _analyzerCom.ReadLicense();
                          // The reply type decides the outcome. LicenseDataMessage is parsed and
                          // checked against the embedded public key, ErrorMessage means no license
                          // is installed, and any other reply means the device has no license
                          // support. Parse errors are only logged.
                          if (received is LicenseDataMessage)
                          {
                            try
                            {
                              HardLicense license = new HardLicense(devInfo.SerialNumber);
                              license.ParseFromBytes((received as LicenseDataMessage).License);
                              if (license.VerifySignatureFromString(Licensing.GetEmbeddedPubkey(), false))
                              {
                                _logger.Info("Installed license(s) found:");
                                foreach (SoftwareLicenseFeature feature in license.Features)
                                {
                                  _logger.Info("  " + feature.ToString());
                                }

                                // Check for Safety License
                                if (license.IsFeatureValid(SoftwareFeatureId.IO_LINK_SAFETY))
                                {
                                  AppViewModel.IsSafetyLicensed = true;
                                  _licensedSoftwareFeatures.Add(SoftwareFeatureId.IO_LINK_SAFETY);
                                }
                              }
                              else
                              {
                                _logger.Warn("Installed license has an invalid signature!");
                              }
                            }
                            catch (Exception e)
                            {
                              _logger.Error(e, "Error while parsing the license!");
                            }
                          }
                          else if (received is ErrorMessage)
                          {
                            _logger.Info("No additional license installed on the device.");
                          }
                          else
                          {
                            _logger.Info("License management not supported by device.");
                          }
                          // The device reaches CONNECTED whatever the license result is. Only the
                          // firmware check can stop it.
                          stateMachine_CONNECTED_entry();
                          State = AppState.CONNECTED;
                        }
                        else
                        {
                          _logger.Info("  Firmware version incompatible, firmware download required");
                          // The connection is released before the download thread starts. That
                          // thread hands _analyzerCom to the Downloader.
                          _analyzerCom.Disconnect(false);
                          stateMachine_DOWNLOADING_entry();
                          State = AppState.DOWNLOADING;
                          break;
                        }
                      }
                      else if (devInfo.FirmwareLabel == "F0x2_HID_BL")
                      {
                        _logger.Info("  Connected to bootloader instead of firmware, firmware download required");
                        _analyzerCom.Disconnect(false);
                        stateMachine_DOWNLOADING_entry();
                        State = AppState.DOWNLOADING;
                      }
                      else
                      {
                        // Neither firmware nor bootloader: stay OFFLINE, as when connecting fails.
                        _logger.Error("  Unknown firmware label {0}", devInfo.FirmwareLabel);
                        // The state stays OFFLINE, but the enumeration thread was stopped above,
                        // so it is started again here.
                        _analyzerCom.Disconnect(false);
                        connectorThreadStart();
                      }
                    }
                    catch (Exception ex)
                    {
                      _logger.Error(ex);
                      _analyzerCom.Disconnect(false);
                      // Any exception during connect, device info, license read or firmware check
                      // ends up here. The state stays OFFLINE and enumeration resumes.
                      connectorThreadStart();
                    }
                  }
                  else
                  {
                    _logger.Error("ERROR: no device at index {0}", AppViewModel.SelectedDevice);
                  }
                }
                else
                {
                  _logger.Error("ERROR: no device connected");
                }
                break;
              }

            case Trigger.QUIT:
              stateMachine_QUITTING_entry(false);
              State = AppState.QUITTING;
              break;

            case Trigger.SAVE_FILE_AS:
              saveFileAs();
              AppViewModel.CurrentFileName = _filename;
              break;

            case Trigger.SAVE_FILE_CSV:
              saveFileCsv();
              break;

            default:
              _logger.Error("Unexpected trigger {0}", trigger);
              // SAVE_FILE_AS is accepted in OFFLINE, so a loaded file or the last live data can be
              // saved while disconnected.
              throw new InvalidOperationException($"unexpected trigger {trigger}");
          }
          break;

        case AppState.DOWNLOADING:
          switch (trigger)
          {
            case Trigger.DEVICE_REMOVED:
              break;

            // Both download outcomes return to OFFLINE and restart enumeration. The user then has
            // to connect again, which checks the new firmware.
            case Trigger.DOWNLOAD_COMPLETE:
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.DOWNLOAD_FAILED_OR_DENIED:
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            default:
              _logger.Error("Unexpected trigger {0}", trigger);
              throw new InvalidOperationException($"unexpected trigger {trigger}");
          }
          break;

        case AppState.CONNECTED:
          switch (trigger)
          {
            case Trigger.START_CAPTURE:
              // When starting fails, the state stays CONNECTED and the captured data is kept.
              if (startCapture())
              {
                State = AppState.CAPTURING;
              }
              break;

            case Trigger.DISCONNECT:
              // Nothing is capturing in this state, so no capture stop is requested.
              disconnect(false);
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.QUIT:
              stateMachine_QUITTING_entry(false);
              State = AppState.QUITTING;
              break;

            case Trigger.DEVICE_REMOVED:
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.NEW_SESSION:
              AppViewModel.CurrentFileName = "";
              // Re-running the CONNECTED entry clears the data while the device stays connected.
              stateMachine_CONNECTED_entry();
              State = AppState.CONNECTED;
              break;

            default:
              _logger.Error("Unexpected trigger {0}", trigger);
              throw new InvalidOperationException($"unexpected trigger {trigger}");
          }
          break;

        case AppState.CAPTURING:
          switch (trigger)
          {
            case Trigger.STOP_CAPTURE:
              {
                stopCapture();
                // Captured frames are kept for analysis and saving in ANALYZING. An empty capture
                // returns to CONNECTED and clears the display.
                if (AnalyzingLogic.AllRawFrames.Count > 0)
                {
                  State = AppState.ANALYZING;
                }
                else
                {
                  stateMachine_CONNECTED_entry();
                  State = AppState.CONNECTED;
                }
              }
              break;

            case Trigger.DEVICE_REMOVED:
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.NEW_SESSION:
              AppViewModel.CurrentFileName = "";
              // The capture is stopped and the data cleared. The session does not restart
              // capturing by itself.
              stopCapture();
              stateMachine_CONNECTED_entry();
              State = AppState.CONNECTED;
              break;

            case Trigger.DISCONNECT:
              disconnect(true);
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.QUIT:
              stateMachine_QUITTING_entry(true);
              State = AppState.QUITTING;
              break;

            default:
              _logger.Error("Unexpected trigger {0}", trigger);
              throw new InvalidOperationException($"unexpected trigger {trigger}");
          }
          break;

        // The device stays connected with a stopped capture, and the captured data can be saved or
        // exported. START_CAPTURE resets AnalyzingLogic and begins a new capture.
        case AppState.ANALYZING:

          switch (trigger)
          {
            case Trigger.START_CAPTURE:
              if (startCapture())
              {
                State = AppState.CAPTURING;
              }
              break;

            case Trigger.DISCONNECT:
              disconnect(false);
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.NEW_SESSION:
              AppViewModel.CurrentFileName = "";
              stateMachine_CONNECTED_entry();
              State = AppState.CONNECTED;
              break;

            case Trigger.SAVE_FILE_AS:
              // Here the displayed file name is set before saving, whereas the OFFLINE branch sets
              // it after saveFileAs returns.
              AppViewModel.CurrentFileName = _filename;
              saveFileAs();
              break;

            case Trigger.SAVE_FILE_CSV:
              saveFileCsv();
              break;

            case Trigger.DEVICE_REMOVED:
              stateMachine_OFFLINE_entry();
              State = AppState.OFFLINE;
              break;

            case Trigger.QUIT:
              // Asks the disconnect to stop capture on the device as well, like QUIT from
              // CAPTURING.
              stateMachine_QUITTING_entry(true);
              State = AppState.QUITTING;
              break;

            default:
              _logger.Error("Unexpected trigger {0}", trigger);
              throw new InvalidOperationException($"unexpected trigger {trigger}");
          }
          break;
      }
      _logger.Info("SM End, next state:{0}", State);
    }

    private void connectorThreadRun()
    {
      // Each pass enumerates the devices and then waits up to 500 ms on the cancel token. The list
      // is posted to the UI thread only if the wait ended without cancellation, so no update is
      // queued after a stop.
      while (!_connectionThreadCancel.IsCancellationRequested)
      {
        IList<string> devices = IolinkAnalyzerCom.Enumerate();
        if (!_connectionThreadCancel.Token.WaitHandle.WaitOne(500))
        {
          Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
          {
            updateDevicesList(devices);
          }));
        }
      }
      // The thread disposes its own source after the loop. A second connectorThreadStop without a
      // restart in between calls Cancel on the disposed source, and its catch ignores the
      // resulting ObjectDisposedException.
      _connectionThreadCancel.Dispose();
    }

    private void updateDevicesList(IList<string> devices)
    {
      // The list is rebuilt only when the count changed or an existing entry is no longer
      // reported. An unchanged list keeps the current selection untouched.
      if (AppViewModel.AnalyzerDevices.Count != devices.Count || !AppViewModel.AnalyzerDevices.All(existingSn => devices.FirstOrDefault(x => x == existingSn) != null))
      {
        string selected = null;
        // The selection is remembered by value because clearing the list invalidates the index.
        if (AppViewModel.SelectedDevice != -1 && AppViewModel.AnalyzerDevices.Count > AppViewModel.SelectedDevice)
        {
          selected = AppViewModel.AnalyzerDevices[AppViewModel.SelectedDevice];
        }
        AppViewModel.AnalyzerDevices.Clear();
        foreach (string device in devices) AppViewModel.AnalyzerDevices.Add(device);
        if (selected != null)
        {
          int keepDevice = -1;
          int index = 0;
          foreach (string device in devices)
          {
            // Finds the old device in the new list. For example, with [A, B] and B selected, a new
            // list [B, C] selects index 0. If B is gone, the first entry is selected.
            if (device.SequenceEqual(selected))
            {
              keepDevice = index;
              break;
            }
            index++;
          }
          if (keepDevice != -1)
          {
            AppViewModel.SelectedDevice = keepDevice;
          }
          else if (AppViewModel.AnalyzerDevices.Count > 0)
          {
            AppViewModel.SelectedDevice = 0;
          }
        }
        else if (devices.Count > 0)
        {
          AppViewModel.SelectedDevice = 0;
        }
      }
    }

    private void connectorThreadStart()
    {
      // A fresh source is needed because the previous thread disposes its own source when it ends.
      _connectionThreadCancel = new CancellationTokenSource();
      _connectorThread = new Thread(connectorThreadRun);
      _connectorThread.Name = "Connector Thread";
      _connectorThread.Start();
    }

    private void connectorThreadStop()
    {
      try
      {
        _connectionThreadCancel.Cancel();
        // Cancel makes the thread's wait end early. Join then blocks the caller until the loop has
        // finished and disposed the source.
        if (_connectorThread != null && _connectorThread.IsAlive) _connectorThread.Join();
      }
      catch (ObjectDisposedException)
      {
        // ignore exception thrown if trying to stop thread while the complete controller is closing down
      }
    }

    private async void downloadThreadRun()
    {
      // The downloader reports its progress through downloader_StatusUpdate, which fills the busy
      // overlay. The handler is removed at the end of this method.
      Downloader downloader = new Downloader(_analyzerCom);
      downloader.StatusUpdate += downloader_StatusUpdate;
      // The name is built from the target version constants, for example
      // "Ellenex.IolinkAnalyzer.IOLINK_ANALYZER_01-17-01.bin". GetManifestResourceStream returns
      // null when no embedded resource has that name.
      string resourceName = string.Format("Ellenex.IolinkAnalyzer.IOLINK_ANALYZER_{0:00}-{1:00}-{2:00}.bin", FIRMWARE_MAJOR, FIRMWARE_MINOR, FIRMWARE_BUILD);
      byte[] image;
      // The resource is read before the user is asked, so a missing image fails before any dialog
      // is shown.
      using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
      using (MemoryStream memoryStream = new MemoryStream())
      {
        resource.CopyTo(memoryStream);
        image = memoryStream.ToArray();
      }
      string message = "A incompatible firmware version has been found on the connected device. Do you want to download the correct firmware to the device?";
      string title = "Wrong firmware version!";
      // Only an explicit No denies the download. With YesNo buttons, the other answer is Yes.
      MessageBoxResult decision = MessageBoxResult.No;
      // The dialog has to be shown on the UI thread. Awaiting the dispatcher operation makes sure
      // decision is set before it is read below.
      await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
      {
        // The main window owns the prompt.
        decision = MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.YesNo);
      }));
      if (decision == MessageBoxResult.No)
      {
        _logger.Info("Download denied by user");
        stateMachine(Trigger.DOWNLOAD_FAILED_OR_DENIED).Wait();
      }
      else
      {
        _logger.Info("Donwloading firmware {0:00}-{1:00}-{2:00}.bin to device {3}",
          FIRMWARE_MAJOR, FIRMWARE_MINOR, FIRMWARE_BUILD, AppViewModel.AnalyzerDevices[AppViewModel.SelectedDevice]);
        // The busy overlay stays up for the whole transfer and is cleared before the result
        // trigger is sent, whether the download succeeded or failed.
        AppViewModel.IsBusy = true;
        Trigger result = Trigger.DOWNLOAD_COMPLETE;
        try
        {
          // The image is written to logical block 2 of the selected device and then booted from
          // the same block.
          downloader.DownloadBinaryImage(AppViewModel.AnalyzerDevices[AppViewModel.SelectedDevice], 2, image);
          _logger.Info("Download finished, boot new firmware");
          _analyzerCom.BootLogicalBlock(2);
          _analyzerCom.Disconnect(false);
          // Waits 4 s after booting the new firmware before DOWNLOAD_COMPLETE returns to OFFLINE
          // and enumeration starts again.
          Thread.Sleep(4000);
        }
        catch (Exception e)
        {
          // For example the device was unplugged during the transfer.
          _logger.Error(e, "Firmware download failed!");
          _analyzerCom.Disconnect(false);
          result = Trigger.DOWNLOAD_FAILED_OR_DENIED;
        }
        AppViewModel.IsBusy = false;
        // Blocks this thread until the state machine has left DOWNLOADING.
        stateMachine(result).Wait();
      }
      downloader.StatusUpdate -= downloader_StatusUpdate;
    }

    private void downloader_StatusUpdate(Downloader.Step step, int progress)
    {
      // Progress is taken from the downloader only in the DOWNLOADING step. The other steps set
      // fixed values, and the total is always 100, so progress reads as a percentage.
      switch (step)
      {
        case Downloader.Step.CONNECTING_TO_BL:
          AppViewModel.BusyTitle = string.Format("Downloading Firmware {0:00}-{1:00}-{2:00}", FIRMWARE_MAJOR, FIRMWARE_MINOR, FIRMWARE_BUILD);
          AppViewModel.BusyMessage = "Connecting to bootloader ...";
          AppViewModel.Progress = 0;
          AppViewModel.ProgressTotal = 100;
          break;

        case Downloader.Step.INITIATING_DOWNLOAD:
          AppViewModel.BusyMessage = "Initiating download ...";
          AppViewModel.Progress = 0;
          AppViewModel.ProgressTotal = 100;
          break;

        case Downloader.Step.DOWNLOADING:
          AppViewModel.BusyMessage = "Downloading ...";
          AppViewModel.Progress = progress;
          AppViewModel.ProgressTotal = 100;
          break;

        case Downloader.Step.FINISHING_DOWNLOAD:
          AppViewModel.BusyMessage = "Finishing download ...";
          AppViewModel.Progress = 100;
          AppViewModel.ProgressTotal = 100;
          break;

        case Downloader.Step.FINISHED:
          AppViewModel.BusyMessage = "Finished!";
          AppViewModel.Progress = 100;
          AppViewModel.ProgressTotal = 100;
          break;
      }
    }
    #endregion

    #region NotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    #region NotifyPropertyChanged
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      // Copies nothing: the handler is checked and invoked with the caller's member name, so State
      // reports "State".
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
    #endregion
  }
}
