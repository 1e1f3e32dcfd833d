using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using HidLibrary;
using System.Linq;

namespace Ellenex.HidTerminal
{
    /// <summary>
    /// Provides interface to Ellenex Terminal HID device
    /// </summary>
    public class HidTerminalCore
        : Stream
    {
        public HidTerminalStatistic Statistics { get; private set; }

        /// <summary>
        /// Event for when the device is removed
        /// </summary>
        public event EventHandler DeviceRemoved;

        public int VendorId
        {
            get
            {
                // This is 0 before a device is found or after a failed Open. Close does not clear
                // _device, so the last device's ids are still reported afterwards.
                if (this._device != null)
                {
                    return this._device.Attributes.VendorId;
                }
                else
                    return 0;
            }
        }

        public int ProductId
        {
            get
            {
                if (this._device != null)
                {
                    return this._device.Attributes.ProductId;
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// Vendor ID
        /// </summary>
        int _vendorId = 0x483;

        /// <summary>
        /// Device ID
        /// </summary>
        int _deviceId = 0x1803;

        /// <summary>
        /// Reference to the device (non Null when open)
        /// </summary>
        HidDevice _device = null;

        /// <summary>
        /// Queue of data read in from the device. This data will be 
        /// read out from the Read function.
        /// </summary>
        Queue<byte> _inQueue = new Queue<byte>(1024);

        /// <summary>
        /// Lock around `_inQueue`
        /// </summary>
        Object _inQueueLock;

        /// <summary>
        /// Poll thread
        /// </summary>
        Thread _inPollThread;

        /// <summary>
        /// Cancelation token to close the poll thread
        /// </summary>
        CancellationTokenSource _inPollThreadCancellation = new CancellationTokenSource();

        /// <summary>
        /// Counter of when the poll thread is active
        /// </summary>
        private int _inPollThreadCtr = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public HidTerminalCore()
        {
            this.Statistics = new HidTerminalStatistic();
            this._inQueueLock = new Object();
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="vendorId">Vendor Identifier</param>
        /// <param name="deviceId">Device Identifier</param>
        public HidTerminalCore(int vendorId, int deviceId) : this()
        {
            // These replace the field defaults and are used by Enumerate and by Open(null).
            this._vendorId = vendorId;
            this._deviceId = deviceId;
        }

        /// <summary>
        /// Enumerates all of the HID devices that supported by this System.
        /// </summary>
        /// <returns>List of HidTerminalDeviceSelector</returns>
        public List<HidTerminalDeviceSelector> Enumerate()
        {
            List<HidTerminalDeviceSelector> foundDevices = new List<HidTerminalDeviceSelector>();

            // This uses the constructor's ids. Each result carries the serial read from its
            // device, so it can be passed back to Open to pick that one device.
            IEnumerable<HidDevice> foundHidDevices = HidDevices.Enumerate(this._vendorId, new int[] { _deviceId });

            /// Retrieve serial number and generate List.
            if (foundHidDevices != null)
            {
                foreach (var thisDev in foundHidDevices)
                {
                    byte[] serialNumberBytes;
                    thisDev.ReadSerialNumber(out serialNumberBytes);

                    HidTerminalDeviceSelector newDeviceInfo = new HidTerminalDeviceSelector(this._vendorId, this._deviceId, serialNumberBytes);

                    foundDevices.Add(newDeviceInfo);

                }
            }

            return foundDevices;
        }

        /// <summary>
        /// Open the first device matching Vendor Id and Device Id
        /// </summary>
        public void Open()
        {
            this.Open(null);
        }

        /// <summary>
        /// Open a device that enumerate matches the info
        /// </summary>
        /// <param name="devInfo">
        /// Device Info giving parameters on which device to open
        /// </param>
        /// <returns>
        /// True if a new device was able to be opened
        /// </returns>
        public bool Open(HidTerminalDeviceSelector devInfo)
        {
            bool success = false;

            // A device still open is closed and its poll thread stopped, and the reference is
            // dropped before the search. If nothing matches, _device stays null and Open returns
            // false.
            this.Close();
            this._device = null;

            if (devInfo == null)
            {
                devInfo = new HidTerminalDeviceSelector(this._vendorId, this._deviceId);
            }

            /// Attempt to enumerate a matching device
            IEnumerable<HidDevice> foundHidDevices = HidDevices.Enumerate(devInfo.VendorId, new int[] { devInfo.DeviceId });

            /// Look for specific matching device
            if (devInfo.MatchSerialNumber)
            {
                /// Look for serial number that matches
                foreach (var thisDev in foundHidDevices)
                {
                    byte[] serialNumberBytes;
                    thisDev.ReadSerialNumber(out serialNumberBytes);

                    // There is no break, so if several devices report the same serial, the last
                    // one enumerated is opened.
                    if (serialNumberBytes.SequenceEqual(devInfo.SerialNumberBytes))
                    {
                        this._device = thisDev;
                    }
                }
            }
            else
            {
                // FirstOrDefault gives null when no device is found, which makes Open return
                // false.
                this._device = foundHidDevices.FirstOrDefault();
            }


            /// Open a device that matches above
            if (this._device != null)
            {
                /// Open the HID device and set-up events
                this._device.OpenDevice();
                this._device.Removed += this.deviceRemovedHandler;
                this._device.MonitorDeviceEvents = true;

                /// Flush data that might have been from
                this.Statistics.Reset();
                // The queue is emptied before the poll thread starts, so bytes left from an
                // earlier session are never returned by Read.
                Flush();

                /// Fire off polling thread. The thread will call back 
                /// `inPollTaskRun` which will continue to poll for data.

                this._inPollThreadCancellation = new CancellationTokenSource();
                // The source is new for each Open because a cancelled source stays cancelled.
                // Reusing the old one would make the new poll thread exit at once.
                this._inPollThread = new Thread(inPollTaskRun);
                this._inPollThread.Name = "HidTerminal: In Poll Thread";
                this._inPollThread.Start();

                this.Statistics.Reset();

                success = true;
            }
            else
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Close the Device. Will stop the poll thread
        /// </summary>
        public override void Close()
        {
            // stop closes the device and waits for the poll thread before the removal handler is
            // detached.
            this.stop();

            if (this._device != null)
            {
                this._device.Removed -= this.deviceRemovedHandler;
                this._device.CloseDevice();
            }
        }

        /// <summary>
        /// Read in data from the device. Function actually just reads the 
        /// data from `[this._inQueue]`.
        /// </summary>
        /// <param name="buffer">The buffer to fill</param>
        /// <param name="offset">The offset into the buffer to start</param>
        /// <param name="count">The amount of items to read in</param>
        /// <returns>The amount of bytes read</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            bool empty = false;
            int i = 0;
            int queueCtr = 0;


            // Read never blocks. It returns 0 when the queue is empty and stops at count bytes or
            // when the queue runs dry. The caller must keep offset + count within buffer.
            do
            {
                try
                {
                    lock (this._inQueueLock)
                    {
                        if (this._inQueue.Count > 0 && i < count)
                        {
                            buffer[offset + i] = this._inQueue.Dequeue();
                            i++;

                            // The read and rx-buffer counters move one byte at a time under the
                            // queue lock, so BytesRxBuffer follows the queue length.
                            this.Statistics.AddRead(1);
                            this.Statistics.RemoveBytesRxBuffer(1);
                        }
                        else
                        {
                            empty = true;
                        }

                        /// Recheck the queue count
                        queueCtr = this._inQueue.Count;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Thrown when the collection has been modified
                    empty = true;
                }

            } while ((i < count) && (queueCtr > 0) && (!empty));

            return i;
        }

        public void Write(byte[] buffer)
        {
            this.Write(buffer, 0, buffer.Length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            /// We send 62 bytes plus the report id and the length byte. 
            int writeLength = 62;

            /// The amount of packets that need to be sent.
            int packets = count / writeLength;

            if ((count % writeLength) != 0)
            {
                packets = packets + 1;
            }


            for (int p = 0; p < packets; p++)
            {
                // With no device, every packet is skipped without error and nothing is counted.
                if (this._device != null)
                {
                    // This makes a 64-byte report: report id, length byte and up to 62 data bytes,
                    // the same size the poll thread reads.
                    Byte[] buf = new byte[writeLength + 2];

                    // This is the number of bytes still unsent. With count 130, the third packet
                    // (p = 2) has 130 - 124 = 6, so it carries 6 bytes.
                    int size = count - (p * writeLength);
                    int dataToSend = Math.Min(size, writeLength);

                    /// Messages are the same format regardless of the device 
                    /// (send, receive, etc). Byte 0 is the report id, byte 1
                    /// is the amount of data in the report. The rest of the 
                    /// bytes in the report are the actual data.

                    buf[0] = 0x02;
                    buf[1] = (byte)dataToSend;
                    Array.Copy(buffer, offset + p * writeLength, buf, 2, dataToSend);
                    bool success = this._device.Write(buf);

                    // Only written packets are added to BytesSent. A failed packet is not retried,
                    // and the later packets are still sent.
                    if (success)
                    {
                        this.Statistics.AddSent(dataToSend);
                    }
                    else
                    {
                        Debug.WriteLine("Timeout while writign");
                    }
                }
            }
        }

        /// <summary>
        /// Closes the device and stops the polling thread
        /// </summary>
        private void stop()
        {
            if (this._device != null)
            {
                if (this._device.IsOpen)
                {
                    this._device.CloseDevice();
                }
            }

            // The loop checks the token only between reads, so Join waits until the current
            // ReadRawData call returns.
            this._inPollThreadCancellation.Cancel();
            if (this._inPollThread != null)
            {
                if (this._inPollThread.IsAlive)
                {
                    this._inPollThread.Join();
                }
            }

        }

        /// <summary>
        /// Called when the device gets removed
        /// </summary>
        private void deviceRemovedHandler()
        {
            Debug.WriteLine("HidTerminal: Device removed");
            this.stop();
            if (DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Always returns `true`
        /// </summary>
        override public bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Always returns `false`
        /// </summary>
        override public bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// Always returns `true`
        /// </summary>
        override public bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// Emptys the inbound data queue
        /// </summary>
        override public void Flush()
        {
            lock (this._inQueueLock)
            {
                this._inQueue.Clear();
            }
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        override public long Length
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        override public long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }


        /// <summary>
        /// Polls the device for reports and queues the received data
        /// </summary>
        private void inPollTaskRun()
        {
            int readSize = 0;
            // The buffer has room for 160 reports of 64 bytes.
            byte[] readBuffer = new byte[10240];

            /// Keep track of the amount of poll threads running
            Debug.WriteLine("Hid Terminal: In poll task started {0}", this._inPollThreadCtr);
            // The counter is only used in the debug output.
            this._inPollThreadCtr++;

            while (!this._inPollThreadCancellation.IsCancellationRequested)
            {
                if (this._device != null)
                {
                    // A size of 0 or less queues nothing, and the loop polls again.
                    readSize = this._device.ReadRawData(readBuffer);

                    if (readSize > 0)
                    {
                        // Raw data is expected to arrive as whole 64-byte reports.
                        if ((readSize % 64) != 0)
                        {
                            throw new Exception(); // Abort
                        }

                        // For example, a readSize of 192 gives 3 reports.
                        int reports = readSize / 64;

                        /// Read data from each report
                        for (uint r = 0; r < reports; r++)
                        {
                            /// A report carries at most 62 data bytes after the
                            /// report id and the length byte.
                            byte numOfBytes = Math.Min(readBuffer[64 * r + 1], (byte)62);
                            // Data starts at offset 2 of each report. A length byte of 5 in report
                            // 1 queues readBuffer[66] to readBuffer[70].
                            for (int i = 2; i < (numOfBytes + 2); i++)
                            {
                                // The lock is taken for each byte so Read can drain the queue in
                                // between. The counter is updated under the same lock as the
                                // queue.
                                lock (this._inQueueLock)
                                {
                                    this._inQueue.Enqueue(readBuffer[64 * r + i]);
                                    this.Statistics.AddBytesRxBuffer(1);
                                }
                            }
                        }
                    }
                }

            }

            this._inPollThreadCtr--;
            Debug.WriteLine("Hid Terminal: In poll task stopped {0}", this._inPollThreadCtr);
    
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="origin"></param>
        /// <returns></returns>
        override public long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <param name="value"></param>
        override public void SetLength(long value)
        {
            throw new NotImplementedException();
        }
    }
}
