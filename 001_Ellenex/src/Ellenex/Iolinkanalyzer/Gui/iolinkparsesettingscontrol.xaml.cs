/*
 * Lets the user choose between automatic and manual parsing and edit the expected data lengths.
 * The control carries a ViewModel dependency property. The view model wraps an
 * IolinkParserSettings, maps its mode to a bool and its lengths to text, and parses typed text
 * back into integers. It answers any change reported by the settings with an all-properties
 * notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// Interaction logic for IolinkParseSettingsControl.xaml
    /// </summary>
    internal partial class IolinkParseSettingsControl : UserControl
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(IolinkParseSettingsViewModel), typeof(IolinkParseSettingsControl));
        public IolinkParseSettingsViewModel ViewModel
        {
            get { return (IolinkParseSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public IolinkParseSettingsControl()
        {
            InitializeComponent();
        }
    }
    public class IolinkParseSettingsViewModel: INotifyPropertyChanged
    {
        IolinkParserSettings _settings;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True maps to AUTO and false to MANUAL; any mode other than AUTO reads as false.
        /// </summary>
        public bool IsAutoModeEnabled
        {
            get
            {
                return _settings.Mode == ParserMode.AUTO;
            }

            set
            {
                if(value)
                    _settings.Mode = ParserMode.AUTO;
                else
                    _settings.Mode = ParserMode.MANUAL;
                
                // The empty name also refreshes IsTextEnabled, which is derived from the same
                // mode.
                NotifyPropertyChanged(string.Empty);
            }
        }
        public bool IsTextEnabled
        {
            get
            {
                return _settings.Mode != ParserMode.AUTO;
            }
            // The setter discards its value, so this flag can only change through the mode.
            private set { }
        }
        public string PDInLen
        {
            get
            {
                return _settings.FrameParserSettings.PDInLenOperate.ToString();
            }

            set
            {
                // Text that is not a number, such as "abc", stores 0, and re-reading then gives
                // "0". A number too large for an int raises OverflowException, which is not caught
                // here.
                try
                {
                    _settings.FrameParserSettings.PDInLenOperate = int.Parse(value);
                }
                catch (System.FormatException)
                {
                    _settings.FrameParserSettings.PDInLenOperate = 0;
                }

                NotifyPropertyChanged(nameof(PDInLen));
            }
        }
        public string PDOutLen
        {
            get
            {
                return _settings.FrameParserSettings.PDOutLenOperate.ToString();
            }

            set
            {
                // Unlike PDInLen there is no catch, so text that is not a number makes the setter
                // throw and the stored length stays as it was.
                _settings.FrameParserSettings.PDOutLenOperate = int.Parse(value);
                NotifyPropertyChanged(nameof(PDOutLen));
            }
        }
        public string ODLenOperate
        {
            get
            {
                return _settings.FrameParserSettings.ODLenOperate.ToString();
            }

            set
            {
                _settings.FrameParserSettings.ODLenOperate = int.Parse(value);
                NotifyPropertyChanged(nameof(ODLenOperate));
            }
        }
        public string ODLenPreOperate
        {
            get
            {
                return _settings.FrameParserSettings.ODLenPreOperate.ToString();
            }

            set
            {
                _settings.FrameParserSettings.ODLenPreOperate = int.Parse(value);
                NotifyPropertyChanged(nameof(ODLenPreOperate));
            }
        }

        public IolinkParseSettingsViewModel(IolinkParserSettings settings)
        {
            _settings = settings;
            // Changes made to the settings elsewhere reach bindings through this subscription.
            _settings.PropertyChanged += propertyChangedHandler;
        }

        private void propertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(string.Empty);
        }
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
