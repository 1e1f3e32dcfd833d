// Stands in for the HidLibrary package's HidDevice, the host's handle on a USB HID device: it
// passes the reports written to it to the stand-in device and queues the 64-byte input reports
// that the device sends while the handle is open.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace HidLibrary
{
    public class HidDeviceAttributes
    {
        public int VendorId { get; internal set; }
        public int ProductId { get; internal set; }
    }

    public class HidDevice
    {
        public const int REPORT_LENGTH = 64;

        readonly Queue<byte[]> _input = new Queue<byte[]>();
        bool _pluggedIn = true;

        internal StandInDevice Device { get; private set; }

        public HidDeviceAttributes Attributes { get; private set; }

        public bool IsOpen { get; private set; }

        public bool MonitorDeviceEvents { get; set; }

        public event Action Removed;

        internal HidDevice(StandInDevice device)
        {
            Device = device;
            Attributes = new HidDeviceAttributes { VendorId = device.VendorId, ProductId = device.ProductId };
            device.HidDevice = this;
        }

        public void OpenDevice()
        {
            lock (_input)
            {
                _input.Clear();
                IsOpen = _pluggedIn;
            }
        }

        public void CloseDevice()
        {
            lock (_input)
            {
                IsOpen = false;
                Monitor.PulseAll(_input);
            }
        }

        /// <summary>
        /// The serial number as UTF-16LE characters, padded with zero bytes.
        /// </summary>
        public void ReadSerialNumber(out byte[] data)
        {
            data = Encoding.Unicode.GetBytes(Device.SerialNumber.PadRight(32, '\0'));
        }

        public bool Write(byte[] report)
        {
            if (!IsOpen)
            {
                return false;
            }
            Device.Take(report);
            return true;
        }

        /// <summary>
        /// Copies the waiting input reports that fit into the buffer and returns their byte count;
        /// waits a short while when none is there, and returns 0 once the device is closed.
        /// </summary>
        public int ReadRawData(byte[] buffer)
        {
            lock (_input)
            {
                if (_input.Count == 0)
                {
                    Monitor.Wait(_input, 10);
                }
                int count = 0;
                while (IsOpen && _input.Count > 0 && count + REPORT_LENGTH <= buffer.Length)
                {
                    _input.Dequeue().CopyTo(buffer, count);
                    count += REPORT_LENGTH;
                }
                return count;
            }
        }

        internal void Deliver(byte[] report)
        {
            lock (_input)
            {
                if (IsOpen)
                {
                    _input.Enqueue(report);
                    Monitor.PulseAll(_input);
                }
            }
        }

        internal void Unplug()
        {
            lock (_input)
            {
                _pluggedIn = false;
                IsOpen = false;
                Monitor.PulseAll(_input);
            }
            if (MonitorDeviceEvents && Removed != null)
            {
                Removed();
            }
        }
    }
}
