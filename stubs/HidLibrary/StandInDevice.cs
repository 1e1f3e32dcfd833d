// Part of the stand-in for the HidLibrary package: it stands in for a USB HID device, which takes
// the reports the host writes and sends input reports back. Tests plug such devices in and out
// through HidDevices.
using System;
using System.Collections.Generic;

namespace HidLibrary
{
    public class StandInDevice
    {
        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public string SerialNumber { get; private set; }

        /// <summary>
        /// The reports the host wrote, in order.
        /// </summary>
        public List<byte[]> ReportsTaken { get; private set; }

        internal HidDevice HidDevice { get; set; }

        public StandInDevice(int vendorId, int productId, string serialNumber)
        {
            VendorId = vendorId;
            ProductId = productId;
            SerialNumber = serialNumber;
            ReportsTaken = new List<byte[]>();
        }

        public virtual void Take(byte[] report)
        {
            lock (ReportsTaken)
            {
                ReportsTaken.Add(report);
            }
        }

        /// <summary>
        /// Sends the bytes as input reports: report id 1, the length byte, up to 62 data bytes.
        /// The host sees them only while its handle is open.
        /// </summary>
        public void Send(byte[] data)
        {
            lock (this)
            {
                for (int start = 0; start < data.Length; start += 62)
                {
                    byte[] report = new byte[HidDevice.REPORT_LENGTH];
                    int length = Math.Min(62, data.Length - start);
                    report[0] = 1;
                    report[1] = (byte)length;
                    Array.Copy(data, start, report, 2, length);
                    HidDevice.Deliver(report);
                }
            }
        }
    }
}
