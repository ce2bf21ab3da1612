/*
 * Holds a device cycle time decoded into a CycleTime and shows it in milliseconds once set. Until
 * then, and after a reset, it holds a zero-time CycleTime and shows an empty string.
 */
using System.ComponentModel;

namespace Ellenex.IolinkAnalyzer
{
    internal class DeviceInfoCycleTimeItem : DeviceInfoItem, INotifyPropertyChanged
    {
        private CycleTime _value = new CycleTime(0);

        public void SetValueByCom(CycleTime value)
        {
            _value = value;
            Status = DeviceInfoItemStatus.SET_BY_COM;
            NotifyPropertyChanged(string.Empty);
        }

        public override void Reset()
        {
            _value = new CycleTime(0);
            Status = DeviceInfoItemStatus.NOT_SET;
            NotifyPropertyChanged(string.Empty);
        }
    
        public override string GetAsciiString()
        {
            if (IsSet)
            {
                // Example: a CycleTime built from byte 0x0A has time base 0 and multiplier 10,
                // which gives 1000 µs, shown as "1 ms".
                return _value.CycleTimeMs.ToString() + " ms";
            }
            else
            {
                return "";
            }
        }
    }
}
