/*
 * Builds transfer records from two sources. ParseIsdu pairs a request Isdu with the next response
 * Isdu through a two-state machine, returning a finished transfer only when the response arrives
 * and null otherwise. Isdus must be given in the order they were parsed, since the pending request
 * is held between calls in _currentTransfer. ParseFrame keeps no state and turns each PAGE-channel
 * frame directly into a one-byte transfer.
 */
using System;

namespace Ellenex.Iolink
{
    internal class IolinkTransferParser
    {
        /// <summary>
        /// Transfer begun by the last request, filled in further by the matching response and
        /// returned then.
        /// </summary>
        private IolinkTransfer _currentTransfer;
        private parserState _parserState;

        private enum parserState
        {
            IDLE,
            REQUESTED
        }

        public IolinkTransferParser()
        {
            RestartParsing();
        }

        public void RestartParsing()
        {
            _currentTransfer = null;
            _parserState = parserState.IDLE;
        }

        /// <summary>
        /// A null isdu is ignored and leaves the state as it was. In IDLE only a REQUEST starts a
        /// transfer; responses and BUSY arriving with no pending request are dropped.
        /// </summary>
        public IolinkTransfer ParseIsdu(Isdu isdu)
        {
            bool isTransferComplete = false;

            if (isdu != null)
            {
                switch (_parserState)
                {
                    case parserState.IDLE:
                        isTransferComplete = false;
                        switch (isdu.Type)
                        {
                            case Isdu.IsduType.IDLE:
                                _currentTransfer = null;
                                _parserState = parserState.IDLE;
                                break;

                            case Isdu.IsduType.REQUEST:
                                _currentTransfer = new IolinkTransfer();
                                // The timestamp comes from the request's first frame, so it marks
                                // when the request started, not when the response arrived.
                                _currentTransfer.Timestamp = isdu.StartFrame.RawFrame.Timestamp;
                                _currentTransfer.Channel = IolinkTransfer.ChannelType.ISDU;
                                _currentTransfer.OperateState = isdu.OperateState;
                                _currentTransfer.StartFrameId = isdu.StartFrameId;
                                _currentTransfer.StartFrame = isdu.StartFrame;
                                // Type is chosen by read or write and by subindex or not, giving
                                // READ_INDEX, READ_SUBINDEX, WRITE_INDEX or WRITE_SUBINDEX;
                                // requests without a subindex record Subindex 0.
                                if (isdu.IsReadRequest == true)
                                {
                                    if (isdu.HasSubIndex == true)
                                    {
                                        _currentTransfer.Type = IolinkTransfer.TransferType.READ_SUBINDEX;
                                    } else
                                    {
                                        _currentTransfer.Type = IolinkTransfer.TransferType.READ_INDEX;
                                    }
                                } else
                                {
                                    if (isdu.HasSubIndex == true)
                                    {
                                        _currentTransfer.Type = IolinkTransfer.TransferType.WRITE_SUBINDEX;
                                    }
                                    else
                                    {
                                        _currentTransfer.Type = IolinkTransfer.TransferType.WRITE_INDEX;
                                    }
                                }
                                _currentTransfer.Index = isdu.Index;
                                if (isdu.HasSubIndex == true)
                                {
                                    _currentTransfer.Subindex = isdu.Subindex;
                                } else
                                {
                                    _currentTransfer.Subindex = 0;
                                }
                                // Only write requests carry payload at this point, while a read's
                                // payload comes from the positive read response. PayloadLength
                                // bytes are copied into a new array, so the transfer does not
                                // share the Isdu's buffer.
                                if (isdu.IsWriteRequest == true)
                                {
                                    _currentTransfer.Payload = new byte[isdu.PayloadLength];
                                    Array.Copy(isdu.PayloadData, _currentTransfer.Payload, isdu.PayloadLength);
                                    _currentTransfer.PayloadLength = isdu.PayloadLength;
                                }
                                _parserState = parserState.REQUESTED;
                                break;

                            case Isdu.IsduType.RESPONSE:
                            case Isdu.IsduType.BUSY:
                                break;
                        }
                        break;

                    // While a request is pending, a new REQUEST or an IDLE ISDU abandons it
                    // without returning anything, and that REQUEST is not itself started as a
                    // transfer; BUSY keeps waiting.
                    case parserState.REQUESTED:
                        switch (isdu.Type)
                        {
                            case Isdu.IsduType.REQUEST:
                            case Isdu.IsduType.IDLE:
                                _parserState = parserState.IDLE;
                                break;

                            case Isdu.IsduType.BUSY:
                                break;

                            // A response completes the transfer. Success is true only for
                            // READ_RESPONSE_POS and WRITE_RESPONSE_POS, so negative responses and
                            // any other service, such as RESERVED, set it false. Negative
                            // responses also carry their two-byte error code, and ErrorCode is
                            // reset to 0 otherwise.
                            case Isdu.IsduType.RESPONSE:
                                // ChecksumCorrect reflects only the response ISDU's check byte.
                                _currentTransfer.ChecksumCorrect = isdu.IsChecksumCorrect;
                                _currentTransfer.EndFrameId = isdu.EndFrameId;                                
                                if (isdu.IService == Isdu.Iservice.READ_RESPONSE_POS)
                                {
                                    _currentTransfer.Payload = new byte[isdu.PayloadLength];
                                    Array.Copy(isdu.PayloadData, _currentTransfer.Payload, isdu.PayloadLength);
                                    _currentTransfer.PayloadLength = isdu.PayloadLength;
                                }
                                if ((isdu.IService == Isdu.Iservice.READ_RESPONSE_POS) || (isdu.IService == Isdu.Iservice.WRITE_RESPONSE_POS))
                                {
                                    _currentTransfer.Success = true;
                                } else
                                {
                                    _currentTransfer.Success = false;
                                }
                                if (isdu.HasErrorCode == true)
                                {
                                    _currentTransfer.HasErrorCode = true;
                                    _currentTransfer.ErrorCode = isdu.ErrorCode;
                                } else
                                {
                                    _currentTransfer.HasErrorCode = false;
                                    _currentTransfer.ErrorCode = 0;
                                }
                                isTransferComplete = true;
                                _parserState = parserState.IDLE;
                                break;
                        }
                        break;
                  
                }
                               
            }
            // _currentTransfer stays set after being returned until a later REQUEST replaces it or
            // an IDLE ISDU clears it.
            if(isTransferComplete == true)
            {
                return _currentTransfer;
            }

            return null;
        }

        /// <summary>
        /// Converts a single PAGE-channel frame into a complete transfer, while any other channel
        /// or a null frame returns null. It shares no state with ParseIsdu.
        /// </summary>
        public IolinkTransfer ParseFrame(Frame frame)
        {
            IolinkTransfer transfer = null;
            if(frame != null)
            {
                if(frame.ComChannel == ComChannel.PAGE)
                {
                    transfer = new IolinkTransfer();
                    transfer.Timestamp = frame.RawFrame.Timestamp;
                    transfer.Channel = IolinkTransfer.ChannelType.DIRECT_PARAMETER;
                    transfer.OperateState = frame.OperateState;
                    // Page transfers are marked successful in every case, while checksum validity
                    // is reported separately in ChecksumCorrect.
                    transfer.Success = true;
                    transfer.StartFrameId = frame.Id;
                    transfer.StartFrame = frame;
                    transfer.EndFrameId = frame.Id;
                    // Addresses 0 to 15 map to Index 0 and higher ones to Index 1, with the
                    // address itself kept as Subindex; for example, Address 0x12 gives Index 1 and
                    // Subindex 18.
                    if (frame.Address <= 15)
                    {
                        transfer.Index = 0;
                    } else
                    {
                        transfer.Index = 1;
                    }
                    transfer.Subindex = frame.Address;
                    // An access type other than read or write leaves Type unset by this method.
                    switch (frame.AccessType)
                    {
                        case AccessType.ACCESS_READ:
                            transfer.Type = IolinkTransfer.TransferType.READ_SUBINDEX;
                            break;
                        case AccessType.ACCESS_WRITE:
                            transfer.Type = IolinkTransfer.TransferType.WRITE_SUBINDEX;
                            break;
                    }
                    // ChecksumCorrect is true only if both the device and the master checksums
                    // were correct.
                    if (frame.IsDeviceChecksumCorrect && frame.IsMasterChecksumCorrect)
                    {
                        transfer.ChecksumCorrect = true;
                    } else
                    {
                        transfer.ChecksumCorrect = false;
                    }
                    // Only the first on-request byte is kept as the payload, so PayloadLength is 1
                    // for every page transfer.
                    transfer.Payload = new byte[1];
                    Array.Copy(frame.OnRequestData, transfer.Payload, 1);
                    transfer.PayloadLength = 1;
                    transfer.IsWakeupAttempt = frame.IsWakeupAttempt;
                    transfer.IsFallback = frame.IsFallbackCmd;
                }
            }
           
            return transfer;
        }


    }

}
