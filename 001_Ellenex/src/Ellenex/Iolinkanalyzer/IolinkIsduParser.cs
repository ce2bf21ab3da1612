/*
 * Reassembles ISDUs from the on-request data bytes of successive frames with a byte-at-a-time
 * state machine whose state survives between ParseFrame calls, so one ISDU can start in one frame
 * and finish several frames later. For each byte of an ISDU-transfer frame, ParseFrame first
 * applies checks on the frame address (16 and 31). It then runs the state switch, which fills the
 * current Isdu's RawData, index, subindex, error code and payload. The Isdu is emitted once its
 * CHKPDU byte arrives. Completed, aborted, idle, busy and cut-off ISDUs are all returned as list
 * entries, numbered by a counter that only RestartParsing resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellenex.IolinkAnalyzer
{
    class IolinkIsduParser
    {
        /// <summary>
        /// Position inside the ISDU being assembled; each state names the kind of byte expected
        /// next. WAIT_FOR_END_OF_FRAME ignores the rest of the current frame and returns to IDLE on
        /// its last byte.
        /// </summary>
        private enum parserState
        {
            IDLE,
            ISERVICE,
            EXT_LEN,
            INDEX_FIRST_BYTE,
            INDEX_SECOND_BYTE,
            SUBINDEX,
            DATA,
            CHKPDU,
            ERROR_CODE_FIRST_BYTE,
            ERROR_CODE_SECOND_BYTE,
            WAIT_FOR_END_OF_FRAME
        };

        // state variables
        private parserState state;
        /// <summary>
        /// Next free slot in currentIsdu.PayloadData while in DATA; its value at the final payload
        /// byte, plus one, becomes PayloadLength.
        /// </summary>
        private int payloadDataPtr;
        /// <summary>
        /// Next free slot in currentIsdu.RawData. Every consumed byte of the ISDU, header and check
        /// byte included, is stored there, and calcChecksum later XORs that buffer.
        /// </summary>
        private int rawDataPtr;
        /// <summary>
        /// Number of non-payload bytes of the current ISDU. It starts at 2 for the I-Service byte
        /// and the CHKPDU and grows by one for each extended length, index, subindex or error-code
        /// byte. DATA treats IsduLength minus this value as the payload size.
        /// </summary>
        private int overheadLen;
        /// <summary>
        /// ISDU under construction. It is set to null after each emit so that an entry already
        /// returned is not flagged or added again; the address-16 check also requires it to be
        /// non-null before flagging an error.
        /// </summary>
        private Isdu currentIsdu;

        // id generator
        private int _uniqueIsduIdCounter;

        public IolinkIsduParser()
        {
            RestartParsing();
        }

        /// <summary>
        /// Discards any half-built ISDU without emitting it and restarts Id numbering at 0. Every
        /// emitted entry takes the next counter value, so Ids run consecutively in return order.
        /// Call this before parsing an unrelated capture, because otherwise all state carries over
        /// between frames.
        /// </summary>
        public void RestartParsing()
        {
            state = parserState.IDLE;
            payloadDataPtr = 0;
            rawDataPtr = 0;
            overheadLen = 0;
            currentIsdu = null;
            _uniqueIsduIdCounter = 0;
        }

        /// <summary>
        /// Returns the ISDUs that this frame's bytes complete or cut off, possibly none. A null
        /// frame, or a frame that is not an ISDU transfer, yields an empty list and leaves the
        /// parser state untouched. An ISDU begun here and not finished stays in currentIsdu for
        /// later frames.
        /// </summary>
        public IList<Isdu> ParseFrame(Frame frame)
        {

            var isdus = new List<Isdu>();

            if (frame != null)
            {
                // Device -> master frame payload contains ackn bit on the first MC PDU
                // master -> device frame always ends with ackn
                // so the same calculation works to both directions.
                for (int i = 0; i < frame.OnRequestDataLen; i++)
                {
                    var b = frame.OnRequestData[i];
                    // Only the first byte can trigger the address-16 check. The last byte decides
                    // whether a finished ISDU returns the parser to IDLE or whether the rest of
                    // the frame is skipped.
                    var firstByte = (i == 0) ? true : false;
                    var lastByte = (i == frame.OnRequestDataLen - 1) ? true : false;

                    // If user data without the starting wakeup phase was logged by user (starting mid transmission)
                    // there was no instruction and address. Add IsduTransfer is so added to the list
                    if (frame.IsIsduTransfer)
                    {
                        // ISDU wake up check -> return to start state..
                        if (frame.Address == 16 && firstByte)
                        {
                            // An address-16 frame arriving while an ISDU is still open cuts that
                            // ISDU short: it is emitted with ParsingError set. When the state is
                            // already IDLE nothing happens here, and the switch below starts a new
                            // ISDU from this first byte.
                            if (this.state != parserState.IDLE && this.currentIsdu != null)
                            {
                                if (this.currentIsdu != null)
                                {
                                    this.currentIsdu.ParsingError = true;
                                    this.currentIsdu.EndFrameId = frame.Id;
                                    this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                    isdus.Add(this.currentIsdu);
                                }

                                // set as null so that we very sure that currentIsdu from previous frame don't get returned if state is IDLE
                                this.currentIsdu = null;

                                // If more bytes follow, the rest of this frame is skipped rather
                                // than read as a new ISDU. A one-byte frame returns to IDLE, and
                                // the switch then parses that byte as a new start.
                                if (!lastByte)
                                    state = parserState.WAIT_FOR_END_OF_FRAME;
                                else
                                    state = parserState.IDLE;
                            }
                        }
                        // ISDU wakeup -> if isdu was active it had error -> set and cancel and return to start state
                        // we assume there can't be a situation when devices first byte of response reply is 0b0000 0000
                        else if (frame.Address == 31)
                        {
                            // With the parser idle, the whole frame is reported as one ABORT entry
                            // whose RawData and IsduLength are the frame's on-request data, and no
                            // ISDU is opened. This runs for every byte, but once the first byte is
                            // handled the state is WAIT_FOR_END_OF_FRAME or the frame is over, so
                            // later bytes do nothing here.
                            if (this.state == parserState.IDLE)
                            {
                                this.currentIsdu = new Isdu();
                                this.currentIsdu.StartFrame = frame;
                                this.currentIsdu.EndFrameId = frame.Id;
                                this.currentIsdu.Type = Isdu.IsduType.ABORT;
                                this.currentIsdu.RawData = frame.OnRequestData;
                                this.currentIsdu.IsduLength = (int)frame.OnRequestDataLen;
                                this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                isdus.Add(this.currentIsdu);

                                // Cleared so that the next frame starts with no open ISDU. On a
                                // one-byte frame the state is still IDLE when the loop continues.
                                this.currentIsdu = null;

                                // As below, the abort frame's bytes do not start a new ISDU.
                                if (lastByte)
                                    continue;
                                else
                                    state = parserState.WAIT_FOR_END_OF_FRAME;
                            }
                            // Can't cover case that device was outputting PD and OD while master had sent wupck.
                            // No idea how that could happen in normal circumstances but a more complex state machine should chekc isdutrans subcommand
                            else if (this.state != parserState.WAIT_FOR_END_OF_FRAME)
                            {
                                // An ISDU was mid-assembly. It is emitted first as a parsing
                                // error, with IsduLength set to the bytes consumed so far
                                // (rawDataPtr). A separate ABORT entry for this frame follows, so
                                // two entries are added.
                                this.currentIsdu.ParsingError = true;
                                this.currentIsdu.EndFrameId = frame.Id;
                                this.currentIsdu.IsduLength = this.rawDataPtr;
                                this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                isdus.Add(this.currentIsdu);

                                this.currentIsdu = new Isdu();
                                this.currentIsdu.StartFrame = frame;
                                this.currentIsdu.EndFrameId = frame.Id;
                                this.currentIsdu.Type = Isdu.IsduType.ABORT;
                                this.currentIsdu.RawData = frame.OnRequestData;
                                this.currentIsdu.IsduLength = (int)frame.OnRequestDataLen;
                                this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                isdus.Add(this.currentIsdu);

                                // set as null so that we very sure that currentIsdu from previous frame don't get returned if state is IDLE
                                this.currentIsdu = null;

                                // A one-byte frame resets to IDLE and skips the switch; longer
                                // frames skip their remaining bytes.
                                if (lastByte)
                                {
                                    state = parserState.IDLE;
                                    continue;
                                }
                                else
                                    state = parserState.WAIT_FOR_END_OF_FRAME;
                            }
                        }

                        // Consumes byte b according to the current state. Each header byte is also
                        // written to RawData at rawDataPtr and counted in overheadLen.
                        switch (this.state)
                        {
                            case parserState.IDLE:
                                // First byte of a new ISDU. The pointers reset, overheadLen starts
                                // at 2 for this I-Service byte plus the trailing CHKPDU, and the
                                // byte is stored at RawData[0].
                                this.currentIsdu = new Isdu();

                                this.currentIsdu.StartFrameId = frame.Id;
                                this.currentIsdu.StartFrame = frame;
                                payloadDataPtr = 0;
                                rawDataPtr = 0;
                                overheadLen = 2;
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                this.currentIsdu.OperateState = frame.OperateState;

                                // check for 0 or 1
                                if (b == 0)
                                {
                                    // Byte 0 is reported at once as an IDLE entry whose RawData
                                    // and IsduLength describe the whole frame, not this single
                                    // byte.
                                    this.currentIsdu.Type = Isdu.IsduType.IDLE;
                                    this.currentIsdu.IService = Isdu.Iservice.NO_SERVICE;
                                    this.currentIsdu.EndFrameId = frame.Id;
                                    this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                    this.currentIsdu.IsduLength = (int)frame.OnRequestDataLen;
                                    this.currentIsdu.RawData = frame.OnRequestData;
                                    isdus.Add(this.currentIsdu);
                                    this.currentIsdu = null;

                                    if (lastByte)
                                        state = parserState.IDLE;
                                    else
                                        state = parserState.WAIT_FOR_END_OF_FRAME;
                                }
                                // check for  NO_SERVICE
                                else if (b == 1)
                                {
                                    // Byte 1 likewise yields a BUSY entry covering the whole
                                    // frame, and the rest of the frame is skipped.
                                    this.currentIsdu.Type = Isdu.IsduType.BUSY;
                                    this.currentIsdu.IService = Isdu.Iservice.NO_SERVICE;
                                    this.currentIsdu.EndFrameId = frame.Id;
                                    this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                    this.currentIsdu.IsduLength = (int)frame.OnRequestDataLen;
                                    this.currentIsdu.RawData = frame.OnRequestData;
                                    isdus.Add(this.currentIsdu);
                                    this.currentIsdu = null;

                                    if (lastByte)
                                        state = parserState.IDLE;
                                    else
                                        state = parserState.WAIT_FOR_END_OF_FRAME;
                                }
                                else
                                {
                                    // The low nibble is the ISDU length and the high nibble the
                                    // I-Service. For example, 0x93 gives READ_REQUEST_INDEX8 with
                                    // length 3, so the next state is INDEX_FIRST_BYTE. 0x51 gives
                                    // WRITE_RESPONSE_POS with length 1, which sends the parser to
                                    // EXT_LEN for the real length.
                                    var isdulength = b & 0b1111;
                                    this.currentIsdu.IService = Isdu.GetIServiceFromValue(b >> 4);
                                    this.currentIsdu.Type = Isdu.GetIsduType(this.currentIsdu.IService);

                                    if (isdulength == 1)
                                    {
                                        state = parserState.EXT_LEN;
                                    }
                                    else
                                    {
                                        // first octet contains the ISDULength
                                        this.currentIsdu.IsduLength = isdulength;

                                        // Responses carry no index. A positive read response goes
                                        // straight to payload, a positive write response has only
                                        // its CHKPDU left, and negative responses carry a two-byte
                                        // error code. Request services and any other value
                                        // continue with the index.
                                        switch (this.currentIsdu.IService)
                                        {
                                            case Isdu.Iservice.READ_RESPONSE_POS:
                                                state = parserState.DATA;
                                                break;
                                            case Isdu.Iservice.WRITE_RESPONSE_POS:
                                                state = parserState.CHKPDU;
                                                break;
                                            case Isdu.Iservice.WRITE_RESPONSE_NEG:
                                            case Isdu.Iservice.READ_RESPONSE_NEG:
                                                state = parserState.ERROR_CODE_FIRST_BYTE;
                                                break;
                                            default:
                                                state = parserState.INDEX_FIRST_BYTE;
                                                break;
                                        }
                                    }
                                }
                                break;
                            case parserState.ERROR_CODE_FIRST_BYTE:
                                // The error code arrives high byte first; the second state shifts
                                // it left by 8 and adds the low byte, so 0x80 then 0x11 gives
                                // 0x8011.
                                this.currentIsdu.ErrorCode = b;
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                overheadLen++;
                                state = parserState.ERROR_CODE_SECOND_BYTE;
                                break;
                            case parserState.ERROR_CODE_SECOND_BYTE:
                                this.currentIsdu.ErrorCode <<= 8;
                                this.currentIsdu.ErrorCode += b;
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                overheadLen++;
                                state = parserState.CHKPDU;
                                break;
                            case parserState.EXT_LEN:
                                // The extended length byte replaces the nibble as IsduLength and
                                // counts as overhead. Only a positive read response goes to
                                // payload here; every other service, listed or not, continues with
                                // an index byte.
                                this.currentIsdu.IsduLength = b;
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                overheadLen++;

                                switch (this.currentIsdu.IService)
                                {
                                    case Isdu.Iservice.READ_RESPONSE_POS:
                                        state = parserState.DATA;
                                        break;
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX8:
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX16_SUBINDEX:
                                    case Isdu.Iservice.WRITE_RESPONSE_NEG:
                                    case Isdu.Iservice.WRITE_RESPONSE_POS:
                                    case Isdu.Iservice.READ_REQUEST_INDEX8:
                                    case Isdu.Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                                    case Isdu.Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                                    case Isdu.Iservice.READ_RESPONSE_NEG:
                                    default:
                                        state = parserState.INDEX_FIRST_BYTE;
                                        break;
                                }

                                break;
                            case parserState.INDEX_FIRST_BYTE:
                                // Stores the index (or its high byte) and branches by service.
                                // 8-bit index reads go to CHKPDU, 8-bit index writes go to
                                // payload, subindexed 8-bit services go to SUBINDEX, and 16-bit
                                // services go to the second index byte.
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                overheadLen++;
                                switch (this.currentIsdu.IService)
                                {
                                    case Isdu.Iservice.READ_REQUEST_INDEX8:
                                        this.currentIsdu.Index = b;
                                        this.state = parserState.CHKPDU;
                                        break;
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX8:
                                        this.currentIsdu.Index = b;
                                        this.state = parserState.DATA;
                                        break;
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX8_SUBINDEX:
                                    case Isdu.Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                                        this.currentIsdu.Index = b;
                                        this.state = parserState.SUBINDEX;
                                        break;
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX16_SUBINDEX:
                                    case Isdu.Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                                        this.currentIsdu.Index = b;
                                        this.state = parserState.INDEX_SECOND_BYTE;
                                        break;
                                }

                                break;

                            case parserState.INDEX_SECOND_BYTE:
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                overheadLen++;
                                // Forms the 16-bit index high byte first, so 0x01 then 0x02 gives
                                // 258.
                                this.currentIsdu.Index <<= 8;
                                this.currentIsdu.Index += b;
                                this.state = parserState.SUBINDEX;
                                break;

                            case parserState.SUBINDEX:
                                this.currentIsdu.RawData[rawDataPtr++] = b;
                                overheadLen++;
                                // After the subindex, writes continue with payload, while reads
                                // have only the CHKPDU left.
                                this.currentIsdu.Subindex = b;

                                switch (this.currentIsdu.IService)
                                {
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX8_SUBINDEX:
                                    case Isdu.Iservice.WRITE_REQUEST_INDEX16_SUBINDEX:
                                        this.state = parserState.DATA;
                                        break;

                                    case Isdu.Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                                    case Isdu.Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                                        this.state = parserState.CHKPDU;
                                        break;
                                }
                                break;
                            case parserState.DATA:
                                // Once either buffer is full, the ISDU is abandoned without being
                                // reported and the parser returns to IDLE, so the next byte is
                                // treated as a new I-Service byte.
                                if (rawDataPtr >= this.currentIsdu.RawData.Length || payloadDataPtr >= this.currentIsdu.PayloadData.Length)
                                {
                                    state = IolinkIsduParser.parserState.IDLE;
                                }
                                else
                                {
                                    this.currentIsdu.RawData[rawDataPtr] = b;
                                    this.currentIsdu.PayloadData[payloadDataPtr] = b;

                                    // The payload size is IsduLength minus overheadLen, so this is
                                    // the last payload byte when payloadDataPtr reaches that size
                                    // minus one. Example: WRITE_REQUEST_INDEX8 with length 5 has
                                    // overheadLen 3 after the index, so payload bytes land at 0
                                    // and 1. At 1, PayloadLength becomes 2 and the fifth byte is
                                    // read as the CHKPDU.
                                    if (payloadDataPtr >= this.currentIsdu.IsduLength - this.overheadLen - 1)
                                    {
                                        rawDataPtr++;
                                        this.currentIsdu.PayloadLength = payloadDataPtr + 1;
                                        this.state = parserState.CHKPDU;
                                    }
                                    else
                                    {
                                        rawDataPtr++;
                                        payloadDataPtr++;
                                    }
                                }

                                break;

                            case parserState.CHKPDU:
                                // The received check byte completes the ISDU. The expected value
                                // is recomputed over the first IsduLength bytes of RawData and the
                                // entry is emitted; the rest of the frame is skipped unless this
                                // was its last byte. A full RawData instead drops the ISDU and
                                // returns to IDLE.
                                if (rawDataPtr >= this.currentIsdu.RawData.Length)
                                {
                                    state = IolinkIsduParser.parserState.IDLE;
                                }
                                else
                                {
                                    this.currentIsdu.RawData[rawDataPtr++] = b;
                                    this.currentIsdu.Chkpdu = b;
                                    this.currentIsdu.ChkpduCalculated = calcChecksum(this.currentIsdu.RawData, this.currentIsdu.IsduLength);


                                    this.currentIsdu.EndFrameId = frame.Id;
                                    this.currentIsdu.Id = _uniqueIsduIdCounter++;
                                    isdus.Add(this.currentIsdu);
                                    this.currentIsdu = null;

                                    if (lastByte)
                                        state = parserState.IDLE;
                                    else
                                        state = parserState.WAIT_FOR_END_OF_FRAME;
                                }
                                break;

                            // Ignores bytes until the frame's last one, then re-arms for a new
                            // ISDU in the next frame.
                            case parserState.WAIT_FOR_END_OF_FRAME:
                                if (lastByte)
                                    state = parserState.IDLE;
                                break;
                        }
                    }
                }
            }

            return isdus;
        }

        /// <summary>
        /// XORs RawData[0] through RawData[len-2], leaving out the byte at len-1. For example,
        /// bytes 0x93 and 0x10 followed by a check byte, with len 3, give 0x83. A len of zero, or
        /// one longer than the buffer, returns 0.
        /// </summary>
        private byte calcChecksum(byte[] bytes, int len)
        {
            byte checksum = 0;

            if (len > 0 && len <= bytes.Length)
            {
                for (int i = 0; i < len - 1; i++)
                    checksum ^= bytes[i];

                // XOR with 0 leaves the value unchanged, so the check byte's own position
                // contributes nothing.
                checksum ^= 0;
            }


            return checksum;
        }
    }
}
