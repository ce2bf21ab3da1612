/*
 * Holds one ISDU as filled in by the ISDU parser, together with helpers that classify I-Service
 * codes and derive display values. The parser maps the raw I-Service nibble through
 * GetIServiceFromValue and GetIsduType. The Has* properties then decide which fields apply, and
 * the *Text properties return empty text for fields the service does not carry. IsChecksumCorrect
 * compares the received and recomputed check bytes that the parser stores.
 */
using System;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Checks Isdus for correctness and data extraction.
    /// </summary>
    public class Isdu
    {
        /// <summary>
        /// Size of both the RawData and PayloadData buffers; the parser drops an ISDU whose bytes
        /// would run past it.
        /// </summary>
        public const int ISDU_MAX_RAW_LENGTH = 238;

        /// <summary>
        /// Parser generated id. Not equivalent to Isdu transfer id.
        /// </summary>
        public int Id
        {
            get; set;
        }

        public enum IsduType
        {
            /// <summary>
            /// Write or read request
            /// </summary>
            REQUEST,

            /// <summary>
            /// Write response or read response
            /// </summary>
            RESPONSE,

            /// <summary>
            /// Wake up was busy on the RESPONSE phase
            /// </summary>
            BUSY,

            /// <summary>
            /// Master sent abort on the DATA phase
            /// </summary>
            ABORT,

            // Device sent ISDU idle on the WakeupCHeck phase
            IDLE
        }

        /// <summary>
        /// Values are the high nibble of the first ISDU byte.
        /// </summary>
        public enum Iservice
        {
            NO_SERVICE = 0b0000,
            WRITE_REQUEST_INDEX8 = 0b0001,
            WRITE_REQUEST_INDEX8_SUBINDEX = 0b0010,
            WRITE_REQUEST_INDEX16_SUBINDEX = 0b0011,
            WRITE_RESPONSE_NEG = 0b0100,
            WRITE_RESPONSE_POS = 0b0101,
            READ_REQUEST_INDEX8 = 0b1001,
            READ_REQUEST_INDEX8_SUBINDEX = 0b1010,
            READ_REQUEST_INDEX16_SUBINDEX = 0b1011,
            READ_RESPONSE_NEG = 0b1100,
            READ_RESPONSE_POS = 0b1101,
            RESERVED = 0b1110
        };

        public Iservice IService { get; set; }

        public string IServiceText
        {
            get =>
                IService == Iservice.NO_SERVICE ? "" : IService.ToString();
        }

        public int Index { get; set; }
        public string IndexText
        {
            get =>
                HasIndex ? Index.ToString() : "";
        }

        public int Subindex;
        public string SubindexText
        {
            get =>
                HasSubIndex ? Subindex.ToString() : "";
        }

        public int Chkpdu { get; set; }
        public int ChkpduCalculated { get; set; }

        public bool ExtendedLength;

        /// <summary>
        /// For normal ISDUs this comes from the length nibble or the extended length byte. IDLE,
        /// BUSY and ABORT entries use the frame's on-request length. An ISDU cut short when an
        /// abort entry is created holds the number of bytes consumed so far.
        /// </summary>
        public int IsduLength;

        public int PayloadLength { get; set; }

        public byte[] PayloadData = new byte[ISDU_MAX_RAW_LENGTH];
        public byte[] RawData = new byte[ISDU_MAX_RAW_LENGTH];

        public int StartFrameId { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Frame StartFrame { get; set; }

        public int EndFrameId { get; set; }


        /// <summary>
        /// Codes with no enum member (0b0110, 0b0111, 0b1000 and 0b1111) become RESERVED.
        /// </summary>
        static public Iservice GetIServiceFromValue(int value)
        {
            return Enum.IsDefined(typeof(Iservice), value) ?
                (Iservice)value :
                Iservice.RESERVED;
        }

        /// <summary>
        /// Only the six request services count as REQUEST; responses, NO_SERVICE and RESERVED all
        /// fall through to RESPONSE.
        /// </summary>
        static public IsduType GetIsduType(Iservice iservice)
        {
            switch (iservice)
            {
                case Iservice.WRITE_REQUEST_INDEX8:
                case Iservice.WRITE_REQUEST_INDEX8_SUBINDEX:
                case Iservice.WRITE_REQUEST_INDEX16_SUBINDEX:
                case Iservice.READ_REQUEST_INDEX8:
                case Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                case Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                    return IsduType.REQUEST;

                case Iservice.READ_RESPONSE_POS:
                default:
                    return IsduType.RESPONSE;
            }
        }

        public int ErrorCode { get; set; }
        public OperateState OperateState { get; set; }

        public bool IsReadRequest => IService == Iservice.READ_REQUEST_INDEX8 | IService == Iservice.READ_REQUEST_INDEX8_SUBINDEX | IService == Iservice.READ_REQUEST_INDEX16_SUBINDEX;

        public bool IsWriteRequest => IService == Iservice.WRITE_REQUEST_INDEX8 | IService == Iservice.WRITE_REQUEST_INDEX8_SUBINDEX | IService == Iservice.WRITE_REQUEST_INDEX16_SUBINDEX;

        public bool ParsingError { get; set; }

        /// <summary>
        /// This is false whenever ParsingError is set, whatever the check bytes hold.
        /// </summary>
        public bool IsChecksumCorrect => !ParsingError & Chkpdu == ChkpduCalculated;

        public bool HasIndex => IService == Iservice.WRITE_REQUEST_INDEX8_SUBINDEX | IService == Iservice.WRITE_REQUEST_INDEX16_SUBINDEX | IService == Iservice.READ_REQUEST_INDEX8_SUBINDEX | IService == Iservice.READ_REQUEST_INDEX16_SUBINDEX | IService == Iservice.READ_REQUEST_INDEX8 | IService == Iservice.WRITE_REQUEST_INDEX8;

        public bool HasSubIndex => IService == Iservice.WRITE_REQUEST_INDEX8_SUBINDEX | IService == Iservice.WRITE_REQUEST_INDEX16_SUBINDEX | IService == Iservice.READ_REQUEST_INDEX8_SUBINDEX | IService == Iservice.READ_REQUEST_INDEX16_SUBINDEX;

        public bool HasErrorCode => IService == Iservice.WRITE_RESPONSE_NEG | IService == Iservice.READ_RESPONSE_NEG;

        public string ErrorCodeText
        {
            get
            {
                if (HasErrorCode)
                {
                    // Shows the high byte and low byte as two hex digits each, so 0x8011 gives
                    // "80-11"; services without an error code return empty text.
                    int errorCode = (ErrorCode & 0xFF00) >> 8;
                    int additionalErrorInfo = ErrorCode & 0x00FF;
                    return String.Format("{0:X2}-{1:X2}", errorCode, additionalErrorInfo);
                }
                else
                {
                    return "";
                }
            }
        }

        public IsduType Type { get; set; }            
    }
}
