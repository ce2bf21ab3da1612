/*
 * Describes one transfer decoded from the communication, such as an index read or write, an event
 * or a wakeup, and derives the text columns and flags used to show it. The stored values (frame
 * ids, type, index, payload, error code, event) are set from outside. The string and flag
 * properties recompute from them on every read. The frame reference and some derived strings are
 * excluded from XML serialization, while the frame ids and raw values remain.
 */
using Ellenex.Util;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ellenex.IolinkAnalyzer
{
    public class IolinkTransfer
    {
        public enum TransferType
        {
            WRITE_INDEX,
            WRITE_SUBINDEX,
            READ_INDEX,
            READ_SUBINDEX,
            EVENT_APPEARS,
            EVENT_DISAPPEARS,
            SINGLESHOT,
            RESERVED,
            EVENT_CONFIRM
        }
        public int StartFrameId { get; set; }

        [XmlIgnore]
        public Frame StartFrame { get; set; }

        public int EndFrameId { get; set; }

        public TransferType Type { get; set; }

        public bool HasErrorCode { get; set; }

        public int ErrorCode { get; set; }

        [XmlIgnore]
        public string ErrorCodeString
        {
            get
            {
                string result;

                if (HasErrorCode == true)
                {
                    int mainErrorCode = ((ErrorCode & 0xFF00) >> 8);
                    int additionalErrorCode = (ErrorCode & 0x00FF);

                    result = string.Format("{0:X2}-{1:X2}", mainErrorCode, additionalErrorCode);
                }
                else
                {
                    result = "";
                }

                return result;
            }
        }

        public IolinkFrameTimestamp Timestamp { get; set; }

        public IolinkEvent Event { get; set; }

        public bool Success { get; set; }

        public enum ChannelType
        {
            DIRECT_PARAMETER,
            ISDU,
            EVENT
        }

        public int Index { get; set; }

        [XmlIgnore]
        public string IndexString
        {
            // A negative Index is treated as no index and shown as an empty string.
            get
            {
                string result;
                if (Index >= 0)
                {
                    result = Index.ToString();
                }
                else
                {
                    result = "";
                }
                return result;
            }
        }

        public int? Subindex { get; set; }

        public string SubindexString
        {
            // Only subindex transfers show a subindex. A null Subindex gives an empty string,
            // because Nullable.ToString returns "" when there is no value.
            get
            {
                string result;
                if (Type == TransferType.READ_SUBINDEX || Type == TransferType.WRITE_SUBINDEX)
                {
                    result = Subindex.ToString();
                }
                else
                {
                    result = "";
                }
                return result;
            }
        }


        public int PayloadLength { get; set; }

        public byte[] Payload { get; set; }

        public ChannelType Channel { get; set; }

        public OperateState OperateState { get; set; }

        public string PayloadString
        {
            // Hex text of the first PayloadLength bytes, produced only for index and subindex
            // reads and writes that carry no event. Trailing whitespace is trimmed, and every
            // other case gives an empty string.
            get
            {
                var result = "";
                if (Event == null)
                {
                    switch (Type)
                    {
                        case TransferType.READ_SUBINDEX:
                        case TransferType.WRITE_SUBINDEX:
                        case TransferType.READ_INDEX:
                        case TransferType.WRITE_INDEX:
                            result = ByteArrayConverter.ByteArrayToHexString(Payload, PayloadLength);
                            break;
                    }
                }

                return result.TrimEnd();
            }
        }


        public bool IsCommand
        {
            // Command writes are index 0 with subindex 1 or 16, index 3 with subindex 1, and any
            // write to index 2. Because Subindex is nullable, an index 0 or 3 write without a
            // subindex never counts, and reads never count.
            get
            {
                bool isCmd = false;

                if ((Type == TransferType.WRITE_INDEX) || (Type == TransferType.WRITE_SUBINDEX))
                {
                    if (Index == 0 && Subindex == 1)
                    {
                        isCmd = true;
                    }

                    if (Index == 0 && Subindex == 16)
                    {
                        isCmd = true;
                    }

                    if (Index == 2)
                    {
                        isCmd = true;
                    }

                    if (Index == 3 && Subindex == 1)
                    {
                        isCmd = true;
                    }
                }

                return isCmd;
            }
        }


        public string AdditionalInfo
        {
            get
            {
                return "";
            }
        }

        public bool IsWakeupAttempt { get; set; }
        public bool IsFallback { get; set; }

        /// <summary>
        /// Index 3 counts for reads and writes alike, and for any subindex.
        /// </summary>
        public bool IsDataStorage
        {
            get => (Index == 3);
        }

        public enum TransferFlags
        {
            CMD,
            DS,
            WU,
            FB,
            P,
            EV,
            EV_C,
        }

        /// <summary>
        /// Rebuilt on each read in the fixed order CMD, DS, WU, FB, P, then EV or EV_C. Several can
        /// apply at once; for example, a write to index 3 subindex 1 on the ISDU channel gives CMD
        /// and DS.
        /// </summary>
        public List<TransferFlags> Flags
        {
            get
            {
                List<TransferFlags> result = new List<TransferFlags>();

                if (this.IsCommand)
                {
                    result.Add(TransferFlags.CMD);
                }

                if (this.IsDataStorage)
                {
                    result.Add(TransferFlags.DS);
                }

                if (this.IsWakeupAttempt)
                {
                    result.Add(TransferFlags.WU);
                }

                if (this.IsFallback)
                {
                    result.Add(TransferFlags.FB);
                }

                if (this.Channel == ChannelType.DIRECT_PARAMETER)
                {
                    result.Add(TransferFlags.P);
                }

                if (this.Event != null)
                {
                    if (Event.IsConfirmation)
                    {
                        result.Add(TransferFlags.EV_C);
                    }
                    else
                    {
                        result.Add(TransferFlags.EV);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Comma-joined flag names with no trailing comma, for example "CMD,DS"; no flags gives an
        /// empty string.
        /// </summary>
        public string FlagsString
        {
            get
            {
                string result = "";

                if (Flags.Count > 0)
                {
                    foreach (var flag in Flags)
                    {
                        result += flag.ToString() + ",";
                    }

                    result = result.TrimEnd(new char[] { ',' });
                }

                return result;
            }
        }

        /// <summary>
        /// True for both index and subindex reads; event, single-shot and write types are not
        /// reads.
        /// </summary>
        public bool IsRead
        {
            get => (Type == TransferType.READ_INDEX || Type == TransferType.READ_SUBINDEX);
        }
    }
}
