using System;

namespace Ellenex.Iolink
{
    public class IolinkTransfer
    {
        // holds start frame pointer
        private int _startFrameId;
        /// <summary>
        /// Id is stored separately from the frame, so the two can be set independently.
        /// </summary>
        private Frame _startFrame;

        // holds end frame pointer
        private int _endFrameId;

        // Flag indicating error response
        private bool _hasErrorCode;

        // Error by slave
        private int _errorCode;


        public enum TransferType
        {
            WRITE_INDEX,
            WRITE_SUBINDEX,
            READ_INDEX,
            READ_SUBINDEX
        }

        public enum ChannelType
        {
            DIRECT_PARAMETER,
            ISDU
        }

        /// <summary>
        /// id of first frame of this transfer
        /// </summary>
        public int StartFrameId
        {
            get { return _startFrameId; }
            set { _startFrameId = value; }
        }

        /// <summary>
        /// Start frame itself
        /// </summary>
        public Frame StartFrame
        {
            get { return _startFrame; }
            set { _startFrame = value; }
        }

        /// <summary>
        /// id of last frame of this transfer
        /// </summary>
        public int EndFrameId
        {
            get { return _endFrameId; }
            set { _endFrameId = value; }
        }

        /// <summary>
        /// Indicates whether it was a read or write transfer
        /// </summary>
        public TransferType Type { get; set; }

        public bool HasErrorCode
        {
            get { return _hasErrorCode; }
            set { _hasErrorCode = value; }
        }

        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public IolinkFrameTimestamp Timestamp { get; set; }

        public bool ChecksumCorrect { get; set; }

        public bool Success { get; set; }

        public int Index { get; set; }

        public int Subindex { get; set; }

        public int PayloadLength { get; set; }

        public byte[] Payload { get; set; }

        public ChannelType Channel { get; set; }

        public OperateState OperateState { get; set; }

        /// <summary>
        /// determines whether command or parameter transfer
        /// </summary>
        public Boolean IsCommand
        {
            get
            {
                bool isCommand = false;

                // check only writetransfers
                if (Type == TransferType.WRITE_INDEX || Type == TransferType.WRITE_SUBINDEX)
                {
                    // preoperate code transfer (writes index 0/subindex 0 with code) or
                    // operate code transfer (writes index 0/subindex 0 or index 2)
                    if ((Index == 0 && Subindex == 0) ||
                        (Index == 2))
                    {
                        isCommand = true;
                    }
                    // fallback via configuration parameter: index 3, subindex 1
                    else if(Index == 3 && Subindex == 1)
                    {
                        isCommand = true;
                    }
                }

                return isCommand;
            }
        }

        public string AdditionalInfo
        {
            get
            {
                return "";
            }
        }

        public Boolean IsWakeupAttempt { get; set; }
        public Boolean IsFallback { get; set; }

        /// <summary>
        /// True for reads and writes alike, including the index 3 subindex 1 command.
        /// </summary>
        public Boolean IsDataStorage { get { return Index == 3; } }
        public Boolean IsRead { get { return Type == TransferType.READ_INDEX || Type == TransferType.READ_SUBINDEX; } }

    }
}
