/*
 * Feeds received bytes one at a time to a parser initialised once at construction, returning
 * whatever message the parser yields.
 */
namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class Protocol
    {
        private ProtocolParser protocolParser = new ProtocolParser();

        public Protocol()
        {
            protocolParser.Init();
        }

        public ProtocolRawMessage ParseByte(byte u8_Byte)
        {
            return protocolParser.ParseByte(u8_Byte);
        }
    }
}
