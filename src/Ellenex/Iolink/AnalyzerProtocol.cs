using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Ellenex.Iolink.AnalyzerProtocol
{
    /// <summary>
    /// The first payload byte of each message. Numbers are little endian.
    /// From the PC: DEVICE_INFO_REQUEST; SET_MODE, mode (SetMode); START_BOOTLOADER;
    /// DOWNLOAD_START, block nr (4 bytes); DOWNLOAD_PACKAGE, address (4 bytes), data;
    /// DOWNLOAD_FINISHED; START_LOGICAL_BLOCK, block nr (4 bytes); RESET; SET_TEST_MODE, mode, data.
    /// Each is answered with CONFIRMATION, or with ERROR, code (2 bytes); DEVICE_INFO_REQUEST with
    /// DEVICE_INFO (see DeviceInfoMessage).
    /// From the analyzer, unasked: STATE_REPORT, mode (SetMode); RAW_FRAME, timestamp in us
    /// (4 bytes), status bits (2 bytes), the frame's bytes.
    /// </summary>
    public enum MessageType : byte
    {
        RAW_FRAME = 0x10,
        DEVICE_INFO = 0x20,
        DEVICE_INFO_REQUEST = 0x21,
        SET_MODE = 0x30,
        START_BOOTLOADER = 0x40,
        DOWNLOAD_START = 0x41,
        DOWNLOAD_PACKAGE = 0x42,
        DOWNLOAD_FINISHED = 0x43,
        START_LOGICAL_BLOCK = 0x44,
        RESET = 0x50,
        SET_TEST_MODE = 0x60,
        STATE_REPORT = 0x70,
        CONFIRMATION = 254,
        ERROR = 255
    }

    public enum SetMode : byte
    {
        SET_MODE_PASSIVE = 0,
        SET_MODE_ACTIVE = 1
    }

    /// <summary>
    /// A request: its type and data, framed by Protocol.Compile.
    /// </summary>
    public abstract class RequestMessage
    {
        readonly byte[] _payload;

        protected RequestMessage(MessageType type, params byte[] data)
        {
            _payload = new[] { (byte)type }.Concat(data).ToArray();
        }

        public byte[] CompileMessage()
        {
            return Protocol.Protocol.Compile(_payload);
        }

        protected static byte[] Int32(int value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            return bytes;
        }
    }

    public class DeviceInfoRequestMessage : RequestMessage
    {
        public DeviceInfoRequestMessage() : base(MessageType.DEVICE_INFO_REQUEST) { }
    }

    public class SetModeMessage : RequestMessage
    {
        public SetModeMessage(SetMode mode) : base(MessageType.SET_MODE, (byte)mode) { }
    }

    public class StartBootloaderMessage : RequestMessage
    {
        public StartBootloaderMessage() : base(MessageType.START_BOOTLOADER) { }
    }

    public class DownloadStartMessage : RequestMessage
    {
        public DownloadStartMessage(int blockNr) : base(MessageType.DOWNLOAD_START, Int32(blockNr)) { }
    }

    public class DownloadPackageMessage : RequestMessage
    {
        public DownloadPackageMessage(int address, byte[] data) : base(MessageType.DOWNLOAD_PACKAGE, Int32(address).Concat(data).ToArray()) { }
    }

    public class DownloadFinishedMessage : RequestMessage
    {
        public DownloadFinishedMessage() : base(MessageType.DOWNLOAD_FINISHED) { }
    }

    public class StartLogicalBlockMessage : RequestMessage
    {
        public StartLogicalBlockMessage(int blockNr) : base(MessageType.START_LOGICAL_BLOCK, Int32(blockNr)) { }
    }

    public class ResetMessage : RequestMessage
    {
        public ResetMessage() : base(MessageType.RESET) { }
    }

    public class SetTestModeMessage : RequestMessage
    {
        /// <summary>
        /// The firmware's test mode numbers; the caller names them.
        /// </summary>
        public enum TestMode : byte { }

        public SetTestModeMessage(TestMode mode, byte[] data) : base(MessageType.SET_TEST_MODE, new[] { (byte)mode }.Concat(data).ToArray()) { }
    }

    public class StateReportMessage
    {
        /// <summary>
        /// The report's bytes: STATE_REPORT, then the analyzer's mode (SetMode).
        /// </summary>
        public byte[] Payload { get; private set; }

        public StateReportMessage(byte[] payload)
        {
            Payload = payload;
        }
    }

    public class DeviceInfo
    {
        public string FirmwareLabel { get; set; }
        public int FirmwareMajor { get; set; }
        public int FirmwareMinor { get; set; }
        public int FirmwareBuild { get; set; }
        public long UniqueBuildNr { get; set; }
        public bool CanDownloadFirmware { get; set; }
        public string SerialNumberString { get; set; }
        public int PostResult { get; set; }
        public int HardwareVersion { get; set; }
    }

    /// <summary>
    /// DEVICE_INFO, firmware major, minor, build (2 bytes), unique build nr (4 bytes), flags (bit 0:
    /// can download firmware, so the bootloader runs), power-on self test result, hardware version,
    /// the firmware label's length and its ASCII characters, the serial number's length and its
    /// ASCII characters.
    /// </summary>
    public class DeviceInfoMessage
    {
        public DeviceInfo DeviceInfo { get; private set; }

        public DeviceInfoMessage(byte[] payload)
        {
            int labelLength = payload[12];
            DeviceInfo = new DeviceInfo
            {
                FirmwareMajor = payload[1],
                FirmwareMinor = payload[2],
                FirmwareBuild = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(3)),
                UniqueBuildNr = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(5)),
                CanDownloadFirmware = (payload[9] & 1) != 0,
                PostResult = payload[10],
                HardwareVersion = payload[11],
                FirmwareLabel = Encoding.ASCII.GetString(payload, 13, labelLength),
                SerialNumberString = Encoding.ASCII.GetString(payload, 14 + labelLength, payload[13 + labelLength])
            };
        }
    }
}
