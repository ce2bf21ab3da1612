/*
 * Holds one decoded safety exchange: the received and recomputed CRCs for each direction, the
 * counters and flag bits taken from the control bytes, and the process data split into safety and
 * plain parts. IolinkSafetyParser fills it and IolinkSafetyTracker.TrackSafetyFrame adds the cycle
 * time.
 */
using System.Xml.Serialization;

namespace Ellenex.IolinkAnalyzer
{
    public class IolinkSafetyFrame
    {
        /// <summary>
        /// Kept out of XML output, so a serialized safety frame carries only the decoded values.
        /// </summary>
        [XmlIgnore]
        public Frame Frame { get; set; }
        public uint OutCrc { get; set; }
        public uint OutCrcCalc { get; set; }
        public uint InCrc { get; set; }
        public uint InCrcCalc { get; set; }
        public byte MCount { get; set; }
        public byte DCount { get; set; }
        public byte MPortNr { get; set; }
        public byte IPortNr { get; set; }
        public bool SetSD { get; set; }
        public bool ChFAckReq { get; set; }
        public bool SDSet { get; set; }
        public bool DCommErr { get; set; }
        public bool DTimeout { get; set; }

        public byte[] FsPDIn { get; set; } = new byte[0];
        public byte[] FsPDOut { get; set; } = new byte[0];
        public byte[] PDIn { get; set; } = new byte[0];
        public byte[] PDOut { get; set; } = new byte[0];

        public FspProtMode ProtMode { get; set; } = FspProtMode.UNKNOWN;

        /// <summary>
        /// False when no FS data was cut out. A PDU of exactly the overhead size, or no safety PDU
        /// at all (both CRCs left at 0), therefore never counts as correct.
        /// </summary>
        public bool IsOutCrcCorrect
        {
            get => OutCrc == OutCrcCalc && FsPDOut.Length > 0;
        }

        public bool IsInCrcCorrect
        {
            get => InCrc == InCrcCalc && FsPDIn.Length > 0;
        }

        /// <summary>
        /// Stays null until TrackSafetyFrame sees the device counter change while a cycle start is
        /// known.
        /// </summary>
        public double? SclCycleTime { get; set; }
    }
}
