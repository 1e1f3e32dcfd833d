/*
 * Holds one parsed ISDU: its service and type, index and subindex, lengths, error code and the
 * frames it started and ended in. It also keeps fixed-size buffers for the raw bytes and the
 * payload. The derived properties classify the service code, and the two static helpers turn the
 * service nibble read by IolinkIsduParser into an Iservice and an IsduType.
 */
using System;

namespace Ellenex.Iolink
{
    public class Isdu
    {
        /// <summary>
        /// Size of both byte buffers; the parser stops storing and drops the ISDU once a buffer is
        /// full.
        /// </summary>
        public const int ISDU_MAX_RAW_LENGTH = 238;
        public enum IsduType
        {
            REQUEST,
            RESPONSE,
            BUSY,
            IDLE
        }
        /// <summary>
        /// Values are the 4-bit codes from the upper nibble of the first ISDU byte; 0x6, 0x7, 0x8
        /// and 0xF have no member and map to RESERVED.
        /// </summary>
        public enum Iservice
        {
            NO_SERVICE = 0x00,
            WRITE_REQUEST_INDEX8 = 0x01,
            WRITE_REQUEST_INDEX8_SUBINDEX = 0x02,
            WRITE_REQUEST_INDEX16_SUBINDEX = 0x03,
            WRITE_RESPONSE_NEG = 0x04,
            WRITE_RESPONSE_POS = 0x05,
            READ_REQUEST_INDEX8 = 0x09,
            READ_REQUEST_INDEX8_SUBINDEX = 0xA,
            READ_REQUEST_INDEX16_SUBINDEX = 0xB,
            READ_RESPONSE_NEG = 0xC,
            READ_RESPONSE_POS = 0xD,
            RESERVED = 0xE
        }

        public int Id { get; set; }
        public IsduType Type { get; set; }
        public Iservice IService { get; set; }
        public int Index { get; set; }
        public int Subindex = 0;
        public int StartFrameId { get; set; }
        public Frame StartFrame { get; set; }
        public int EndFrameId { get; set; }
        public OperateState OperateState { get; set; }
        public bool ExtendedLength = false;
        /// <summary>
        /// Declared total ISDU length in bytes, from the lower nibble of the first byte or the
        /// extended-length byte; it counts header, payload and check byte.
        /// </summary>
        public int IsduLength = 0;

        public int Chkpdu = 0;
        public int ChkpduCalculated = 0;
        public int PayloadLength = 0;
        /// <summary>
        /// Each instance allocates its own buffers; PayloadLength, not the array length, says how
        /// many payload bytes are valid.
        /// </summary>
        public byte[] PayloadData = new byte[ISDU_MAX_RAW_LENGTH];
        public byte[] RawData = new byte[ISDU_MAX_RAW_LENGTH];
        public int ErrorCode = 0;

        public bool IsReadRequest
        {
            get
            { 
                return ((IService == Iservice.READ_REQUEST_INDEX8) | (IService == Iservice.READ_REQUEST_INDEX8_SUBINDEX) | (IService == Iservice.READ_REQUEST_INDEX16_SUBINDEX));
            }
        }

        public bool IsWriteRequest
        {
            get
            {
                return ((IService == Iservice.WRITE_REQUEST_INDEX8) | (IService == Iservice.WRITE_REQUEST_INDEX8_SUBINDEX) | (IService == Iservice.WRITE_REQUEST_INDEX16_SUBINDEX));
            }
        }
        /// <summary>
        /// Compares the received check byte with the one the parser computed; the parser sets both
        /// in its check-byte step.
        /// </summary>
        public bool IsChecksumCorrect
        {
            get
            {
                return (Chkpdu == ChkpduCalculated);
            }
        }

        public bool HasIndex
        {
            get
            {
                return ((IService == Iservice.WRITE_REQUEST_INDEX8_SUBINDEX) | (IService == Iservice.WRITE_REQUEST_INDEX16_SUBINDEX) | (IService == Iservice.READ_REQUEST_INDEX8_SUBINDEX) | (IService == Iservice.READ_REQUEST_INDEX16_SUBINDEX) | (IService == Iservice.READ_REQUEST_INDEX8) | (IService == Iservice.WRITE_REQUEST_INDEX8));

            }
        }

        public bool HasSubIndex
        {
            get
            {
                return ((IService == Iservice.WRITE_REQUEST_INDEX8_SUBINDEX) | (IService == Iservice.WRITE_REQUEST_INDEX16_SUBINDEX) | (IService == Iservice.READ_REQUEST_INDEX8_SUBINDEX) | (IService == Iservice.READ_REQUEST_INDEX16_SUBINDEX));
            }
        }

        /// <summary>
        /// True only for the two negative responses, the services whose ISDU carries an error code.
        /// </summary>
        public bool HasErrorCode
        {
            get
            {
                return ((IService == Iservice.WRITE_RESPONSE_NEG) | (IService == Iservice.READ_RESPONSE_NEG));
            }
        }

        /// <summary>
        /// Enum.IsDefined checks the int against the declared members, so any value without one,
        /// such as 0x7, becomes RESERVED.
        /// </summary>
        public static Iservice GetIServiceFromValue(int value)
        {
            Iservice retIservice;
            if (Enum.IsDefined(typeof(Iservice), value) == true)
            {
                retIservice = (Iservice)value;
            }
            else
            {
                retIservice = Iservice.RESERVED;
            }
            return retIservice;
        }

        /// <summary>
        /// Every service other than the six requests, including NO_SERVICE and RESERVED, is typed
        /// RESPONSE; the parser sets IDLE and BUSY itself for one-byte ISDUs.
        /// </summary>
        public static IsduType GetIsduType(Iservice iservice)
        {
            IsduType type;
            switch (iservice)
            {
                case Iservice.WRITE_REQUEST_INDEX8:
                case Iservice.WRITE_REQUEST_INDEX8_SUBINDEX:
                case Iservice.WRITE_REQUEST_INDEX16_SUBINDEX:
                case Iservice.READ_REQUEST_INDEX8:
                case Iservice.READ_REQUEST_INDEX8_SUBINDEX:
                case Iservice.READ_REQUEST_INDEX16_SUBINDEX:
                    type = IsduType.REQUEST;
                    break;
                case Iservice.READ_RESPONSE_POS:
                case Iservice.READ_RESPONSE_NEG:
                case Iservice.WRITE_RESPONSE_POS:
                case Iservice.WRITE_RESPONSE_NEG:
                default:
                    type = IsduType.RESPONSE;
                    break;
            }


            return type;
        }
    }
}
