/*
 * A view model turns one IolinkTransfer into the flags and display strings of a transfer list row
 * by overriding the members of TransferListItemViewModel. Most getters read the wrapped transfer
 * on every access and store nothing themselves. An IoddStringSerializer is built once from the
 * given interpreter and supplies device-specific names for error codes and for the interpretation
 * text. Only IsSelected keeps its own state and raises PropertyChanged; the other properties raise
 * no notifications.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellenex.Iodd;

namespace Ellenex.IolinkAnalyzer.Gui
{
    public class TransferViewModel : TransferListItemViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped transfer; every read-only property is derived from it.
        /// </summary>
        private IolinkTransfer _transfer;

        public TransferViewModel(IolinkTransfer transfer, IoddInterpreter iodd)
        {
            _transfer = transfer;
            // The serializer is created once per view model and reused by ErrorCode and
            // Interpretation.
            _iodd = new IoddStringSerializer(iodd);
        }

        private IoddStringSerializer _iodd;
        private bool _isSelected;

        public override bool IsFallback
        {
            get => _transfer.IsFallback;
        }
        public override bool IsWakeup
        {
            get => _transfer.IsWakeupAttempt;
        }
        public override string Type
        {
            get => _transfer.Type.ToString();
        }
        public override string ErrorCode
        {
            get
            {
                // Without an error code the column shows an empty string.
                if (_transfer.HasErrorCode == true)
                {
                    string errorName = _transfer.ErrorCodeString;

                    // A non-blank IODD name is appended in parentheses with no space, so a generic
                    // name E and an IODD name N give "E(N)".
                    string ioddErrorName = _iodd.GetErrorName(_transfer.ErrorCode);
                    if (!String.IsNullOrWhiteSpace(ioddErrorName))
                    {
                        errorName += $"({ioddErrorName})";
                    }

                    return errorName;
                }
                else
                {
                    return "";
                }
            }
        }

        public override string Index
        {
            get => _transfer.IndexString;
        }
        public override string Subindex
        {
            get
            {
                string text = _transfer.SubindexString;

                // Direct parameter transfers are marked in the subindex column, so a subindex text
                // of "3" becomes "3 (DP)".
                if (_transfer.Channel == IolinkTransfer.ChannelType.DIRECT_PARAMETER)
                {
                    text += " (DP)";
                }

                return text;
            }
        }
        public override string IndexHex
        {
            get
            {
                string text;
                // A negative Index leaves the column empty; otherwise it is uppercase hex with no
                // prefix or padding, so 255 shows "FF".
                if (_transfer.Index >= 0)
                {
                    text = $"{_transfer.Index:X}";
                }
                else
                {
                    text = "";
                }
                    
                return text;
            }
        }

        public override string SubindexHex
        {
            get
            {
                string text = "";
                // Hex is shown only when the index is non-negative and a subindex exists, so
                // Subindex 10 gives "A".
                if (_transfer.Index >= 0)
                {
                    if (_transfer.Subindex.HasValue)
                    {
                        text = $"{_transfer.Subindex.Value:X}";
                    }
                }                    
                
                return text;
            }
        }
        public override string Payload
        {
            get => _transfer.PayloadString;
        }
        public override bool Success
        {
            get => _transfer.Success;
        }
        public override bool IsDirectParameter
        {
            get => _transfer.Channel == IolinkTransfer.ChannelType.DIRECT_PARAMETER;
        }
        public override bool IsCommand => _transfer.IsCommand;
        public override bool IsEvent
        {
            // EV and EV_C are tested separately against the transfer's flag collection.
            get => _transfer.Flags.Contains(IolinkTransfer.TransferFlags.EV);
        }

        public override bool IsEventConfirm
        {
            get => _transfer.Flags.Contains(IolinkTransfer.TransferFlags.EV_C);
        }

        public override bool IsDataStorage
        {
            get => _transfer.IsDataStorage;
        }
        public override bool IsStartup
        {
            // These three flags compare the same OperateState with different values, so at most
            // one of them is true for a transfer.
            get => _transfer.OperateState == OperateState.STARTUP;
        }
        public override bool IsPreoperate
        {
            get => _transfer.OperateState == OperateState.PRE_OPERATE;
        }
        public override bool IsOperate
        {
            get => _transfer.OperateState == OperateState.OPERATE;
        }

        public override OperateState OperateState
        {
            get => _transfer.OperateState;
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Raising PropertyChanged here lets a bound list follow selection changes that are
                // made in code.
                _isSelected = value;
                NotifyPropertyChanged();
            }
        }
        public override double Timestamp
        {
            // Timestamp and ComSpeed both come from the raw frame that started the transfer, and
            // the timestamp is given in seconds.
            get => _transfer.StartFrame.RawFrame.Timestamp.StampSeconds;
        }

        public override string ComSpeed
        {
            get => _transfer.StartFrame.RawFrame.Speed.ToString();
        }
        public override string Interpretation
        {
            // The interpretation text is rebuilt on each read, with the serializer supplying the
            // IODD names.
            get => Iodd.TransferInterpreter.GetInterpretationText(_transfer, _iodd);
        }
        
        public override string SubindexTooltipText
        {
            get
            {
                string text = "";
                // Only direct parameter transfers get a tooltip; any other channel gives an empty
                // string.
                if (_transfer.Channel == IolinkTransfer.ChannelType.DIRECT_PARAMETER)
                {
                    if (_transfer.Index == 0)
                    {
                        text += "Direct Parameter Page 1";
                    }
                    else if (_transfer.Index == 1)
                    {
                        text += "Direct Parameter Page 2";
                    }

                    // The shown address is Subindex minus one, so Index 1 with Subindex 3 reads
                    // "Direct Parameter Page 2, Address 2". A null or zero subindex adds no
                    // address, and an index above 1 leaves the text empty.
                    if (_transfer.Subindex > 0 && _transfer.Index <= 1)
                    {
                        text += $", Address {_transfer.Subindex - 1}";
                    }
                }

                return text;
            }
        }

        public override event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// This is private, and only IsSelected calls it, so no other property change is announced.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
