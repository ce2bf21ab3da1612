using Ellenex.Util;
using System.Collections.Generic;
using System.IO;

namespace Ellenex.IolinkAnalyzer.FileHandling
{
    #region CsvConverter
    /// <summary>
    /// Writes a capture as CSV: the header and settings, then one section each for the frames,
    /// ISDUs, events and transfers, a row per item.
    /// </summary>
    internal class CsvConverter
    {
        #region Fields
        private const string SEPARATOR = ";";
        private readonly ParseSettingsXml _settings;
        private readonly HeaderXml _header;
        private readonly IList<Frame> _frames;
        private readonly IList<Isdu> _isdus;
        private readonly IList<IolinkEvent> _events;
        private readonly IList<IolinkTransfer> _transfers;
        #endregion Fields

        #region Constructors
        public CsvConverter(ParseSettingsXml settings, HeaderXml header, IList<Frame> frames, IList<Isdu> isdus, IList<IolinkEvent> events, IList<IolinkTransfer> transfers)
        {
            _settings = settings;
            _header = header;
            _frames = frames;
            _isdus = isdus;
            _events = events;
            _transfers = transfers;
        }
        #endregion Constructors

        #region Public Methods
        public void SaveToFile(string filename)
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                writeRow(writer, "DeviceSerialNumber", _header.DeviceSerialNumber);
                writeRow(writer, "FirmwareVersion", _header.FirmwareVersion);
                writeRow(writer, "FirmwareBuildNr", _header.FirmwareBuildNr);
                writeRow(writer, "SoftwareVersion", _header.SoftwareVersion);
                writeRow(writer, "StoringSoftwareVersion", _header.StoringSoftwareVersion);
                writeRow(writer, "DateOfCreation", _header.DateOfCreation.ToString("s"));
                writeRow(writer, "FileFormatVersion", _header.FileFormatVersion);
                writeRow(writer, "Comments", _header.Comments);
                writeRow(writer, "ParserMode", _settings.Mode);
                writeRow(writer, "FrameParserSettings", _settings.FrameParserSettings);

                writer.WriteLine();
                writeRow(writer, "Frame", "Timestamp", "OperateState", "MSequenceType", "AccessType", "ComChannel", "Address",
                    "PDOut", "PDIn", "OD", "PDValid", "EventFlag", "ChecksumOk", "RawData");
                foreach (Frame f in _frames)
                {
                    writeRow(writer, f.Id, f.TimestampSeconds, f.OperateState, f.MSequenceType, f.AccessType, f.ComChannel, f.Address,
                        hex(f.ProcessDataOut, f.ProcessDataOutLen), hex(f.ProcessDataIn, f.ProcessDataInLen), hex(f.OnRequestData, f.OnRequestDataLen),
                        f.PDValid, f.EventFlag, f.IsMasterAndDeviceChecksumCorrect, hex(f.RawBytes, f.RawDataLen));
                }

                writer.WriteLine();
                writeRow(writer, "Isdu", "StartFrame", "EndFrame", "Type", "IService", "Index", "Subindex", "Payload", "ErrorCode", "ChecksumOk", "OperateState");
                foreach (Isdu i in _isdus)
                {
                    writeRow(writer, i.Id, i.StartFrameId, i.EndFrameId, i.Type, i.IServiceText, i.IndexText, i.SubindexText,
                        hex(i.PayloadData, (uint)i.PayloadLength), i.ErrorCodeText, i.IsChecksumCorrect, i.OperateState);
                }

                writer.WriteLine();
                writeRow(writer, "Event", "StartFrame", "EndFrame", "StatusCodeType", "EventCode", "Instance", "Source", "Type", "Mode", "ActivatedEvents", "OperateState");
                foreach (IolinkEvent e in _events)
                {
                    writeRow(writer, e.Id, e.StartFrameId, e.EndFrameId, e.StatusCodeTypeText, e.EventCodeText, e.InstanceText, e.SourceText,
                        e.TypeText, e.ModeText, e.ActivatedEventsText, e.OperateState);
                }

                writer.WriteLine();
                writeRow(writer, "Transfer", "EndFrame", "Type", "Index", "Subindex", "Payload", "ErrorCode", "Flags", "OperateState");
                foreach (IolinkTransfer t in _transfers)
                {
                    writeRow(writer, t.StartFrameId, t.EndFrameId, t.Type, t.IndexString, t.SubindexString, t.PayloadString,
                        t.ErrorCodeString, t.FlagsString, t.OperateState);
                }
            }
        }
        #endregion Public Methods

        #region Private Methods
        private static string hex(byte[] data, uint len)
        {
            return ByteArrayConverter.ByteArrayToHexString(data, len).TrimEnd();
        }

        private static void writeRow(StreamWriter writer, params object[] values)
        {
            writer.WriteLine(string.Join(SEPARATOR, values));
        }
        #endregion Private Methods
    }
    #endregion CsvConverter
}
