/*
 * Keeps display state for the process data of the latest frames: hex text for the input and output
 * data, a validity flag, flags for whether either direction has ever carried data, and a status
 * LED. Update folds one frame into that state and Clear resets it. Both finish with a change
 * notification whose empty property name makes bindings re-read every property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Ellenex.Wpf;
using Ellenex.Util;

namespace Ellenex.IolinkAnalyzer.Gui
{
    public class ProcessDataViewModel: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string ProcessDataIn { get; private set; }
        public string ProcessDataOut { get; private set; }
        public bool ProcessDataValid { get; private set; }
        public bool ProcessDataInAvailable { get; private set; }
        public bool ProcessDataOutAvailable { get; private set; }

        public SimpleLed SimpleLed { get; private set; }


        public ProcessDataViewModel()
        {
            // The LED must exist before Clear runs, since Clear sets its state.
            SimpleLed = new SimpleLed();
            ProcessDataInAvailable = false;
            ProcessDataOutAvailable = false;

            Clear();
        }
        
        public void Update(Frame frame)
        {
            if (frame != null)
            {
                // A frame with zero-length data leaves the previous hex text in place, so the text
                // shows the last data seen in each direction.
                if (frame.ProcessDataInLen > 0) ProcessDataIn = ByteArrayConverter.ByteArrayToHexString(frame.ProcessDataIn, frame.ProcessDataInLen);
                if (frame.ProcessDataOutLen > 0) ProcessDataOut = ByteArrayConverter.ByteArrayToHexString(frame.ProcessDataOut, frame.ProcessDataOutLen);

                ProcessDataValid = frame.PDValid == PDValid.VALID;
                // The availability flags only turn on here; Clear is what turns them off again.
                if (frame.ProcessDataInLen > 0) ProcessDataInAvailable = true;
                if (frame.ProcessDataOutLen > 0) ProcessDataOutAvailable = true;

                if (!ProcessDataInAvailable) SimpleLed.SetState(SimpleLedState.GRAY);
                else if (frame.PDValid == PDValid.VALID) SimpleLed.SetState(SimpleLedState.GREEN);
                else SimpleLed.SetState(SimpleLedState.RED);

                NotifyPropertyChanged(string.Empty);
            }
        }

        public void Clear()
        {
            ProcessDataIn = "";
            ProcessDataInAvailable = false;
            ProcessDataOut = "";
            ProcessDataOutAvailable = false;

            ProcessDataValid = false;

            SimpleLed.SetState(SimpleLedState.GRAY);

            NotifyPropertyChanged(string.Empty);
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }


}
