/*
 * Holds a text value received over the communication link and returns it unchanged as display text
 * once set. Before that, and after a reset, the stored value is an empty string and the text is
 * empty too.
 */
namespace Ellenex.IolinkAnalyzer
{
    internal class DeviceInfoStringItem : DeviceInfoItem
    {
        private string _value = "";


        public void SetValueByCom(string value)
        {
            _value = value;
            Status = DeviceInfoItemStatus.SET_BY_COM;
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Set to something that would be readable for humans. 
        /// </summary>
        public override string GetAsciiString()
        {
            if (IsSet)
            {
                return _value;
            }
            else
            {
                return "";
            }
        }

        public override void Reset()
        {
            _value = "";
            Status = DeviceInfoItemStatus.NOT_SET;
            NotifyPropertyChanged(string.Empty);
        }
    }
}
