namespace Ellenex.Iolink.Protocol
{
    /// <summary>
    /// One message of the analyzer link. A received message holds its payload, whose first byte is
    /// the message type; a request built from CompileMessage() holds the framed bytes as they are
    /// written.
    /// </summary>
    public class ProtocolRawMessage
    {
        public byte[] Payload { get; private set; }
        public int PayloadLen { get; private set; }

        public ProtocolRawMessage(byte[] payload)
        {
            Payload = payload;
            PayloadLen = payload.Length;
        }
    }

    /// <summary>
    /// Frames the messages of the byte stream between PC and analyzer, in both directions: the
    /// start byte 0xA5, the payload's length (one byte), then the payload. The stream is cut into
    /// HID reports without regard to messages, so a report may hold several messages and a message
    /// may span several reports.
    /// </summary>
    public class Protocol
    {
        public const byte START = 0xA5;

        enum ParseState
        {
            START,
            LENGTH,
            PAYLOAD
        }

        ParseState _state = ParseState.START;
        byte[] _payload;
        int _received;

        public static byte[] Compile(params byte[] payload)
        {
            byte[] message = new byte[payload.Length + 2];
            message[0] = START;
            message[1] = (byte)payload.Length;
            payload.CopyTo(message, 2);
            return message;
        }

        /// <summary>
        /// Takes the next byte of the stream; returns the message it completes, else null. Bytes
        /// before a start byte are skipped.
        /// </summary>
        public ProtocolRawMessage ParseByte(byte b)
        {
            switch (_state)
            {
                case ParseState.START:
                    if (b == START)
                    {
                        _state = ParseState.LENGTH;
                    }
                    return null;
                case ParseState.LENGTH:
                    _payload = new byte[b];
                    _received = 0;
                    _state = ParseState.PAYLOAD;
                    break;
                default:
                    _payload[_received++] = b;
                    break;
            }

            if (_received < _payload.Length)
            {
                return null;
            }
            _state = ParseState.START;
            return new ProtocolRawMessage(_payload);
        }
    }
}
