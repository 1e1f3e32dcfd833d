/*
 * Tests the firmware Downloader against the analyzer that AnalyzerTest supplies through Com and
 * Analyzer. The Image helper builds a byte image with header fields at fixed offsets. The tests
 * pass that image to DownloadBinaryImage and check four things: the return code, the Complete,
 * progress and status events, the DownloaderStatusViewModel that listens to those events, and what
 * the analyzer holds afterwards. A separate test checks GetBuildNrOfImage on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellenex.IolinkAnalyzer;
using HidLibrary;
using Xunit;

namespace Ellenex.Tests
{
    public class DownloaderTests : AnalyzerTest
    {
        /// <summary>
        /// An image whose header holds the bootloader start at byte 0, the firmware start at 20 and
        /// the build number at 28.
        /// </summary>
        static byte[] Image(uint bootloaderStart, uint firmwareStart, uint buildNr, int length)
        {
            // The i * 7 filler gives the body a varying, mostly nonzero pattern, so a comparison
            // can tell the image from the zero padding the download appends.
            byte[] image = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
            BitConverter.GetBytes(bootloaderStart).CopyTo(image, 0);
            BitConverter.GetBytes(firmwareStart).CopyTo(image, 20);
            // Offsets 0, 20 and 28 must each have four free bytes, so length has to be at least
            // 32; the build number test uses exactly 32.
            BitConverter.GetBytes(buildNr).CopyTo(image, 28);
            return image;
        }

        [Fact]
        public void DownloadGoesThroughTheBootloaderAndLandsTheImage()
        {
            byte[] image = Image(0x08004000, 0x08000000, 4711, 300);
            var downloader = new Downloader(Com);
            var viewModel = new DownloaderStatusViewModel(downloader);
            var progress = new List<int>();
            var status = new List<string>();
            bool? completed = null;
            downloader.DownloadProgressUpdate += promille => progress.Add(promille);
            downloader.DownloadStatusUpdate += text => status.Add(text.TrimEnd());
            downloader.Complete += successful => completed = successful;

            Assert.Equal(0, downloader.DownloadBinaryImage(0, image));
            Assert.True(completed);
            Assert.True(Analyzer.RunsBootloader);
            // The analyzer ends up with the 300 image bytes plus 84 zeros, 384 in all, so the
            // download pads the image with zeros before sending it.
            Assert.Equal(image.Concat(new byte[84]), Analyzer.Image);
            // Progress is given in promille and stops short of 1000: 0, 333 and 666 are thirds of
            // the padded image, rounded down.
            Assert.Equal(new[] { 0, 333, 666 }, progress);
            Assert.Equal(new[] { "Connecting to bootloader ...", "Send download start ...", "Downloading ...", "Finishing download ...", "Download finished successfully!" }, status);
            // The view model holds the last progress value and only the last status line, with a
            // newline appended, not all five lines.
            Assert.Equal((666, "Download finished successfully!" + Environment.NewLine, true), (viewModel.Progress, viewModel.StatusText, viewModel.IsComplete));
            Assert.Equal(0, Com.CheckBuildNr(downloader.GetBuildNrOfImage(image)));
            Assert.Equal(4711, Analyzer.BuildNr);
        }

        [Fact]
        public void DownloadWithoutAnalyzerCompletesWithFalse()
        {
            HidDevices.Unplug(Analyzer);
            var downloader = new Downloader(Com);
            bool? completed = null;
            downloader.Complete += successful => completed = successful;
            Assert.NotEqual(0, downloader.DownloadBinaryImage(0, Image(0x08004000, 0x08000000, 4711, 300)));
            Assert.False(completed);
        }

        [Fact]
        public void BuildNrCountsOnlyWhenTheFirmwareStartsBelowTheBootloader()
        {
            var downloader = new Downloader(Com);
            Assert.Equal(4711, downloader.GetBuildNrOfImage(Image(0x08004000, 0x08000000, 4711, 32)));
            // Here the firmware start lies above the bootloader start, so the build number field
            // is ignored and 0 comes back.
            Assert.Equal(0, downloader.GetBuildNrOfImage(Image(0x08000000, 0x08004000, 4711, 32)));
            // 0x80000001 comes back as 2147483649 rather than a negative number, so the header's
            // build number is read as unsigned.
            Assert.Equal(2147483649, downloader.GetBuildNrOfImage(Image(0x08004000, 0x08000000, 0x80000001, 32)));
        }
    }
}
