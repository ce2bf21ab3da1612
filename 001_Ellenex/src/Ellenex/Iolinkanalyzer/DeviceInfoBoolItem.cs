/*
 * Holds one boolean value received over the communication link. Setting it marks the item as set
 * by the link, and a reset clears it to false and marks it unset, each followed by a change
 * notification.
 */
using System;
using System.ComponentModel;

namespace Ellenex.IolinkAnalyzer
{
    internal class DeviceInfoBoolItem : DeviceInfoItem, INotifyPropertyChanged
    {
        private Boolean _value;


        public void SetValueByCom(Boolean value)
        {
            _value = value;
            Status = DeviceInfoItemStatus.SET_BY_COM;
            NotifyPropertyChanged(string.Empty);
        }

        public override bool GetBoolValue()
        {
            return _value;
        }

        public override void Reset()
        {
            _value = false;
            Status = DeviceInfoItemStatus.NOT_SET;
            NotifyPropertyChanged(string.Empty);
        }
    }
}
