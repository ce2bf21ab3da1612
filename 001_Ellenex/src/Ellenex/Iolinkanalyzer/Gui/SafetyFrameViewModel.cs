/*
 * Presents one safety frame for display by turning its process-data byte arrays into hex strings
 * on each read, and by showing the inverted port number beside its raw value. Nothing here raises
 * PropertyChanged on its own; a caller uses the public NotifyPropertyChanged to make bindings
 * re-read after the frame's contents change.
 */
using Ellenex.Util;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer.Gui
{
    public class SafetyFrameViewModel: INotifyPropertyChanged
    {

        public IolinkSafetyFrame SafetyFrame { get; private set; }

        public SafetyFrameViewModel(IolinkSafetyFrame safetyFrame)
        {
            // Every getter dereferences the frame without a check, so it must not be null.
            SafetyFrame = safetyFrame;
        }

        public string SPDout
        {
            get
            {
                // A missing array shows as empty text rather than failing the binding.
                if (SafetyFrame.FsPDOut != null)
                {
                    return ByteArrayConverter.ByteArrayToHexString(SafetyFrame.FsPDOut, SafetyFrame.FsPDOut.Length);
                }
                else
                {
                    return "";
                }
            }
        }
        public string PDout
        {
            get
            {
                if (SafetyFrame.PDOut != null)
                {
                    return ByteArrayConverter.ByteArrayToHexString(SafetyFrame.PDOut, SafetyFrame.PDOut.Length);
                }
                else
                {
                    return "";
                }
            }
        }
        public string SPDin
        {
            get
            {
                if (SafetyFrame.FsPDIn != null)
                {
                    return ByteArrayConverter.ByteArrayToHexString(SafetyFrame.FsPDIn, SafetyFrame.FsPDIn.Length);
                }
                else
                {
                    return "";
                }

            }
        }
        public string PDin
        {
            get
            {
                if (SafetyFrame.PDIn != null)
                {
                    return ByteArrayConverter.ByteArrayToHexString(SafetyFrame.PDIn, SafetyFrame.PDIn.Length);
                }
                else
                {
                    return "";
                }
            }
        }
        public string InvPortNr
        {
            get
            {
                // The bitwise complement is cast back to a byte and shown in decimal, followed by
                // the raw value in hex; for an IPortNr of 0xFE the text is "1 (FE)".
                return $"{((byte)~SafetyFrame.IPortNr)} ({SafetyFrame.IPortNr:X2})";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
