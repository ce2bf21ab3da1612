/*
 * Defines the XML object model of a capture file and the helpers that write it into, and read it
 * from, a zip archive holding one XML entry. CaptureFileXml is the root, with a header, parser
 * settings, an ordered item list and an optional license block. Items are polymorphic, and frames
 * and events are told apart by their element names F and E. DeviceLicenseHashXml also builds the
 * SHA-256 license hash. Its two overloads must produce identical bytes, because one is used when
 * storing from live frames and the other when checking a loaded file.
 */
using Ellenex.Iolinkanalyzer.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Windows;

namespace Ellenex.IolinkAnalyzer.FileHandling
{
    [XmlRoot("CaptureFile", Namespace = null, IsNullable = false)]
    public class CaptureFileXml
    {
        #region Public Properties
        /// <summary>
        /// Each item's element name selects its type on read, so any new ItemXml subtype must be
        /// listed here to be serialized.
        /// </summary>
        [XmlArrayItem(ElementName = "F", Type = typeof(FrameXml))]
        [XmlArrayItem(ElementName = "E", Type = typeof(EventXml))]
        public List<ItemXml> Items { get; set; }

        [XmlElement(ElementName = "Header")]
        public HeaderXml Header { get; set; }

        [XmlElement(ElementName = "Settings")]
        public ParseSettingsXml ParseSettings { get; set; }

        [XmlElement(ElementName = "Licenses")]
        public DeviceLicenseHashesXml DeviceLicenses { get; set; }
        #endregion Public Properties
        #region Constructors
        /// <summary>
        /// Parameterless constructor used by XmlSerializer. DeviceLicenses starts as null, so a
        /// file without a Licenses element loads with null licenses.
        /// </summary>
        public CaptureFileXml()
        {
            Items = new List<ItemXml>();
            Header = new HeaderXml(); 
            ParseSettings = new ParseSettingsXml();
            DeviceLicenses = null;
        }
        #endregion Constructors


        #region Static Methods
        /// <summary>
        /// Opens the file read-only, reads the first zip entry completely as text and deserializes
        /// it. An archive with no entries makes First throw, and a file that is not a zip fails in
        /// the ZipArchive constructor.
        /// </summary>
        public static CaptureFileXml ReadXml(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CaptureFileXml));
            string xml;

            using (FileStream zipToOpen = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(zipToOpen, System.IO.Compression.ZipArchiveMode.Read))
                {
                    // Only the first entry is read, whatever its name. WriteXmlZipped creates
                    // exactly one entry.
                    var xmlInZipFile = archive.Entries.First(); //Get the first xml file in zip archive

                    using (StreamReader readerInZip = new StreamReader(xmlInZipFile.Open()))
                    {
                        xml = readerInZip.ReadToEnd();
                    }
                }
            }

            CaptureFileXml capture;

            // The text is re-encoded as UTF-8 so the serializer can read a byte stream. The
            // StreamReader above decoded the entry, by default as UTF-8.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                capture = serializer.Deserialize(stream) as CaptureFileXml;

            return capture;
        }
        #endregion Static Methods
    }

    public static class CaptureFileXmlExtensions
    {
        /// <summary>
        /// Creates or overwrites outFile and writes the serialized capture into a single entry
        /// named after the file, so run1.zip gets an entry called run1.xml. The zip's central
        /// directory is written when the archive is disposed, so the file is only complete once the
        /// using blocks have ended.
        /// </summary>
        public static void WriteXmlZipped(this CaptureFileXml xml, string outFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(CaptureFileXml));
            using (FileStream compressedFileStream = File.Create(outFile))
            {
                using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(compressedFileStream, System.IO.Compression.ZipArchiveMode.Create, false))
                {
                    var xmlZipEntry = zip.CreateEntry(Path.GetFileNameWithoutExtension(outFile) + ".xml");

                    using (StreamWriter writer = new StreamWriter(xmlZipEntry.Open()))
                    {
                        serializer.Serialize(writer, xml);
                    }
                }
            }
        }
    }

    // XmlItem
    #region XmlItem
    public class ItemXml
        {
        #region Constructors
            /// <summary>
            /// Empty base type. Its subtypes carry the data and are chosen by element name in
            /// CaptureFileXml.Items.
            /// </summary>
            public ItemXml() { }
        #endregion Constructors
        }
        #endregion XmlItem

    #region FrameXml
    /// <summary>
    /// Class storing the xml data for a frame
    /// </summary>
    public class FrameXml : ItemXml
        {
        #region Public Properties
        /// <summary>
        /// Short element and attribute names keep the XML small, since a capture stores one element
        /// per frame.
        /// </summary>
        [XmlElement(ElementName = "T")]
        public IolinkFrameTimestamp Timestamp { get; set; }

        [XmlElement(ElementName = "D")]
        public byte[] RawData { get; set; }

        [XmlAttribute(AttributeName = "SF")]
        public int StatusBits { get; set; }

        [XmlAttribute(AttributeName = "ST")]
        public DateTime SystemTimestamp { get; set; }
        #endregion Public Properties

        #region Constructors
        /// <summary>
        /// Used by XmlSerializer before it fills the properties from the element.
        /// </summary>
        public FrameXml() {
                this.Timestamp = new IolinkFrameTimestamp();
                this.RawData = new byte[] { 0x00 };
                this.StatusBits = 0;
                this.SystemTimestamp = DateTime.MinValue;
        }

        /// <summary>
        /// The RawData array is assigned, not duplicated, so this XML item shares it with the
        /// source frame.
        /// </summary>
        public FrameXml(IolinkRawFrame frame)
            {
                this.Timestamp = frame.Timestamp;
                this.RawData = frame.RawData;
                this.StatusBits = frame.StatusBits;
                this.SystemTimestamp = frame.SystemTimestamp;
            }
        #endregion Constructors
    }
    #endregion Framexml

    #region ParseSettingsXml
    /// <summary>
    /// Class storing the xml data for the parser settings
    /// </summary>
    public class ParseSettingsXml
    {
        #region Public Properties
        public ParserMode Mode { get; set; }

        public IolinkFrameParserSettings FrameParserSettings { get; set; }
        #endregion Public Properties

        #region Constructors
        /// <summary>
        /// Gives AUTO mode and default frame settings when a file has no Settings element.
        /// </summary>
        public ParseSettingsXml()
        {
            this.Mode = ParserMode.AUTO;
            this.FrameParserSettings = new IolinkFrameParserSettings();
        }

        public ParseSettingsXml(IolinkFrameParserSettings frameParserSettings, ParserMode mode)
        {
            this.Mode = mode;
            this.FrameParserSettings = frameParserSettings;
        }

        public ParseSettingsXml(IolinkParserSettings settings)
        {
            this.Mode = settings.Mode;
            this.FrameParserSettings = settings.FrameParserSettings;
        }
        #endregion Constructors
    }
    #endregion ParseSettingsXml

    #region HeaderXml
    /// <summary>
    /// Class storing the xml data for the file header
    /// </summary>
    public class HeaderXml
    {
        #region Public Properties
        public string DeviceSerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        public string FirmwareBuildNr { get; set; }

        public string SoftwareVersion { get; set; }

        public string StoringSoftwareVersion { get; set; }

        public string Comments { get; set; }

        public DateTime DateOfCreation { get; set; }

        /// <summary>
        /// Defaults to 1, and a file without this element keeps that value when loaded.
        /// </summary>
        public int FileFormatVersion { get; set; } = 1;
        #endregion Public Properties

        #region Constructors
        public HeaderXml() { }
        #endregion Constructors
    }
    #endregion HeaderXml

    #region DeviceLicenseHashes
    /// <summary>
    /// Class storing the license hashes of the features a capture was made with
    /// </summary>
    public class DeviceLicenseHashesXml
    {
        #region Public Properties
        /// <summary>
        /// Initialized here so both the serializer and StoreCaptureFile can add to it directly.
        /// </summary>
        public List<DeviceLicenseHashXml> Features { get; set; } = new List<DeviceLicenseHashXml>();
        #endregion Public Properties

        #region Constructors
        public DeviceLicenseHashesXml() { }
        #endregion Constructors
    }
    #endregion DeviceLicenseHashes

    #region DeviceLicenseHash
    public class DeviceLicenseHashXml
    {
        #region Public Properties
        /// <summary>
        /// Id is the feature number, and only its low 16 bits enter the hash.
        /// </summary>
        [XmlElement(ElementName = "I")]
        public int Id { get; set; }

        [XmlElement(ElementName = "H")]
        public byte[] Hash { get; set; } = new byte[0];
        #endregion Public Properties

        #region Constructors
        public DeviceLicenseHashXml() { }
        public DeviceLicenseHashXml(int id, byte[] hash)
        {
            this.Id = id;
            this.Hash = hash;
        }
        #endregion Constructors
        #region Internal and Private Methods
        /// <summary>
        /// Concatenates the UTF-8 serial number, the feature id as two bytes, and then each of the
        /// first 20 frames' timestamp bytes followed by its raw data. It then hashes the result
        /// with SHA-256 into 32 bytes. For example, feature 3 adds the bytes 03 00 on a
        /// little-endian machine, since BitConverter uses the machine byte order. With fewer than
        /// 20 frames, all of them are hashed, and a null serial number makes GetBytes throw.
        /// </summary>
        internal static byte[] BuildDeviceLicenseHash(string devSerialNr, int feature, IEnumerable<FrameXml> rawFrames)
        {
            List<byte> tohash = new List<byte>();
            // Symbol A: device serial number
            tohash.AddRange(Encoding.UTF8.GetBytes(devSerialNr));
            // Symbol B: feature request (2 bytes)
            tohash.AddRange(BitConverter.GetBytes((Int16)feature));
            // Symbol N: N first frames (here N=20)
            foreach (var raw in rawFrames.Take(20))
            {
                // timestamp
                tohash.AddRange(BitConverter.GetBytes(raw.Timestamp.Stamp));
                // rawData
                tohash.AddRange(raw.RawData);
            }

            // hash of A, B & N is stored in capture file
            var hasher = SHA256.Create();
            byte[] hash = hasher.ComputeHash(tohash.ToArray());
            return hash;
        }
        /// <summary>
        /// Same byte layout, built from live frames. Any change to one overload must also be made
        /// to the other, or stored hashes will no longer validate.
        /// </summary>
        internal static byte[] BuildDeviceLicenseHash(string devSerialNr, int feature, IEnumerable<IolinkRawFrame> rawFrames)
        {
            // Data that is used to generate the hash
            List<byte> tohash = new List<byte>();
            // Symbol A: device serial number
            tohash.AddRange(Encoding.UTF8.GetBytes(devSerialNr));
            // Symbol B: feature request (2 bytes)
            tohash.AddRange(BitConverter.GetBytes((Int16)feature));
            // Symbol N: N first frames (here N=20)
            foreach (IolinkRawFrame raw in rawFrames.Take(20))
            {
                // timestamp
                tohash.AddRange(BitConverter.GetBytes(raw.Timestamp.Stamp));
                // rawData
                tohash.AddRange(raw.RawData);
            }

            // hash of A, B & N is stored in capture file
            var hasher = SHA256.Create();
            byte[] hash = hasher.ComputeHash(tohash.ToArray());
            return hash;
        }
        #endregion Internal and Private Methods
    }
    #endregion DeviceLicenseHash

    #region EventXml
    /// <summary>
    /// Class storing the xml data for an event
    /// </summary>
    public class EventXml : ItemXml
    {
        #region Public Fields
        public string Name = "Event";
        #endregion Public Fields

        #region Constructors
        public EventXml() { }
        #endregion Constructors
    }
    #endregion EventXml
}
