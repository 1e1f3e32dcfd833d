/*
 * Turns the on-request bytes of a sequence of frames into ISDU records, one byte at a time, with a
 * state machine. Its state, the partly built Isdu and the buffer positions survive between calls
 * to parseFrame, so one ISDU may span several frames, and frames must be passed in order. The
 * first byte's upper nibble picks the service and so the path through index, subindex, error-code,
 * data and check bytes. Its lower nibble gives the length, or 1 to read the length from the next
 * byte. Frames that are not ISDU transfers leave the state untouched, and RestartParsing discards
 * any partial ISDU.
 */
using System;
using System.Linq;
using Ellenex.Iolink;

namespace Ellenex.Iolink
{
    public class IolinkIsduParser
    {
        /// <summary>
        /// Which part of the ISDU the next ISDU-transfer byte is expected to be; kept across
        /// parseFrame calls.
        /// </summary>
        private parserState state;
        /// <summary>
        /// Count of non-payload bytes in the current ISDU, starting at 2 and growing by one for
        /// each extended-length, index, subindex and error-code byte; DATA uses it to know where
        /// the payload ends.
        /// </summary>
        private int overheadLen;
        private int payloadDataPtr;
        /// <summary>
        /// Next write position in RawData, which holds every byte of the ISDU including header and
        /// check byte, unlike PayloadData.
        /// </summary>
        private int rawDataPtr;
        private Isdu currentIsdu;

        public IolinkIsduParser()
        {
            state = parserState.IDLE;
            payloadDataPtr = 0;
            rawDataPtr = 0;
            overheadLen = 0;
            currentIsdu = null;
        }

        /// <summary>
        /// Puts the parser back in the constructor's starting state, so the next ISDU-transfer byte
        /// is read as a new service byte.
        /// </summary>
        public void RestartParsing()
        {
            state = parserState.IDLE;
            payloadDataPtr = 0;
            rawDataPtr = 0;
            overheadLen = 0;
            currentIsdu = null;
        }

        private enum parserState
        {
            IDLE,
            ISERVICE,
            EXT_LEN,
            INDEX_FIRST_BYTE,
            INDEX_SECOND_BYTE,
            SUBINDEX,
            DATA,
            CHKPDU,
            ERROR_CODE_FIRST_BYTE,
            ERROR_CODE_SECOND_BYTE,
            WAIT_FOR_END_OF_FRAME
        }

        /// <summary>
        /// Feeds every on-request byte of one frame through the state machine and returns the Isdu
        /// completed in this frame, with EndFrameId set to this frame, or null if none completed. A
        /// frame yields at most one ISDU, because every completion either happens on the last byte
        /// or moves to WAIT_FOR_END_OF_FRAME, which skips the rest of the frame.
        /// </summary>
        public Isdu parseFrame(Frame frame)
        {
            bool isduComplete = false;

            for (int i = 0; i < frame.OnRequestDataLen; i++)
            {

                byte data = frame.OnRequestData[i];
                bool isFirstByte = (i == 0);
                bool isLastByte = (i == frame.OnRequestDataLen - 1);

                if (frame.IsIsduTransfer)
                {
                    // A frame with Address 0x10 restarts the state machine at its first byte,
                    // dropping any ISDU still being built.
                    if ((frame.Address == 0x10) && (isFirstByte == true))
                    {
                        state = parserState.IDLE;
                    }
                    switch (state)
                    {
                        case parserState.IDLE:
                            currentIsdu = new Isdu();
                            currentIsdu.StartFrameId = frame.Id;
                            currentIsdu.StartFrame = frame;

                            payloadDataPtr = 0;
                            rawDataPtr = 0;
                            overheadLen = 2; // ISERVICE + CHKPDU
                            currentIsdu.RawData[rawDataPtr++] = data;
                            currentIsdu.OperateState = frame.OperateState;
                            // 0x00 and 0x01 are whole ISDUs of one byte with no check byte, so
                            // they complete at once.
                            if (data == 0x00)
                            {
                                // No service
                                currentIsdu.Type = Isdu.IsduType.IDLE;
                                currentIsdu.IService = Isdu.Iservice.NO_SERVICE;
                                isduComplete = true;
                                if (isLastByte==true)
                                {
                                    state = parserState.IDLE;
                                } else
                                {
                                    state = parserState.WAIT_FOR_END_OF_FRAME;
                                }
                                
                            }
                            else if (data == 0x01)
                            {
                                //Busy
                                currentIsdu.Type = Isdu.IsduType.BUSY;
                                currentIsdu.IService = Isdu.Iservice.NO_SERVICE;
                                isduComplete = true;
                                if (isLastByte == true)
                                {
                                    state = parserState.IDLE;
                                }
                                else
                                {
                                    state = parserState.WAIT_FOR_END_OF_FRAME;
                                }
                            } else
                            {
                                // Any other value splits into service and length; for example 0x93
                                // gives READ_REQUEST_INDEX8 with length 3. Service codes without
                                // an Iservice member become RESERVED and are typed as responses.
                                byte isduLengthNibble = (byte)(data & 0x0F);
                                currentIsdu.IService = Isdu.GetIServiceFromValue(data >> 4);
                                currentIsdu.Type = Isdu.GetIsduType(currentIsdu.IService);
                                if (isduLengthNibble == 0x01)
                                {
                                    state = parserState.EXT_LEN;
                                }
                                else
                                {
                                    currentIsdu.IsduLength = isduLengthNibble;
                                    // Positive responses carry no index: a read response goes
                                    // straight to its data, a write response straight to its check
                                    // byte, and negative responses to the two error-code bytes.
                                    switch(currentIsdu.IService)
                                    {
                                        case Isdu.Iservice.READ_RESPONSE_POS:
                                            state = parserState.DATA;
                                            break;
                                        case Isdu.Iservice.WRITE_RESPONSE_POS:
                                            state = parserState.CHKPDU;
                                            break;
                                        case Isdu.Iservice.READ_RESPONSE_NEG:
                                        case Isdu.Iservice.WRITE_RESPONSE_NEG:
                                            state = parserState.ERROR_CODE_FIRST_BYTE;
                                            break;
                                        default:
                                            state = parserState.INDEX_FIRST_BYTE;
                                            break;
                                    }
                                }
                                
                            }                           
                            break;

                        // The error code is two bytes, high byte first: 0x80 then 0x11 gives
                        // 0x8011.
                        case parserState.ERROR_CODE_FIRST_BYTE:
                            currentIsdu.ErrorCode = data;
                            currentIsdu.RawData[rawDataPtr++] = data;
                            overheadLen++;
                            state = parserState.ERROR_CODE_SECOND_BYTE;
                            break;

                        case parserState.ERROR_CODE_SECOND_BYTE:
                            currentIsdu.ErrorCode <<= 8;
                            currentIsdu.ErrorCode += data;
                            currentIsdu.RawData[rawDataPtr++] = data;
                            overheadLen++;
                            state = parserState.CHKPDU;
                            break;

                        // The extended length byte replaces the nibble as IsduLength and counts as
                        // overhead; for an extended READ_RESPONSE_POS of length 20 the overhead is
                        // 3, so 17 payload bytes are taken before the check byte.
                        case parserState.EXT_LEN:
                            currentIsdu.IsduLength = data;
                            currentIsdu.RawData[rawDataPtr++] = data;
                            overheadLen++;
                            switch (currentIsdu.IService)
                            {
                                case Isdu.Iservice.READ_RESPONSE_POS:
                                    state = parserState.DATA;
                                    break;
                                default:
                                    state = parserState.INDEX_FIRST_BYTE;
                                    break;
                            }
                            break;

                        // Index8 services have only this index byte, so a read goes to its check
                        // byte and a write to its data; index16 services take this as the high
                        // byte.
                        case parserState.INDEX_FIRST_BYTE:
                            currentIsdu.RawData[rawDataPtr++] = data;
                            overheadLen++;
                            switch (currentIsdu.IService)
                            {
                                case Isdu.Iservice.READ_REQUEST_INDEX8:
                                    currentIsdu.Index = data;
                                    state = parserState.CHKPDU;
                                    break;
                                case Isdu.Iservice.WRITE_REQUEST_INDEX8:
                                    currentIsdu.Index = data;
                                    state = parserState.DATA;
                                    break;
                                case Isdu.Iservice.WRITE_REQUEST_INDEX8_SUBINDEX:
                                case Isdu.Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                                    currentIsdu.Index = data;
                                    state = parserState.SUBINDEX;
                                    break;
                                case Isdu.Iservice.WRITE_REQUEST_INDEX16_SUBINDEX:
                                case Isdu.Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                                    currentIsdu.Index = data;
                                    state = parserState.INDEX_SECOND_BYTE;
                                    break;
                            }
                            break;

                        // The second index byte is the low byte: 0x12 then 0x34 gives Index
                        // 0x1234.
                        case parserState.INDEX_SECOND_BYTE:
                            currentIsdu.RawData[rawDataPtr++] = data;
                            overheadLen++;
                            currentIsdu.Index <<= 8;
                            currentIsdu.Index += data;
                            state = parserState.SUBINDEX;
                            break;

                        // Read requests end with the subindex, while write requests continue with
                        // their data.
                        case parserState.SUBINDEX:
                            currentIsdu.RawData[rawDataPtr++] = data;
                            overheadLen++;
                            currentIsdu.Subindex = data;
                            switch (currentIsdu.IService)
                            {                                
                                case Isdu.Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                                case Isdu.Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                                    state = parserState.CHKPDU;
                                    break;
                                default:
                                    state = parserState.DATA;
                                    break;
                            }
                            break;

                        // Each data byte goes to both RawData and PayloadData, and the last one is
                        // where payloadDataPtr equals IsduLength - overheadLen - 1. For example, a
                        // write index8 of length 5 has overhead 3, so payload positions 0 and 1
                        // are taken, PayloadLength becomes 2 and the fifth byte is the check byte.
                        // Once DATA is entered, at least one byte is taken as payload.
                        case parserState.DATA:

                            // If either buffer is already full, the byte is not stored and the
                            // state returns to IDLE, so the next byte is read as a service byte.
                            if((rawDataPtr < currentIsdu.RawData.Length) && (payloadDataPtr<currentIsdu.PayloadData.Length))
                            {
                                currentIsdu.RawData[rawDataPtr] = data;
                                currentIsdu.PayloadData[payloadDataPtr] = data;

                                if (payloadDataPtr < (currentIsdu.IsduLength - overheadLen-1))
                                {
                                    rawDataPtr++;
                                    payloadDataPtr++;
                                }
                                else
                                {
                                    rawDataPtr++;
                                    currentIsdu.PayloadLength = (payloadDataPtr + 1);
                                    state = parserState.CHKPDU;
                                }
                            } else
                            {
                                state = parserState.IDLE;
                            }                            
                            break;

                        case parserState.CHKPDU:
                            // The check byte is kept in RawData and in Chkpdu, while
                            // ChkpduCalculated is the XOR over the first IsduLength - 1 raw bytes,
                            // which are the bytes before it when the declared length matches the
                            // bytes received.
                            if(rawDataPtr < currentIsdu.RawData.Length)
                            {
                                currentIsdu.RawData[rawDataPtr++] = data;
                                currentIsdu.Chkpdu = data;
                                currentIsdu.ChkpduCalculated = calcChecksum(currentIsdu.RawData, currentIsdu.IsduLength);
                                isduComplete = true;
                                if (isLastByte == true)
                                {
                                    state = parserState.IDLE;
                                } else
                                {
                                    state = parserState.WAIT_FOR_END_OF_FRAME;
                                }
                            } else
                            {
                                state = parserState.IDLE;
                            }                            
                            break;

                        // Skips the remaining bytes of the frame after a completed ISDU so they
                        // are not read as a new service byte; the next frame starts in IDLE.
                        case parserState.WAIT_FOR_END_OF_FRAME:
                            if (isLastByte == true)
                            {
                                state = parserState.IDLE;
                            }
                            break;
                    }
                }
            }           

            // currentIsdu still refers to the returned object until the next IDLE-state byte
            // creates a new one.
            if(isduComplete == true)
            {
                currentIsdu.EndFrameId = frame.Id;
                return currentIsdu;
            }
            return null;
        }
       

        /// <summary>
        /// XORs the first len - 1 bytes, leaving out the final position where the check byte sits,
        /// and returns 0 when len is 0 or larger than the buffer. For bytes 0x93 and 0x10 followed
        /// by a check byte, len 3 gives 0x93 ^ 0x10 = 0x83.
        /// </summary>
        byte calcChecksum(byte[] bytes, int len)
        {
            byte checksum = 0;
            if((len > 0) && (len <= bytes.Length))
            {
                for (int i = 0; i < len - 1; i++)
                {
                    checksum ^= bytes[i];
                }
            }

            return checksum;
        }
    }
}
