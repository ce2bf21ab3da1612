/*
 * A payload array paired with a separate count of its used bytes.
 */
namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    class ProtocolRawMessage
    {
        public ProtocolRawMessage()
        {
            // Default buffer is 0xC3 (195) bytes, and PayloadLen stays 0 until set.
            Payload = new byte[0xC3];
        }

        public ProtocolRawMessage(byte[] payload)
        {
            Payload = payload;
            PayloadLen = payload.Length;
        }

        public byte[] Payload {get;}
        public int PayloadLen;
    }
}
