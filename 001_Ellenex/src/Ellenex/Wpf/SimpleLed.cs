using System.ComponentModel;

namespace Ellenex.Wpf
{
    /// <summary>
    /// Possible states of the LED.
    /// </summary>
    public enum SimpleLedState
    {
        /// <summary>
        /// Represents the Green state of the LED.
        /// </summary>
        GREEN,
        /// <summary>
        /// Represents the Red state of the LED.
        /// </summary>
        RED,
        /// <summary>
        /// Represents the Yellow state of the LED.
        /// </summary>
        YELLOW,
        /// <summary>
        /// Represents the Gray state of the LED.
        /// </summary>
        GRAY
    }

    /// <summary>
    /// The state of one LED, drawn by SimpleLedControl. SetState may be called from any thread.
    /// </summary>
    public class SimpleLed : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public SimpleLedState State { get; private set; } = SimpleLedState.GRAY;

        public void SetState(SimpleLedState state)
        {
            State = state;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }
    }
}
