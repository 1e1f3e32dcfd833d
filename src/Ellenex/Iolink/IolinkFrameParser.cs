/*
 * Decodes raw IO-Link message bytes into Frame objects with a byte-driven state machine.
 * ParseRawFrame resets the machine, feeds one raw frame through ParseByte and copies the raw data
 * onto the result, substituting a Frame flagged with ParsingError when nothing was decoded.
 * ParseByte walks from the control byte (FC) and the check/type byte (CKT) through process data
 * out, on-request data, process data in and the device checksum byte (CKS). The lengths of these
 * parts are chosen from the M-sequence type, the current OperateState and the settings copied in
 * by SetSettings. The operate state is read at each CKT byte, so a change applies from the next
 * frame. calcChecksum recomputes the 6-bit master and device checksums so that Frame can compare
 * them with the received ones.
 */
using System;
using System.ComponentModel;

namespace Ellenex.Iolink
{
	/// <summary>
	/// Class IolinkFrameParser.
	/// </summary>
	public class IolinkFrameParser : INotifyPropertyChanged
	{
		#region Enums
		/// <summary>
		/// These are the stages of one frame in byte order; after CKS the machine returns to FC.
		/// </summary>
		enum ParseState
		{
			FC,
			CKT,
			PD_OUT,
			OD_WRITE,
			OD_READ,
			PD_IN,
			CKS
		}
		#endregion

		#region Events
		/// <summary>
		/// Occurs when property changed.
		/// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

		#region fields
		/// <summary>
		/// The frame being filled is replaced by a new Frame at each FC byte, so a returned frame
		/// is not touched by later parsing.
		/// </summary>
		Frame currentFrame;

		/// <summary>
		/// These are write positions into currentFrame's process data buffers, on-request buffer
		/// and RawBytes; rawDataPtr is reset at FC and the others at CKT.
		/// </summary>
		uint pdInPtr;
		uint pdOutPtr;
		uint odPtr;
		uint rawDataPtr;

		/// operate state is set by application based on monitoring the master's commands.
		OperateState operateState = OperateState.STARTUP;
		/// <summary>
		/// Setting this raises PropertyChanged with the name OperateState; the value is read at
		/// each CKT byte to pick the data lengths.
		/// </summary>
		public Iolink.OperateState OperateState
		{
			get
			{
				return operateState;
			}
			set
			{
				operateState = value;
				NotifyPropertyChanged();
			}
		}

		ParseState parseState = ParseState.FC;

		// process data length is only known after reading the first frame after the startup frame.
		int pdInLenCurrent;
		int pdOutLenCurrent;
		int odLenCurrent;
		/// <summary>
		/// This is a private copy filled by SetSettings; until then it holds whatever a new
		/// IolinkFrameParserSettings starts with.
		/// </summary>
		IolinkFrameParserSettings _settings = new IolinkFrameParserSettings();

		#endregion


		/// <summary>
		/// Initializes a new instance of the <see cref="IolinkFrameParser"/> class.
		/// </summary>
		public IolinkFrameParser()
		{
			// The parser starts in OPERATE, overriding the STARTUP field initializer, and raises
			// PropertyChanged once.
			OperateState = OperateState.OPERATE;
			RestartParsing();
		}

		/// <summary>
		/// Restarts the parsing.
		/// </summary>
		public void RestartParsing()
		{
			// Only the positions and the state are reset; the current lengths and currentFrame are
			// kept.
			pdInPtr = 0;
			pdOutPtr = 0 ;
			odPtr = 0;
			rawDataPtr = 0;

			parseState = ParseState.FC;
		}


		/// <summary>
		/// Parses the raw frame.
		/// </summary>
		/// <returns>The raw frame.</returns>
		/// <param name="rawFrame">Raw frame.</param>
		public Frame ParseRawFrame(IolinkRawFrame rawFrame)
		{
			// Parsing always starts from a fresh state, so a raw frame that ended mid-message does
			// not run into the next one.
			Frame frame = parseFrameBytes(rawFrame.RawData, 0, rawFrame.RawData.Length);

			if (frame == null)
			{
				// A parsing error occurred, return error frame to prevent null pointer.
				frame = new Frame();
				frame.ParsingError = true;
			}

			// RawBytes is replaced by an exact-size copy, and RawDataLen by the whole input
			// length, including any bytes after CKS that were skipped; Frame treats a RawDataLen
			// of 2 or less as a failed device checksum.
			frame.RawBytes = new byte[rawFrame.RawData.Length];
			frame.RawDataLen = (uint)rawFrame.RawData.Length;
			Array.Copy(rawFrame.RawData, frame.RawBytes, rawFrame.RawData.Length);
			frame.RawFrame = rawFrame;

			return frame;
		}

		/// <summary>
		/// Sets the settings.
		/// </summary>
		/// <param name="settings">Settings.</param>
		public void SetSettings(IolinkFrameParserSettings settings)
		{
			// The values are copied one by one, so later changes to the passed object do not reach
			// the parser; the new values apply from the next CKT byte.
			_settings.ODLenOperate = settings.ODLenOperate;
			_settings.ODLenPreOperate = settings.ODLenPreOperate;
			_settings.PDInLenOperate = settings.PDInLenOperate;
			_settings.PDOutLenOperate = settings.PDOutLenOperate;
		}

		/// <summary>
		/// Parses the frame bytes.
		/// </summary>
		/// <returns>The frame bytes.</returns>
		/// <param name="bytes">Bytes.</param>
		/// <param name="startIndex">Start index.</param>
		/// <param name="nrOfBytes">Nr of bytes.</param>
		private Frame parseFrameBytes(byte[] bytes, int startIndex, int nrOfBytes)
		{
			Frame frame = null;

			RestartParsing();
			// No frame of an earlier call is handed out again when this one holds no bytes.
			currentFrame = null;

			// Bytes after the first completed frame are skipped; if no frame completes, the partly
			// filled frame is returned instead, or null when no byte was read.
			for (int i = startIndex; i < startIndex + nrOfBytes; i++)
			{
				if (frame == null)
				{
					frame = ParseByte(bytes[i]);
				}
				else
				{
					// frame is already parsed.
				}
			}

			if (frame == null)
			{
				frame = currentFrame;
			}

			return frame;
		}

		/// <summary>
		/// Parses next byte of currently added frame.
		/// </summary>
		/// <returns>The byte.</returns>
		/// <param name="b">The byte to parse.</param>
		public Frame ParseByte(byte b)
		{
			bool frameParsed = false;

			switch (parseState)
			{
			    // An FC byte: bit 7 gives read or write, bits 5-6 give the channel and bits 0-4
			    // give the address; for example, 0xC3 is a read on DIAGNOSIS at address 3.
			    case ParseState.FC:
				    // new frame to parse.
				    currentFrame = new Frame();
				    rawDataPtr = 0;
				    currentFrame.RawBytes[rawDataPtr++] = b;
				    if ((b & 0x80) != 0)
				    {
					    currentFrame.AccessType = Iolink.AccessType.ACCESS_READ;
				    }
				    else
				    {
					    currentFrame.AccessType = Iolink.AccessType.ACCESS_WRITE;
				    }

				    switch ((b & 0x60) >> 5)
				    {
					    case 0:
						    currentFrame.ComChannel = ComChannel.PROCESS;
						    break;
					    case 1:
						    currentFrame.ComChannel = ComChannel.PAGE;
						    break;
					    case 2:
						    currentFrame.ComChannel = ComChannel.DIAGNOSIS;
						    break;
					    case 3:
						    currentFrame.ComChannel = ComChannel.ISDU;
						    break;
					    default:
						    currentFrame.ComChannel = ComChannel.ILLEGAL;
						    break;
				    }
								
				    currentFrame.Address = b & 0x1F;
				    parseState = ParseState.CKT;
				    break;

			    // A CKT byte: bits 6-7 give the M-sequence type and bits 0-5 give the received
			    // master checksum.
			    case ParseState.CKT:
				    currentFrame.RawBytes[rawDataPtr++] = b;
				    switch ((b & 0xC0) >> 6)
				    {
					    case 0:
						    currentFrame.MSequenceType = MSequenceType.TYPE_0;
						    break;
					    case 1:
						    currentFrame.MSequenceType = MSequenceType.TYPE_1;
						    break;
					    case 2:
						    currentFrame.MSequenceType = MSequenceType.TYPE_2;
						    break;
					    default:
						    currentFrame.MSequenceType = MSequenceType.TYPE_RESERVED;
						    break;
				    }

				    currentFrame.MasterChecksum = b & 0x3fu;
				    pdOutPtr = 0;
				    odPtr = 0;
				    pdInPtr = 0;

				    // only handle acyclic interface.
				    if (currentFrame.MSequenceType == MSequenceType.TYPE_0)
				    {
					    // TYPE_0 carries one on-request byte and no process data.
					    pdOutLenCurrent = 0;
					    pdInLenCurrent = 0;
					    odLenCurrent = 1;
				    }
				    else if (currentFrame.MSequenceType == MSequenceType.TYPE_1)
				    {
					    // In STARTUP, and in states not listed here, the lengths stay as the
					    // previous frame left them.
					    if (operateState == OperateState.STARTUP)
					    {
						    //not used.
					    }
					    else if (operateState == OperateState.PRE_OPERATE)
					    {
						    odLenCurrent = _settings.ODLenPreOperate;
						    pdOutLenCurrent = 0;
						    pdInLenCurrent = 0;
					    }
					    else if (operateState == OperateState.OPERATE)
					    {
						    odLenCurrent = _settings.ODLenOperate;
						    pdOutLenCurrent = _settings.PDOutLenOperate;
						    pdInLenCurrent = _settings.PDInLenOperate;
					    }
					    else
					    {
						    // not used.
					    }
				    }
				    else if (currentFrame.MSequenceType == MSequenceType.TYPE_2)
				    {
					    // TYPE_2 takes the operate lengths in OPERATE and FALLBACK; in other
					    // states the previous lengths remain.
					    if (operateState == OperateState.OPERATE || operateState == OperateState.FALLBACK)
					    {
						    odLenCurrent = _settings.ODLenOperate;
						    pdOutLenCurrent = _settings.PDOutLenOperate;
						    pdInLenCurrent = _settings.PDInLenOperate;
					    }
					    else
					    {
						    // not used.
					    }
				    }
				    else
				    {
					    // not used.
				    }

				    // The master part is PD out followed by on-request data. For reads, the master
				    // checksum is computed once FC, CKT and PD out are in; for writes, it is
				    // computed only after the on-request bytes.
				    if (pdOutLenCurrent > 0)
				    {
					    parseState = ParseState.PD_OUT;
				    }
				    else if (odLenCurrent > 0)
				    {
					    if (currentFrame.AccessType == AccessType.ACCESS_READ)
					    {
                            // Here rawDataPtr is 2, so the checksum covers only FC and CKT.
                            currentFrame.MasterChecksumCalculated = calcChecksum(currentFrame.RawBytes, 0, rawDataPtr, true);

						    parseState = ParseState.OD_READ;
					    }
					    else
					    {
						    parseState = ParseState.OD_WRITE;
					    }
				    }
				    else
				    {
					    // only process data
					    if (pdInLenCurrent > 0)
					    {
						    parseState = ParseState.PD_IN;
					    }
				    }
					
				    break;

			    case ParseState.OD_READ:
				    // This stage checks both buffers; on overflow the frame is returned at once
				    // with ParsingError set and the machine reset to FC.
				    if (rawDataPtr < currentFrame.RawBytes.Length)
				    {
					    currentFrame.RawBytes[rawDataPtr++] = b;
				    }
				    else
				    {
					    currentFrame.ParsingError = true;
					    frameParsed = true;
					    RestartParsing();
					    break;
				    }
					
				    if (odPtr < currentFrame.OnRequestData.Length)
				    {
					    currentFrame.OnRequestData[odPtr] = b;
				    }
				    else
				    {
					    currentFrame.ParsingError = true;
					    frameParsed = true;
					    RestartParsing();
					    break;
				    }

				    odPtr++;

				    // For example, a TYPE_0 read has odLenCurrent 1, so one byte finishes this
				    // stage and CKS follows because there is no PD in.
				    if (odPtr >= odLenCurrent)
				    {
					    currentFrame.OnRequestDataLen = (uint)odLenCurrent;
					    if (pdInLenCurrent > 0)
					    {
						    parseState = ParseState.PD_IN;
					    }
					    else
					    {
						    parseState = ParseState.CKS;
					    }
				    }
				    break;

			    case ParseState.OD_WRITE:
				    currentFrame.RawBytes[rawDataPtr++] = b;
				    currentFrame.OnRequestData[odPtr] = b;
				    odPtr++;
				    if (odPtr >= odLenCurrent)
				    {
					    currentFrame.OnRequestDataLen  = (uint)odLenCurrent;
                        // Write frames include the on-request bytes in the master checksum, since
                        // the master sends them.
                        currentFrame.MasterChecksumCalculated = calcChecksum(currentFrame.RawBytes, 0, rawDataPtr, true);

					    if (pdInLenCurrent > 0)
					    {
						    parseState = ParseState.PD_IN;
					    }
					    else
					    {
						    parseState = ParseState.CKS;
					    }
				    }
				    break;

			    case ParseState.PD_OUT:
				    currentFrame.RawBytes[rawDataPtr++] = b;
				    currentFrame.ProcessDataOut[pdOutPtr] = b;
				    pdOutPtr++;
				    if (pdOutPtr >= pdOutLenCurrent)
				    {
						currentFrame.ProcessDataOutLen = (uint)pdOutLenCurrent;

					    // After the last PD out byte, the access bit from FC decides whether the
					    // on-request data is read or written.
					    if (currentFrame.AccessType == AccessType.ACCESS_READ)
					    {
                            currentFrame.MasterChecksumCalculated = calcChecksum(currentFrame.RawBytes, 0, rawDataPtr, true);

						    parseState = ParseState.OD_READ;
					    }
					    else
					    {
						    parseState = ParseState.OD_WRITE;
					    }
				    }
				    break;

			    case ParseState.PD_IN:
				    // Device process data follows the on-request data and comes before CKS.
				    currentFrame.RawBytes[rawDataPtr++] = b;
				    currentFrame.ProcessDataIn[pdInPtr] = b;
				    pdInPtr++;
				    if (pdInPtr >= pdInLenCurrent)
				    {
					    currentFrame.ProcessDataInLen = (uint)pdInLenCurrent;
					    parseState = ParseState.CKS;
				    }
				    break;

			    case ParseState.CKS:
				    // A CKS byte ends the frame: bits 0-5 hold the received device checksum, bit 7
				    // the event flag and bit 6 the PD-invalid flag.
				    currentFrame.RawBytes[rawDataPtr++] = b;
				    currentFrame.DeviceChecksum = b & 0x3Fu;

					// The device part starts after FC, CKT and PD out, plus the on-request bytes
					// when the master wrote them; for example, a TYPE_0 read gives start 2 and len
					// 4-2 = 2 (one on-request byte and CKS).
					uint length = 0;
					length += 2;
					length += (uint)pdOutLenCurrent;

					if (currentFrame.AccessType == AccessType.ACCESS_WRITE)
					{
						length += (uint)odLenCurrent;
					}

					currentFrame.DeviceChecksumCalculated = calcChecksum(currentFrame.RawBytes, length, rawDataPtr - length, false);

					// this assumes only 1-8 Speed...
				    if ((b & 0x80) >> 7 != 0)
				    {
					    currentFrame.EventFlag = EventFlag.SET;
				    }
				    else
				    {
					    currentFrame.EventFlag = EventFlag.NONE;
				    }

				    if ((b & 0x40) >> 6 != 0)
				    {
					    currentFrame.PDValid = PDValid.INVALID;
				    }
				    else
				    {
					    currentFrame.PDValid = PDValid.VALID;
				    }
				    currentFrame.RawDataLen = rawDataPtr;

				    frameParsed = true;

				    // The state goes back to FC so the next byte starts a new frame.
				    parseState = ParseState.FC;
				    break;

			    default:
				    break;
			}

			// Returns null until a frame completes; an OD_READ overflow also returns the frame,
			// flagged with ParsingError.
			if (frameParsed)
			{
				return currentFrame;
			}
			return null;

		}


        /// <summary>
        /// Calculates the checksum of a IOLink message.
        /// </summary>
        /// <returns>The checksum.</returns>
        /// <param name="bytes">Bytes.</param>
        /// <param name="start">Start.</param>
        /// <param name="len">Length.</param>
        /// <param name="master">If set to <c>true</c> master.</param>
        private uint calcChecksum(byte[] bytes, uint start, uint len, bool master)
		{
			// Returns 0 when the last index, start+len-1, lies past the end of bytes.
			if ((long)(start - 1ul + len) >= bytes.Length)
			{
                return 0;
			}

            byte ckt;

			// The CKT byte (master, at index start+1) or the CKS byte (device, at the last index)
			// enters only with its top two bits, so the received 6-bit checksum in it counts as
			// zero.
			if (master)
			{
				ckt = (byte)(bytes[start + 1] & 0xC0);
			}
			else
			{
				ckt = (byte)(bytes[start + len - 1] & 0xC0);
			}

            // The XOR starts from the seed 0x52 and takes in every other byte of the range.
            byte cs = 0x52;

            if (master)
            {
                for (uint i = start; i < start + len; i++)
                {
                    if (i != start + 1)
                    {
                        cs ^= bytes[i];
                    }
                }
            }
            else
            {
                for (uint i = start; i < start + len - 1; i++)
                {
                    cs ^= bytes[i];
                }
            }
            cs ^= ckt;

            // Folds the 8-bit XOR into 6 bits: bits 0-3 are XORs of the bit pairs (0,1), (2,3),
            // (4,5) and (6,7), bit 4 is the XOR of the even bits and bit 5 the XOR of the odd
            // bits; for example, cs 0x01 gives 0x11.
            byte result = 0;

            // Bit 0
            result += (byte)((cs & 0x01) ^ ((cs & 0x02) >> 1));

            // Bit 1
            result += (byte)((((cs & 0x04) >> 2) ^ ((cs & 0x08) >> 3)) << 1);

            // Bit 2
            result += (byte)((((cs & 0x10) >> 4) ^ ((cs & 0x20) >> 5)) << 2);

            // Bit 3
            result += (byte)((((cs & 0x40) >> 6) ^ ((cs & 0x80) >> 7)) << 3);

            // Bit 4
            result += (byte)((((cs & 0x01) ^ ((cs & 0x04) >> 2) ^ ((cs & 0x10) >> 4) ^ ((cs & 0x40) >> 6))) << 4);

            // Bit 5
            result += (byte)((((cs & 0x02) >> 1) ^ ((cs & 0x08) >> 3) ^ ((cs & 0x20) >> 5) ^ ((cs & 0x80) >> 7)) << 5);

            return result;

		}


        /// <summary>
        /// CallerMemberName fills in the calling member's name, so the OperateState setter raises
        /// the event with "OperateState".
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
	}
}
