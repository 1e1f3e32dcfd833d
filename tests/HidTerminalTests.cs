/*
 * Tests HidTerminalCore, which finds analyzers among the plugged-in HID devices and opens one of
 * them. It splits outgoing writes into reports and buffers incoming bytes from a polling thread.
 * Each test starts with only the two analyzers and the device with the other product id plugged
 * into the static HidDevices list, and Dispose restores the devices that were there before. Every
 * test rewrites that shared list, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Ellenex.HidTerminal;
using HidLibrary;
using Xunit;
using static Ellenex.Tests.Io;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellenex.Tests
{
    /// <summary>
    /// Runs HidTerminalCore against two plain stand-in analyzers, A and B, and a device with
    /// another product id; the analyzer plugged in by default comes back afterwards.
    /// </summary>
    public class HidTerminalTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor unplugs these devices, so Dispose can plug the same
        /// devices back in.
        /// </summary>
        readonly StandInDevice[] _before = HidDevices.PluggedIn;
        readonly StandInDevice _a = new StandInDevice(0x483, 0x1803, "A-0001");
        readonly StandInDevice _b = new StandInDevice(0x483, 0x1803, "B-0002");
        readonly StandInDevice _other = new StandInDevice(0x483, 0x1804, "C-0003");
        readonly HidTerminalCore _core = new HidTerminalCore();

        public HidTerminalTests()
        {
            foreach (var device in _before) HidDevices.Unplug(device);
            foreach (var device in new[] { _a, _b, _other }) HidDevices.PlugIn(device);
        }

        public void Dispose()
        {
            // Close runs before anything is unplugged, then every device the test left plugged in
            // is removed before the captured ones return.
            _core.Close();
            foreach (var device in HidDevices.PluggedIn) HidDevices.Unplug(device);
            foreach (var device in _before) HidDevices.PlugIn(device);
        }

        /// <summary>
        /// Reads the private _inPollThread field by reflection; if that field is renamed, GetField
        /// returns null and this property throws.
        /// </summary>
        bool PollThreadRuns => ((Thread)typeof(HidTerminalCore).GetField("_inPollThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_core)).IsAlive;

        [Fact]
        public void EnumerateListsEachAnalyzerWithItsSerialNumber()
        {
            // The device with product id 0x1804 is left out, so only product id 0x1803 counts as
            // an analyzer here.
            Assert.Equal(new[] { "A-0001", "B-0002" }, _core.Enumerate().Select(s => s.SerialNumber));
        }

        [Fact]
        public void OpenPicksTheFirstOrTheMatchingSerial()
        {
            // A null selector opens the first analyzer, A.
            Assert.True(_core.Open(null));
            _core.Write(new byte[] { 1 });
            _core.Close();
            Assert.True(_core.Open(_core.Enumerate()[1]));
            _core.Write(new byte[] { 2 });
            // Byte 2 of each report is the first data byte, so each device received exactly the
            // one write made while it was open.
            Assert.Equal(new byte[] { 1 }, _a.ReportsTaken.Select(r => r[2]));
            Assert.Equal(new byte[] { 2 }, _b.ReportsTaken.Select(r => r[2]));
            _core.Close();
            // The serial is matched as UTF-16 bytes; no plugged-in device has D-0004, so Open
            // returns false.
            Assert.False(_core.Open(new HidTerminalDeviceSelector(0x483, 0x1803, Encoding.Unicode.GetBytes("D-0004"))));
        }

        [Fact]
        public void WritesGoOutAsReportsOf62DataBytes()
        {
            byte[] data = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
            _core.Open();
            _core.Write(data);
            Assert.All(_a.ReportsTaken, r => Assert.Equal((64, 2), (r.Length, r[0])));
            // The 130 bytes are split as 62 + 62 + 6. In every 64-byte report, byte 0 is 2, byte 1
            // holds the data count and the data starts at byte 2.
            Assert.Equal(new byte[] { 62, 62, 6 }, _a.ReportsTaken.Select(r => r[1]));
            Assert.Equal(data, _a.ReportsTaken.SelectMany(r => r.Skip(2).Take(r[1])));
            Assert.Equal(130, _core.Statistics.BytesSent);
        }

        [Fact]
        public void BytesTheDeviceSendsAreReadInOrder()
        {
            byte[] data = Enumerable.Range(1, 70).Select(i => (byte)i).ToArray();
            _core.Open();
            _a.Send(data);
            // The poll thread fills the receive buffer on its own schedule, so the test waits for
            // all 70 bytes before it reads.
            Assert.True(WaitUntil(() => _core.Statistics.BytesRxBuffer == 70));
            byte[] buffer = new byte[50];
            Assert.Equal(50, _core.Read(buffer, 0, 50));
            Assert.Equal((50, 20), (_core.Statistics.BytesRead, _core.Statistics.BytesRxBuffer));
            byte[] rest = Enumerable.Range(0, 20).Select(i => (byte)_core.ReadByte()).ToArray();
            Assert.Equal(data, buffer.Concat(rest));
            // With the buffer empty, ReadByte returns -1 rather than blocking.
            Assert.Equal(-1, _core.ReadByte());
        }

        [Fact]
        public void CloseAndUnplugStopThePollThread()
        {
            _core.Open();
            Assert.True(PollThreadRuns);
            _core.Close();
            // The check follows Close without any waiting, so Close returns only after the poll
            // thread has ended.
            Assert.False(PollThreadRuns);

            int removed = 0;
            _core.DeviceRemoved += (sender, e) => removed++;
            _core.Open();
            HidDevices.Unplug(_a);
            // Unplugging the open device raises DeviceRemoved once, before Unplug returns, and it
            // also ends the poll thread.
            Assert.Equal(1, removed);
            Assert.False(PollThreadRuns);
        }
    }
}
