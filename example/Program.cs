/*
 * Connects to an analyzer whose firmware reports label "IOLA-FW" (or "IOLA-BL" for its
 * bootloader), prints its device info, then either captures traffic for a number of seconds or
 * downloads a firmware image, and finally prints HID byte counts and disconnects. In capture mode
 * the frame handler parses each raw frame, prints it with any transfers and events, and feeds it
 * to an IolinkDeviceInfo whose identification items are printed once capture stops. In download
 * mode the progress, status and completion handlers are attached first, the image is sent, and the
 * image's build number is then checked against the analyzer.
 */
using System;
using System.IO;
using System.Threading;
using Ellenex.Iolink;
using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.IolinkAnalyzer;

namespace Ellenex.Example
{
    /// <summary>
    /// A caller of the libraries: captures and decodes IO-Link traffic, or downloads firmware.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Exit codes are 2 for bad arguments, 1 when no analyzer connects and 0 otherwise; at
            // least two arguments are needed, such as "capture 10" or "download fw.bin 3".
            if (args.Length < 2 || (args[0] != "capture" && args[0] != "download"))
            {
                Console.WriteLine("usage: capture SECONDS | download IMAGE [BLOCK]");
                return 2;
            }

            var com = new AnalyzerCom();
            if (!com.Connect(null, new AnalyzerComDeviceDescriptor("IOLA-FW", "IOLA-BL")))
            {
                Console.WriteLine("No analyzer found");
                return 1;
            }
            DeviceInfo device;
            com.GetDeviceInfo(out device, 1000);
            Console.WriteLine("Analyzer {0} {1}.{2}.{3}, build {4}, serial {5}", device.FirmwareLabel, device.FirmwareMajor,
                device.FirmwareMinor, device.FirmwareBuild, device.UniqueBuildNr, device.SerialNumberString);

            if (args[0] == "capture")
            {
                Capture(com, int.Parse(args[1]));
            }
            else
            {
                // The optional third argument is the block number, so "download fw.bin 3" uses
                // block 3 and "download fw.bin" uses block 0; int.Parse throws FormatException on
                // a non-numeric argument, which nothing here catches.
                Download(com, File.ReadAllBytes(args[1]), (args.Length > 2) ? int.Parse(args[2]) : 0);
            }

            // The counts cover the whole session, including the device info request made before
            // capture or download.
            Console.WriteLine("HID: {0} bytes sent, {1} bytes read, {2} bytes in the rx buffer", com.ComStatistics.BytesSent,
                com.ComStatistics.BytesRead, com.ComStatistics.BytesRxBuffer);
            com.Disconnect();
            return 0;
        }

        static void Capture(AnalyzerCom com, int seconds)
        {
            var parser = new IolinkParser(new IolinkParserSettings());
            var info = new IolinkDeviceInfo();
            // The handler is attached before StartCapture so that frames sent right after capture
            // starts are not missed; info is read by this method only after StopCapture returns.
            com.RawFrameReceived += raw =>
            {
                Frame frame = parser.ParseRawFrame(raw);
                // Checksums print "ok" only when both the master and the device checksum are
                // correct.
                Console.WriteLine("{0,9} us {1,-11} {2} {3,-9} {4,2}  {5}  checksums {6}", raw.Timestamp.Stamp, frame.OperateState,
                    (frame.AccessType == AccessType.ACCESS_READ) ? "R" : "W", frame.ComChannel, frame.Address,
                    BitConverter.ToString(frame.RawBytes), (frame.IsMasterChecksumCorrect && frame.IsDeviceChecksumCorrect) ? "ok" : "wrong");
                info.ParseFrame(frame);

                Isdu isdu = parser.ParseIsdu(frame);
                // Each frame can give up to two transfers, one from its ISDU when ParseIsdu
                // returns one and one from the frame itself; nulls are skipped, so zero, one or
                // two transfer lines follow each frame line.
                foreach (IolinkTransfer transfer in new[] { (isdu != null) ? parser.ParseTransferIsdu(isdu) : null, parser.ParseTransferFrame(frame) })
                {
                    if (transfer != null)
                    {
                        // A null Payload is printed as an empty string rather than passed to
                        // BitConverter.ToString.
                        Console.WriteLine("   transfer {0} {1} index {2} subindex {3}: {4} {5}", transfer.Channel, transfer.Type, transfer.Index,
                            transfer.Subindex, BitConverter.ToString(transfer.Payload ?? new byte[0]), transfer.Success ? "ok" : "failed");
                        info.ParseTransfer(transfer);
                    }
                }

                IolinkEvent ev = parser.ParseEvent(frame);
                if (ev != null)
                {
                    // EventCode is printed as four hex digits, for example 6 as 0x0006.
                    Console.WriteLine(ev.IsConfirmation ? "   event confirmed" : string.Format("   event 0x{0:X4} {1} {2} {3}", ev.EventCode, ev.Source, ev.Type, ev.Mode));
                }
            };

            com.StartCapture(1000);
            // The main thread only sleeps while the handler runs on events; for example, 10
            // seconds gives 10000 ms.
            Thread.Sleep(seconds * 1000);
            com.StopCapture(1000);

            Console.WriteLine("Device identification:");
            // Pairing each label with its item keeps the print order fixed.
            var items = new (string, DeviceInfoItem)[]
            {
                ("Vendor id", info.VendorId), ("Device id", info.DeviceId), ("Revision id", info.RevisionId),
                ("Min cycle time", info.MinCycleTime), ("Master cycle time", info.MasterCycleTime),
                ("PD in", info.PdInDescriptor), ("PD out", info.PdOutDescriptor), ("Vendor name", info.VendorName),
                ("Vendor text", info.VendorText), ("Product name", info.ProductName), ("Product id", info.ProductId),
                ("Product text", info.ProductText), ("Serial number", info.SerialNumber), ("Hardware revision", info.HardwareRevision),
                ("Firmware revision", info.FirmwareRevision), ("Application tag", info.ApplicationSpecificTag)
            };
            foreach (var (name, item) in items)
            {
                Console.WriteLine("  {0,-18} {1}", name, item.GetAsciiString());
            }
        }

        static void Download(AnalyzerCom com, byte[] image, int blockNr)
        {
            var downloader = new Downloader(com);
            downloader.DownloadProgressUpdate += promille => Console.WriteLine("Progress {0} promille", promille);
            downloader.DownloadStatusUpdate += status => Console.WriteLine(status.TrimEnd());
            downloader.Complete += successful => Console.WriteLine(successful ? "Download complete" : "Download failed");
            downloader.DownloadBinaryImage(blockNr, image);

            // The build number is read from the image, and the download is reported as held when
            // CheckBuildNr returns 0.
            long buildNr = downloader.GetBuildNrOfImage(image);
            Console.WriteLine((com.CheckBuildNr(buildNr) == 0) ? "The analyzer holds build {0}" : "The analyzer does not hold build {0}", buildNr);
        }
    }
}
