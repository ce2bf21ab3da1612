using System.ComponentModel;
using System.Windows;
using Ellenex.Util;


namespace Ellenex.IolinkAnalyzer.Gui
{
    /// <summary>
    /// The view model for the <see cref="TransferTrace"/> list box.
    /// </summary>
    /// <remarks>
    /// This class contains the properties and states of a transfer list item (a protocol message) like:
    /// -  Type: contains the type of a transfer like "Acyclic OD request"
    /// -  Index: contains message payload as string
    /// -  the result of the message transfer attempt (success flag or error code)
    /// </remarks>
    public abstract class TransferListItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Items of this list will register to this handler during on <see cref="TransferTrace.ListItems"/>. 
        /// They will trigger it when children of <see cref="TransferListItemViewModel"/> change a property like 'Interpretation'.
        /// </summary>
        public abstract event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Short text (4 characters) for the message type.</summary>
        public abstract string Type { get; }

        /// <summary>Text for error code in hex format. I f no error occured an empty string.</summary>
        public abstract string ErrorCode { get; }

        /// <summary>The data index.</summary>
        public abstract string Index { get; }

        /// <summary>The data index in hex.</summary>
        public abstract string IndexHex { get; }

        /// <summary>The data subindex.</summary>
        public abstract string Subindex { get; }

        /// <summary>The data subindex in hex.</summary>
        public abstract string SubindexHex { get; }

        /// <summary>The payload in hex-string format.</summary>
        public abstract string Payload { get; }

        /// <summary><see langword="true"/> if message was successfully transferred.</summary>
        public abstract bool Success { get; }

        /// <summary>Is a PD message or not</summary>
        public abstract bool IsDirectParameter { get; }

        /// <summary>Is a command message or not</summary>
        public abstract bool IsCommand { get; }

        /// <summary>Is an event message or not</summary>
        public abstract bool IsEvent { get; }

        /// <summary>Is an event confirmation or not</summary>
        public abstract bool IsEventConfirm { get; }

        /// <summary>Is an data storage or not</summary>
        public abstract bool IsDataStorage { get; }

        /// <summary>Is this item a startup process message or not.</summary>
        public abstract bool IsStartup { get; }

        /// <summary>Is this item a preoperate process message or not.</summary>
        public abstract bool IsPreoperate { get; }

        /// <summary>Is this item an operate process message or not.</summary>
        public abstract bool IsOperate { get; }

        /// <summary>Is this item a wakeup message or not.</summary>
        public abstract bool IsWakeup { get; }

        /// <summary>Is this item a fallback message or not.</summary>
        public abstract bool IsFallback { get; }

        /// <summary>
        /// Operating state of the link at the time of this message.
        /// </summary>
        public abstract OperateState OperateState { get; }
        /// <summary>
        /// Time of the message as reported by the analyzer; the unit is fixed by the concrete
        /// subclass.
        /// </summary>
        public abstract double Timestamp { get; }

        /// <summary>Type of the communication that the item's message is related to.</summary>
        public abstract string ComSpeed { get; }

        /// <summary>A human readable interpretation of the payload / message.</summary>
        public abstract string Interpretation { get; }

        /// <summary>A tool-tip for a parameter's or command's subindex.</summary>
        public abstract string SubindexTooltipText { get; }
    }
}
