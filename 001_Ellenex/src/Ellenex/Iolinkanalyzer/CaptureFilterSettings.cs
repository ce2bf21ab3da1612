using System;
using System.Runtime.CompilerServices;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Class for storing user maintained capture filter settings
    /// </summary>
    class CaptureFilterSettings: System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults record interesting and invalid frames, but not failed wakeups or process data
        /// changes. A new instance starts from these values until the user changes them.
        /// </summary>
        private bool _captureInterestingFramesOnly = true;
        private bool _captureUnsuccessfulWakeupAttempts = false;
        private bool _captureInvalidFrames = true;
        private bool _captureProcDataInChange = false;
        private bool _captureProcDataOutChange = false;

        /// <summary>
        /// True if only interesting frames should be captured
        /// </summary>
        public bool CaptureInterestingFramesOnly
        { 
            get
            {
                return _captureInterestingFramesOnly;
            }
            set
            {
                // This setter, like the others below, raises PropertyChanged on every assignment,
                // even when the value does not change.
                _captureInterestingFramesOnly = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True if failed wakeups should be captured
        /// </summary>
        public bool CaptureUnsuccessfulWakeupAttempts
        {
            get
            {
                return _captureUnsuccessfulWakeupAttempts;
            }
            set
            {
                _captureUnsuccessfulWakeupAttempts = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True if invalid frames should be captured
        /// </summary>
        public bool CaptureInvalidFrames
        {
            get
            {
                return _captureInvalidFrames;
            }
            set
            {
                _captureInvalidFrames = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True if Input process data changes should be captured
        /// </summary>
        public bool CaptureProcDataInChange
        {
            get
            {
                return _captureProcDataInChange;
            }
            set
            {
                _captureProcDataInChange = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True if Output process data changes should be captured
        /// </summary>
        public bool CaptureProcDataOutChange
        {

            get
            {
                return _captureProcDataOutChange;
            }
            set
            {
                _captureProcDataOutChange = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Event for indicating changes in properties
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Indicate that a property has changed
        /// </summary>
        /// <param name="propertyName">Name of the property that has changed</param>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // With no subscribers the null-conditional makes this a no-op. CallerMemberName fills
            // in the name of the calling property, so the setters pass nothing.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            // With the default settings this yields "Interesting=True, UnsuccessfulWakeups=False,
            // InvalidFrames=True, PdInChange=False, PdOutChange=False".
            return string.Format("Interesting={0}, ", CaptureInterestingFramesOnly) +
                string.Format("UnsuccessfulWakeups={0}, ", CaptureUnsuccessfulWakeupAttempts) +
                string.Format("InvalidFrames={0}, ", CaptureInvalidFrames) +
                string.Format("PdInChange={0}, ", CaptureProcDataInChange) +
                string.Format("PdOutChange={0}", CaptureProcDataOutChange);
        }
    }
}
