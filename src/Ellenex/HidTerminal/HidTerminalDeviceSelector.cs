using System;

namespace Ellenex.HidTerminal
{
    /// <summary>
    /// The HID devices a identifies a single device
    /// </summary>
	public class HidTerminalDeviceSelector
    {
        public int VendorId { get; private set; }
        public int DeviceId { get; private set; }
        public string SerialNumber { get; private set; }
        public byte[] SerialNumberBytes { get; private set; }
        public bool MatchSerialNumber { get; private set; }

        /// <param name="vendorId">Vendor Identifier</param>
        /// <param name="deviceId">Device Identifier</param>
        public HidTerminalDeviceSelector(int vendorId, int deviceId)
        {
            this.VendorId = vendorId;
            this.DeviceId = deviceId;
            // Without a serial number, Open takes the first enumerated device with these ids. The
            // empty serial fields keep both properties non-null.
            this.MatchSerialNumber = false;

            this.SerialNumberBytes = new byte[0];
            this.SerialNumber = "";
        }

        /// <param name="vendorId">Vendor Identifier</param>
        /// <param name="deviceId">Device Identifier</param>
        /// <param name="serialNumberBytes">Byte array with the serial number</param>
        public HidTerminalDeviceSelector(int vendorId, int deviceId, byte[] serialNumberBytes)
        {
            this.VendorId = vendorId;
            this.DeviceId = deviceId;
            this.MatchSerialNumber = true;
            // Open compares these raw bytes with each device's serial, not the converted
            // SerialNumber string.
            this.SerialNumberBytes = serialNumberBytes;
            this.SerialNumber = Misc.ByteArrayConverter.UnicodeByteArrayToString(serialNumberBytes);
        }
    }
}
