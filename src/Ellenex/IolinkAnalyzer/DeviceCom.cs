using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.Iolink.Protocol;
using Ellenex.HidTerminal;
using System;
using System.Diagnostics;
using System.Threading;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Handles communication with the analyzer.
    /// Exchanges raw messages.
    /// </summary>
    public class DeviceCom
    {
        #region Module Definitions
        enum ComState
        {
            INIT = 0,
            CONNECTED,
        }
        #endregion


        #region Events

        /// <summary>
        /// Received a data raw message.
        /// Use this delegate to be informed.
        /// </summary>
        /// <param name="message">The protocol raw message.</param>
        public delegate void MsgReceivedDelegate(ProtocolRawMessage message);
        public event MsgReceivedDelegate MsgReceived;

        public event EventHandler DeviceRemoved;
        #endregion

        #region Properties
        public HidTerminalStatistic ComStatistics
        {
            get { return _hidTerminal.Statistics; }
            private set { }
        }
        #endregion

        #region Fields
        CancellationTokenSource _comThreadCancellation = new CancellationTokenSource();
        ComState _comState = ComState.INIT;
        HidTerminalDeviceSelector _targetDeviceInfo = null;
        Thread _comThread;
        AutoResetEvent _comThreadStartedWait = new AutoResetEvent(false);
        AutoResetEvent _confirmWait = new AutoResetEvent(false);
        AutoResetEvent _answerWait = new AutoResetEvent(false);
        bool _msgTransferInProgress = false;

        int _lastErrorCode = 0;
        HidTerminalCore _hidTerminal;
        int _comThreadCtr = 0;
        #endregion

        #region Constructor
        /// <summary>
        /// Create a DeviceCom object.
        /// </summary>
        public DeviceCom()
        {
            _hidTerminal = new HidTerminalCore();
            _hidTerminal.DeviceRemoved += deviceRemovedHandler;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Connect to the device described in the deviceInfo.
        /// </summary>
        /// <param name="deviceInfo">The device information which describes the device to connect.</param>
        /// <param name="timeout">A timeout in ms to wait for a connection.</param>
        /// <returns>true if successful, false if not.</returns>
        public bool Connect(HidTerminalDeviceSelector deviceInfo, int timeout = 500)
        {
            _targetDeviceInfo = deviceInfo;

            // already connected?
            if (_comState != ComState.INIT)
            {
                Debug.WriteLine("tried to connect but already connected!");
                return false;
            }

            // prepare communication thread
            _comThreadStartedWait.Reset();
            _comThreadCancellation = new CancellationTokenSource();

            // start communication thread
            _comThread = new Thread(comThreadRun);
            _comThread.Name = "DeviceCom: ComThread";
            _comThread.Start();

            // wait until the thread is started
            bool waitResult = _comThreadStartedWait.WaitOne(timeout);
            if (!waitResult)
            {
                Debug.WriteLine("Could not connect - no device found");
                Disconnect();
                return false;
            }

            // check the threads con result
            if (_comState != ComState.CONNECTED)
            {
                Disconnect();
                Debug.WriteLine("Could not connect!");
                return false;
            }

            // connected
            return true;
        }

        /// <summary>
        /// Disconnect the HID terminal from the analyzer.
        /// </summary>
        public void Disconnect()
        {
            _comThreadCancellation.Cancel();
            if (_comThread != null)
            {
                if (_comThread.IsAlive)
                {
                    _comThread.Join();
                }
            }

            _comState = ComState.INIT;
        }


        public int SendMsg(ProtocolRawMessage msg)
        {
            int result = 0;

            // no other transfer is active
            if (_msgTransferInProgress == false)
            {
                Debug.WriteLine("TX {0:X2}", msg.Payload[0]);
                _confirmWait.Reset();
                _hidTerminal.Write(msg.Payload);
            }
            // transfer interleaved
            else
            {
                throw new System.InvalidOperationException();
            }
            return result;
        }

        public int SendMsgWithConfirm(ProtocolRawMessage msg, int timeout)
        {
            int result = 0;
            // no other transfer is active
            if (_msgTransferInProgress == false)
            {
#if DEBUG
                Debug.WriteLine("TX_C {0:X2} {1:X2} {2:X2}", msg.Payload[0], msg.Payload[1], msg.Payload[2]);
#endif
                _msgTransferInProgress = true;
                _confirmWait.Reset();
                _hidTerminal.Write(msg.Payload);

                // wait for the confirmation
                bool bOk = _confirmWait.WaitOne(timeout);
                if (!bOk)
                {
#if DEBUG
                    Debug.WriteLine("RX_C TIMEOUT");
#endif
                    result = -1;
                }
                // 0 on a confirmation, the error code on an error message
                else
                {
                    result = _lastErrorCode;
                }

                _msgTransferInProgress = false;
            }
            // transfer interleaved
            else
            {
                result = 1;
                throw new System.InvalidOperationException();
            }
            return result;
        }
        #endregion

        #region Methods

        private void deviceRemovedHandler(object sender, EventArgs e)
        {
            Debug.WriteLine("DeviceCom: deviceRemovedHandler");
            _comThreadCancellation.Cancel();
            if (_comThread != null)
            {
                if (_comThread.IsAlive)
                {
                    _comThread.Join();
                }

                _comState = ComState.INIT;
            }

            if(DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        private void comThreadRun()
        {
            Iolink.Protocol.Protocol protocol = new Iolink.Protocol.Protocol();
            ProtocolRawMessage msg;
            int readByte;
            bool con;

            Debug.WriteLine("Com thread started {0}", _comThreadCtr);
            _comThreadCtr++;

            // open the device
            con = _hidTerminal.Open(_targetDeviceInfo);
            if(con != true)
            {
                _comState = ComState.INIT;
                _hidTerminal.Close();
                _comThreadCtr--;
                Debug.WriteLine("Com thread exited {0}", _comThreadCtr);
                return;
            }

            // connected
            _comState = ComState.CONNECTED;
            _comThreadStartedWait.Set();
            Debug.WriteLine("Connected to {0:X4} {1:X4}", _hidTerminal.VendorId , _hidTerminal.ProductId);

            // run until canceled
            while (!_comThreadCancellation.IsCancellationRequested)
            {
                // get buffered bytes.
                readByte = _hidTerminal.ReadByte();
                if (readByte != -1)
                {
                    msg = protocol.ParseByte((byte)readByte);
                }
                else
                {
                    msg = null;
                    Thread.Sleep(10);
                }

                // is there a protocol message waiting?
                if (msg != null)
                {
                    // handle special messages
                    // confirmation of "set register request"
                    if (msg.PayloadLen > 0 && msg.Payload[0] == (byte)MessageType.CONFIRMATION)
                    {
                        _lastErrorCode = 0;
                        Debug.WriteLine("RX_C");
                        _confirmWait.Set();
                    }
                    // error message
                    else if (msg.PayloadLen > 0 && msg.Payload[0] == (byte)MessageType.ERROR)
                    {
                        _lastErrorCode = msg.Payload[1] + (msg.Payload[2] * 256);
                        Debug.WriteLine("RX_E {0,-4}", _lastErrorCode);
                        _confirmWait.Set();
                    }
                    // data messages
                    else
                    {
                        if (MsgReceived != null)
                        {
                            MsgReceived(msg);
                        }
                    }
                }
            }
            _hidTerminal.Close();
            _comThreadCtr--;
            Debug.WriteLine("Com thread stopped {0}", _comThreadCtr);
        }
        #endregion
    }
}
