/*
 * Holds an integer that can come from two sources, the communication link and the master, in
 * separate fields, and formats them for display in decimal or hex as chosen at construction.
 * Status records whichever setter ran last. The text shows both values side by side only while
 * IsSetByMaster holds, so a later link update hides the master value again while keeping it
 * stored.
 */
using System.ComponentModel;

namespace Ellenex.IolinkAnalyzer
{
    internal class DeviceInfoIntegerItem : DeviceInfoItem, INotifyPropertyChanged
    {
        private int _value;

        private int _valueMaster;

        /// <summary>
        /// This is fixed at construction; the parameterless constructor leaves it false, so values
        /// print in decimal.
        /// </summary>
        private bool _hex;

        public DeviceInfoIntegerItem()
        {
        }

        public DeviceInfoIntegerItem(bool hex)
        {
            _hex = hex;
        }

        public void SetValueByCom(int value)
        {
            _value = value;
            Status = DeviceInfoItemStatus.SET_BY_COM;
            NotifyPropertyChanged(string.Empty);
        }

        public void SetValueByMaster(int value)
        {
            _valueMaster = value;
            Status = DeviceInfoItemStatus.SET_BY_MASTER;
            NotifyPropertyChanged(string.Empty);
        }

        public override void Reset()
        {
            _value = 0;
            _valueMaster = 0;
            Status = DeviceInfoItemStatus.NOT_SET;
            NotifyPropertyChanged(string.Empty);
        }

        public override string GetAsciiString()
        {
            string txt = "";

            if (IsSet)
            {
                if (IsSetByMaster)
                {
                    if (_hex)
                    {
                        // Example: master 255 and device 16 in hex mode give "M: FF D: 10".
                        txt = string.Format("M: {0:X} D: {1:X}", _valueMaster, _value);
                    }
                    else
                    {
                        txt = string.Format("M: {0} D: {1}", _valueMaster, _value);
                    }
                }
                else
                {
                    if (_hex)
                    {
                        txt = string.Format("{0:X}", _value);
                    }
                    else
                    {
                        txt = string.Format("{0}", _value);
                    }
                }
            }

            return txt;
        }
    }
}
