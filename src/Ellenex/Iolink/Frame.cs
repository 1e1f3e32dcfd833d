namespace Ellenex.Iolink
{
 	/// <summary>
 	/// Buffers are sized for the largest frame: 32 bytes each way of process data, 32 on-request
 	/// bytes and 3 overhead bytes, 99 in total.
 	/// </summary>
 	public class Frame
	{
		public const int PROCESS_DATA_LENGTH_MAX = 32;
		public const int ON_REQUEST_DATA_LENGTH_MAX = 32;
		public const int FRAME_OVERHEAD_LENGTH = 3;
		
		public Frame()
		{
			ProcessDataIn = new byte[PROCESS_DATA_LENGTH_MAX];
			ProcessDataOut = new byte[PROCESS_DATA_LENGTH_MAX];
			RawBytes = new byte[PROCESS_DATA_LENGTH_MAX * 2 + ON_REQUEST_DATA_LENGTH_MAX + FRAME_OVERHEAD_LENGTH];
            OnRequestData = new byte[Frame.ON_REQUEST_DATA_LENGTH_MAX];
			ParsingError = false;
		}

		public EventFlag EventFlag;
		public PDValid PDValid;
		public uint RawDataLen;


		/// <summary>
		/// Gets a value indicating whether this instance is a wakeup attempt.
		/// </summary>
		/// <value><c>true</c> if this instance is a wakeup attempt; otherwise, <c>false</c>.</value>
		public bool IsWakeupAttempt
		{
			get
			{
				// Throws if RawFrame is null; the parser sets it in ParseRawFrame but frames built
				// directly do not have it.
				if (RawFrame.IsWakeupFrame)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}


		/// <summary>
		/// Gets a value indicating whether the last wakeup attempt was successful.
		/// </summary>
		/// <value><c>true</c> if this instance is wakeup with success; otherwise, <c>false</c>.</value>
		public bool IsWakeupWithSuccess
		{
			get
			{
				bool retVal = false;
				if (IsWakeupAttempt)
				{
					// A wake-up counts as successful only when both the master and device
					// checksums match.
					if (IsMasterChecksumCorrect && IsDeviceChecksumCorrect)
					{
						retVal = true;
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// Gets a value indicating the last wakeup attempt was not successful.<see cref="Ellenex.Iolink.Frame"/>
		/// </summary>
		/// <value><c>true</c> if this instance is wakeup without success; otherwise, <c>false</c>.</value>
		public bool IsWakeupWithoutSuccess
		{
			get
			{
				return (IsWakeupAttempt && !IsWakeupWithSuccess);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is master checksum correct.
		/// </summary>
		/// <value><c>true</c> if this instance is master checksum correct; otherwise, <c>false</c>.</value>
		public bool IsMasterChecksumCorrect
		{
			get
			{
				return (MasterChecksum == MasterChecksumCalculated);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is device checksum correct.
		/// </summary>
		/// <value><c>true</c> if this instance is device checksum correct; otherwise, <c>false</c>.</value>
		public bool IsDeviceChecksumCorrect
		{
			get
			{
				// With two bytes or fewer there is no device reply, so the device checksum is
				// reported as wrong.
				if (RawDataLen <= 2)
				{
					return false;
				}
				else
				{
					return (DeviceChecksum == DeviceChecksumCalculated);
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is an operate command.
		/// </summary>
		/// <value><c>true</c> if this instance is an operate command; otherwise, <c>false</c>.</value>
		public bool IsOperateCmd
		{
			get
			{
				// Mode commands are page writes to address 0; the first on-request byte tells them
				// apart (0x99, 0x9A, 0x5A).
				if (this.AccessType == AccessType.ACCESS_WRITE
                    && this.ComChannel == ComChannel.PAGE 
                    && this.Address == 0 
                    && this.OnRequestData[0] == 0x99)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a pre -operate command.
		/// </summary>
		/// <value><c>true</c> if this instance is a pre -operate command; otherwise, <c>false</c>.</value>
		public bool IsPreOperateCmd
		{
			get
			{
                if (this.AccessType == AccessType.ACCESS_WRITE
                    && this.ComChannel == ComChannel.PAGE
                    && this.Address == 0
                    && this.OnRequestData[0] == 0x9A)
                {
                    return true;
                }

                return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a fallback command.
		/// </summary>
		/// <value><c>true</c> if this instance is a fallback command; otherwise, <c>false</c>.</value>
		public bool IsFallbackCmd
		{
			get
			{
                if (this.AccessType == AccessType.ACCESS_WRITE
                    && this.ComChannel == ComChannel.PAGE
                    && this.Address == 0
                    && this.OnRequestData[0] == 0x5A)
                {
                    return true;
                }

                return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a frame capabilities read command.
		/// </summary>
		/// <value><c>true</c> if this instance is a frame capabilities read command; otherwise, <c>false</c>.</value>
		public bool IsFrameCapabilitiesReadCommand
		{
			get
			{
				if (this.AccessType == AccessType.ACCESS_READ
                    && this.ComChannel == ComChannel.PAGE
                    && this.Address == 3)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is process data in descriptor read.
		/// </summary>
		/// <value><c>true</c> if this instance is process data in descriptor read; otherwise, <c>false</c>.</value>
		public bool IsProcessDataInDescriptorRead
		{
			get
			{
				if (this.AccessType == AccessType.ACCESS_READ
                    && this.ComChannel == ComChannel.PAGE
                    && this.Address == 5)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is process data out descriptor read.
		/// </summary>
		/// <value><c>true</c> if this instance is process data out descriptor read; otherwise, <c>false</c>.</value>
		public bool IsProcessDataOutDescriptorRead
		{
			get
			{
                if (this.AccessType == AccessType.ACCESS_READ
                    && this.ComChannel == ComChannel.PAGE
                    && this.Address == 6)
				{
					return true;
				}

				return false;
			}
		}


		/// <summary>
		/// Gets a value indicating whether this instance is a ISDU transfer.
		/// </summary>
		/// <value><c>true</c> if this instance is a ISDU transfer; otherwise, <c>false</c>.</value>
		public bool IsIsduTransfer
		{
			get
			{
				if (this.ComChannel == ComChannel.ISDU)
				{
					// Only ISDU addresses 0 to 16 and 31 count as a transfer; 17 to 30 do not.
					if (this.Address <= 16 || this.Address == 31)
					{
						return true;
					}
				}

				return false;
			}
		}



		/// <summary>
		/// Gets a value indicating whether this instance is a "relevant" frame.
		/// These frames are displayed in the gui.
		/// </summary>
		/// <value><c>true</c> if this instance is interesting frame; otherwise, <c>false</c>.</value>
		public bool IsInterestingFrame
		{
 			get
			{
				// Used to choose the frames shown in the gui: any page or diagnosis access, an
				// ISDU transfer, a set event flag or a wake-up.
				if (this.ComChannel == ComChannel.PAGE || IsIsduTransfer || this.ComChannel == ComChannel.DIAGNOSIS || this.EventFlag == EventFlag.SET || IsWakeupAttempt)
				{
					return true;
				}

				return false;
			}
		}



		#region public fields and properties
		/// <summary>
		/// The unique id of this instance.
		/// </summary>
		public int Id
		{
			get;
			set;
		}

		public AccessType AccessType
		{
			get;
			set;
		}

		public ComChannel ComChannel
		{
			get;
			set;
		}

		public int Address
		{
			get;
			set;
		}

		public MSequenceType MSequenceType
		{
			get;
			set;
		}

		public byte[] ProcessDataIn
		{
			get;
			set;
		}

		public uint ProcessDataInLen
		{
			get;
			set;
		}

        public byte[] ProcessDataOut
        {
            get;
			set;
        }

        public uint ProcessDataOutLen
		{
			get;
			set;
		}

        public byte[] OnRequestData
		{
			get;
			set;
		}

        public uint OnRequestDataLen
		{
			get;
			set;
		}

		public uint MasterChecksum
		{
			get;
			set;
		}

		public uint DeviceChecksum
		{
			get;
			set;
		}

		public uint MasterChecksumCalculated
		{
			get;
			set;
		}

		public uint DeviceChecksumCalculated
		{
			get;
			set;
		}
		public byte[] RawBytes
		{ 
			get;
			set;
		}

        public OperateState OperateState
        {
            get;
            set;
        }

		public bool ParsingError
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the iolink frame.
		/// </summary>
		/// <value>The iolink frame.</value>
		public IolinkRawFrame RawFrame
		{
			get;
			set;
		}

		#endregion

	}
}
