/*
 * Decodes captured IO-Link raw frames into frames, ISDUs, events, transfers and safety frames, and
 * keeps each item both in a full list and in a view-model collection for display. Saved captures
 * go through LoadRawFrames, which parses and processes a whole list in one background task. In
 * live capture, ProcessRawFrame parses each raw frame on the caller's thread, filters it and
 * queues it for a worker thread that does the rest of the processing. Both paths share one parser,
 * device info and set of collections, so StartCapture clears everything and restarts the parser
 * before live frames arrive. Quit stops the worker by cancelling its token and joining it.
 */
using Ellenex.Iodd;
using Ellenex.IolinkAnalyzer.Gui;
using Ellenex.Iolinkanalyzer.Licensing;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ellenex.IolinkAnalyzer
{
    class AnalyzingLogic
    {
        /// <summary>
        /// Hand-off between ProcessRawFrame as producer and the worker thread started by Resume as
        /// consumer; the worker's Take waits here until a frame arrives or its token is cancelled.
        /// </summary>
        private BlockingCollection<Frame> _inputFramesQueue = new BlockingCollection<Frame>();
        
        private IolinkParser _iolinkParser = new IolinkParser();
        private IoddInterpreter ioddInterpreter = new IoddInterpreter();
        private Thread _parsingThread;
        private CancellationTokenSource _parsingThreadCancel;

        /// <summary>
        /// Set only in StartCapture and read by the worker, so the feature list is checked once per
        /// capture instead of once per frame; LoadRawFrames checks its own feature list instead.
        /// </summary>
        private bool _isSafetyEnabled;

        public IolinkParserStatistics Statistics { get; private set; }
        private Logger _logger = LogManager.GetLogger("AnalyzingLogic");

        public IolinkCaptureFilter CaptureFilter { get; private set; }
        public List<IolinkRawFrame> AllRawFrames { get; private set; }
        /// <summary>
        /// The complete history of decoded items. The add helpers append each item here and,
        /// wrapped in a view model, to the matching Visible collection, so both stay in the same
        /// order.
        /// </summary>
        public List<Frame> AllFrames = new List<Frame>();
        public List<Isdu> AllIsdus = new List<Isdu>();
        public List<IolinkEvent> AllEvents = new List<IolinkEvent>();
        public List<IolinkTransfer> AllTransfers = new List<IolinkTransfer>();
        public List<IolinkSafetyFrame> AllSafetyFrames = new List<IolinkSafetyFrame>();

        public BatchingObservCollection<FrameViewModel> VisibleFrames { get; private set; }
        public BatchingObservCollection<IsduViewModel> VisibleIsdus { get; private set; }
        public BatchingObservCollection<IolinkEventViewModel> VisibleEvents { get; private set; }
        public BatchingObservCollection<TransferListItemViewModel> VisibleTransfers { get; private set; }
        public BatchingObservCollection<SafetyFrameViewModel> VisibleSafetyFrames { get; private set; }
        public ProcessDataViewModel ProcessDataViewModel { get; private set; }
        public IolinkDeviceInfo IolinkDeviceInfo { get; private set; }

        public event Action<OperateState, IolinkRawFrame.ComSpeed> OperateStateUpdate;
        public event Action<bool> WaitForWakeupStateUpdate;
        public event Action<bool> SioStateUpdate;

        public AnalyzingLogic()
        {
            Statistics = new IolinkParserStatistics();

            VisibleFrames = new BatchingObservCollection<FrameViewModel>(false);
            VisibleIsdus = new BatchingObservCollection<IsduViewModel>(false);
            VisibleEvents = new BatchingObservCollection<IolinkEventViewModel>(false);
            VisibleTransfers = new BatchingObservCollection<TransferListItemViewModel>(false);
            VisibleSafetyFrames = new BatchingObservCollection<SafetyFrameViewModel>(false);

            IolinkDeviceInfo = new IolinkDeviceInfo();
            ProcessDataViewModel = new ProcessDataViewModel();

            AllRawFrames = new List<IolinkRawFrame>();
            CaptureFilter = new IolinkCaptureFilter();
        }

        public void ClearAll()
        {
            VisibleFrames.Clear();
            VisibleIsdus.ClearAsync();
            VisibleEvents.ClearAsync();
            VisibleTransfers.ClearAsync();
            VisibleSafetyFrames.ClearAsync();
            AllFrames.Clear();
            AllIsdus.Clear();
            AllEvents.Clear();
            AllTransfers.Clear();
            AllRawFrames.Clear();
            AllSafetyFrames.Clear();
            Statistics.Reset();
            ProcessDataViewModel.Clear();
            IolinkDeviceInfo.RestartParsing();
        }

        /// <summary>
        /// Empties only the displayed collections; the full lists, statistics, process data and
        /// device info keep their contents.
        /// </summary>
        public void ClearDisplay()
        {
            VisibleFrames.Clear();
            VisibleIsdus.ClearAsync();
            VisibleEvents.ClearAsync();
            VisibleTransfers.ClearAsync();
            VisibleSafetyFrames.Clear();
        }

        public void StartCapture(IolinkParserSettings parserSettings, CaptureFilterSettings captureFilterSettings,
            IEnumerable<SoftwareFeatureId> validFeatures)
        {
            // Read once per capture; during live capture it decides whether safety frames are
            // kept.
            _isSafetyEnabled = validFeatures.Contains(SoftwareFeatureId.IO_LINK_SAFETY);

            // Clearing comes before Resume. Resume leaves an already running worker in place, so
            // that worker also keeps any frames still in its queue.
            ClearAll();
            Resume();

            CaptureFilter.Restart(captureFilterSettings);
            _iolinkParser.RestartParsing(parserSettings);
            IolinkDeviceInfo.RestartParsing();
            // Waiting for wakeup is reported only in AUTO mode; the speed is NONE because no frame
            // has been seen yet.
            WaitForWakeupStateUpdate?.Invoke(parserSettings.Mode == ParserMode.AUTO);
            OperateStateUpdate?.Invoke(_iolinkParser.OperateState, IolinkRawFrame.ComSpeed.NONE);
        }

        public async Task LoadRawFrames(IList<IolinkRawFrame> frames,
            IolinkParserSettings settings,
            IProgress<Tuple<int, int>> progress,
            IEnumerable<SoftwareFeatureId> validFeatures)
        {
            // Runs on the caller's thread before the background task starts, so the displays are
            // already empty while the frames load.
            ClearAll();

            await Task.Run(() =>
            {
                // Counts are kept locally and written to Statistics after the loop, replacing the
                // values that ClearAll reset.
                int framesTotal = 0, framesWithChkError = 0, isdusTotal = 0, eventsTotal = 0;
                int progressIter = 0;

                _iolinkParser.RestartParsing(settings);
                IolinkDeviceInfo.RestartParsing();

                foreach (var rawFrame in frames)
                {
                    // Reported before the frame is handled, so the reported positions run from 0
                    // to Count - 1.
                    loadRawFramesProgressUpdate(progressIter++, frames.Count, progress);

                    // Every raw frame is stored, including frames that fail or decode to nothing;
                    // live capture stores only frames that pass the filter.
                    AllRawFrames.Add(rawFrame);

                    // An exception in one frame is logged and the loop moves on; counts already
                    // taken for that frame stay.
                    try
                    {
                        _iolinkParser.ParseRawFrame(rawFrame, out Frame frame);

                        if (frame != null)
                        {
                            _iolinkParser.ProcessFrame(frame, out IolinkEvent ev, out IList<Isdu> isdus, out IList<IolinkTransfer> transfers, out IolinkSafetyFrame safetyFrame);

                            if (frame != null)
                            {
                                addFrame(frame);
                                IolinkDeviceInfo.ParseFrame(frame);
                                framesTotal++;

                                // A frame counts as erroneous when either the master checksum or
                                // the device checksum is wrong.
                                if (!frame.IsMasterChecksumCorrect || !frame.IsDeviceChecksumCorrect)
                                    framesWithChkError++;
                            }

                            if (ev != null)
                            {
                                addEvent(ev);
                                eventsTotal++;
                            }

                            // Safety frames are kept only when the safety feature is among the
                            // valid features.
                            if (safetyFrame != null && validFeatures.Contains(SoftwareFeatureId.IO_LINK_SAFETY))
                            {
                                addSafetyFrame(safetyFrame);
                            }

                            addIsdus(isdus);
                            isdusTotal += isdus.Count;

                            addTransfers(transfers);
                            IolinkDeviceInfo.ParseTransfers(transfers);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, "Exception parsing or processing RawFrame");
                    }
                }
                Statistics.FramesTotal = framesTotal;
                Statistics.FramesWithError = framesWithChkError;
                Statistics.IsdusTotal = isdusTotal;
                Statistics.EventsTotal = eventsTotal;
            });
        }

        /// <summary>
        /// Reports about every 2 percent. With 1000 frames the interval is 20, giving reports at 0,
        /// 20 … 980. With fewer than 50 frames the interval is 0, and nothing is reported.
        /// </summary>
        private void loadRawFramesProgressUpdate(int progress, int progressTotal, IProgress<Tuple<int, int>> progressObject)
        {
            int progressInterval = progressTotal / 50;

            if (progressInterval != 0 && progress % progressInterval == 0)
                progressObject.Report(new Tuple<int, int>(progress, progressTotal));
        }

        /// <summary>
        /// Entry point for live capture, called once per raw frame. Parser state goes out through
        /// the three events on every call, even when no frame was decoded.
        /// </summary>
        public void ProcessRawFrame(IolinkRawFrame rawFrame)
        {
            _iolinkParser.ParseRawFrame(rawFrame, out Frame frame);

            WaitForWakeupStateUpdate?.Invoke(_iolinkParser.IsWaitingForWakeup);
            OperateStateUpdate?.Invoke(_iolinkParser.OperateState, rawFrame.Speed);
            SioStateUpdate?.Invoke(_iolinkParser.SioState);

            // The process-data view is emptied on every call made while the parser is in SIO.
            if (_iolinkParser.OperateState == OperateState.SIO)
            {
                ProcessDataViewModel.Clear();
            }

            if (frame != null)
            {
                // Process data and device info are updated from every decoded frame, whether or
                // not it passes the filter. Only frames that pass are stored, queued and counted.
                ProcessDataViewModel.Update(frame);

                if (frame != null)
                {
                    IolinkDeviceInfo.ParseFrame(frame);

                    if (CaptureFilter.FilterFrame(frame))
                    {
                        AllRawFrames.Add(rawFrame);
                        // Picked up by parsingThreadRun, which does the event, ISDU, transfer and
                        // safety processing.
                        _inputFramesQueue.Add(frame);
                        Statistics.FramesTotal++;

                        if (!frame.IsMasterChecksumCorrect || !frame.IsDeviceChecksumCorrect)
                            Statistics.FramesWithError++;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the worker and waits for it to end. Does nothing if the worker was never started
        /// or has already ended. Frames still in the queue stay there.
        /// </summary>
        public void Quit()
        {
            if (_parsingThread != null)
                if (_parsingThread.IsAlive)
                {
                    _parsingThreadCancel.Cancel();
                    _parsingThread.Join();
                }
        }

        /// <summary>
        /// Starts a worker with a fresh token when none exists or the last one has ended; a worker
        /// that is still alive keeps running with its current token.
        /// </summary>
        public void Resume()
        {
            if (_parsingThread != null)
            {
                if (!_parsingThread.IsAlive)
                {
                    _parsingThreadCancel = new CancellationTokenSource();
                    _parsingThread = new Thread(parsingThreadRun);
                    _parsingThread.Start();
                }
            }
            else
            {
                _parsingThreadCancel = new CancellationTokenSource();
                _parsingThread = new Thread(parsingThreadRun);
                _parsingThread.Start();
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. On cancellation Take throws
        /// OperationCanceledException, which is swallowed, and the loop condition then ends the
        /// thread.
        /// </summary>
        private void parsingThreadRun()
        {
            Frame currentFrame;
            IolinkEvent currentEvent;
            IList<Isdu> currentIsdus;
            IList<IolinkTransfer> currentTransfers;
            IolinkSafetyFrame currentSafetyFrame = null;

            while (!_parsingThreadCancel.Token.IsCancellationRequested)
            {
                currentFrame = null;

                try
                {
                    currentFrame = _inputFramesQueue.Take(_parsingThreadCancel.Token);

                    if (currentFrame != null)
                    {
                        _iolinkParser.ProcessFrame(currentFrame, out currentEvent, out currentIsdus, out currentTransfers, out currentSafetyFrame);

                        if (currentFrame != null)
                            addFrame(currentFrame);

                        if (currentEvent != null)
                        {
                            addEvent(currentEvent);
                            // Event and ISDU counts are kept here on the worker, while frame
                            // counts are kept in ProcessRawFrame on the producer's thread.
                            Statistics.EventsTotal++;
                        }

                        if (_isSafetyEnabled && currentSafetyFrame != null)
                            addSafetyFrame(currentSafetyFrame);

                        addIsdus(currentIsdus);
                        Statistics.IsdusTotal += currentIsdus.Count;

                        addTransfers(currentTransfers);
                        IolinkDeviceInfo.ParseTransfers(currentTransfers);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // Any other exception is logged, and the loop goes on to the next frame.
                    _logger.Warn(e, "Exception processing Frame");
                }
            }
        }

        /// <summary>
        /// Appends the frame to the full list and a wrapped view model to the display; the other
        /// add helpers follow the same pattern.
        /// </summary>
        private void addFrame(Frame frame)
        {
            AllFrames.Add(frame);
            VisibleFrames.Add(new FrameViewModel(frame));
        }
        private void addIsdus(IEnumerable<Isdu> isdus)
        {
            foreach (Isdu isdu in isdus)
                addIsdu(isdu);
        }
        private void addIsdu(Isdu isdu)
        {
            AllIsdus.Add(isdu);
            // ISDU and transfer view models share the single IoddInterpreter instance.
            VisibleIsdus.Add(new IsduViewModel(isdu, ioddInterpreter));
        }
        private void addEvent(IolinkEvent ev)
        {
            AllEvents.Add(ev);
            VisibleEvents.Add(new IolinkEventViewModel(ev));
        }

        private void addTransfers(IEnumerable<IolinkTransfer> transfers)
        {
            foreach (IolinkTransfer transfer in transfers)
                addTransfer(transfer);
        }

        private void addTransfer(IolinkTransfer transfer)
        {
            AllTransfers.Add(transfer);
            // A TransferViewModel is stored in the collection of TransferListItemViewModel items.
            VisibleTransfers.Add(new TransferViewModel(transfer, ioddInterpreter));
        }

        private void addSafetyFrame(IolinkSafetyFrame frame)
        {
            AllSafetyFrames.Add(frame);
            VisibleSafetyFrames.Add(new SafetyFrameViewModel(frame));
        }
    }
}
