/*
 * Connects to an IO-Link analyzer over a HID link, checks that it runs the expected firmware or
 * bootloader, and sends it single commands. AnalyzerCom wraps a DeviceCom: each command is
 * compiled into a ProtocolRawMessage and sent with SendMsgWithConfirm, while incoming messages
 * reach msgReceivedHandler, which picks the kind from the first payload byte and raises an event.
 * GetDeviceInfo works with that handler through getDeviceInfoWait and the shared _deviceInfo
 * field: it sends a request, the handler stores the reply and signals the event, and the waiting
 * call returns the stored value. AnalyzerComDeviceDescriptor holds the expected labels and version
 * rule used by Connect and ConnectBootloader, and the exception types report why a firmware check
 * failed.
 */
using System;
using Ellenex.Iolink;
using Ellenex.Iolink.Protocol;
using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.HidTerminal;
using System.Threading;
using System.Diagnostics;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Expected identity of a device: the firmware label, the bootloader label and a version rule,
    /// each applied only when its switch is on.
    /// </summary>
    public class AnalyzerComDeviceDescriptor
    {
        /// <summary>
        /// COMPLETE compares major, minor and build; MAJOR_MINOR ignores build; MAJOR compares
        /// major only; FORCE rejects every version; NONE accepts every version.
        /// </summary>
        public enum VersionMatching {COMPLETE, MAJOR, MAJOR_MINOR, FORCE, NONE};

        public string FirmwareLabel { get; set; }
        /// <summary>
        /// When true, Connect compares the device's label with FirmwareLabel and fails if no device
        /// info arrives in time; the version rule is applied only under this switch.
        /// </summary>
        public bool MatchFirmwareLabel { get; set; }
        public int FirmwareMajor { get; set; }
        public int FirmwareMinor { get; set; }
        public int FirmwareBuild { get; set; }
        public VersionMatching FirmwareVersionMatching { get; set; }
        public string BootloaderFirmwareLabel { get; set; }
        /// <summary>
        /// Read only by ConnectBootloader. init does not set it, so the parameterless constructor
        /// leaves it at the bool default of false.
        /// </summary>
        public bool MatchBootloaderFirmwareLabel { get; set; }
        //----------------------------------------------------------------------
        public AnalyzerComDeviceDescriptor()
        {
            // With these defaults no label is matched and the version rule is NONE, so Connect
            // accepts any device that answers or stays silent.
            init();
        }
        //----------------------------------------------------------------------
        public AnalyzerComDeviceDescriptor(string firmwareLabel, string bootloaderFirmwareLabel)
        {
            // init runs first so the version fields start at 0 with rule NONE; only the two labels
            // and their match switches are then set.
            init();
            FirmwareLabel = firmwareLabel;
            MatchFirmwareLabel = true;
            BootloaderFirmwareLabel = bootloaderFirmwareLabel;
            MatchBootloaderFirmwareLabel = true;
            
        }
        private void init()
        {
            FirmwareLabel = "";
            MatchFirmwareLabel = false;
            FirmwareMajor = 0;
            FirmwareMinor = 0;
            FirmwareBuild = 0;
            FirmwareVersionMatching = VersionMatching.NONE;
            BootloaderFirmwareLabel = "";
        }
        //----------------------------------------------------------------------
        public bool IsFirmwareVersionMatching(int major, int minor, int build)
        {
            // Starts as true so NONE, or any value not tested below, accepts. Example: expected
            // 2.1.5 with MAJOR_MINOR gives true for a device at 2.1.7 and false for one at 2.2.5.
            bool result = true;
            //-------------------------------
            if(FirmwareVersionMatching == VersionMatching.NONE)
            {
                // nothing to check
            }
            else if (FirmwareVersionMatching == VersionMatching.COMPLETE)
            {
                if((FirmwareBuild != build) || (FirmwareMinor != minor) || (FirmwareMajor != major))
                {
                    result = false;
                }
            }
            else if (FirmwareVersionMatching == VersionMatching.MAJOR_MINOR)
            {
                if ((FirmwareMinor != minor) || (FirmwareMajor != major))
                {
                    result = false;
                }
            }
            else if (FirmwareVersionMatching == VersionMatching.MAJOR)
            {
                if ((FirmwareMajor != major))
                {
                    result = false;
                }
            }
            else if (FirmwareVersionMatching == VersionMatching.FORCE)
            {
                // Because Connect checks the version only after the label matches, this makes
                // every such Connect end in FirmwareVersionMismatchException.
                result = false; // Force upgrade
            }


            return result;
        }

    }

    //-------------------------------------------------------------------------


    public class AnalyzerComException : Exception
    {
    public AnalyzerComException() { }
    public AnalyzerComException(string message) : base(message) { }
    public AnalyzerComException(string message, Exception inner) : base(message, inner) { }
    }
    /// <summary>
    /// Thrown by Connect when the device reports the bootloader label where the firmware label was
    /// expected.
    /// </summary>
    public class BootloaderInsteadOfFirmwareException : AnalyzerComException
    {
    public BootloaderInsteadOfFirmwareException() { }
    public BootloaderInsteadOfFirmwareException(string message) : base(message) { }
    public BootloaderInsteadOfFirmwareException(string message, Exception inner) : base(message, inner) { }
    }
    /// <summary>
    /// Thrown by Connect when the firmware label matches but IsFirmwareVersionMatching returns
    /// false.
    /// </summary>
    public class FirmwareVersionMismatchException : AnalyzerComException
    {
    public FirmwareVersionMismatchException() { }
    public FirmwareVersionMismatchException(string message) : base(message) { }
    public FirmwareVersionMismatchException(string message, Exception inner) : base(message, inner) { }
    }
    //-------------------------------------------------------------------------
    public class AnalyzerCom
    {
        /// <summary>
        /// Raised from msgReceivedHandler for RAW_FRAME messages of at least 8 payload bytes;
        /// StateReportReceived and DeviceInfoReceived are raised there for their own kinds.
        /// </summary>
        public event RawFrameReceivedDelegate RawFrameReceived;
        public event DeviceInfoReceivedDelegate DeviceInfoReceived;
        public event StateReportReceivedDelegate StateReportReceived;
        /// <summary>
        /// Set by the second constructor, Connect and ConnectBootloader; the parameterless Connect
        /// and ConnectBootloader reuse this and _lastComDeviceDescriptor.
        /// </summary>
        private HidTerminalDeviceSelector _lastHidDeviceInfo = null;
        private AnalyzerComDeviceDescriptor _lastComDeviceDescriptor = null;
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Passes through the statistics kept by the underlying DeviceCom.
        /// </summary>
        public HidTerminalStatistic ComStatistics
        {
            get
            {
                return _deviceCom.ComStatistics;
            }
        }

        private enum ComState { INIT, CONNECTED };

        /// <summary>
        /// Signalled by msgReceivedHandler when a DEVICE_INFO message arrives; as an AutoResetEvent
        /// it releases one wait and then resets itself.
        /// </summary>
        private AutoResetEvent getDeviceInfoWait = new AutoResetEvent(false);
        private AutoResetEvent setModeWait = new AutoResetEvent(false);
        private AutoResetEvent comTaskStartedWait = new AutoResetEvent(false);
        private AutoResetEvent downloadStartWait = new AutoResetEvent(false);
        private AutoResetEvent confirmWait = new AutoResetEvent(false);
        private AutoResetEvent answerWait = new AutoResetEvent(false);


        /// <summary>
        /// Each AnalyzerCom owns its own DeviceCom; both constructors hook its message and removal
        /// events.
        /// </summary>
        DeviceCom _deviceCom = new DeviceCom();
        /// <summary>
        /// Last device info received, written by msgReceivedHandler and read by GetDeviceInfo once
        /// the wait is released.
        /// </summary>
        DeviceInfo _deviceInfo = null;

        //---------------------------------------------------------------------
        public AnalyzerCom()
        {
            _deviceCom.MsgReceived += msgReceivedHandler;
            _deviceCom.DeviceRemoved += deviceRemovedHandler;
        }

        /// <summary>
        /// Stores the selector and descriptor without opening the link, so a later Connect() or
        /// ConnectBootloader() can use them.
        /// </summary>
        public AnalyzerCom(HidTerminalDeviceSelector hidTerminalDeviceSelector, AnalyzerComDeviceDescriptor comDeviceDescriptor)
        {
            _lastHidDeviceInfo = hidTerminalDeviceSelector;
            _lastComDeviceDescriptor = comDeviceDescriptor;
            _deviceCom.MsgReceived += msgReceivedHandler;
            _deviceCom.DeviceRemoved += deviceRemovedHandler;
        }

        //---------------------------------------------------------------------
        public bool Connect(HidTerminalDeviceSelector hidDeviceInfo, AnalyzerComDeviceDescriptor comDeviceDescriptor)
        {
            // Stored before the attempt, so ReConnect retries the same device even when this call
            // fails.
            _lastHidDeviceInfo = hidDeviceInfo;
            _lastComDeviceDescriptor = comDeviceDescriptor;
            // The HID link gets 500 ms to open; on failure nothing else is checked and false is
            // returned.
            bool result = _deviceCom.Connect(hidDeviceInfo, 500);

            if (result)
            {
                DeviceInfo devInfo;
                // On a timeout devInfo is null and the label and version checks below are skipped;
                // when the label is to be checked, the link is closed and false returned.
                if (!GetDeviceInfo(out devInfo, 1000) && comDeviceDescriptor != null && comDeviceDescriptor.MatchFirmwareLabel)
                {
                    Disconnect();
                    result = false;
                }

                // devInfo is non-null only when the reply arrived within the 1000 ms wait.
                if (comDeviceDescriptor != null && devInfo != null)
                {
                    if (comDeviceDescriptor.MatchFirmwareLabel)
                    {
                        if (devInfo.FirmwareLabel != comDeviceDescriptor.FirmwareLabel)
                        {

                            // Checked before the general mismatch so that finding the bootloader
                            // throws, while any other wrong label only returns false.
                            if (devInfo.FirmwareLabel == comDeviceDescriptor.BootloaderFirmwareLabel)
                            {
                                Debug.Print("Connected to bootloader instead of firmware");
                                Disconnect();
                                result = false;
                                throw new BootloaderInsteadOfFirmwareException();
                            }
                            // Any other wrong label closes the link and returns false without an
                            // exception.
                            Debug.Print("Wrong firmware label: Expected {0}, got {1}!", comDeviceDescriptor.FirmwareLabel, devInfo.FirmwareLabel);
                            Disconnect();
                            result = false;
                        }
                        else
                        {
                            // The version rule is reached only when label matching is on and the
                            // label matches; with MatchFirmwareLabel false the version is never
                            // checked.
                            if (!comDeviceDescriptor.IsFirmwareVersionMatching(devInfo.FirmwareMajor, devInfo.FirmwareMinor, devInfo.FirmwareBuild))
                            {
                                Disconnect();
                                result = false;
                                throw new FirmwareVersionMismatchException();
                            }
                        }
                    }
                }
            }

            return result;
        }
        //---------------------------------------------------------------------
        public bool ConnectBootloader(HidTerminalDeviceSelector hidDeviceInfo, AnalyzerComDeviceDescriptor comDeviceDescriptor)
        {
            _lastHidDeviceInfo = hidDeviceInfo;
            _lastComDeviceDescriptor = comDeviceDescriptor;
            // Any open link is closed first, so this can be called while the firmware is
            // connected.
            _deviceCom.Disconnect();
            bool result = _deviceCom.Connect(hidDeviceInfo, 500);

            if (result)
            {
                DeviceInfo devInfo;
                // A missing reply fails the call only when the bootloader label is to be checked.
                if (!GetDeviceInfo(out devInfo, 1000) && comDeviceDescriptor != null && comDeviceDescriptor.MatchBootloaderFirmwareLabel)
                {
                    Disconnect();
                    result = false;
                }

                if (comDeviceDescriptor != null && devInfo != null)
                {
                    if (comDeviceDescriptor.MatchBootloaderFirmwareLabel)
                    {
                        // If the device runs something other than the bootloader, it is asked to
                        // start the bootloader and the link is reopened.
                        if (devInfo.FirmwareLabel != comDeviceDescriptor.BootloaderFirmwareLabel)
                        {                            
                            Debug.WriteLine("Connected to {0} instead of BL -> start BL", devInfo.FirmwareLabel);
                            StartBootloader(1000);

                            // The link is closed and, after a 4000 ms block of the calling thread,
                            // reopened with a 3000 ms timeout; the results of StartBootloader and
                            // this Connect are not checked, so a failure shows up as a missing or
                            // wrong device info below.
                            _deviceCom.Disconnect();
                            System.Threading.Thread.Sleep(4000);
                            _deviceCom.Connect(_lastHidDeviceInfo, 3000);
                            GetDeviceInfo(out devInfo, 1000);
                            if (devInfo != null)
                            {
                                if (devInfo.FirmwareLabel == comDeviceDescriptor.BootloaderFirmwareLabel)
                                {
                                    Debug.WriteLine("Now we are connected to BL: {0}", devInfo.FirmwareLabel);
                                }
                                else
                                {
                                    Debug.WriteLine("Could not start BL, instead got: {0}", devInfo.FirmwareLabel);
                                    Disconnect();
                                    // A plain Exception rather than an AnalyzerComException, so
                                    // catch blocks for the analyzer types do not catch it.
                                    throw new Exception(string.Format("Could not start BL, instead got: {0}", devInfo.FirmwareLabel));
                                }
                            }
                            else
                            {
                                Disconnect();
                                throw new Exception(string.Format("Could not get device info"));
                            }
                        }
                    }
                    
                }
            }
            // When the descriptor is null or MatchBootloaderFirmwareLabel is off, no label is
            // checked.
            return result;
        }
        //-------------------------------------------------------------------------
        public bool ConnectBootloader()
        {
            // Reuses the selector and descriptor from the last constructor or connect call.
            return ConnectBootloader(_lastHidDeviceInfo, _lastComDeviceDescriptor);

        }

        //-------------------------------------------------------------------------
        public bool Connect()
        {
            // Goes through ReConnect, which calls Connect with the stored selector and descriptor.
            return ReConnect(1000);

        }
        //-------------------------------------------------------------------------
        public bool ReConnect(int timeout)
        {
            return Connect(_lastHidDeviceInfo, _lastComDeviceDescriptor);
        }
        //-------------------------------------------------------------------------
        public int CheckIfBootloader()
        {
            // Returns 0 when the reply says the device can download firmware, and -1 when it
            // cannot or when no reply arrives within 1000 ms.
            DeviceInfo devInfo;
            GetDeviceInfo(out devInfo, 1000);


            if (devInfo != null && devInfo.CanDownloadFirmware)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }
        //-------------------------------------------------------------------------
        public int CheckBuildNr(long buildNr)
        {
            // Returns 0 only when a reply arrives within 1000 ms and its UniqueBuildNr equals
            // buildNr; a timeout and a different number both give -1.
            DeviceInfo devInfo;
            GetDeviceInfo(out devInfo, 1000);


            if (devInfo != null && devInfo.UniqueBuildNr == buildNr)
            {
                return 0;
            }
            else
            {
                return -1;
            }
            
        }

        //---------------------------------------------------------------------
        public bool Disconnect()
        {
            // Capture is switched to passive before the link closes; the confirm result is ignored
            // and true is returned in every case.
            StopCapture(1000);
            _deviceCom.Disconnect();
            return true;
        }

        //-------------------------------------------------------------------------
        public int StartCapture(int timeout)
        {
            int result;
            // Active mode starts the flow of RAW_FRAME and other messages to msgReceivedHandler;
            // the return value is whatever SendMsgWithConfirm reports.
            SetModeMessage setModeMsg = new SetModeMessage(SetMode.SET_MODE_ACTIVE);

            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(setModeMsg.CompileMessage()), timeout);
            return result;
        }

        /// <summary>
        /// Each command method below sends one compiled message and waits up to timeout ms for its
        /// confirmation, returning the DeviceCom result unchanged.
        /// </summary>
        public int StartBootloader(int timeout)
        {
            int result;
            StartBootloaderMessage startBootloaderMsg = new StartBootloaderMessage();

            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(startBootloaderMsg.CompileMessage()), timeout);
            return result;
        }

        /// <summary>
        /// blockNr is passed as given into the DownloadStartMessage.
        /// </summary>
        public int DownloadStart(int blockNr, int timeout)
        {
            int result;
            DownloadStartMessage downloadStartMsg = new DownloadStartMessage(blockNr);
            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(downloadStartMsg.CompileMessage()), timeout);
            return result;
        }

        /// <summary>
        /// Sends one packet of firmware bytes tagged with its target address.
        /// </summary>
        public int DownloadPackage(int address, byte[] packet, int timeout)
        {
            int result;
            DownloadPackageMessage downloadPackageMsg = new DownloadPackageMessage(address, packet);
            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(downloadPackageMsg.CompileMessage()), timeout);
            return result;
        }

        public int DownloadFinished(int timeout)
        {
            int result;
            DownloadFinishedMessage downloadFinishedMsg = new DownloadFinishedMessage();
            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(downloadFinishedMsg.CompileMessage()), timeout);
            return result;
        }

        /// <summary>
        /// Asks the device to start the logical block blockNr.
        /// </summary>
        public int BootLogicalBlock(int blockNr, int timeout)
        {
            int result;
            StartLogicalBlockMessage startLogicalBlockMsg = new StartLogicalBlockMessage(blockNr);
            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(startLogicalBlockMsg.CompileMessage()), timeout);
            return result;
        }
        //-------------------------------------------------------------------------
        public int ResetCommand(int timeout)
        {
            int result;
            ResetMessage resetMsg = new ResetMessage();
            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(resetMsg.CompileMessage()), timeout);
            return result;
        }

        //-------------------------------------------------------------------------
        public int StartTestMode(SetTestModeMessage.TestMode mode, int timeout)
        {
            int result;
            // A new 30-byte array, holding zeros as every new C# byte array does, is sent along
            // with the mode.
            byte[] msg = new byte[30];
            SetTestModeMessage startTestModeMsg = new SetTestModeMessage(mode, msg);
            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(startTestModeMsg.CompileMessage()), timeout);
            return result;
        }
        public int StopCapture(int timeout)
        {
            int result;
            // Passive mode is the counterpart of StartCapture; Disconnect uses it before closing.
            SetModeMessage setModeMsg = new SetModeMessage(SetMode.SET_MODE_PASSIVE);

            result = _deviceCom.SendMsgWithConfirm(new ProtocolRawMessage(setModeMsg.CompileMessage()), timeout);
            return result;
        }

        //-----------------------------------------------------------------------------
        private void deviceRemovedHandler(object sender, EventArgs e)
        {
            // Re-raises the removal with this AnalyzerCom as sender and empty arguments; nothing
            // happens when no handler is attached.
            if(DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        //-----------------------------------------------------------------------------
        public bool GetDeviceInfo(out DeviceInfo deviceInfo, int timeout)
        {
            bool result;
            DeviceInfoRequestMessage deviceInfoRequestMsg = new DeviceInfoRequestMessage();
            // Reset before sending, so a signal left by an earlier unrequested DEVICE_INFO cannot
            // release this wait before the new reply arrives.
            getDeviceInfoWait.Reset();
            _deviceCom.SendMsg(new ProtocolRawMessage(deviceInfoRequestMsg.CompileMessage()));
            // Blocks up to timeout ms; on a timeout deviceInfo is null and false is returned.
            result = getDeviceInfoWait.WaitOne(timeout);
            if (result)
            {
                // Reads the shared field, so a second reply arriving right after the signal can
                // replace the value returned here.
                deviceInfo = _deviceInfo;
                return true;
            }
            else
            {
                deviceInfo = null;
                return false;
            }
        }
        //---------------------------------------------------------------------
        void msgReceivedHandler(ProtocolRawMessage message)
        {
            if (message != null)
            {
                // The first payload byte selects the message kind; any other value is dropped
                // without notice.
                if (message.Payload[0] == (byte)MessageType.RAW_FRAME)
                {
                    // Frames with fewer than 8 payload bytes are dropped without raising
                    // RawFrameReceived.
                    if (message.PayloadLen >= 8)
                    {
                        IolinkRawFrame frame = new IolinkRawFrame(message.Payload, message.PayloadLen);
                        if (RawFrameReceived != null)
                        {
                            RawFrameReceived(frame);
                        }
                    }
                }
                else if (message.Payload[0] == (byte)MessageType.STATE_REPORT)
                {

                    StateReportMessage msg = new StateReportMessage(message.Payload);
                    if (StateReportReceived != null)
                    {
                        StateReportReceived(msg);
                    }

                }
                else if (message.Payload[0] == (byte)MessageType.DEVICE_INFO)
                {
                    DeviceInfoMessage msg = new DeviceInfoMessage(message.Payload);
                    Debug.WriteLine("device info received: " + msg.DeviceInfo.SerialNumberString + " " + msg.DeviceInfo.PostResult + " " + msg.DeviceInfo.HardwareVersion);

                    // Stored before the event is set, so the waiting GetDeviceInfo reads this
                    // reply and not an older one.
                    _deviceInfo = msg.DeviceInfo;
                    getDeviceInfoWait.Set();
                    if (DeviceInfoReceived != null)
                    {
                        DeviceInfoReceived(msg);
                    }
                }
            }
        }
    }

    //-------------------------------------------------------------------------
    public class BootloaderCom
    {
        /// <summary>
        /// Holds only an empty constructor; the class has no state or behaviour.
        /// </summary>
        public BootloaderCom()
        {
        }
    }
}
