/*
 * Holds a process-data descriptor received over the link and exposes it in two ways: its SIO
 * support flag as the boolean value and its size as readable text. A reset, like the parameterless
 * constructor, replaces it with a blank PdDescriptor.
 */
namespace Ellenex.IolinkAnalyzer
{
    internal class DeviceInfoPdDescItem : DeviceInfoItem
    {
        PdDescriptor _descriptor;

        public DeviceInfoPdDescItem(PdDescriptor descriptor)
        {
            _descriptor = descriptor;
        }

        public DeviceInfoPdDescItem()
        {
            _descriptor = new PdDescriptor();
        }

        public void SetValueByCom(PdDescriptor value)
        {
            _descriptor = value;
            Status = DeviceInfoItemStatus.SET_BY_COM;
            NotifyPropertyChanged(string.Empty);
        }

        public override bool GetBoolValue()
        {
            // Unlike the text, this ignores the set status, so it reflects whatever descriptor is
            // held, including one passed to the constructor.
            return _descriptor.IsSioSupported;
        }

        /// <summary>
        /// Set to something that would be readable for humans. 
        /// </summary>
        public override string GetAsciiString()
        {
            string txt = "";

            if (IsSet)
            {
                // Byte-mode descriptors report their byte count and bit-mode ones their bit count;
                // for example, a byte-mode size code of 3 reads "4 bytes".
                if (_descriptor.IsByte)
                {
                    txt += string.Format("{0} bytes", _descriptor.ByteSize);
                }
                else
                {
                    txt += string.Format("{0} bits", _descriptor.BitSize);
                }
            }

            return txt;
        }

        public override void Reset()
        {
            _descriptor = new PdDescriptor();
            Status = DeviceInfoItemStatus.NOT_SET;
            NotifyPropertyChanged(string.Empty);
        }
    }
}
