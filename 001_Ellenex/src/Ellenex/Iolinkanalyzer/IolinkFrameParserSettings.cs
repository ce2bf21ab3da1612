/*
 * Holds four integer length settings for a frame parser and raises PropertyChanged after each
 * setter stores its value, so bound listeners can react to edits.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer
{


    public class IolinkFrameParserSettings : INotifyPropertyChanged
    {
        public IolinkFrameParserSettings()
        {
        }
        /// <summary>
        /// A new instance starts with PDIn at 2, PDOut at 0 (its field has no initializer), OD at 1
        /// and OD pre-operate at 1.
        /// </summary>
        private int _pdInLenOperate = 2;
        public int PDInLenOperate
        {
            get => _pdInLenOperate;
            set
            {
                _pdInLenOperate = value;
                // The event fires on every assignment, even one that repeats the current value.
                NotifyPropertyChanged(nameof(PDInLenOperate));
            }
        }

        private int _pdOutLenOperate;
        public int PDOutLenOperate
        {
            get => _pdOutLenOperate;
            set
            {
                _pdOutLenOperate = value;
                NotifyPropertyChanged(nameof(PDOutLenOperate));
            }
        }

        private int _odLenOperate = 1;
        public int ODLenOperate
        {
            get => _odLenOperate;
            set
            {
                _odLenOperate = value;
                NotifyPropertyChanged(nameof(ODLenOperate));
            }
        }

        private int _odLenPreOperate = 1;
        public int ODLenPreOperate
        {
            get => _odLenPreOperate;
            set
            {
                _odLenPreOperate = value;
                NotifyPropertyChanged(nameof(ODLenPreOperate));
            }
        }
        public override string ToString()
        {
            // With the defaults this gives "PdInOp:2 PdOutOp:0 OdOp:1 OdPreOp:1".
            return String.Format("PdInOp:{0} PdOutOp:{1} OdOp:{2} OdPreOp:{3}",
                PDInLenOperate,
                PDOutLenOperate,
                ODLenOperate,
                ODLenPreOperate);
        }

        #region OnPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // The null-conditional call skips raising when nothing is subscribed; callers that
            // omit the name get their own member name through CallerMemberName.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
