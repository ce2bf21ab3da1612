/*
 * Shows the identification and timing data of a device. The control only carries a ViewModel
 * dependency property for its markup to bind against. The view model wraps one IolinkDeviceInfo
 * and builds one item view model per device field, once, in its constructor. After that it
 * forwards every change reported by the device info as a single notification with an empty
 * property name, which tells bindings to re-read all of its properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;


namespace Ellenex.IolinkAnalyzer.Gui
{

    /// <summary>
    /// Interaction logic for IolinkDeviceInfoControl.xaml
    /// </summary>
    internal partial class IolinkDeviceInfoControl : UserControl
    {
        /// <summary>
        /// Registered with empty metadata, so the default is null and no callback runs when the
        /// value changes.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(IolinkDeviceInfoControlViewModel), typeof(IolinkDeviceInfoControl), new PropertyMetadata());
        public IolinkDeviceInfoControlViewModel ViewModel
        {
            get { return (IolinkDeviceInfoControlViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public IolinkDeviceInfoControl()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Exposes each device field as its own item view model, so the markup can bind to each one
    /// separately.
    /// </summary>
    internal class IolinkDeviceInfoControlViewModel: INotifyPropertyChanged
    {
        #region private
        /// <summary>
        /// Read only in the constructor, to build the items.
        /// </summary>
        IolinkDeviceInfo _deviceInfo;

        /// <summary>
        /// Each item is assigned once in the constructor and never replaced, so bindings always see
        /// the same instances.
        /// </summary>
        IolinkDeviceInfoItemViewModel _vendorId;
        IolinkDeviceInfoItemViewModel _deviceId;
        IolinkDeviceInfoItemViewModel _minCycleTime;
        IolinkDeviceInfoItemViewModel _masterCycleTime;
        IolinkDeviceInfoItemViewModel _pdInLength;
        IolinkDeviceInfoItemViewModel _pdOutLength;
        IolinkDeviceInfoItemViewModel _isIsduSupported;
        IolinkDeviceInfoItemViewModel _vendorName;
        IolinkDeviceInfoItemViewModel _vendorText;
        IolinkDeviceInfoItemViewModel _productName;
        IolinkDeviceInfoItemViewModel _productId;
        IolinkDeviceInfoItemViewModel _productText;
        IolinkDeviceInfoItemViewModel _serialNumber;
        IolinkDeviceInfoItemViewModel _hardwareRevision;
        IolinkDeviceInfoItemViewModel _firmwareRevision;
        IolinkDeviceInfoItemViewModel _applicationSpecificTag;
        IolinkDeviceInfoItemViewModel _revisionid;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion  private

        #region public
        /// <summary>
        /// Read-only pass-throughs to those fields; an all-properties notification makes bindings
        /// fetch these same objects again.
        /// </summary>
        public IolinkDeviceInfoItemViewModel VendorId {get { return _vendorId; }}
        public IolinkDeviceInfoItemViewModel DeviceId { get { return _deviceId; } }
        public IolinkDeviceInfoItemViewModel MinCycleTime { get { return _minCycleTime; } }
        public IolinkDeviceInfoItemViewModel MasterCycleTime { get { return _masterCycleTime; } }
        public IolinkDeviceInfoItemViewModel PdInLength { get { return _pdInLength; } }
        public IolinkDeviceInfoItemViewModel PdOutLength { get { return _pdOutLength; } }
        public IolinkDeviceInfoItemViewModel IsIsduSupported { get { return _isIsduSupported; } }
        public IolinkDeviceInfoItemViewModel VendorName { get { return _vendorName; } }
        public IolinkDeviceInfoItemViewModel VendorText { get { return _vendorText; } }
        public IolinkDeviceInfoItemViewModel ProductName { get { return _productName; } }
        public IolinkDeviceInfoItemViewModel ProductId { get { return _productId; } }
        public IolinkDeviceInfoItemViewModel ProductText { get { return _productText; } }
        public IolinkDeviceInfoItemViewModel SerialNumber { get { return _serialNumber; } }
        public IolinkDeviceInfoItemViewModel HardwareRevision { get { return _hardwareRevision; } }
        public IolinkDeviceInfoItemViewModel FirmwareRevision { get { return _firmwareRevision; } }
        public IolinkDeviceInfoItemViewModel ApplicationSpecificTag { get { return _applicationSpecificTag; } }
        public IolinkDeviceInfoItemViewModel RevisionId { get { return _revisionid; } }

        /// <summary>
        /// deviceInfo must not be null, since every field is read from it straight away.
        /// </summary>
        public IolinkDeviceInfoControlViewModel(IolinkDeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;

            _vendorId = new IolinkDeviceInfoItemViewModel(_deviceInfo.VendorId);
            _deviceId = new IolinkDeviceInfoItemViewModel(_deviceInfo.DeviceId);
            _masterCycleTime = new IolinkDeviceInfoItemViewModel(_deviceInfo.MasterCycleTime);
            _minCycleTime = new IolinkDeviceInfoItemViewModel(_deviceInfo.MinCycleTime);
            // The two process-data length items are built from the in and out descriptors, not
            // from a plain length value.
            _pdInLength = new IolinkDeviceInfoItemViewModel(_deviceInfo.PdInDescriptor);
            _pdOutLength = new IolinkDeviceInfoItemViewModel(_deviceInfo.PdOutDescriptor);
            _isIsduSupported = new IolinkDeviceInfoItemViewModel(_deviceInfo.IsIsduSupported);
            _vendorName = new IolinkDeviceInfoItemViewModel(_deviceInfo.VendorName);
            _vendorText = new IolinkDeviceInfoItemViewModel(_deviceInfo.VendorText);
            _productName = new IolinkDeviceInfoItemViewModel(_deviceInfo.ProductName);
            _productId = new IolinkDeviceInfoItemViewModel(_deviceInfo.ProductId);
            _productText = new IolinkDeviceInfoItemViewModel(_deviceInfo.ProductText);
            _serialNumber = new IolinkDeviceInfoItemViewModel(_deviceInfo.SerialNumber);
            _hardwareRevision = new IolinkDeviceInfoItemViewModel(_deviceInfo.HardwareRevision);
            _firmwareRevision = new IolinkDeviceInfoItemViewModel(_deviceInfo.FirmwareRevision);
            _applicationSpecificTag = new IolinkDeviceInfoItemViewModel(_deviceInfo.ApplicationSpecificTag);
            _revisionid = new IolinkDeviceInfoItemViewModel(_deviceInfo.RevisionId);
            // Subscribing after every item exists means a change notification can only reach a
            // fully built view model. The device info's event also holds a reference to this
            // object from here on.
            deviceInfo.PropertyChanged += propertyChangedHandler;
        }


        /// <summary>
        /// Whatever property name the device info reports is dropped and replaced by an empty name,
        /// so one change refreshes every binding on this view model.
        /// </summary>
        private void propertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(string.Empty);
        }

        #endregion public

        #region PropertyChanged implementation for data binding
        /// <summary>
        /// In this class it is raised only with an empty name, from the device info's change
        /// handler.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion PropertyChanged implementation for data binding
    }
}
