// Part of the stand-in for the HidLibrary package: it stands in for the IO-Link analyzer, the USB
// device behind it. It reads the requests with the project's Protocol and answers as the analyzer
// does, from its firmware or from its bootloader. While capture is active, it sends the frames
// listed in the file named by ANALYZER_FRAMES (a line a frame: the status bits, then the frame's
// bytes, in hex, separated by spaces).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.Iolink.Protocol;

namespace HidLibrary
{
    public class StandInAnalyzer : StandInDevice
    {
        public const string FIRMWARE_LABEL = "IOLA-FW";
        public const string BOOTLOADER_LABEL = "IOLA-BL";
        public const int FIRMWARE_MAJOR = 1, FIRMWARE_MINOR = 4, FIRMWARE_BUILD = 2;
        public const int ERROR_UNKNOWN_MESSAGE = 1, ERROR_WRONG_MODE = 2;

        readonly Protocol _protocol = new Protocol();
        MemoryStream _image = new MemoryStream();
        volatile bool _capturing;
        Thread _captureThread;

        public bool RunsBootloader { get; private set; }

        /// <summary>
        /// The build number its device info reports: that of the last image downloaded.
        /// </summary>
        public long BuildNr { get; private set; }

        /// <summary>
        /// The image of the last download.
        /// </summary>
        public byte[] Image
        {
            get { return _image.ToArray(); }
        }

        public StandInAnalyzer(string serialNumber) : base(0x483, 0x1803, serialNumber)
        {
            BuildNr = 1042;
        }

        public override void Take(byte[] report)
        {
            lock (_protocol)
            {
                for (int i = 2; i < 2 + Math.Min((int)report[1], 62); i++)
                {
                    ProtocolRawMessage message = _protocol.ParseByte(report[i]);
                    if (message != null && message.PayloadLen > 0)
                    {
                        Answer(message.Payload);
                    }
                }
            }
        }

        void Answer(byte[] request)
        {
            MessageType type = (MessageType)request[0];
            bool firmwareOnly = type == MessageType.SET_MODE || type == MessageType.START_BOOTLOADER || type == MessageType.SET_TEST_MODE;
            bool bootloaderOnly = type == MessageType.DOWNLOAD_START || type == MessageType.DOWNLOAD_PACKAGE || type == MessageType.DOWNLOAD_FINISHED;
            if ((firmwareOnly && RunsBootloader) || (bootloaderOnly && !RunsBootloader))
            {
                SendError(ERROR_WRONG_MODE);
                return;
            }

            switch (type)
            {
                case MessageType.DEVICE_INFO_REQUEST:
                    SendDeviceInfo();
                    return;
                case MessageType.SET_MODE:
                    StopCapture();
                    SendMessage(MessageType.CONFIRMATION);
                    SendMessage(MessageType.STATE_REPORT, request[1]);
                    if (request[1] == (byte)SetMode.SET_MODE_ACTIVE)
                    {
                        StartCapture();
                    }
                    return;
                case MessageType.START_BOOTLOADER:
                case MessageType.RESET:
                case MessageType.START_LOGICAL_BLOCK:
                    StopCapture();
                    SendMessage(MessageType.CONFIRMATION);
                    RunsBootloader = (type == MessageType.START_BOOTLOADER);
                    return;
                case MessageType.SET_TEST_MODE:
                    break;
                case MessageType.DOWNLOAD_START:
                    _image = new MemoryStream();
                    break;
                case MessageType.DOWNLOAD_PACKAGE:
                    _image.Position = BinaryPrimitives.ReadInt32LittleEndian(request.AsSpan(1));
                    _image.Write(request, 5, request.Length - 5);
                    break;
                case MessageType.DOWNLOAD_FINISHED:
                    BuildNr = (_image.Length >= 32) ? BinaryPrimitives.ReadUInt32LittleEndian(_image.GetBuffer().AsSpan(28)) : 0;
                    break;
                default:
                    SendError(ERROR_UNKNOWN_MESSAGE);
                    return;
            }
            SendMessage(MessageType.CONFIRMATION);
        }

        void SendMessage(MessageType type, params byte[] data)
        {
            Send(Protocol.Compile(new[] { (byte)type }.Concat(data).ToArray()));
        }

        void SendError(int code)
        {
            SendMessage(MessageType.ERROR, (byte)code, (byte)(code >> 8));
        }

        /// <summary>
        /// Laid out as DeviceInfoMessage reads it.
        /// </summary>
        void SendDeviceInfo()
        {
            byte[] label = Encoding.ASCII.GetBytes(RunsBootloader ? BOOTLOADER_LABEL : FIRMWARE_LABEL);
            byte[] serial = Encoding.ASCII.GetBytes(SerialNumber);
            byte[] buildNr = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(buildNr, (uint)BuildNr);
            var data = new List<byte> { FIRMWARE_MAJOR, FIRMWARE_MINOR, FIRMWARE_BUILD, 0 };
            data.AddRange(buildNr);
            data.AddRange(new byte[] { (byte)(RunsBootloader ? 1 : 0), 0, 1, (byte)label.Length });
            data.AddRange(label);
            data.Add((byte)serial.Length);
            data.AddRange(serial);
            SendMessage(MessageType.DEVICE_INFO, data.ToArray());
        }

        void StartCapture()
        {
            string path = Environment.GetEnvironmentVariable("ANALYZER_FRAMES");
            string[] lines = (path == null) ? new string[0] : File.ReadAllLines(path);
            _capturing = true;
            _captureThread = new Thread(() => capture(lines)) { IsBackground = true, Name = "StandInAnalyzer: capture" };
            _captureThread.Start();
        }

        void StopCapture()
        {
            _capturing = false;
            if (_captureThread != null)
            {
                _captureThread.Join();
            }
        }

        /// <summary>
        /// Sends each frame once, about a millisecond apart, stamped with the microseconds since
        /// capture started.
        /// </summary>
        void capture(string[] lines)
        {
            var watch = Stopwatch.StartNew();
            foreach (string line in lines.Where(l => l.Trim().Length > 0))
            {
                Thread.Sleep(1);
                if (!_capturing)
                {
                    return;
                }
                int[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(f => Convert.ToInt32(f, 16)).ToArray();
                byte[] timestamp = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(timestamp, (uint)(watch.ElapsedTicks * 1000000 / Stopwatch.Frequency));
                var data = new List<byte>(timestamp) { (byte)fields[0], (byte)(fields[0] >> 8) };
                data.AddRange(fields.Skip(1).Select(b => (byte)b));
                SendMessage(MessageType.RAW_FRAME, data.ToArray());
            }
        }
    }
}
