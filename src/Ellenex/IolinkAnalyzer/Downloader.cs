using Ellenex.HidTerminal;
using Ellenex.Iolink;
using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.Iolink.Protocol;
using System;
using System.Windows;
using System.Diagnostics;

namespace Ellenex.IolinkAnalyzer
{
    public class Downloader
    {
        #region Fields
        AnalyzerCom _com;

        // Events
        public delegate void DownloadProgressUpdateDelegate(int promille);
        public event DownloadProgressUpdateDelegate DownloadProgressUpdate;

        public delegate void DownloadStatusUpdateDelegate(string status);
        public event DownloadStatusUpdateDelegate DownloadStatusUpdate;

        public delegate void CompleteDelegate(bool successful);
        public event CompleteDelegate Complete;
        
        public static int PackageSizeByte = 128;
        #endregion

        #region Methods
        public Downloader(AnalyzerCom com)
        {
            _com = com;
        }

        public long GetBuildNrOfImage(byte[] image)
        {
            long buildNr = 0;
            long blStart = ParseUint32(image, 0);
            long fwStart = ParseUint32(image, 20);

            if (fwStart < blStart)
            {
                buildNr = ParseUint32(image, 28);
            }

            return buildNr;
        }

        private void updateStatus(string status)
        {
            Debug.Write(status);
            if (DownloadStatusUpdate != null)
            {
                DownloadStatusUpdate(status);
            }
        }

        private int connectToBootloader()
        {
            int result = 0;

            // connect to device
            bool bResult = _com.ConnectBootloader();
            if (bResult == false)
            {
                return -1;
            }

            // get device ident
            DeviceInfo info;
            bResult = _com.GetDeviceInfo(out info, 1000);
            if (bResult == false)
            {
                return -1;
            }
            else
            {
                if (!info.CanDownloadFirmware)
                {
                    Debug.WriteLine("Connected to {0}, but it is not able to download", info.FirmwareLabel);
                    result = -1;
                }
            }

            return result;
        }

        public int DownloadBinaryImage(int blockNr, byte[] image)
        {
            int result = 0;
            bool error = false;


            updateStatus("Connecting to bootloader ..." + Environment.NewLine);

            // connect to bootloader
            result = connectToBootloader();
            if (result != 0)
            {
                updateStatus("Could not connect to bootloader ..." + Environment.NewLine);
                if (Complete != null)
                {
                    Complete(false);
                }
                return result;
            }

            // inform bootloader about download
            updateStatus("Send download start ..." + Environment.NewLine);
            result = _com.DownloadStart(blockNr, 4000);
            if(result != 0)
            {
                updateStatus("Could not send download start!");
                if (Complete != null)
                {
                    Complete(false);
                }
                return result;
            }

            // download all packages
            int packageCnt = image.Length / PackageSizeByte;
            if(image.Length % PackageSizeByte != 0)
            {
                packageCnt++;
            }

            updateStatus("Downloading ..." + Environment.NewLine);
            for (int package = 0; package < packageCnt && !error; package++)
            {
                // build startAddr and content
                byte[] content = new byte[PackageSizeByte];
                int startAddr = package * PackageSizeByte;
                int contentLen = image.Length - (package * PackageSizeByte);

                // empty package
                Array.Clear(content, 0, PackageSizeByte);

                // calculate number of bytes to copy
                if (contentLen >= PackageSizeByte)
                {
                    Array.Copy(image, package * PackageSizeByte, content, 0, PackageSizeByte);
                }
                else
                {
                    Array.Copy(image, package * PackageSizeByte, content, 0, contentLen);
                }

                // send the request and wait for the confirm
                result = _com.DownloadPackage(startAddr, content, 1000);
#if DEBUG
                Debug.Write(String.Format("DOWNLOAD {0} {1:X}", startAddr, content.Length));
#endif
                // prepare result
                if (result != 0)
                {
                    updateStatus(String.Format("Error occured: {0}" + Environment.NewLine, result));
                    error = true;
                }

                // update status
                if (DownloadProgressUpdate != null)
                {
                    double status = ((double)package / packageCnt) * 1000.0;
                    DownloadProgressUpdate((int)status);
                }
            }


            updateStatus("Finishing download ..." + Environment.NewLine);
            result = _com.DownloadFinished(1000);
            if (result != 0 || error == true)
            {
                updateStatus("Download finished with error!" + Environment.NewLine);
            }
            else
            {
                updateStatus("Download finished successfully!" + Environment.NewLine);
            }

            // Inform about download complete
            if (Complete != null)
            {
                if (result != 0 || error == true)
                {
                    Complete(false);
                }
                else
                {
                    Complete(true);
                }
            }

            // a failed package fails the download, even when the finish request was confirmed
            if (error == true && result == 0)
            {
                result = -1;
            }
            return result;
        }
        
        public static long ParseUint32(byte[] buf, int index)
        {
            long value = 0;
            value += buf[index];
            value += buf[index + 1] << 8;
            value += buf[index + 2] << 16;
            value += (long)buf[index + 3] << 24;
            return value;
        }
        #endregion
    }
}
