using System;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// IolinkFrameTimestamp
    /// </summary>
    public class IolinkFrameTimestamp
    {
        /// <summary>
        /// Timestamp
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "S")]
        public ulong Stamp { get;  set; }

        /// <summary>
        /// Seconds
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double StampSeconds => Stamp / 1000000.0;

        /// <summary>
        /// Constructor
        /// </summary>
        public IolinkFrameTimestamp()
        {
            Stamp = 0;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="timestampUs"></param>
        public IolinkFrameTimestamp(UInt64 timestampUs)
        {
            Stamp = timestampUs;
        }

    }

    /// <summary>
    /// IolinkRawFrame
    /// </summary>
    public class IolinkRawFrame
    {
        /// <summary>
        /// Capture timestamp
        /// </summary>
        public IolinkFrameTimestamp Timestamp { get; set; }

        /// <summary>
        /// System timestamp
        /// </summary>
        public DateTime SystemTimestamp { get; set; }

        /// <summary>
        /// Return true if System timestamp exists.
        /// </summary>
        public bool IsSystemTimestampSet => SystemTimestamp > DateTime.MinValue;

        /// <summary>
        /// Capture status bits
        /// </summary>
        public int StatusBits { get; set; }

        public enum ComSpeed
        {
            NONE = 0,
            COM1 = 1,
            COM2 = 2,
            COM3 = 3,
       }

        /// <summary>
        /// Generate status bits
        /// </summary>
        public static int BuildStatusBits(ComSpeed speed, bool wakeUpFrame, bool sioFrame)
        {
            int statusBits = 0;

            switch (speed)
            {
                case ComSpeed.COM1:
                    statusBits |= 0x01;
                    break;

                case ComSpeed.COM2:
                    statusBits |= 0x02;
                    break;

                case ComSpeed.COM3:
                    statusBits |= 0x03;
                    break;
            }

            if (wakeUpFrame)
                statusBits |= 0x04;

            if (sioFrame)
                statusBits |= 0x40;

            return statusBits;
        }
            

        /// <summary>
        /// Raw data
        /// </summary>
        public byte[] RawData { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public IolinkRawFrame()
        {
            StatusBits = 0;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="systemTimestamp"></param>
        public IolinkRawFrame(byte[] bytes, DateTime systemTimestamp)
        {
            UInt32 t_32bit = 0;
            Int32 t_int32 = 0;
            int index = 1;
                  

            t_32bit = BitConverter.ToUInt32(bytes, index);
            index += 4;
            // Only 32 bits come from the capture; IolinkParser extends the value when it wraps.
            this.Timestamp = new IolinkFrameTimestamp(t_32bit);

            t_int32 += bytes[index++];
            t_int32 += (bytes[index++] << 8);
            this.StatusBits = t_int32;


            this.RawData = new byte[bytes.Length - index];
            Array.Copy(bytes, index, this.RawData, 0, bytes.Length - index);

            SystemTimestamp = systemTimestamp;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="systemTimestamp"></param>
        /// <param name="rawData"></param>
        /// <param name="statusBits"></param>
        public IolinkRawFrame(IolinkFrameTimestamp timestamp, DateTime systemTimestamp, byte[] rawData, int statusBits)
        {
            this.RawData = rawData;
            this.Timestamp = timestamp;
            this.StatusBits = statusBits;
            SystemTimestamp = systemTimestamp;
        }

        /// <summary>
        /// True if SIO frame
        /// </summary>
        public bool IsSioFrame => (StatusBits & 0x40) != 0;

        /// <summary>
        /// SIO state after power
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool SioState =>
            this.RawData.Length > 0 ? this.RawData[0] == 1 : false;

        /// <summary>
        /// True if wakeup
        /// </summary>
        public bool IsWakeupFrame
        {
            get
            {
                if((StatusBits & 0x04) != 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Wake up frame has failed and raw length is suspiciously low
        /// </summary>
        public bool IsUnsuccsesfulWakeupFrame
        {
            get
            {
                bool isUnsuccessful = false;

                // Wake-up records with at most two data bytes are treated as failed wake-ups.
                if (this.IsWakeupFrame && RawData.Length <= 2)
                {
                    isUnsuccessful = true;
                }

                return isUnsuccessful;
            }
        }

        /// <summary>
        /// Get communication speed detected by
        /// </summary>
        public ComSpeed Speed
        {
            get
            {
                int speedBits = StatusBits & 0b11;

                switch (speedBits)
                {
                    case 1:
                        return ComSpeed.COM1;
                    case 2:
                        return ComSpeed.COM2;
                    case 3:
                        return ComSpeed.COM3;
                    default:
                        return ComSpeed.NONE;
                }
            }
        }
    }
}
