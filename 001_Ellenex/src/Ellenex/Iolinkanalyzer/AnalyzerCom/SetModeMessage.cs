/*
 * Compiles the mode-change command: after the frame's zero byte and the set-mode ID comes one byte
 * holding the SetMode value, escaped and checksummed like the other frame bytes. IolinkAnalyzerCom
 * uses it for AUTO, MANUAL and SILENT.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class SetModeMessage : AnalyzerProtocolMessage
    {
        public SetMode SetMode { get; private set; }

        public SetModeMessage(SetMode mode)
        {
            this.SetMode = mode;
        }

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            // The set-mode command ID.
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId.SET_MODE);
            this.SendByteEscapedWithChecksum(buffer, (byte)SetMode);
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }
}
