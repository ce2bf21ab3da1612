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
}
