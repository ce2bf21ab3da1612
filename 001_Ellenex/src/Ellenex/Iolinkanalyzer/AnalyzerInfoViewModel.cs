/*
 * Holds the status-panel facts (connection, capture, parser operate state, communication speed,
 * SIO level, wakeup wait, buffer overflow) and derives display values from them. The Update*
 * methods are how this state gets written, and all except BufferOverflow raise PropertyChanged
 * with an empty name. WPF treats an empty name as "all properties changed", so computed getters
 * such as DetectState and WaitForWakeupVisibility are read again. Most updates notify only on a
 * real change, but UpdateConnectedStatus and UpdateCaputringStatus notify on every call.
 */
using System.ComponentModel;

using System.Runtime.CompilerServices;
using System.Windows;

namespace Ellenex.IolinkAnalyzer
{
    class AnalyzerInfoViewModel : INotifyPropertyChanged
    {
        private bool _connected;
        private bool _capturing;
        private bool _waitForWakeup;
        private OperateState _operateState;
        private IolinkRawFrame.ComSpeed _comSpeed;
        private bool _sioState;
        private bool _bufferOverflow;

        /// <summary>
        /// This setter notifies under its own name and only when the value changes, unlike the
        /// refresh-all Update* methods.
        /// </summary>
        public bool BufferOverflow
        {
            get
            {
                return _bufferOverflow;
            }

            set
            {
                if (value != _bufferOverflow)
                {
                    _bufferOverflow = value;
                    NotifyPropertyChanged("BufferOverflow");
                }

            }
        }

        /// <summary>
        /// The indicator is Visible only while waiting for wakeup during a capture, and Hidden
        /// otherwise, which still reserves its layout space. Both inputs change only through
        /// Update* methods that refresh all bindings.
        /// </summary>
        public Visibility WaitForWakeupVisibility
        {
            get
            {
                if(_waitForWakeup && _capturing)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Precedence is offline first, then stopped, then the parser state. In STARTUP,
        /// PRE_OPERATE, OPERATE and UNKNOWN, " @ " and the ComSpeed member name are appended unless
        /// the speed is NONE. WAKEUP and SIO never show a speed.
        /// </summary>
        public string DetectState
        {
            get
            {
                string text;
                if (!_connected)
                {
                    text ="offline";
                }
                else if (!_capturing)
                {
                    text = "STOPPED - press 'Start Capture'";
                }
                else
                {
                    switch (_operateState)
                    {
                        case OperateState.STARTUP:
                            // The speed is appended through string concatenation, which calls the
                            // enum's ToString. A value with no named member would appear as its
                            // number.
                            text = "STARTUP" + (_comSpeed != IolinkRawFrame.ComSpeed.NONE ? " @ " + _comSpeed : "");
                            break;
                        case OperateState.PRE_OPERATE:
                            text = "PRE OPERATE" + (_comSpeed != IolinkRawFrame.ComSpeed.NONE ? " @ " + _comSpeed : "");
                            break;
                        case OperateState.OPERATE:
                            text = "OPERATE" + (_comSpeed != IolinkRawFrame.ComSpeed.NONE ? " @ " + _comSpeed : "");
                            break;
                        case OperateState.UNKNOWN:
                            text = "UNKNOWN" + (_comSpeed != IolinkRawFrame.ComSpeed.NONE ? " @ " + _comSpeed : "");
                            break;
                        case OperateState.WAKEUP:
                            text = "WAKEUP";
                            break;
                        // The SIO text reflects the last level passed to UpdateSioState. True
                        // gives "SIO Mode (HIGH)" and false gives "SIO Mode (LOW)".
                        case OperateState.SIO:
                            text = "SIO Mode";
                            if(_sioState)
                            {
                                text += " (HIGH)";
                            }
                            else
                            {
                                text += " (LOW)";
                            }
                            break;
                        // Any OperateState not listed above is shown as "--?--".
                        default:
                            text = "--?--";
                            break;
                    }
                }

                return text;
            }
            // The setter is empty, so any assignment has no effect. The text is always recomputed
            // from the fields.
            private set
            {
            }
        }

        private string _firmwareVersionWithBuildText;
        /// <summary>
        /// The stored text is kept while offline and shows again after reconnecting, because the
        /// getter only masks it with "-". If it was never set, it reads null while connected.
        /// </summary>
        public string FirmwareVersionWithBuildText
        {
            get
            {
                string t;
                if (_connected)
                {
                    t = _firmwareVersionWithBuildText;
                }
                else
                {
                    t = "-";
                }
                return t;
            }
            set
            {
                _firmwareVersionWithBuildText = value;
                NotifyPropertyChanged("FirmwareVersionWithBuildText");
            }
        }

        private string _serialNumberText;
        public string SerialNumberText
        {
            get
            {
                // As with the firmware text, the stored serial number stays in place while offline
                // and is only hidden behind "-".
                string t = "";
                if (_connected)
                {
                    t = _serialNumberText;
                }
                else
                {
                    t = "-";
                }
                return t;
            }

            set
            {
                _serialNumberText = value;
                NotifyPropertyChanged("SerialNumberText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// AnalyzerAppViewModel.UpdateState calls this on every state change. It refreshes all
        /// bindings even when the value is unchanged.
        /// </summary>
        public void UpdateConnectedStatus(bool connected)
        {
             _connected = connected;
            NotifyPropertyChanged(string.Empty); // Update all property bindings
        }

        /// <summary>
        /// The two values are checked separately, so if both the state and the speed change in one
        /// call, two refresh-all events are raised.
        /// </summary>
        public void UpdateParserState(OperateState state, IolinkRawFrame.ComSpeed speed)
        {
            if (_operateState != state)
            {
                _operateState = state;
                NotifyPropertyChanged(string.Empty); // Update all property bindings
            }
            if (_comSpeed != speed)
            {
                _comSpeed = speed;
                NotifyPropertyChanged(string.Empty); // Update all property bindings
            }
        }

        public void UpdateWaitForWakeupStatus(bool waitForWakeup)
        {
            if (waitForWakeup != _waitForWakeup)
            {
                _waitForWakeup = waitForWakeup;
                NotifyPropertyChanged(string.Empty); // Update all property bindings
            }
        }

        /// <summary>
        /// This stores the value and refreshes on every call, which also updates
        /// WaitForWakeupVisibility and switches DetectState between "STOPPED" and the parser text.
        /// </summary>
        public void UpdateCaputringStatus(bool capturing)
        {
            _capturing = capturing;
            NotifyPropertyChanged(string.Empty); // Update all property bindings
        }

        public void UpdateSioState(bool state)
        {
            if(state != _sioState)
            {
                _sioState = state;
                NotifyPropertyChanged(string.Empty); // Update all property bindings
            }
        }


        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
