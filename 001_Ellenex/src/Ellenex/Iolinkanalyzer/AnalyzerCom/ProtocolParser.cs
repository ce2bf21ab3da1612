using System;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    /// <summary>
    /// Decodes STX/ESC/ETX framed messages one byte at a time; the state lives between calls, so
    /// one instance serves one byte stream.
    /// </summary>
    class ProtocolParser
    {
        private s_ParseData_t s_ParseData;
        private byte u8_STX = 0x02;
        private byte u8_ETX = 0x03;
        private byte u8_ESC = 0x1B;

        /// <summary>
        /// Both payload paths drop a message once its count reaches this.
        /// </summary>
        private int PROTOCOL_MAX_PAYLOAD_LEN = 0xc9;

        private enum e_ParseState_t
        {
            e_PARSE_STATE_IDLE = 0,
            e_PARSE_STATE_SEQ_NR,
            e_PARSE_STATE_SEQ_NR_ESCAPE,
            e_PARSE_STATE_PAYLOAD,
            e_PARSE_STATE_PAYLOAD_ESCAPE
        }

        private class s_ParseData_t
        {
            public e_ParseState_t e_ParseState;

            public byte u8_SeqNr;
            public byte u8_ChecksumCalculated;
            public byte u8_Checksum;

            public byte u8_PreviousByte;

            public byte u8_PayloadLen;
            /// <summary>
            /// Holds the buffer length.
            /// </summary>
            public uint u8_PayloadBufferLen;
            public byte[] pau8_PayloadBuffer;
            public bool b_FirstByte;
        }

        public ProtocolParser()
        {
            s_ParseData = new s_ParseData_t();
            // The buffer is reused for every message, so ParseByte copies each message out before
            // the next STX overwrites it.
            s_ParseData.pau8_PayloadBuffer = new byte[1048576];
            s_ParseData.u8_PayloadBufferLen = (uint)(s_ParseData.pau8_PayloadBuffer.Length);
        }


        public void RestartParsing()
        {
            v_Prot_RestartParsing();
        }

        /// <summary>
        /// Returns a message only on the ETX that ends a frame with a nonzero payload; every other
        /// byte yields null.
        /// </summary>
        public ProtocolRawMessage ParseByte(byte b)
        {
            int messagePayloadLen = (int)(u32_Prot_ParseByte(b));
            ProtocolRawMessage msg = null;
            if (messagePayloadLen > 0)
            {
                ProtocolRawMessage newMsg = new ProtocolRawMessage();
                // The copy target holds 0xC3 bytes, so a payload longer than that makes Array.Copy
                // throw.
                Array.Copy(s_ParseData.pau8_PayloadBuffer, newMsg.Payload, messagePayloadLen);
                newMsg.PayloadLen = messagePayloadLen;
                msg = (newMsg);
            }
            return msg;
        }

        public void Init()
        {
        }



        /// <summary>
        /// Only the state is reset here; counters and checksum are cleared on the next STX.
        /// </summary>
        private void v_Prot_RestartParsing()
        {
            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_IDLE;
        }

        /// <summary>
        /// Returns the payload length when ETX completes a frame, otherwise 0. The sequence byte
        /// and checksum are not part of the payload.
        /// </summary>
        private uint u32_Prot_ParseByte(byte u8_Byte)
        {
            uint u32_TransferEnd = 0;

            switch (s_ParseData.e_ParseState)
            {
                case e_ParseState_t.e_PARSE_STATE_IDLE:
                    {
                        // Bytes other than STX are dropped while idle, so the parser resyncs on
                        // the next STX after noise or an aborted frame.
                        if (u8_Byte == u8_STX)
                        {
                            /* Reset message flags and variables. */
                            s_ParseData.u8_Checksum = 0;
                            s_ParseData.u8_ChecksumCalculated = 0;
                            s_ParseData.u8_SeqNr = 0;
                            s_ParseData.u8_PreviousByte = 0;
                            s_ParseData.b_FirstByte = true;

                            /* Payload length already gets set here. */
                            s_ParseData.u8_PayloadLen = 0;

                            /* Go to next state. */
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_SEQ_NR;
                        }
                    }
                    break;
                case e_ParseState_t.e_PARSE_STATE_SEQ_NR:
                    {
                        // An escaped sequence number lets values equal to STX, ETX or ESC be sent
                        // as the sequence byte.
                        if (u8_Byte == u8_ESC)
                        {
                            /* Check for escape character. */
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_SEQ_NR_ESCAPE;
                        }
                        else if (u8_Byte == u8_STX || u8_Byte == u8_ETX)
                        {
                            /* Go back to idle only once. */
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_IDLE;
                        }
                        else
                        {
                            /* Save sequence number and go to payload state. */
                            s_ParseData.u8_SeqNr = u8_Byte;
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_PAYLOAD;
                        }

                        break;
                    }
                case e_ParseState_t.e_PARSE_STATE_SEQ_NR_ESCAPE:
                    {
                        /* Store value and go to payload state. */
                        s_ParseData.u8_SeqNr = u8_Byte;
                        s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_PAYLOAD;
                        break;
                    }
                case e_ParseState_t.e_PARSE_STATE_PAYLOAD:
                    {
                        /* Go to escaped mode. */
                        if (u8_Byte == u8_ESC)
                        {
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_PAYLOAD_ESCAPE;
                        }

                        /* Start of next message, go to idle state so we can start chain of receiving again. */
                        else if (u8_Byte == u8_STX)
                        {
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_IDLE;
                            // The same STX starts the next message.
                            u32_Prot_ParseByte(u8_Byte);
                        }

                        /* End byte, go to idle state. */
                        else if (u8_Byte == u8_ETX)
                        {
                            /* Just in case the ETX is not already checked in IdleState */
                            s_ParseData.u8_Checksum = s_ParseData.u8_PreviousByte;

                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_IDLE;

                            /* Transfer finished */
                            u32_TransferEnd = s_ParseData.u8_PayloadLen;
                        }

                        /* Payload byte, read in regardless of escape status */
                        else
                        {
                            /*
                             * We're reading one byte behind.
                             * When ETX is read it will tell us how long the payload is
                             * and we can save all but the last byte (that is the checksum) in the buffer.
                             */
                            if (!s_ParseData.b_FirstByte)
                            {
                                // Writes the previous byte, not the current one, so the last byte
                                // before ETX never enters the payload.
                                s_ParseData.pau8_PayloadBuffer[s_ParseData.u8_PayloadLen] = s_ParseData.u8_PreviousByte;
                                s_ParseData.u8_PayloadLen++;
                            }
                            else
                            { s_ParseData.b_FirstByte = false; }

                            /* Failsafe if we read too much data. */
                            if (s_ParseData.u8_PayloadLen >= PROTOCOL_MAX_PAYLOAD_LEN)
                            {
                                s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_IDLE;
                            }

                            /* Read one byte behind. */
                            s_ParseData.u8_PreviousByte = u8_Byte;
                        }

                        break;
                    }
                case e_ParseState_t.e_PARSE_STATE_PAYLOAD_ESCAPE:
                    {
                        /* Read payload. */
                        if (!s_ParseData.b_FirstByte)
                        {
                            // An escaped byte is taken literally, but it is still stored one byte
                            // late like any other payload byte.
                            s_ParseData.pau8_PayloadBuffer[s_ParseData.u8_PayloadLen] = s_ParseData.u8_PreviousByte;
                            s_ParseData.u8_PayloadLen++;
                        }
                        else
                        { s_ParseData.b_FirstByte = false; }

                        // After one literal byte, parsing goes back to normal payload handling.
                        s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_PAYLOAD;

                        /* Failsafe if we read too much data. */
                        if (s_ParseData.u8_PayloadLen >= PROTOCOL_MAX_PAYLOAD_LEN)
                        {
                            s_ParseData.e_ParseState = e_ParseState_t.e_PARSE_STATE_IDLE;
                        }

                        /* Read one byte behind. */
                        s_ParseData.u8_PreviousByte = u8_Byte;
                        break;
                    }

            }

            return u32_TransferEnd;
        }
    }


}
