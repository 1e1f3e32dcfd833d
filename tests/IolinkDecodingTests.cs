/*
 * Drives IolinkParser and IolinkDeviceInfo through the Io helper, which builds IO-Link frames with
 * correct checksums and passes each one in turn to the frame, ISDU, transfer and event parsers.
 * The tests start with a whole capture from wake-up to operate. They then check how frames split
 * into on-request and process data, and how master commands and direct parameter reads change the
 * operate state and later frame lengths. Further tests decode ISDUs, transfers and events. The
 * last tests check the frame comparer, raw frame buffer decoding and the parser statistics on
 * their own.
 */
using System;
using System.Linq;
using System.Text;
using Ellenex.Iolink;
using Xunit;
using static Ellenex.Tests.Io;

namespace Ellenex.Tests
{
    public class IolinkDecodingTests
    {
        [Fact]
        public void DecodesACaptureFromWakeUpToOperate()
        {
            var io = new Io();
            // Status 0x06 instead of the default 2 marks this frame as a wake-up. The device
            // answers the read of page address 2 with 0x1E, which decodes as 30 × 0.1 ms = 3 ms.
            Frame wakeUp = io.Feed(Read(PAGE | 2, 0, 0x1E), 0x06);
            // Page address 3 holds the M-sequence capability, 5 and 6 the process data in and out
            // descriptors, 7 and 8 the vendor id, and 9 to 11 the device id. 0x012A = 298 and
            // 0x123456 = 1193046 are the values asserted below.
            foreach (var (address, value) in new[] { (3, 0x1B), (5, 0x50), (6, 0x00), (7, 0x01), (8, 0x2A), (9, 0x12), (10, 0x34), (11, 0x56) })
                io.Feed(Read(PAGE | address, 0, (byte)value));
            // 0x9A moves the parser to pre-operate; capability 0x1B gives pre-operate code 1, so
            // the ISDUs below travel in frames of 2 on-request bytes.
            io.Feed(Write(PAGE, 0, 0x9A));
            // A read request for index 0x10: three bytes including its check byte. It is answered
            // by a six-byte positive read response carrying the vendor name.
            io.Isdu(false, 2, WithChk(0x93, 0x10));
            io.Isdu(true, 2, WithChk(0xD6, (byte)'A', (byte)'c', (byte)'m', (byte)'e'));
            io.Feed(Write(PAGE, 0, 0x99));
            // In operate, operate code 5 gives a TYPE_2 frame with 2 on-request bytes and, from
            // descriptor 0x50, 16 bits = 2 bytes of process data in. Flag 0x80 in the checksum
            // byte sets the event flag.
            Frame process = io.Feed(Frame(READ, 2, new byte[0], new byte[] { 0, 0, 0x12, 0x34 }, 0x80));
            // The event is read from diagnosis addresses 0 to 3: status 0x81, qualifier 0xD4, then
            // code bytes 0x18 and 0x00, which give event code 0x1800.
            foreach (var (address, value) in new[] { (0, 0x81), (1, 0xD4), (2, 0x18), (3, 0x00) })
                io.Feed(Read(DIAGNOSIS | address, 2, (byte)value, 0, 0x12, 0x34));
            // The master writes 0xFF to diagnosis address 0, and the parser records that as the
            // confirmation of the event.
            io.Feed(Frame(DIAGNOSIS, 2, new byte[] { 0xFF, 0 }, new byte[] { 0x12, 0x34 }));

            Assert.True(wakeUp.IsWakeupWithSuccess);
            Assert.Equal(OperateState.OPERATE, process.OperateState);
            Assert.True(process.IsMasterChecksumCorrect && process.IsDeviceChecksumCorrect);
            Assert.Equal(new byte[] { 0x12, 0x34 }, process.ProcessDataIn.Take((int)process.ProcessDataInLen));
            Assert.Equal(EventFlag.SET, process.EventFlag);
            IolinkTransfer vendorName = io.Transfers.Single(t => t.Channel == IolinkTransfer.ChannelType.ISDU);
            Assert.Equal((0x10, true, true), (vendorName.Index, vendorName.Success, vendorName.ChecksumCorrect));
            // There are eleven page transfers: the wake-up read, the eight page reads and the two
            // master commands.
            Assert.Equal(11, io.Transfers.Count(t => t.Channel == IolinkTransfer.ChannelType.DIRECT_PARAMETER));
            Assert.Equal(2, io.Events.Count);
            Assert.Equal((ushort)0x1800, io.Events[0].EventCode);
            Assert.True(io.Events[1].IsConfirmation);
            Assert.Equal("298", io.Info.VendorId.GetAsciiString());
            Assert.Equal("1193046", io.Info.DeviceId.GetAsciiString());
            Assert.Equal("3 ms", io.Info.MinCycleTime.GetAsciiString());
            Assert.Equal("16 bits", io.Info.PdInDescriptor.GetAsciiString());
            Assert.Equal("Acme", io.Info.VendorName.GetAsciiString());
        }

        [Fact]
        public void FramesTellChannelDirectionAddressTypeDataAndFlags()
        {
            var io = Operate(2, 2, 1);
            // Operate(2, 2, 1) means the master sends its one process data out byte, 0xAA, and the
            // device answers with 2 on-request bytes, then 2 process data in bytes. Flag 0x40
            // leaves the event flag clear and marks the process data invalid.
            Frame read = io.Feed(Frame(READ | ISDU | 5, 2, new byte[] { 0xAA }, new byte[] { 1, 2, 3, 4 }, 0x40));
            Assert.Equal((AccessType.ACCESS_READ, ComChannel.ISDU, 5, MSequenceType.TYPE_2), (read.AccessType, read.ComChannel, read.Address, read.MSequenceType));
            Assert.Equal(new byte[] { 0xAA }, read.ProcessDataOut.Take((int)read.ProcessDataOutLen));
            Assert.Equal(new byte[] { 1, 2 }, read.OnRequestData.Take((int)read.OnRequestDataLen));
            Assert.Equal(new byte[] { 3, 4 }, read.ProcessDataIn.Take((int)read.ProcessDataInLen));
            Assert.True(read.IsMasterChecksumCorrect && read.IsDeviceChecksumCorrect);
            Assert.Equal((EventFlag.NONE, PDValid.INVALID), (read.EventFlag, read.PDValid));

            // On a write, the master's bytes are process data out first, then the 2 on-request
            // bytes 7 and 8; the device sends only process data in.
            byte[] bytes = Frame(DIAGNOSIS | 1, 2, new byte[] { 0xAA, 7, 8 }, new byte[] { 3, 4 });
            Frame write = io.Feed(bytes);
            Assert.Equal((AccessType.ACCESS_WRITE, ComChannel.DIAGNOSIS, 1), (write.AccessType, write.ComChannel, write.Address));
            Assert.Equal(new byte[] { 7, 8 }, write.OnRequestData.Take(2));
            Assert.True(write.IsMasterChecksumCorrect && write.IsDeviceChecksumCorrect);

            // Byte 3 is the master's on-request byte 7 and byte 5 the device's first process data
            // byte, so flipping one bit in each breaks both checksums.
            bytes[3] ^= 1;
            bytes[5] ^= 1;
            Frame wrong = io.Feed(bytes);
            Assert.False(wrong.IsMasterChecksumCorrect);
            Assert.False(wrong.IsDeviceChecksumCorrect);
        }

        [Fact]
        public void AFrameThatOverrunsTheOnRequestBufferIsAParsingError()
        {
            var io = Operate(Iolink.Frame.ON_REQUEST_DATA_LENGTH_MAX + 1);
            // One byte more than ON_REQUEST_DATA_LENGTH_MAX does not fit the frame's on-request
            // buffer, so the parser marks a parsing error instead of decoding the frame.
            Frame frame = io.Feed(Read(ISDU, 1, new byte[Iolink.Frame.ON_REQUEST_DATA_LENGTH_MAX + 1]));
            Assert.True(frame.ParsingError);
        }

        [Fact]
        public void MasterCommandsSetTheOperateState()
        {
            var io = new Io();
            Assert.Equal(OperateState.STARTUP, io.Parser.OperateState);
            io.Feed(Write(PAGE, 0, 0x9A));
            Assert.Equal(OperateState.PRE_OPERATE, io.Parser.OperateState);
            Frame command = io.Feed(Write(PAGE, 0, 0x99));
            // The command frame itself still reports the state it arrived in; only the parser's
            // own state moves on to OPERATE.
            Assert.Equal(OperateState.PRE_OPERATE, command.OperateState);
            Assert.Equal(OperateState.OPERATE, io.Parser.OperateState);
            // 0x5A puts the parser in FALLBACK, and the very next frame, a plain page read, is
            // already reported as STARTUP.
            io.Feed(Write(PAGE, 0, 0x5A));
            Assert.Equal(OperateState.FALLBACK, io.Parser.OperateState);
            Assert.Equal(OperateState.STARTUP, io.Feed(Read(PAGE | 2, 0, 0x1E)).OperateState);
            io.Feed(Write(PAGE, 0, 0x99));
            // After the return to operate, a frame with status 0x06 counts as a wake-up attempt
            // and resets the parser to STARTUP.
            Frame wakeUp = io.Feed(Read(PAGE | 2, 0, 0x1E), 0x06);
            Assert.True(wakeUp.IsWakeupAttempt);
            Assert.Equal(OperateState.STARTUP, io.Parser.OperateState);
        }

        [Fact]
        public void CapabilityAndDescriptorReadsSetTheLengthsOfLaterFrames()
        {
            // Operate code 6 and no process data: TYPE_1 frames in operate carry 8 on-request bytes.
            var io = new Io();
            // This first process data in descriptor, 0x10, is replaced by the later read of
            // address 5 with 0x00, as the operate frame below has no process data in.
            io.Feed(Read(PAGE | 5, 0, 0x10));
            // 0x0C holds pre-operate code 0 in bits 5 to 4 and operate code 6 in bits 3 to 1.
            foreach (var (address, value) in new[] { (3, 0x0C), (5, 0x00), (6, 0x00) })
                io.Feed(Read(PAGE | address, 0, (byte)value));
            // The command frame is a TYPE_0 frame with 1 on-request byte.
            Assert.Equal(1u, io.Feed(Write(PAGE, 0, 0x9A)).OnRequestDataLen);
            io.Feed(Write(PAGE, 0, 0x99));
            // All eight device bytes must be counted as on-request data for the device checksum to
            // come out correct.
            Frame frame = io.Feed(Read(ISDU | 0x10, 1, 1, 2, 3, 4, 5, 6, 7, 8));
            Assert.Equal((8u, 0u, 0u), (frame.OnRequestDataLen, frame.ProcessDataOutLen, frame.ProcessDataInLen));
            Assert.True(frame.IsMasterChecksumCorrect && frame.IsDeviceChecksumCorrect);

            // Pre-operate code 1 gives 2 bytes; operate code 5 with 2 bytes in and 4 out gives 2.
            io.Parser.RestartParsing();
            // 0x1B holds pre-operate code 1 and operate code 5. 0x10 means 16 bits in, and 0x83
            // has the byte flag set with length 3, which means 3 + 1 = 4 bytes out.
            foreach (var (address, value) in new[] { (3, 0x1B), (5, 0x10), (6, 0x83) })
                io.Feed(Read(PAGE | address, 0, (byte)value));
            io.Feed(Write(PAGE, 0, 0x9A));
            Assert.Equal(2u, io.Feed(Read(ISDU | 0x10, 1, 1, 2)).OnRequestDataLen);
            io.Feed(Write(PAGE, 0, 0x99));
            // The master's four bytes are process data out; the device's are 2 on-request bytes
            // plus 2 process data in.
            frame = io.Feed(Frame(READ, 2, new byte[] { 9, 9, 9, 9 }, new byte[] { 1, 2, 3, 4 }));
            Assert.Equal((2u, 4u, 2u), (frame.OnRequestDataLen, frame.ProcessDataOutLen, frame.ProcessDataInLen));
            Assert.True(frame.IsMasterChecksumCorrect && frame.IsDeviceChecksumCorrect);

            // An 8-bit PD in descriptor gives 1 byte; operate code 5 with 1 byte in gives 2.
            io.Parser.RestartParsing();
            foreach (var (address, value) in new[] { (3, 0x1B), (5, 0x08), (6, 0x00) })
                io.Feed(Read(PAGE | address, 0, (byte)value));
            // There is no 0x9A this time: going straight from startup to operate still applies the
            // lengths just read.
            io.Feed(Write(PAGE, 0, 0x99));
            // The three device bytes split as 2 on-request bytes and 1 process data in byte.
            frame = io.Feed(Frame(READ, 2, new byte[0], new byte[] { 1, 2, 3 }));
            Assert.Equal((2u, 0u, 1u), (frame.OnRequestDataLen, frame.ProcessDataOutLen, frame.ProcessDataInLen));

            // RestartParsing goes back to the configured lengths: 1 on-request, 2 in, 0 out.
            io.Parser.RestartParsing();
            Assert.Equal(OperateState.STARTUP, io.Parser.OperateState);
            io.Feed(Write(PAGE, 0, 0x99));
            // MC 0 is a read on the process channel at address 0; the three device bytes split as
            // 1 on-request byte and 2 process data in bytes.
            frame = io.Feed(Read(0, 2, 1, 2, 3));
            Assert.Equal((1u, 0u, 2u), (frame.OnRequestDataLen, frame.ProcessDataOutLen, frame.ProcessDataInLen));
            Assert.True(frame.IsDeviceChecksumCorrect);
        }

        [Fact]
        public void IsdusDecodeRequestsOverSeveralFrames()
        {
            var io = Operate(2);
            // The first byte holds both I-service and length: 0x15 is a write with an 8-bit index,
            // 5 bytes long. Those bytes are the header, index 0x20, data 0xAB 0xCD and the check
            // byte.
            io.Isdu(false, 2, WithChk(0x15, 0x20, 0xAB, 0xCD));
            // 0xA4 is a read with an 8-bit index and a subindex, 4 bytes long.
            io.Isdu(false, 2, WithChk(0xA4, 0x21, 0x03));
            // 0x36 is a write with a 16-bit index and a subindex, 6 bytes long, which leaves the
            // single payload byte 0xEE.
            io.Isdu(false, 2, WithChk(0x36, 0x12, 0x34, 0x05, 0xEE));
            // 0xB5 is a read with a 16-bit index and a subindex, 5 bytes long.
            io.Isdu(false, 2, WithChk(0xB5, 0x12, 0x35, 0x06));
            var (w8, r8sub, w16, r16) = (io.Isdus[0], io.Isdus[1], io.Isdus[2], io.Isdus[3]);
            Assert.Equal((Isdu.Iservice.WRITE_REQUEST_INDEX8, 0x20), (w8.IService, w8.Index));
            Assert.Equal(new byte[] { 0xAB, 0xCD }, w8.PayloadData.Take(w8.PayloadLength));
            Assert.Equal((Isdu.Iservice.READ_REQUEST_INDEX8_SUBINDEX, 0x21, 3), (r8sub.IService, r8sub.Index, r8sub.Subindex));
            Assert.Equal((0x1234, 5, 1), (w16.Index, w16.Subindex, w16.PayloadLength));
            Assert.Equal((Isdu.Iservice.READ_REQUEST_INDEX16_SUBINDEX, 0x1235, 6), (r16.IService, r16.Index, r16.Subindex));
            Assert.All(io.Isdus, isdu => Assert.True(isdu.IsChecksumCorrect && isdu.Type == Isdu.IsduType.REQUEST));
            // Six bytes sent in frames of 2 on-request bytes take three frames, so the end frame
            // id is two past the start.
            Assert.Equal((w16.StartFrameId + 2, Isdu.IsduType.REQUEST), (w16.EndFrameId, w16.Type));
        }

        [Fact]
        public void IsdusDecodeBusyResponsesErrorCodesAndExtendedLength()
        {
            var io = Operate(4);
            // A lone 0x01 is a busy response and has no check byte.
            io.Isdu(true, 4, 0x01);
            byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // Length nibble 1 in 0xD1 means the next byte, 19, gives the full length: 2 header
            // bytes, 16 data bytes and the check byte.
            io.Isdu(true, 4, WithChk(new byte[] { 0xD1, 19 }.Concat(data).ToArray()));
            // 0xC4 is a negative read response of 4 bytes carrying error code 0x8011.
            io.Isdu(true, 4, WithChk(0xC4, 0x80, 0x11));
            // 0x52 is a positive write response of 2 bytes, but its check byte 0x53 is not 0x52,
            // the XOR of the only other byte.
            io.Isdu(true, 4, 0x52, 0x53);
            var (busy, extended, negative, wrongChk) = (io.Isdus[0], io.Isdus[1], io.Isdus[2], io.Isdus[3]);
            Assert.Equal(Isdu.IsduType.BUSY, busy.Type);
            Assert.Equal(19, extended.IsduLength);
            Assert.Equal(data, extended.PayloadData.Take(extended.PayloadLength));
            Assert.True(extended.IsChecksumCorrect);
            Assert.Equal((Isdu.Iservice.READ_RESPONSE_NEG, true, 0x8011), (negative.IService, negative.HasErrorCode, negative.ErrorCode));
            Assert.True(negative.IsChecksumCorrect);
            Assert.Equal(Isdu.Iservice.WRITE_RESPONSE_POS, wrongChk.IService);
            Assert.False(wrongChk.IsChecksumCorrect);
        }

        [Fact]
        public void TransfersPairRequestsWithResponses()
        {
            var io = Operate(2);
            // A write request of 4 bytes to index 2 with payload 0x80. The busy response after it
            // adds no transfer, and the positive write response 0x52 completes the transfer.
            io.Isdu(false, 2, WithChk(0x14, 0x02, 0x80));
            io.Isdu(true, 2, 0x01);
            io.Isdu(true, 2, WithChk(0x52));
            // A read of index 0x15, answered below by a negative response, gives a failed transfer
            // that keeps the error code.
            io.Isdu(false, 2, WithChk(0x93, 0x15));
            io.Isdu(true, 2, WithChk(0xC4, 0x80, 0x11));
            io.Isdu(true, 2, WithChk(0x52));
            Assert.Equal(2, io.Transfers.Count);
            var (command, failed) = (io.Transfers[0], io.Transfers[1]);
            Assert.Equal((IolinkTransfer.TransferType.WRITE_INDEX, 2, true, true), (command.Type, command.Index, command.Success, command.IsCommand));
            Assert.Equal(new byte[] { 0x80 }, command.Payload);
            Assert.Equal((IolinkTransfer.TransferType.READ_INDEX, 0x15, false, 0x8011), (failed.Type, failed.Index, failed.Success, failed.ErrorCode));
            Assert.False(failed.IsCommand);
        }

        [Fact]
        public void PageFramesAreDirectParameterTransfers()
        {
            var io = new Io();
            // Writing 0x5A to page address 0 is the fallback command.
            io.Feed(Write(PAGE, 0, 0x5A));
            io.Feed(Read(PAGE | 2, 0, 0x1E));
            // Page addresses from 0x10 up map to index 1 with the page address as subindex; the
            // lower addresses above map to index 0.
            io.Feed(Write(PAGE | 0x10, 0, 0x77));
            // A TYPE_0 read on the ISDU channel adds no transfer, so only three are recorded.
            io.Feed(Read(ISDU | 0x10, 0, 0x00));
            var (fallback, minCycle, vendor) = (io.Transfers[0], io.Transfers[1], io.Transfers[2]);
            Assert.Equal(3, io.Transfers.Count);
            Assert.Equal((IolinkTransfer.TransferType.WRITE_SUBINDEX, 0, 0, true, true), (fallback.Type, fallback.Index, fallback.Subindex, fallback.IsCommand, fallback.IsFallback));
            Assert.Equal((IolinkTransfer.TransferType.READ_SUBINDEX, 0, 2, false), (minCycle.Type, minCycle.Index, minCycle.Subindex, minCycle.IsCommand));
            Assert.Equal(new byte[] { 0x1E }, minCycle.Payload);
            Assert.True(minCycle.ChecksumCorrect);
            Assert.Equal((1, 0x10, false), (vendor.Index, vendor.Subindex, vendor.IsCommand));
        }

        [Fact]
        public void EventsAreLegacyExtendedOrConfirmations()
        {
            var io = new Io();
            // Status byte 0x05 has bit 7 clear, which makes it a legacy event with code 5.
            io.Feed(Read(DIAGNOSIS, 0, 0x05));
            // Two extended events arrive byte by byte. The first is status 0x83 with activated
            // slots E0 and E1, qualifier 0xD4 and code 0x1801. The second is status 0x81,
            // qualifier 0xDC and code 0x4002. The two qualifiers differ only in bit 3, the source:
            // device for 0xD4, master for 0xDC.
            foreach (byte b in new byte[] { 0x83, 0xD4, 0x18, 0x01, 0x81, 0xDC, 0x40, 0x02 })
                io.Feed(Read(DIAGNOSIS, 0, b));
            // The master's write of 0xFF to diagnosis is recorded as the confirmation.
            io.Feed(Write(DIAGNOSIS, 0, 0xFF));
            var (legacy, device, master, confirmation) = (io.Events[0], io.Events[1], io.Events[2], io.Events[3]);
            Assert.Equal((true, (ushort)5), (legacy.IsLegacyType, legacy.EventCode));
            Assert.Equal((false, (ushort)0x1801, EventSource.DEVICE), (device.IsLegacyType, device.EventCode, device.Source));
            // Qualifier 0xD4 decodes as mode bits 11 (appears), type bits 01 (notification) and
            // instance bits 100 (application).
            Assert.Equal((EventInstance.APPLICATION, EventType.NOTIFICATION, EventMode.EVENT_APPEARS), (device.Instance, device.Type, device.Mode));
            Assert.Equal("E0 E1 ", device.ActivatedEvents.ToString());
            Assert.Equal((EventSource.MASTER, (ushort)0x4002), (master.Source, master.EventCode));
            Assert.True(confirmation.IsConfirmation);
            Assert.Equal(4, io.Events.Count);
        }

        [Fact]
        public void DeviceIdentificationKeepsDeviceAndMasterValues()
        {
            var io = new Io();
            // Only the vendor id's low byte is known at this point, so the value stays unset until
            // address 7 arrives.
            io.Feed(Read(PAGE | 8, 0, 0x2A));
            Assert.False(io.Info.VendorId.IsSet);
            io.Feed(Read(PAGE | 7, 0, 0x01));
            foreach (var (address, value) in new[] { (9, 0x12), (10, 0x34), (11, 0x56) })
                io.Feed(Read(PAGE | address, 0, (byte)value));
            io.Feed(Read(PAGE | 4, 0, 0x10));
            // The master writes its own device id 0x000007, master cycle time 0x4A and revision
            // 0x11. The info keeps these beside the device's values and notes that the device id
            // was overwritten.
            foreach (var (address, value) in new[] { (9, 0x00), (10, 0x00), (11, 0x07), (1, 0x4A), (4, 0x11) })
                io.Feed(Write(PAGE | address, 0, (byte)value));
            // 0x9E has time base bits 10, which gives 32 ms + 1.6 ms × 30 = 80 ms. The master's
            // 0x4A uses base 01, giving 6.4 ms + 0.4 ms × 10 = 10.4 ms.
            io.Feed(Read(PAGE | 2, 0, 0x9E));
            // 0xC3 has the byte flag set and length 3, which means 4 bytes out.
            io.Feed(Read(PAGE | 6, 0, 0xC3));
            Assert.Equal("298", io.Info.VendorId.GetAsciiString());
            Assert.Equal("M: 7 D: 1193046", io.Info.DeviceId.GetAsciiString());
            Assert.True(io.Info.IsDeviceIdOverwritten);
            // A revision shows as its byte's two hex digits: 0x11 from the master, 0x10 from the
            // device.
            Assert.Equal("M: 11 D: 10", io.Info.RevisionId.GetAsciiString());
            Assert.Equal("10.4 ms", io.Info.MasterCycleTime.GetAsciiString());
            Assert.Equal("80 ms", io.Info.MinCycleTime.GetAsciiString());
            Assert.Equal("4 bytes", io.Info.PdOutDescriptor.GetAsciiString());
            Assert.True(io.Info.PdOutDescriptor.GetBoolValue());
        }

        [Fact]
        public void DeviceIdentificationTakesTextFromSuccessfulReads()
        {
            var info = new IolinkDeviceInfo();
            // Builds a transfer whose payload is the UTF-8 text, a successful read by index unless
            // told otherwise.
            IolinkTransfer Text(int index, string text, bool success = true, IolinkTransfer.TransferType type = IolinkTransfer.TransferType.READ_INDEX)
            {
                byte[] payload = Encoding.UTF8.GetBytes(text);
                return new IolinkTransfer { Index = index, Type = type, Success = success, Payload = payload, PayloadLength = payload.Length };
            }
            info.ParseTransfer(Text(0x12, "Pressure sensor"));
            // The serial number keeps only its first 16 characters.
            info.ParseTransfer(Text(0x15, "SN-0123456789ABCDEF"));
            // A failed read leaves the firmware revision unset.
            info.ParseTransfer(Text(0x17, "V1.2", false));
            // A write of the tag is not taken either.
            info.ParseTransfer(Text(0x18, "tag", true, IolinkTransfer.TransferType.WRITE_INDEX));
            Assert.Equal("Pressure sensor", info.ProductName.GetAsciiString());
            Assert.Equal("SN-0123456789ABC", info.SerialNumber.GetAsciiString());
            Assert.False(info.FirmwareRevision.IsSet);
            Assert.False(info.ApplicationSpecificTag.IsSet);
        }

        [Fact]
        public void ComparerChecksSpeedThenBytes()
        {
            IolinkRawFrame Raw(int status, params byte[] bytes) => new IolinkRawFrame(new IolinkFrameTimestamp(0), bytes, status);
            var options = new FrameCompareOptions();
            // Statuses 2 and 6 count as the same speed, while 2 and 3 do not. Once the speeds
            // match, the bytes must match in both value and length.
            Assert.Equal(FrameCompareError.NO_ERROR, IolinkFrameComparer.Compare(options, Raw(2, 1, 2), Raw(6, 1, 2)));
            Assert.Equal(FrameCompareError.BAUDRATE_MISMATCH, IolinkFrameComparer.Compare(options, Raw(2, 1, 2), Raw(3, 1, 2)));
            Assert.Equal(FrameCompareError.RAW_DATA_MISMATCH, IolinkFrameComparer.Compare(options, Raw(2, 1, 2), Raw(2, 1, 3)));
            Assert.Equal(FrameCompareError.RAW_DATA_MISMATCH, IolinkFrameComparer.Compare(options, Raw(2, 1, 2), Raw(2, 1)));
        }

        [Fact]
        public void RawFramesReadTheAnalyzerBuffer()
        {
            // Bytes 1 to 4 are the little-endian timestamp 0x80002710 and byte 5 holds the status
            // bits. The data runs from byte 7 up to the given length 9, so the trailing 0x99 is
            // not part of the frame.
            byte[] buffer = { 0x10, 0x10, 0x27, 0x00, 0x80, 0x45, 0x00, 0xA2, 0x00, 0x99 };
            var frame = new IolinkRawFrame(buffer, 9);
            Assert.Equal(0x80002710L, frame.Timestamp.Stamp);
            Assert.Equal(0x45, frame.StatusBits);
            Assert.Equal((IolinkRawFrame.ComSpeed.COM1, true, true), (frame.Speed, frame.IsWakeupFrame, frame.IsSioFrame));
            Assert.Equal(new byte[] { 0xA2, 0x00 }, frame.RawData);
            // An all-zero status gives no speed and clears both the wake-up and SIO flags.
            frame = new IolinkRawFrame(new byte[8], 8);
            Assert.Equal((IolinkRawFrame.ComSpeed.NONE, false, false), (frame.Speed, frame.IsWakeupFrame, frame.IsSioFrame));
        }

        [Fact]
        public void StatisticsResetKeepsTheTotal()
        {
            var statistics = new IolinkParserStatistics();
            // FramesString shows the displayed frames, followed by the frame count in parentheses.
            statistics.AddFrames(40);
            statistics.AddFramesDisplayed(12);
            statistics.AddFramesReceivedTotal(40);
            Assert.Equal("12 (40)", statistics.FramesString);
            // Reset clears the counts shown in FramesString but keeps FramesReceivedTotal; only
            // ResetAll clears that total.
            statistics.Reset();
            Assert.Equal(("0 (0)", 40), (statistics.FramesString, statistics.FramesReceivedTotal));
            statistics.ResetAll();
            Assert.Equal(0, statistics.FramesReceivedTotal);
        }
    }
}
