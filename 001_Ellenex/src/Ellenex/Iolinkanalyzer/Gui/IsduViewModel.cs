using System;
using Ellenex.Iodd;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// Row model for one ISDU in the ISDU list; the error code is shown with its IODD name, as in
    /// TransferViewModel.
    /// </summary>
    public class IsduViewModel
    {
        private Isdu _isdu;
        private IoddStringSerializer _iodd;

        public IsduViewModel(Isdu isdu, IoddInterpreter iodd)
        {
            _isdu = isdu;
            _iodd = new IoddStringSerializer(iodd);
        }

        public double Timestamp { get { return _isdu.StartFrame.RawFrame.Timestamp.StampSeconds; } }
        public String Type { get { return _isdu.Type.ToString(); } }
        public String Service { get { return _isdu.IServiceText; } }
        public String Index { get { return _isdu.IndexText; } }
        public String Subindex { get { return _isdu.SubindexText; } }
        public String Payload { get { return ByteArrayConverter.ByteArrayToHexString(_isdu.PayloadData, _isdu.PayloadLength).TrimEnd(); } }
        public bool IsChecksumCorrect { get { return _isdu.IsChecksumCorrect; } }

        public String ErrorCode
        {
            get
            {
                string errorName = _iodd.GetErrorName(_isdu.ErrorCode);
                return _isdu.HasErrorCode && !String.IsNullOrWhiteSpace(errorName) ? $"{_isdu.ErrorCodeText}({errorName})" : _isdu.ErrorCodeText;
            }
        }
    }
}
