/*
 * Turns decoded IO-Link traffic into IolinkTransfer records for three channels: ISDU
 * request/response pairs, direct-parameter page frames and events. ISDUs go through a two-state
 * machine held in instance fields, so each ParseIsdu call depends on what earlier calls saw. A
 * REQUEST opens a transfer and the matching RESPONSE completes and returns it. ParseFrame and
 * ParseEvent use no parser state and map one input to one transfer. RestartParsing clears the ISDU
 * state so that a later response is not paired with an older request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellenex.IolinkAnalyzer
{
    class IolinkTransferParser
    {
        /// <summary>
        /// Holds the transfer being built between a REQUEST and its RESPONSE. After a transfer
        /// completes it still points at the returned object until the next REQUEST replaces it or
        /// an IDLE ISDU clears it, so later calls never change a transfer that was already
        /// returned.
        /// </summary>
        private IolinkTransfer _currentTransfer;
        /// <summary>
        /// IDLE means no request is open. REQUESTED means _currentTransfer holds a request that is
        /// waiting for its response.
        /// </summary>
        private parserState _parserState;

        /// <summary>
        /// Starts in IDLE with no open transfer, which is the same state RestartParsing sets.
        /// </summary>
        public IolinkTransferParser()
        {
            RestartParsing();
        }

        /// <summary>
        /// Drops any half-built transfer without returning it. Call this when the input stream
        /// restarts, so that a response is not matched to a request from earlier data.
        /// </summary>
        public void RestartParsing()
        {
            _currentTransfer = null;
            _parserState = parserState.IDLE;
        }

        /// <summary>
        /// Feeds the ISDUs through ParseIsdu in list order and keeps only completed transfers, so
        /// the result never has more entries than the list has RESPONSE ISDUs. Parser state carries
        /// across calls, so a request at the end of one list can pair with a response at the start
        /// of the next.
        /// </summary>
        public IList<IolinkTransfer> ParseIsdus(IList<Isdu> isdus)
        {
            List<IolinkTransfer> transferList = new List<IolinkTransfer>();

            foreach (Isdu isdu in isdus)
            {
                IolinkTransfer transfer = ParseIsdu(isdu);
                if (transfer != null)
                {
                    transferList.Add(transfer);
                }
            }
            return transferList;
        }


        /// <summary>
        /// Returns a completed transfer only for the RESPONSE that closes an open request. Every
        /// other call returns null and may only change the parser state.
        /// </summary>
        public IolinkTransfer ParseIsdu(Isdu isdu)
        {
            bool transferComplete = false;

            // Null ISDUs and ISDUs with a bad checksum are skipped without touching the state or
            // the open transfer. A corrupted ISDU between a request and its response therefore
            // does not break the pair.
            if( isdu!=null && isdu.IsChecksumCorrect == true)
            {
                switch (_parserState)
                {
                    // In IDLE a RESPONSE matches no case and is ignored, because no request is
                    // open for it to complete.
                    case parserState.IDLE:
                        switch (isdu.Type)
                        {
                            case Isdu.IsduType.IDLE:
                                _currentTransfer = null;
                                _parserState = parserState.IDLE;
                                break;

                            case Isdu.IsduType.REQUEST:
                                _currentTransfer = new IolinkTransfer();

                                // The timestamp and start frame come from the request, so a
                                // completed transfer is dated by when it was requested, not when
                                // it was answered.
                                _currentTransfer.Timestamp = isdu.StartFrame.RawFrame.Timestamp;
                                _currentTransfer.Channel = IolinkTransfer.ChannelType.ISDU;

                                _currentTransfer.OperateState = isdu.OperateState;

                                _currentTransfer.StartFrameId = isdu.StartFrameId;
                                _currentTransfer.StartFrame = isdu.StartFrame;

                                if (isdu.IsReadRequest == true)
                                {
                                    // read transfer
                                    if (isdu.HasSubIndex == true)
                                    {
                                        // read subindex
                                        _currentTransfer.Type = IolinkTransfer.TransferType.READ_SUBINDEX;
                                    }
                                    else
                                    {
                                        // read index
                                        _currentTransfer.Type = IolinkTransfer.TransferType.READ_INDEX;
                                    }
                                }
                                else
                                {
                                    // write transfer
                                    if (isdu.HasSubIndex == true)
                                    {
                                        // write subindex
                                        _currentTransfer.Type = IolinkTransfer.TransferType.WRITE_SUBINDEX;
                                    }
                                    else
                                    {
                                        // write index
                                        _currentTransfer.Type = IolinkTransfer.TransferType.WRITE_INDEX;
                                    }
                                }

                                _currentTransfer.Index = isdu.Index;

                                // Transfers without a subindex get 0, so consumers always find a
                                // subindex value.
                                if (isdu.HasSubIndex == true)
                                {
                                    _currentTransfer.Subindex = isdu.Subindex;
                                }
                                else
                                {
                                    // no subindex: subindex 0
                                    _currentTransfer.Subindex = 0;
                                }


                                // Only a write request carries data here. A read transfer gets its
                                // payload later from a positive read response.
                                if (isdu.IsWriteRequest == true)
                                {
                                    // write data in payload
                                    _currentTransfer.Payload = new byte[isdu.PayloadLength];
                                    Array.Copy(isdu.PayloadData, _currentTransfer.Payload, isdu.PayloadLength);
                                    _currentTransfer.PayloadLength = isdu.PayloadLength;
                                }


                                _parserState = parserState.REQUESTED;


                                break;

                        }
                        break;

                    case parserState.REQUESTED:
                        switch (isdu.Type)
                        {
                            // A new REQUEST while one is open is not started as a transfer. It
                            // only returns the parser to IDLE, so the open request is dropped
                            // without output and the next REQUEST starts afresh.
                            case Isdu.IsduType.IDLE:
                            case Isdu.IsduType.REQUEST:
                                _parserState = parserState.IDLE;
                                break;

                            case Isdu.IsduType.RESPONSE:

                                // Only the end frame id comes from the response. The start frame,
                                // index and type set at request time stay as they were.
                                _currentTransfer.EndFrameId = isdu.EndFrameId;


                                // Only a positive read response replaces the payload. A write
                                // transfer keeps the data copied from its request.
                                if (isdu.IService == Isdu.Iservice.READ_RESPONSE_POS)
                                {
                                    // read payload from response
                                    _currentTransfer.Payload = new byte[isdu.PayloadLength];
                                    Array.Copy(isdu.PayloadData, _currentTransfer.Payload, isdu.PayloadLength);
                                    _currentTransfer.PayloadLength = isdu.PayloadLength;
                                }

                                // check service for success
                                if (isdu.IService == Isdu.Iservice.READ_RESPONSE_POS || isdu.IService == Isdu.Iservice.WRITE_RESPONSE_POS)
                                {
                                    _currentTransfer.Success = true;
                                }
                                else
                                {
                                    _currentTransfer.Success = false;
                                }


                                // read optional error code from response
                                if(isdu.HasErrorCode == true)
                                {
                                    
                                    _currentTransfer.HasErrorCode = true;
                                    _currentTransfer.ErrorCode = isdu.ErrorCode;
                                }
                                else
                                {
                                    _currentTransfer.HasErrorCode = false;
                                    _currentTransfer.ErrorCode = 0;
                                }

                                transferComplete = true;
                                _parserState = parserState.IDLE;

                                


                                break;
                        }
                        break;
                }
            }

            // The transfer is returned only in the call where its response arrived.
            if (transferComplete == true)
            {
                return _currentTransfer;
            }
            return null;
        }

        /// <summary>
        /// Builds a single-byte direct-parameter transfer from one frame. It keeps no state, so
        /// each frame is complete in itself and start and end frame ids are the same.
        /// </summary>
        public IolinkTransfer ParseFrame(Frame frame)
        {
            IolinkTransfer transfer = null;

            // Frames on any channel other than PAGE return null.
            if (frame != null && frame.ComChannel == ComChannel.PAGE)
            {
                transfer = new IolinkTransfer();

                transfer.Timestamp = frame.RawFrame.Timestamp;
                transfer.Channel = IolinkTransfer.ChannelType.DIRECT_PARAMETER;
                transfer.OperateState = frame.OperateState;
                transfer.Success = true;

                transfer.StartFrameId = frame.Id;
                transfer.StartFrame = frame;
                transfer.EndFrameId = frame.Id;

                // direct parameter page 1 or 2
                if (frame.Address <= 15)
                {
                    transfer.Index = 0;
                }
                else
                {
                    transfer.Index = 1;
                }
                transfer.Subindex = (frame.Address & 0x0F) + 1;

                switch (frame.AccessType)
                {
                    case AccessType.ACCESS_READ:
                        transfer.Type = IolinkTransfer.TransferType.READ_SUBINDEX;
                        break;
                    case AccessType.ACCESS_WRITE:
                        transfer.Type = IolinkTransfer.TransferType.WRITE_SUBINDEX;
                        break;
                }

                // Exactly one byte is copied from OnRequestData for both read and write access.
                transfer.Payload = new byte[1];
                Array.Copy(frame.OnRequestData, transfer.Payload, 1);
                transfer.PayloadLength = 1;

                transfer.IsWakeupAttempt = frame.IsWakeupAttempt;
                transfer.IsFallback = frame.IsFallbackCmd;
            }
            return transfer;
        }

        /// <summary>
        /// Wraps a decoded event as a transfer. Events are always marked successful and carry no
        /// payload, and a null event returns null.
        /// </summary>
        public IolinkTransfer ParseEvent(IolinkEvent ev)
        {
            IolinkTransfer transfer = null;

            if (ev != null)
            {
                transfer = new IolinkTransfer();

                transfer.Event = ev;
                transfer.Timestamp = ev.StartFrame.RawFrame.Timestamp;
                transfer.Channel = IolinkTransfer.ChannelType.EVENT;
                transfer.OperateState = ev.OperateState;
                transfer.Success = true;

                transfer.StartFrameId = ev.StartFrameId;
                transfer.StartFrame = ev.StartFrame;
                transfer.EndFrameId = ev.EndFrameId;

                // events have no index
                transfer.Index = -1;
                transfer.Subindex = -1;

                // A confirmation takes precedence: its mode is not looked at.
                if (ev.IsConfirmation == true)
                {
                    transfer.Type = IolinkTransfer.TransferType.EVENT_CONFIRM;
                }
                else
                {
                    switch (ev.Mode)
                    {
                        case EventMode.RESERVED:
                            transfer.Type = IolinkTransfer.TransferType.RESERVED;
                            break;
                        case EventMode.SINGLE_SHOT:
                            transfer.Type = IolinkTransfer.TransferType.SINGLESHOT;
                            break;
                        case EventMode.EVENT_DISAPPEARS:
                            transfer.Type = IolinkTransfer.TransferType.EVENT_DISAPPEARS;
                            break;
                        case EventMode.EVENT_APPEARS:
                            transfer.Type = IolinkTransfer.TransferType.EVENT_APPEARS;
                            break;
                    }
                }

                transfer.Payload = new byte[0];
                transfer.PayloadLength = 0;

                transfer.IsWakeupAttempt = false;
                transfer.IsFallback = false;
            }
            return transfer;
        }

        /// <summary>
        /// States of the ISDU request/response pairing used by ParseIsdu.
        /// </summary>
        private enum parserState
        {
            IDLE,
            REQUESTED,
        }
    }
}
