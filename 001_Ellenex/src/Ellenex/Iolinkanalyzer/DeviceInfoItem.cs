using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Base class for a single item of IO-Link device information
    /// </summary>
    class DeviceInfoItem: System.ComponentModel.INotifyPropertyChanged
    {
        //Status of the information item
        private DeviceInfoItemStatus _status;

        /// <summary>
        /// Event for indicating changes in properties
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Get or set the status of the info item
        /// </summary>
        public DeviceInfoItemStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Notifies even when the status stays the same.
                _status = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Derived objects can override this method to return object data as an ASCII string
        /// </summary>
        /// <returns>Data as an ASCII string, or empty string if the object doesn't contain data that can be represented this way</returns>
        virtual public string GetAsciiString()
        {
            return "";
        }

        /// <summary>
        /// Derived objects can override this method to return object data as a Boolean
        /// </summary>
        /// <returns></returns>
        virtual public bool GetBoolValue()
        {
            return false;
        }

        /// <summary>
        /// Derived objects can override this method to "clear" data
        /// </summary>
        virtual public void Reset()
        {  
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceInfoItem()
        {
            // Assigned through the setter, so the event is raised, but no handler can be attached
            // yet while the constructor runs. Every item therefore starts as not set.
            Status = DeviceInfoItemStatus.NOT_SET;
        }

        /// <summary>
        /// Gets a value indicating whether this data has been set by any source
        /// </summary>
        public bool IsSet 
        {
            get
            {
                // Any status other than NOT_SET counts, including SET_BY_MASTER. IsSetByMaster is
                // the narrower test.
                return Status != DeviceInfoItemStatus.NOT_SET;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this data has been set by the master
        /// </summary>
        public bool IsSetByMaster
        {
            get
            {
                return Status == DeviceInfoItemStatus.SET_BY_MASTER;
            }
        }

        /// <summary>
        /// Trigger a property changed event
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // Protected so derived items can announce changes to their own value properties
            // through this same event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
