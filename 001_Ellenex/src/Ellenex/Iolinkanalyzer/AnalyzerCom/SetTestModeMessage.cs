/*
 * Compiles the test-mode command: the ID, then the TestMode value as two little-endian bytes, then
 * every data byte, all escaped and checksummed. IolinkAnalyzerCom passes 30 zero data bytes, and a
 * null data array makes the foreach in the helper throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellenex.IolinkAnalyzer.AnalyzerCom
{
    internal class SetTestModeMessage : AnalyzerProtocolMessage
    {
        public SetTestModeMessage(TestMode mode, Byte[] data)
        {
            this.MsgId = MsgId.SET_TEST_MODE;
            _testMode = mode;
            _data = data;
        }

        TestMode _testMode;
        Byte[] _data;

        override public byte[] CompileMessage()
        {
            var buffer = new List<byte>();
            this.SendStartMessage(buffer);
            this.SendByteEscapedWithChecksum(buffer, 0);
            this.SendByteEscapedWithChecksum(buffer, (byte)MsgId);
            this.SendUint16(buffer, (ushort)_testMode);
            this.SendByteArrayEscapedWithChecksum(buffer, _data);
            this.SendChecksum(buffer);
            this.SendEndMessage(buffer);
            return buffer.ToArray();
        }
    }
}
