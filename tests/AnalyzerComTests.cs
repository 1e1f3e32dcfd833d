using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ellenex.Iolink;
using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.Iolink.Protocol;
using Ellenex.IolinkAnalyzer;
using HidLibrary;
using Xunit;
using static Ellenex.Tests.Io;

namespace Ellenex.Tests
{
    /// <summary>
    /// A fresh stand-in analyzer alone on the bus; the analyzer plugged in by default comes back
    /// afterwards.
    /// </summary>
    public abstract class AnalyzerTest : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so this captures the devices
        /// before they are unplugged.
        /// </summary>
        readonly StandInDevice[] _before = HidDevices.PluggedIn;
        protected readonly StandInAnalyzer Analyzer = new StandInAnalyzer("IOLA-TEST");
        protected readonly AnalyzerComDeviceDescriptor Descriptor = new AnalyzerComDeviceDescriptor(StandInAnalyzer.FIRMWARE_LABEL, StandInAnalyzer.BOOTLOADER_LABEL);
        protected readonly AnalyzerCom Com;

        protected AnalyzerTest()
        {
            foreach (var device in _before) HidDevices.Unplug(device);
            HidDevices.PlugIn(Analyzer);
            Com = new AnalyzerCom(null, Descriptor);
        }

        /// <summary>
        /// Disconnect first, then remove everything this test left plugged in, then plug the saved
        /// devices back in their original order.
        /// </summary>
        public void Dispose()
        {
            Com.Disconnect();
            foreach (var device in HidDevices.PluggedIn) HidDevices.Unplug(device);
            foreach (var device in _before) HidDevices.PlugIn(device);
        }

        protected DeviceInfo Info()
        {
            DeviceInfo info;
            // Fails the test when the request does not complete, so callers never see an unset
            // DeviceInfo.
            Assert.True(Com.GetDeviceInfo(out info, 1000));
            return info;
        }
    }

    public class AnalyzerComTests : AnalyzerTest
    {
        AnalyzerComDeviceDescriptor Version(AnalyzerComDeviceDescriptor.VersionMatching matching, int major, int minor, int build) =>
            new AnalyzerComDeviceDescriptor(StandInAnalyzer.FIRMWARE_LABEL, StandInAnalyzer.BOOTLOADER_LABEL)
            { FirmwareVersionMatching = matching, FirmwareMajor = major, FirmwareMinor = minor, FirmwareBuild = build };

        [Fact]
        public void ConnectChecksTheFirmwareLabelAndVersion()
        {
            // A wrong firmware label is expected to give false, not an exception.
            Assert.False(Com.Connect(null, new AnalyzerComDeviceDescriptor("OTHER-FW", StandInAnalyzer.BOOTLOADER_LABEL)));
            Assert.True(Com.Connect(null, Version(AnalyzerComDeviceDescriptor.VersionMatching.COMPLETE, 1, 4, 2)));
            Com.Disconnect();
            Assert.True(Com.Connect(null, Version(AnalyzerComDeviceDescriptor.VersionMatching.MAJOR, 1, 9, 9)));
            Com.Disconnect();
            // Each of these is expected to throw. Build 3 differs from 2 under COMPLETE, minor 5
            // differs from 4 under MAJOR_MINOR, and major 2 differs from 1 under MAJOR. FORCE
            // throws even for an exact 1.4.2.
            foreach (var descriptor in new[]
            {
                Version(AnalyzerComDeviceDescriptor.VersionMatching.COMPLETE, 1, 4, 3),
                Version(AnalyzerComDeviceDescriptor.VersionMatching.MAJOR_MINOR, 1, 5, 2),
                Version(AnalyzerComDeviceDescriptor.VersionMatching.MAJOR, 2, 4, 2),
                Version(AnalyzerComDeviceDescriptor.VersionMatching.FORCE, 1, 4, 2)
            })
            {
                Assert.Throws<FirmwareVersionMismatchException>(() => Com.Connect(null, descriptor));
            }

            Assert.True(Com.Connect(null, null));
            Assert.Equal(0, Com.StartBootloader(1000));
            Com.Disconnect();
            Assert.Throws<BootloaderInsteadOfFirmwareException>(() => Com.Connect(null, Descriptor));
        }

        [Fact]
        public void DeviceInfoTellsFirmwareFromBootloader()
        {
            Assert.True(Com.Connect());
            DeviceInfo info = Info();
            Assert.Equal((StandInAnalyzer.FIRMWARE_LABEL, 1, 4, 2, "IOLA-TEST", false), (info.FirmwareLabel, info.FirmwareMajor, info.FirmwareMinor, info.FirmwareBuild, info.SerialNumberString, info.CanDownloadFirmware));
            Assert.Equal(-1, Com.CheckIfBootloader());
            Assert.Equal(0, Com.CheckBuildNr(Analyzer.BuildNr));
            Assert.Equal(-1, Com.CheckBuildNr(Analyzer.BuildNr + 1));

            Assert.Equal(0, Com.StartBootloader(1000));
            info = Info();
            Assert.Equal((StandInAnalyzer.BOOTLOADER_LABEL, true), (info.FirmwareLabel, info.CanDownloadFirmware));
            Assert.Equal(0, Com.CheckIfBootloader());
            // Switching to the bootloader does not change the reported build number.
            Assert.Equal(0, Com.CheckBuildNr(Analyzer.BuildNr));
        }

        [Fact]
        public void CaptureDeliversTheFramesUntilStopped()
        {
            string path = Path.GetTempFileName();
            var lines = new[] { "0006 A2 00 1E 28", "0002 A3 11 1B 2B", "0042 20 36 9A 2D" };
            File.WriteAllLines(path, lines.Concat(Enumerable.Repeat(lines[1], 500)));
            Environment.SetEnvironmentVariable("ANALYZER_FRAMES", path);
            var frames = new List<IolinkRawFrame>();
            var reports = new List<byte[]>();
            // The list is locked because the handler runs on another thread while the test reads
            // the count.
            Com.RawFrameReceived += frame => { lock (frames) frames.Add(frame); };
            Com.StateReportReceived += report => reports.Add(report.Payload);
            try
            {
                Assert.True(Com.Connect());
                Assert.Equal(0, Com.StartCapture(1000));
                Assert.True(WaitUntil(() => { lock (frames) return frames.Count >= 3; }));
                Assert.Equal(0, Com.StopCapture(1000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ANALYZER_FRAMES", null);
                File.Delete(path);
            }
            // With no frame added in the 50 ms after StopCapture returned, the count shows that
            // frames stop with capture, and a count below 503 shows the run was cut short.
            int count = frames.Count;
            Thread.Sleep(50);
            Assert.Equal(count, frames.Count);
            Assert.True(count < 503);
            Assert.Equal(new byte[] { 0xA2, 0x00, 0x1E, 0x28 }, frames[0].RawData);
            Assert.Equal(new[] { 6, 2, 0x42 }, frames.Take(3).Select(f => f.StatusBits));
            Assert.Equal(new byte[] { 0x20, 0x36, 0x9A, 0x2D }, frames[2].RawData);
            // Timestamps must rise strictly, one pair of neighbouring frames at a time.
            Assert.True(frames.Zip(frames.Skip(1), (a, b) => a.Timestamp.Stamp < b.Timestamp.Stamp).All(rising => rising));
            // Two state reports are expected, ACTIVE from StartCapture and then PASSIVE from
            // StopCapture; byte 1 holds the mode, after the type byte.
            Assert.True(WaitUntil(() => reports.Count == 2));
            Assert.Equal(new[] { (byte)SetMode.SET_MODE_ACTIVE, (byte)SetMode.SET_MODE_PASSIVE }, reports.Select(r => r[1]));
        }

        [Fact]
        public void ConnectBootloaderSwitchesAndResetOrLogicalBlockComeBack()
        {
            Assert.True(Com.Connect());
            Assert.True(Com.ConnectBootloader());
            Assert.Equal(StandInAnalyzer.BOOTLOADER_LABEL, Info().FirmwareLabel);
            Assert.Equal(StandInAnalyzer.ERROR_WRONG_MODE, Com.StartCapture(1000));
            Assert.Equal(0, Com.ResetCommand(1000));
            Assert.Equal(StandInAnalyzer.FIRMWARE_LABEL, Info().FirmwareLabel);
            Assert.Equal(0, Com.StartBootloader(1000));
            Assert.Equal(0, Com.BootLogicalBlock(0, 1000));
            Assert.Equal(StandInAnalyzer.FIRMWARE_LABEL, Info().FirmwareLabel);
        }

        [Fact]
        public void UnpluggingTheAnalyzerReachesDeviceRemoved()
        {
            int removed = 0;
            Com.DeviceRemoved += (sender, e) => removed++;
            Assert.True(Com.Connect());
            HidDevices.Unplug(Analyzer);
            // The count is checked with no wait, because the stub raises Removed on the thread
            // that calls Unplug.
            Assert.Equal(1, removed);
        }

        [Fact]
        public void ProtocolReadsBackEachCompiledMessageFromTheStream()
        {
            // The payload is 1 type byte, 4 address bytes and 128 data bytes, 133 in all, which
            // still fits the one-byte length.
            byte[] package = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            byte[][] messages =
            {
                new DeviceInfoRequestMessage().CompileMessage(),
                new SetModeMessage(SetMode.SET_MODE_ACTIVE).CompileMessage(),
                new DownloadPackageMessage(0x180, package).CompileMessage(),
                new ResetMessage().CompileMessage()
            };
            // Cut into 62-byte reports, the first two messages share one and the package spans three.
            Assert.All(messages, m => Assert.True(m.Length >= 3));
            var protocol = new Protocol();
            var payloads = new List<byte[]>();
            // All messages are joined into one stream and fed byte by byte, so the parser has to
            // find each boundary from the length bytes alone.
            foreach (byte b in messages.SelectMany(m => m))
            {
                ProtocolRawMessage message = protocol.ParseByte(b);
                if (message != null) payloads.Add(message.Payload.Take(message.PayloadLen).ToArray());
            }
            Assert.Equal(4, payloads.Count);
            Assert.Equal(new byte[] { (byte)MessageType.DEVICE_INFO_REQUEST }, payloads[0]);
            Assert.Equal(new byte[] { (byte)MessageType.SET_MODE, 1 }, payloads[1]);
            // The address 0x180 is written little endian as 0x80, 0x01, 0, 0.
            Assert.Equal(new byte[] { (byte)MessageType.DOWNLOAD_PACKAGE, 0x80, 0x01, 0, 0 }.Concat(package), payloads[2]);
            Assert.Equal(new byte[] { (byte)MessageType.RESET }, payloads[3]);
        }
    }
}
