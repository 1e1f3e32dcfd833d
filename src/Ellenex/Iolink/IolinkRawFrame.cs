/*
 * Holds one captured IO-Link frame: a microsecond timestamp, status bits and the raw frame bytes.
 * One constructor unpacks these from a packed capture record. The status bits are read through
 * properties for SIO mode, wake-up and transmission speed.
 */
using System;
using System.Xml.Serialization;

namespace Ellenex.Iolink
{
    public class IolinkFrameTimestamp
    {
        /// <summary>
        /// Serialized as the XML attribute S.
        /// </summary>
        [XmlAttribute(AttributeName = "S")]
        public long Stamp { get; set; }

        public IolinkFrameTimestamp()
        {
            Stamp = 0;
        }

        public IolinkFrameTimestamp(long timestampUs)
        {
            Stamp = timestampUs;
        }
    }


    /// <summary>
    /// A frame built with the parameterless constructor has a null Timestamp and null RawData until
    /// something else sets them.
    /// </summary>
    public class IolinkRawFrame
    {
        public enum ComSpeed
        {
            NONE = 0,
            COM1 = 1,
            COM2 = 2,
            COM3 = 3
        }

        public IolinkFrameTimestamp Timestamp { get; private set; }
        public int StatusBits { get; set; }
        public byte[] RawData { get; private set; }


        public IolinkRawFrame()
        {
            StatusBits = 0;
        }


        /// <summary>
        /// bytes must hold at least len bytes, and len must be at least 7, the header size. The raw
        /// data keeps the len - 7 bytes that follow the header.
        /// </summary>
        public IolinkRawFrame(byte[] bytes, int len)
        {
            long timestampUs = 0;            
            int statusBits = 0;
            int curByteIndex = 0;

            // firmware frame byte encoding: <type: 1B> <timestamp: 4B> <statusBits: 2B> <raw frame: XB>
            // some types may have an adjusted encoding, but except timestamp, none is used for parsing
            curByteIndex += 1; // first, skip first byte (type)

            // timestamp, 4B
            timestampUs += bytes[curByteIndex++];
            timestampUs += bytes[curByteIndex++] << 8;
            timestampUs += bytes[curByteIndex++] << 16;
            // The byte is widened to long before the 24-bit shift. Without it, a top byte of 0x80
            // or more would overflow int and produce a negative timestamp.
            timestampUs += (long)bytes[curByteIndex++] << 24;
            Timestamp = new IolinkFrameTimestamp(timestampUs);

            // status bits
            statusBits += bytes[curByteIndex++];
            // Status bits are little-endian like the timestamp, with the low byte first.
            statusBits += bytes[curByteIndex++] << 8;
            StatusBits = statusBits;

            // raw data frame
            RawData = new byte[len - curByteIndex];
            Array.Copy(bytes, curByteIndex, RawData, 0, len - curByteIndex);
        }

        
        public IolinkRawFrame(IolinkFrameTimestamp timestamp, byte[] rawData)
        {
            this.RawData = rawData;
            this.Timestamp = timestamp;
        }


        public IolinkRawFrame(IolinkFrameTimestamp timestamp, byte[] rawData, int statusBits)
        {
            this.RawData = rawData;
            this.Timestamp = timestamp;
            this.StatusBits = statusBits;
        }


        public bool IsSioFrame
        {
            // SIO bit indicates baudrate during startup phase
            get
            {
                bool sio;
                // Bit 6 (0x40) of the status bits holds the SIO flag.
                if ((StatusBits & 0x00000040) != 0)
                    sio = true;
                else
                    sio = false;
                return sio;
            }
        }


        public bool IsWakeupFrame
        {
            get
            {                
                // Bit 2 (0x04) of the status bits marks a wake-up frame.
                if ((StatusBits & 0x00000004) != 0)
                    return true;
                else
                    return false;
            }
        }


        public ComSpeed Speed
        {
            get
            {
                // The low two bits carry the speed: 1 to 3 map to COM1 to COM3, and 0 maps to
                // NONE.
                var speed = StatusBits & 0x00000003;
                if (speed == 1)
                    return ComSpeed.COM1;
                else if (speed == 2)
                    return ComSpeed.COM2;
                else if (speed == 3)
                    return ComSpeed.COM3;
                else
                    return ComSpeed.NONE;
            }
        }

    }
}
