using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ellenex.Iolink;

namespace Ellenex.Tests
{
    /// <summary>
    /// Builds IO-Link frames with valid checksums and decodes them as a caller of IolinkParser
    /// joins its parts.
    /// </summary>
    public class Io
    {
        public const byte READ = 0x80, PAGE = 0x20, DIAGNOSIS = 0x40, ISDU = 0x60;

        /// <summary>
        /// IO-Link checksum: XOR with seed 0x52 over the bytes, checksum bits zero, folded to six bits.
        /// </summary>
        public static byte Checksum(IEnumerable<byte> bytes)
        {
            int cs = 0x52;
            foreach (byte b in bytes) cs ^= b;
            int r = 0;
            for (int i = 0; i < 4; i++) r |= (((cs >> (2 * i)) ^ (cs >> (2 * i + 1))) & 1) << i;
            r |= ((cs ^ (cs >> 2) ^ (cs >> 4) ^ (cs >> 6)) & 1) << 4;
            r |= (((cs >> 1) ^ (cs >> 3) ^ (cs >> 5) ^ (cs >> 7)) & 1) << 5;
            return (byte)r;
        }

        /// <summary>
        /// MC, CKT with the M-sequence type, the master's bytes; then the device's bytes and CKS
        /// with its flag bits.
        /// </summary>
        public static byte[] Frame(int mc, int type, byte[] master, byte[] device, int flags = 0)
        {
            var m = new List<byte> { (byte)mc, (byte)(type << 6) };
            m.AddRange(master);
            m[1] |= Checksum(m);
            var d = new List<byte>(device) { (byte)flags };
            d[d.Count - 1] |= Checksum(d);
            return m.Concat(d).ToArray();
        }

        public static byte[] Read(int mc, int type, params byte[] device) => Frame(READ | mc, type, new byte[0], device);

        public static byte[] Write(int mc, int type, params byte[] master) => Frame(mc, type, master, new byte[0]);

        /// <summary>
        /// Waits up to five seconds for what other threads bring about.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(5);
            return condition();
        }

        public readonly IolinkParser Parser;
        public readonly IolinkDeviceInfo Info = new IolinkDeviceInfo();
        public readonly List<Isdu> Isdus = new List<Isdu>();
        public readonly List<IolinkTransfer> Transfers = new List<IolinkTransfer>();
        public readonly List<IolinkEvent> Events = new List<IolinkEvent>();

        public Io(IolinkParserSettings settings = null)
        {
            Parser = new IolinkParser(settings ?? new IolinkParserSettings());
        }

        /// <summary>
        /// A parser in operate from the start, with the given on-request and process data lengths.
        /// </summary>
        public static Io Operate(int od, int pdIn = 0, int pdOut = 0)
        {
            var settings = new IolinkParserSettings { Mode = ParserMode.MANUAL };
            settings.FrameParserSettings.ODLenOperate = od;
            settings.FrameParserSettings.PDInLenOperate = pdIn;
            settings.FrameParserSettings.PDOutLenOperate = pdOut;
            return new Io(settings);
        }

        public Frame Feed(byte[] bytes, int status = 2)
        {
            Frame frame = Parser.ParseRawFrame(new IolinkRawFrame(new IolinkFrameTimestamp(0), bytes, status));
            Info.ParseFrame(frame);
            Isdu isdu = Parser.ParseIsdu(frame);
            if (isdu != null)
            {
                Isdus.Add(isdu);
                Add(Parser.ParseTransferIsdu(isdu));
            }
            Add(Parser.ParseTransferFrame(frame));
            IolinkEvent ev = Parser.ParseEvent(frame);
            if (ev != null) Events.Add(ev);
            return frame;
        }

        void Add(IolinkTransfer transfer)
        {
            if (transfer == null) return;
            Transfers.Add(transfer);
            Info.ParseTransfer(transfer);
        }

        /// <summary>
        /// Sends an ISDU in frames of odLen on-request bytes, the first at flow control START:
        /// written by the master for a request, read from the device for a response.
        /// </summary>
        public void Isdu(bool response, int odLen, params byte[] isdu)
        {
            for (int i = 0; i * odLen < isdu.Length; i++)
            {
                byte[] od = isdu.Skip(i * odLen).Concat(new byte[odLen]).Take(odLen).ToArray();
                int mc = ISDU | (i == 0 ? 0x10 : i);
                Feed(response ? Read(mc, 1, od) : Write(mc, 1, od));
            }
        }

        /// <summary>
        /// The ISDU's bytes with its CHKPDU appended: the XOR of all others.
        /// </summary>
        public static byte[] WithChk(params byte[] isdu) => isdu.Append(isdu.Aggregate((byte)0, (a, b) => (byte)(a ^ b))).ToArray();
    }
}
