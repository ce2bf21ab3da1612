/*
 * Decides frame by frame whether a captured frame is kept, according to the settings given to
 * Restart; with no settings, every non-null frame is kept. In interesting-frames-only mode, the
 * first OPERATE frame skips the interest check. Other non-interesting frames pass only when an
 * enabled rule matches: a bad checksum, or a change in input or output process data. Unsuccessful
 * wakeup attempts can be dropped separately. The last valid process data is remembered between
 * calls, so frames must arrive in capture order, with Restart called before each new capture.
 */
using System;

namespace Ellenex.IolinkAnalyzer
{
    internal class IolinkCaptureFilter
    {
        /// <summary>
        /// These are copies of the process data from the most recent frame with a correct checksum;
        /// they stay null until one arrives after Restart, and while null, the next change check
        /// passes.
        /// </summary>
        private byte[] _lastPdIn = null;
        private byte[] _lastPdOut = null;
        /// <summary>
        /// The first OPERATE frame after Restart clears this, so only that one frame skips the
        /// interesting-frame check.
        /// </summary>
        bool _firstFrameInOperate = true;
        private CaptureFilterSettings _filterSettings = null;

        public void Restart(CaptureFilterSettings filterSettings)
        {
            _lastPdIn = null; 
            _lastPdOut = null;
            _firstFrameInOperate = true;

            _filterSettings = filterSettings;
        }

        /// <summary>
        /// Returns true to keep the frame; a null frame returns false and leaves the stored state
        /// untouched.
        /// </summary>
        public Boolean FilterFrame(Frame frame)
        {
            bool add = true;

            if (frame != null)
            {
                if (_filterSettings != null)
                {
                    if (_filterSettings.CaptureInterestingFramesOnly)
                    {
                        if (frame.OperateState == OperateState.OPERATE && _firstFrameInOperate)
                        {
                            _firstFrameInOperate = false;
                        }
                        else
                        {
                            // Checks for "non-interesting" frames
                            if (!frame.IsInterestingFrame)
                            {
                                // The frame starts as rejected, and each enabled rule below can
                                // only turn it back to kept, so the rules combine as an OR.
                                add = false;

                                // Checks for frames selected by filters on top of the "non-interesting" check:

                                if (_filterSettings.CaptureInvalidFrames)
                                {
                                    if (!frame.IsDeviceChecksumCorrect || !frame.IsMasterChecksumCorrect)
                                    {
                                        add = true; // OK
                                    }
                                }

                                if (_filterSettings.CaptureProcDataInChange && frame.IsDeviceChecksumCorrect && frame.ProcessDataInLen > 0)
                                {
                                    if (_lastPdIn != null)
                                    {
                                        // Only the stored data's length is compared; for example,
                                        // previous 01 02 and new 01 03 differ at index 1, so the
                                        // frame is kept.
                                        if (!compareNElements(_lastPdIn, frame.ProcessDataIn, _lastPdIn.Length))
                                        {
                                            add = true; // OK
                                        }
                                    }
                                    else
                                    {
                                        add = true; // OK
                                    }
                                }

                                if (_filterSettings.CaptureProcDataOutChange && frame.IsMasterChecksumCorrect && frame.ProcessDataOutLen > 0)
                                {
                                    if (_lastPdOut != null)
                                    {
                                        if (!compareNElements(_lastPdOut, frame.ProcessDataOut, _lastPdOut.Length))
                                        {
                                            add = true; // OK
                                        }
                                    }
                                    else
                                    {
                                        add = true; // OK
                                    }
                                }
                            }
                        }
                    }

                    // This rule runs after all the others and also outside interesting-frames-only
                    // mode, so it can drop a frame they kept, including the first OPERATE frame.
                    if (!_filterSettings.CaptureUnsuccessfulWakeupAttempts && frame.IsWakeupWithoutSuccess)
                    {
                        add = false;
                    }
                }

                // The last process data is updated for every non-null frame, kept or not, so a
                // change is always measured against the previous valid frame rather than the
                // previous kept one. Frames without process data leave it as it was.
                if (frame.IsMasterChecksumCorrect && frame.ProcessDataOutLen > 0)
                {
                    _lastPdOut = new byte[frame.ProcessDataOutLen];
                    Array.Copy(frame.ProcessDataOut, _lastPdOut, frame.ProcessDataOutLen);
                }

                if (frame.IsDeviceChecksumCorrect && frame.ProcessDataInLen > 0)
                {
                    _lastPdIn = new byte[frame.ProcessDataInLen];
                    Array.Copy(frame.ProcessDataIn, _lastPdIn, frame.ProcessDataInLen);
                }
            }
            else
            {
                add = false;
            }

            return add;
        }

        /// <summary>
        /// Returns false at the first differing index among the first len elements; both arrays
        /// must hold at least len elements.
        /// </summary>
        private bool compareNElements(byte [] a, byte [] b, int len)
        {
            bool isEqual = true;

            for (int idx = 0; idx < len; idx++)
            {
                if (a[idx] != b[idx])
                {
                    isEqual = false;
                    break;
                }
            }

            return isEqual;
        }
    }
}
