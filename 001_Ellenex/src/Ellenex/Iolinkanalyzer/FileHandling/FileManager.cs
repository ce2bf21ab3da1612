/*
 * Writes IO-Link captures to zipped XML capture files and reads them back as raw frames, parser
 * settings and parsed protocol items. The static StoreCaptureFile overloads build a CaptureFileXml
 * and pass it to WriteXmlZipped, and the first overload can also embed a license hash for each
 * feature. An instance is loaded first with LoadCaptureFile or LoadCaptureFileAsync, which set
 * CaptureFile and then ValidFeatures. The getter and parsing methods all read CaptureFile, so
 * calling them before a load dereferences a null field. GetParsedItems replays the stored frames
 * through the parser in file order to rebuild frames, events, Isdu objects and transfers.
 */
using Ellenex.Iolinkanalyzer.Licensing;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ellenex.IolinkAnalyzer.FileHandling
{
    #region FileManager
    internal class FileManager
    {
        #region Fields
        /// <summary>
        /// Holds the most recently loaded file. It is null until a load completes, and each later
        /// load replaces it as a whole.
        /// </summary>
        public CaptureFileXml CaptureFile;
        private Logger _logger = LogManager.GetLogger(nameof(FileManager));
        #endregion Fields

        #region Properties
        /// <summary>
        /// Feature ids whose stored hash matched when the file was loaded. It is empty for a fresh
        /// instance and for files saved without licenses.
        /// </summary>
        public List<SoftwareFeatureId> ValidFeatures { get; private set; } = new List<SoftwareFeatureId>();
        #endregion Properties

        #region Static Methods
        /// <summary>
        /// Builds the XML model from live raw frames in their given order and writes it zipped to
        /// filename, which File.Create overwrites if it exists. When licenseFeatures is null,
        /// DeviceLicenses stays null, so loading the file later gives an empty ValidFeatures.
        /// </summary>
        public static void StoreCaptureFile(
            string filename,
            IolinkParserSettings settings,
            string serialNumber,
            string firmwareVersion,
            string uniqueBuildNr,
            string softwareVersionString,
            string storingSoftwareVersionString,
            List<IolinkRawFrame> rawFrames,
            List<SoftwareFeatureId> licenseFeatures = null)
        {
            CaptureFileXml xml = new CaptureFileXml();

            xml.ParseSettings = new ParseSettingsXml(settings);
            xml.Header.DeviceSerialNumber = serialNumber;
            xml.Header.FirmwareVersion = firmwareVersion;
            xml.Header.FirmwareBuildNr = uniqueBuildNr;
            xml.Header.SoftwareVersion = softwareVersionString;
            xml.Header.StoringSoftwareVersion = storingSoftwareVersionString;
            xml.Header.Comments = "";
            // This is the local time of the write, not the time of the capture.
            xml.Header.DateOfCreation = System.DateTime.Now;

            foreach (var rawFrame in rawFrames)
            {
                xml.Items.Add(new FrameXml(rawFrame));
            }

            if (licenseFeatures != null)
            {
                // Adding device licenses
                DeviceLicenseHashesXml lic = new DeviceLicenseHashesXml();

                foreach (var l in licenseFeatures)
                {
                    // The hash must come from the same serial number and frames that are written
                    // to the file, because ValidateFeature rebuilds it from the stored header and
                    // items. An empty feature list still stores an empty license block.
                    byte[] hash = DeviceLicenseHashXml.BuildDeviceLicenseHash(serialNumber, (int)l, rawFrames);
                    DeviceLicenseHashXml licHash = new DeviceLicenseHashXml((int)l, hash);
                    lic.Features.Add(licHash);
                }

                xml.DeviceLicenses = lic;
            }

            xml.WriteXmlZipped(filename);
        }

        /// <summary>
        /// Same layout as the overload above, but it takes frames already in XML form and adds them
        /// without conversion. It writes no license hashes, so files saved this way load with no
        /// valid features.
        /// </summary>
        public static void StoreCaptureFile(
            string filename,
            IolinkParserSettings settings,
            string serialNumber,
            string firmwareVersion,
            string uniqueBuildNr,
            string softwareVersionString,
            string storingSoftwareVersionString,
            List<FrameXml> rawFrames)
        {
            CaptureFileXml xml = new CaptureFileXml();

            xml.ParseSettings = new ParseSettingsXml(settings);
            xml.Header.DeviceSerialNumber = serialNumber;
            xml.Header.FirmwareVersion = firmwareVersion;
            xml.Header.FirmwareBuildNr = uniqueBuildNr;
            xml.Header.SoftwareVersion = softwareVersionString;
            xml.Header.StoringSoftwareVersion = storingSoftwareVersionString;
            xml.Header.Comments = "";
            xml.Header.DateOfCreation = System.DateTime.Now;

            foreach (var rawFrame in rawFrames)
            {
                xml.Items.Add(rawFrame);
            }

            xml.WriteXmlZipped(filename);
        }
        #endregion Static Methods

        #region Public Methods
        /// <summary>
        /// Reads and parses the file synchronously, then checks its license hashes against the
        /// loaded data. ValidFeatures depends on CaptureFile being set first.
        /// </summary>
        public void LoadCaptureFile(string filename)
        {
            this.CaptureFile = CaptureFileXml.ReadXml(filename);
            this.ValidFeatures = this.GetValidFeatures();
        }

        /// <summary>
        /// Same as LoadCaptureFile but runs on a thread-pool thread. Callers must await it before
        /// using CaptureFile, and any exception from reading the file surfaces at the await.
        /// </summary>
        public async Task LoadCaptureFileAsync(string filename)
        {
            await Task.Run(() =>
            {
                this.CaptureFile = CaptureFileXml.ReadXml(filename);
                this.ValidFeatures = this.GetValidFeatures();
            });
        }

        /// <summary>
        /// Rebuilds parser settings from the stored Mode and FrameParserSettings, so a file must be
        /// loaded first.
        /// </summary>
        public IolinkParserSettings GetSettings()
        {
            IolinkParserSettings settings = new IolinkParserSettings()
            {
                Mode = CaptureFile.ParseSettings.Mode,
                FrameParserSettings = CaptureFile.ParseSettings.FrameParserSettings
            };

            return settings;
        }

        /// <summary>
        /// Converts stored frame items into raw frames on a thread-pool thread while reporting
        /// (done, total) pairs. The first report, (0, total), is made on the caller's thread before
        /// the work starts.
        /// </summary>
        public async Task<List<IolinkRawFrame>> GetRawFramesAsync(IProgress<Tuple<int, int>> progress)
        {
            progress.Report(new Tuple<int, int>(0, CaptureFile.Items.Count));

            return await Task.Run(() =>
            {
                int progressCount = 0;
                List<IolinkRawFrame> rawList = new List<IolinkRawFrame>();
                foreach (ItemXml item in CaptureFile.Items)
                {
                    // This is an exact type match, so EventXml items and any subtype of FrameXml
                    // are skipped, but they are still counted for progress.
                    if (item.GetType() == typeof(FrameXml))
                    {
                        FrameXml itemXml = (FrameXml)item;

                        IolinkRawFrame rawFrame = new IolinkRawFrame(itemXml.Timestamp, itemXml.SystemTimestamp, itemXml.RawData, itemXml.StatusBits);
                        rawList.Add(rawFrame);
                    }

                    // The post-increment passes the index of the item just handled, starting at 0.
                    getRawFramesProgressUpdate(progressCount++, CaptureFile.Items.Count, progress);
                }

                return rawList;
            });
        }

        /// <summary>
        /// Reports about 50 evenly spaced updates. For example, a total of 1000 gives a step of 20,
        /// so indexes 0, 20, and so on up to 980 are reported. With fewer than 50 items the step is
        /// 0 and nothing is reported here, which also avoids a modulo by zero.
        /// </summary>
        private void getRawFramesProgressUpdate(int progress, int progressTotal, IProgress<Tuple<int, int>> progressObject)
        {
            // Report at least 50 points...
            int progressUpdatesParts = progressTotal / 50;

            // Check that we are not dividing by 0.
            if ((progressUpdatesParts > 0) && (progress % progressUpdatesParts) == 0)
            {
                progressObject.Report(new Tuple<int, int>(progress, progressTotal));
            }
        }

        /// <summary>
        /// Synchronous form of GetRawFramesAsync, with the same frame filter and no progress
        /// reports.
        /// </summary>
        public List<IolinkRawFrame> GetRawFrames()
        {
            List<IolinkRawFrame> rawList = new List<IolinkRawFrame>();
            foreach (ItemXml item in CaptureFile.Items)
            {
                    if (item.GetType() == typeof (FrameXml))
                    {
                        FrameXml itemXml = (FrameXml) item;

                        IolinkRawFrame rawFrame = new IolinkRawFrame(itemXml.Timestamp, itemXml.SystemTimestamp, itemXml.RawData, itemXml.StatusBits);
                        rawList.Add(rawFrame);
                    }
            }

            return rawList;
        }

        /// <summary>
        /// Recomputes the hash for featureId from the loaded header's serial number and frame
        /// items, and compares it byte by byte with each stored entry that has that id. Returns
        /// false when there are no licenses or no matching entry. If several entries share the id,
        /// the last one decides the result.
        /// </summary>
        internal bool ValidateFeature(int featureId)
        {
            bool result = false;
            
            if (CaptureFile.DeviceLicenses != null)
            {
                foreach (var l in CaptureFile.DeviceLicenses.Features)
                {
                    if (l.Id == featureId)
                    {
                        // OfType keeps file order, so the first 20 frames hashed here are the same
                        // first 20 that StoreCaptureFile hashed.
                        result = DeviceLicenseHashXml.BuildDeviceLicenseHash(CaptureFile.Header.DeviceSerialNumber, featureId, CaptureFile.Items.OfType<FrameXml>()).SequenceEqual(l.Hash);
                        if (result)
                            _logger.Info($"Feature found ({featureId}) and valid.");
                        else
                            _logger.Error($"Feature found ({featureId}), but not valid!");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the ids whose hash validates and that are defined in SoftwareFeatureId. Ids
        /// that validate but are unknown are logged and dropped. A valid id is added once for each
        /// stored entry with that id.
        /// </summary>
        private List<SoftwareFeatureId> GetValidFeatures()
        {
            List<SoftwareFeatureId> result = new List<SoftwareFeatureId>();
            if (CaptureFile.DeviceLicenses != null)
            {
                foreach (var l in CaptureFile.DeviceLicenses.Features)
                {
                    if (ValidateFeature(l.Id))
                    {
                        if (Enum.IsDefined(typeof(SoftwareFeatureId), l.Id))
                        {
                            result.Add((SoftwareFeatureId)l.Id);
                        }
                        else
                        {
                            _logger.Warn($"Got unknown software feature license: {l}");
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Replays every stored frame through a new IolinkParser and IolinkDeviceInfo in file order
        /// and returns the accumulated frames, events, Isdu lists and transfers. Parser and
        /// device-info state carry over from frame to frame, so the order of rawFrames matters.
        /// </summary>
        public void GetParsedItems(
            out IList<Frame> _allFrames,
            out IList<IolinkEvent> _events,
            out IList<Isdu> _isdus,
            out IList<IolinkTransfer> _transfers,
            IEnumerable<SoftwareFeatureId> validFeatures = null)
        {
            List<Frame> allFrames = new List<Frame>();
            List<IolinkEvent> events = new List<IolinkEvent>();
            List<Isdu> isdus = new List<Isdu>();
            List<IolinkTransfer> transfers = new List<IolinkTransfer>();

            IolinkParserSettings settings = GetSettings();

            IolinkParser parser = new IolinkParser(settings);
            IolinkDeviceInfo deviceInfo = new IolinkDeviceInfo();

            var rawFrames = GetRawFrames();

            // Both parsers are reset before the loop so this run starts from a clean parser state.
            parser.RestartParsing(settings);
            deviceInfo.RestartParsing();

            foreach (IolinkRawFrame item in rawFrames)
            {
                try
                {
                    Frame frame;
                    // ParseRawFrame can yield a null frame, and such raw frames add nothing to any
                    // output list.
                    parser.ParseRawFrame(item, out frame);

                    IolinkEvent evt = null;
                    IList<Isdu> isduList;
                    IList<IolinkTransfer> tfs;

                    if (frame != null)
                    {
                        parser.ProcessFrame(frame, out evt, out isduList, out tfs);
                        if (frame != null)
                        {
                            deviceInfo.ParseFrame(frame);
                            allFrames.Add(frame);
                        }

                        if (evt != null)
                        {
                            events.Add(evt);
                        }

                        isdus.AddRange(isduList);

                        foreach (IolinkTransfer tf in tfs)
                        {
                            transfers.Add(tf);
                        }
                        // Transfers are passed to deviceInfo after the frame itself has been
                        // parsed, which keeps the same order for every frame.
                        deviceInfo.ParseTransfers(tfs);
                    }
                }
                catch (Exception ex)
                {
                    // A frame that throws is logged and skipped. Anything already added for it
                    // stays in the lists, and parsing continues with the next frame.
                    _logger.Warn(ex, "An exeption occurred parsing a frame from the file.");
                }
            }

            // The out parameters are set only after the loop, so on return they hold the complete
            // results.
            _allFrames = allFrames;
            _events = events;
            _isdus = isdus;
            _transfers = transfers;
        }
        #endregion Public Methods
    }
    #endregion FileManager
}
