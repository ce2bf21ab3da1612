/*
 * Wraps one captured frame payload with the host's local time taken at construction; the payload
 * array is kept, not copied.
 */
using System;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class RawFrameMessage : AnalyzerProtocolMessage
    {
        public byte[] Payload { get; private set; }
        public DateTime SystemTimestamp { get; private set; }

        public RawFrameMessage(byte[] payload)
        {
            Payload = payload;
            SystemTimestamp = DateTime.Now;

        }

    }
}
