/*
 * Decodes IO-Link device information seen on a communication link into observable values for
 * display. CycleTime and PdDescriptor unpack single bytes into a cycle time and process-data
 * sizes. DeviceInfoItem and its subclasses each hold one value with a status (not set, set from
 * communication, set by master) and raise PropertyChanged when it changes. IolinkDeviceInfo owns
 * one item per field. ParseFrame feeds it page-channel frames byte by byte and assembles
 * multi-byte IDs across calls, while ParseTransfer feeds it indexed string reads. RestartParsing
 * clears every item and all partial assembly state so a new session starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellenex.Misc;

namespace Ellenex.Iolink
{
    /// <summary>
    /// Unpacks a one-byte cycle time code: the top two bits select a time base and the low six bits
    /// a multiplier. The time is computed on each read rather than stored.
    /// </summary>
    public class CycleTime
    {
        /// <summary>
        /// Time base code 0..3, taken from bits 7..6.
        /// </summary>
        private int timeBase;
        /// <summary>
        /// Multiplier 0..63, taken from bits 5..0.
        /// </summary>
        private int multiplier;

        public int CycleTimeUs
        {
            get
            {
                return this.calcTimeUs();
            }

            set { }
        }

        /// <summary>
        /// Same microsecond value divided by 1000 in floating point, e.g. 13600 us gives 13.6 ms.
        /// </summary>
        public float CycleTimeMs
        {
            get
            {
                return this.calcTimeUs() / 1000.0f;
            }

            set { }
        }

        /// <summary>
        /// Example: 0x52 gives time base (0x52 &amp; 0xC0) &gt;&gt; 6 = 1 and multiplier 0x52 &amp;
        /// 0x3F = 18.
        /// </summary>
        public CycleTime(byte value)
        {
            this.timeBase = (value & 0xC0) >> 6;
            this.multiplier = (value & 0x3F);
        }

        /// <summary>
        /// Each base adds a fixed offset and step. Base 0 uses 100 us steps from 0, so multiplier
        /// 10 gives 1000 us. Base 1 uses 400 us steps from 6400, so multiplier 18 gives 13600 us.
        /// Base 2 uses 1600 us steps from 32000, so multiplier 10 gives 48000 us.
        /// </summary>
        private int calcTimeUs()
        {
            if (this.timeBase == 0)
            {
                return (100 * this.multiplier);
            }
            else if (this.timeBase == 1)
            {
                return (6400 + (400 * this.multiplier));
            }
            else if (this.timeBase == 2)
            {
                return (32000 + (1600 * this.multiplier));
            }
            else
            {
                // Time base 3 yields 0 us, the same result as an all-zero byte.
                return 0;
            }
        }
    }

    /// <summary>
    /// Holds one process-data descriptor. Size keeps the raw five-bit size code, while ByteSize and
    /// BitSize are derived from it by ParseDescriptorByte.
    /// </summary>
    public class PdDescriptor
    {
        private bool pdIn;
        private bool isByte;
        private int size;
        private int byteSize;
        private int bitSize;
        private bool isSio;

        public bool IsPdIn
        {
            get { return this.pdIn; }
            set { this.pdIn = value; }
        }

        public bool IsByte
        {
            get { return this.isByte; }
            set { this.isByte = value; }
        }

        public int Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        public int ByteSize
        {
            get { return this.byteSize; }
            set { this.byteSize = value; }
        }

        public int BitSize
        {
            get { return this.bitSize; }
            set { this.bitSize = value; }
        }

        public bool IsSioSupported
        {
            get { return this.isSio; }
            set { this.isSio = value; }
        }

        /// <summary>
        /// Decodes a descriptor byte: bit 7 chooses byte or bit sizing, bit 6 flags SIO support,
        /// and bits 4..0 give the size code; bit 5 is not read. The direction flag comes from the
        /// caller, not from the byte.
        /// </summary>
        public static PdDescriptor ParseDescriptorByte(bool isPdInDescriptor, byte od)
        {
            PdDescriptor pd = new PdDescriptor();
            bool isByte;
            bool isSio;
            int size;
            int byteSize = 0, bitSize = 0, sizeRes = 0;

            isByte = (od & 0x80) != 0;  // 1 - byte descriptor, 0 - bit descriptor
            isSio = (od & 0x40) != 0;   // 1 - SIO mode supported, 0 - not supported
            size = (od & 0x1F);         // Size of descriptor in bytes or bits, depending on isByte

            pd.IsPdIn = isPdInDescriptor;

            // A zero size code gives all sizes 0 whichever sizing is chosen, though the byte and
            // SIO flags are still stored.
            if ((od & 0x1F) == 0x00)
            {
                sizeRes = byteSize = bitSize = 0;
            }
            else if (isByte == false) // Bit-sized Pd
            {
                // Bit sizes up to 7 fit in one byte, and larger codes map to two bytes. For
                // example, 0x03 gives 1 byte and 3 bits, and 0x0C gives 2 bytes and 12 bits.
                if (size <= 7)
                {
                    byteSize = 1;
                }
                else
                {
                    byteSize = 2;
                }

                bitSize = size;
                sizeRes = size;
            }
            else // More than one byte Pd
            {
                // Byte sizing stores the code as one less than the byte count, so 0x83 gives size
                // 3, 4 bytes and 32 bits. Code 1 is treated as no data and gives all zeros.
                if (size >= 2)
                {
                    byteSize = size + 1;
                    bitSize = byteSize * 8;
                    sizeRes = size;
                }
                else
                {
                    byteSize = 0;
                    bitSize = 0;
                    sizeRes = 0;
                }
            }

            pd.IsByte = isByte;
            pd.IsPdIn = isPdInDescriptor;
            pd.IsSioSupported = isSio;
            pd.ByteSize = byteSize;
            pd.BitSize = bitSize;
            pd.Size = sizeRes;

            return pd;
        }
    }

    /// <summary>
    /// Base for a single observable device value. Status records where the value came from, and the
    /// virtual members let a display treat every item alike. The base versions return an empty
    /// string, return false, and do nothing.
    /// </summary>
    public class DeviceInfoItem : INotifyPropertyChanged
    {
        private DeviceInfoItemStatus _status;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every assignment raises a "Status" change, even when the value is unchanged.
        /// </summary>
        public DeviceInfoItemStatus Status
        {
            get { return this._status; }
            set
            {
                this._status = value;
                this.NotifyPropertyChanged("Status");
            }
        }

        public DeviceInfoItem()
        {
            // Goes through the property so the event logic applies, though no handler can be
            // attached yet during construction.
            this.Status = DeviceInfoItemStatus.NOT_SET;
        }

        public bool IsSet
        {
            // True for both communication-set and master-set values.
            get { return this.Status != DeviceInfoItemStatus.NOT_SET; }
        }

        public bool IsSetByMaster
        {
            get { return this.Status == DeviceInfoItemStatus.SET_BY_MASTER; }
        }

        public virtual string GetAsciiString()
        {
            return "";
        }

        public virtual bool GetBoolValue()
        {
            return false;
        }

        public virtual void Reset()
        {

        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed. Subclasses pass
        /// an empty string, which by the INotifyPropertyChanged convention signals that all
        /// properties may have changed.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // Raises only when at least one handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Wraps a PdDescriptor for display; on each update the descriptor is replaced, not modified.
    /// </summary>
    public class DeviceInfoPdDescItem : DeviceInfoItem // PdDescriptor
    {
        PdDescriptor _descriptor;

        public DeviceInfoPdDescItem(PdDescriptor descriptor)
        {
            this._descriptor = descriptor;
        }

        public DeviceInfoPdDescItem()
        {
            this._descriptor = new PdDescriptor();
        }

        /// <summary>
        /// Stores the new descriptor and marks it as coming from communication, then raises a
        /// whole-object change after the Status event.
        /// </summary>
        public void SetValueByCom(PdDescriptor value)
        {
            this._descriptor = value;
            this.Status = DeviceInfoItemStatus.SET_BY_COM;
            this.NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Returns the SIO flag regardless of status; after Reset the fresh descriptor gives false.
        /// </summary>
        public override bool GetBoolValue()
        {
            return this._descriptor.IsSioSupported;
        }

        /// <summary>
        /// Shows the byte or bit size according to the descriptor's own flag, e.g. "4 bytes" for
        /// 0x83 or "3 bits" for 0x03. Returns empty text until a value is set.
        /// </summary>
        public override string GetAsciiString()
        {
            string s = "";

            if (this.IsSet)
            {
                if (this._descriptor.IsByte)
                {
                    s += string.Format("{0} bytes", this._descriptor.ByteSize);
                }
                else
                {
                    s += string.Format("{0} bits", this._descriptor.BitSize);
                }
            }

            return s;
        }

        /// <summary>
        /// Replaces the descriptor with a blank one so later reads see zero sizes.
        /// </summary>
        public override void Reset()
        {
            this._descriptor = new PdDescriptor();
            this.Status = DeviceInfoItemStatus.NOT_SET;
            this.NotifyPropertyChanged(string.Empty);
        }
    }

    public class DeviceInfoStringItem : DeviceInfoItem
    {
        private String _value = "";

        /// <summary>
        /// The string is stored as given; any length cap is applied by the caller.
        /// </summary>
        public void SetValueByCom(string value)
        {
            this._value = value;
            this.Status = DeviceInfoItemStatus.SET_BY_COM;
            this.NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Returns empty text while not set, so an unset item and a set empty string read the same.
        /// </summary>
        public override string GetAsciiString()
        {
            if (this.IsSet)
            {
                return this._value;
            }
            else
            {
                return "";
            }
        }

        public override void Reset()
        {
            this._value = "";
            this.Status = DeviceInfoItemStatus.NOT_SET;
            this.NotifyPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Holds an integer from two sources: the value the device reported and a value written by the
    /// master, with optional hexadecimal display.
    /// </summary>
    public class DeviceInfoIntegerItem : DeviceInfoItem, INotifyPropertyChanged
    {
        private int _value = 0;
        /// <summary>
        /// The master value is kept separately so both values can be shown side by side.
        /// </summary>
        private int _valueMaster = 0;
        /// <summary>
        /// Set only at construction.
        /// </summary>
        private bool _hex = false;

        public DeviceInfoIntegerItem() : base()
        {

        }

        public DeviceInfoIntegerItem(bool hex) : base()
        {
            this._hex = hex;
        }

        public void SetValueByCom(int value)
        {
            this._value = value;
            this.Status = DeviceInfoItemStatus.SET_BY_COM;
            this.NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Marks the item as master-set while keeping the device value, so the display then shows
        /// both. A later SetValueByCom switches the status back and hides the master value without
        /// clearing it.
        /// </summary>
        public void SetValueByMaster(int value)
        {
            this._valueMaster = value;
            this.Status = DeviceInfoItemStatus.SET_BY_MASTER;
            this.NotifyPropertyChanged(string.Empty);
        }

        public override void Reset()
        {
            this._value = 0;
            this._valueMaster = 0;
            this.Status = DeviceInfoItemStatus.NOT_SET;
            this.NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// With hex display, device 0x11 and master 0x12 give "M: 12 D: 11"; in decimal they give
        /// "M: 18 D: 17". A device-only value of 0x11 gives "11" or "17". Returns empty text when
        /// not set.
        /// </summary>
        public override string GetAsciiString()
        {
            string s = "";

            if (this.IsSet)
            {
                if (this.IsSetByMaster)
                {
                    if(this._hex)
                    {
                        s = string.Format("M: {0:X} D: {1:X}", this._valueMaster, this._value);
                    }
                    else
                    {
                        s = string.Format("M: {0} D: {1}", this._valueMaster, this._value);
                    }
                }
                else
                {
                    if (this._hex)
                    {
                        s = string.Format("{0:X}", this._value);
                    }
                    else
                    {
                        s = string.Format("{0}", this._value);
                    }
                }
            }

            return s;
        }
    }

    /// <summary>
    /// Holds a decoded cycle time; it starts at, and resets to, the zero code, which is 0 us.
    /// </summary>
    public class DeviceInfoCycleTimeItem : DeviceInfoItem, INotifyPropertyChanged
    {
        private CycleTime _value = new CycleTime(0);

        public void SetValueByCom(CycleTime value)
        {
            this._value = value;
            this.Status = DeviceInfoItemStatus.SET_BY_COM;
            this.NotifyPropertyChanged(string.Empty);
        }

        public override void Reset()
        {
            this._value = new CycleTime(0);
            this.Status = DeviceInfoItemStatus.NOT_SET;
            this.NotifyPropertyChanged(string.Empty);
        }

        public override string GetAsciiString()
        {
            if (this.IsSet)
            {
                // float.ToString uses the current culture, so 13.6 appears as "13,6 ms" where the
                // decimal separator is a comma.
                return this._value.CycleTimeMs.ToString() + " ms";
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Collects all device information seen while monitoring, with one item per field. The items
    /// stay the same instances across resets, so bindings to them stay attached.
    /// </summary>
    public class IolinkDeviceInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Vendor ID being assembled from a high byte (address 7) and a low byte (address 8), with
        /// one flag per half.
        /// </summary>
        private int _vendorId;
        private bool _isVendorIdMsbSet;
        private bool _isVendorIdLsbSet;

        /// <summary>
        /// Device ID assembled from three bytes: address 9 gives the high byte, 0xA the middle and
        /// 0xB the low.
        /// </summary>
        private int _deviceId;
        private bool _isDeviceId1Set;
        private bool _isDeviceId2Set;
        private bool _isDeviceId3Set;

        /// <summary>
        /// Device ID written by the master, assembled from writes to the same three addresses.
        /// </summary>
        private int deviceIdMaster;
        private bool isDeviceIdMaster1Set;
        private bool isDeviceIdMaster2Set;
        private bool isDeviceIdMaster3Set;

        /// <summary>
        /// Function ID assembled from address 0xC (high byte) and 0xD (low byte).
        /// </summary>
        private int functionId;
        private bool isFunctionId1Set;
        private bool isFunctionId2Set;

        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceInfoIntegerItem OperateMSequenceCapabilityCode { get; set; }
        public DeviceInfoIntegerItem PreOperateMSequenceCapabilityCode { get; set; }
        public DeviceInfoCycleTimeItem MasterCycleTime {get; set; }
        public DeviceInfoCycleTimeItem MinCycleTime { get; set; }
        public DeviceInfoIntegerItem RevisionId { get; set; } // Hex representation
        public DeviceInfoPdDescItem PdInDescriptor { get; set; }
        public DeviceInfoPdDescItem PdOutDescriptor { get; set; }
        public DeviceInfoIntegerItem VendorId { get; set; }
        public DeviceInfoIntegerItem DeviceId { get; set; }

        /// <summary>
        /// The setter raises a change on every assignment. ParseFrame's compound assignments go
        /// through it, so each byte raises two events.
        /// </summary>
        public int DeviceIdMaster
        {
            get
            {
                return this.deviceIdMaster;
            }

            set
            {
                this.deviceIdMaster = value;
                this.NotifyPropertyChanged("DeviceIdMaster");
            }
        }

        public bool IsDeviceIdMaster1Set
        {
            get
            {
                return this.isDeviceIdMaster1Set;
            }

            set
            {
                this.isDeviceIdMaster1Set = value;
                this.NotifyPropertyChanged("IsDeviceIdMaster1Set");
            }
        }

        public bool IsDeviceIdMaster2Set
        {
            get
            {
                return this.isDeviceIdMaster2Set;
            }

            set
            {
                this.isDeviceIdMaster2Set = value;
                this.NotifyPropertyChanged("IsDeviceIdMaster2Set");
            }
        }

        public bool IsDeviceIdMaster3Set
        {
            get
            {
                return this.isDeviceIdMaster3Set;
            }

            set
            {
                this.isDeviceIdMaster3Set = value;
                this.NotifyPropertyChanged("IsDeviceIdMaster3Set");
            }
        }

        /// <summary>
        /// True only when all three master-written bytes have arrived in this session.
        /// </summary>
        public bool IsDeviceIdOverwritten
        {
            get
            {
                return (this.IsDeviceIdMaster1Set && this.IsDeviceIdMaster2Set && this.IsDeviceIdMaster3Set);
            }
        }

        public int FunctionId
        {
            get
            {
                return this.functionId;
            }

            set
            {
                this.functionId = value;
                this.NotifyPropertyChanged("FunctionId");
            }
        }

        public bool IsFunctionId1Set
        {
            get
            {
                return this.isFunctionId1Set;
            }

            set
            {
                this.isFunctionId1Set = value;
                this.NotifyPropertyChanged("IsFunctionId1Set");
            }
        }

        public bool IsFunctionId2Set
        {
            get
            {
                return this.isFunctionId2Set;
            }

            set
            {
                this.isFunctionId2Set = value;
                this.NotifyPropertyChanged("IsFunctionId2Set");
            }
        }

        /// <summary>
        /// True only when both function ID bytes have arrived since the last RestartParsing.
        /// </summary>
        public bool IsFunctionIdSet
        {
            get
            {
                return (this.IsFunctionId1Set && this.IsFunctionId2Set);
            }
        }

        public DeviceInfoStringItem VendorName { get; set; }
        public DeviceInfoStringItem VendorText { get; set; }
        public DeviceInfoStringItem ProductName { get; set; }
        public DeviceInfoStringItem ProductId { get; set; }
        public DeviceInfoStringItem ProductText { get; set; }
        public DeviceInfoStringItem SerialNumber { get; set; }
        public DeviceInfoStringItem HardwareRevision { get; set; }
        public DeviceInfoStringItem FirmwareRevision { get; set; }
        public DeviceInfoStringItem ApplicationSpecificTag { get; set; }

        /// <summary>
        /// The items must be created before RestartParsing runs, because it calls Reset on each of
        /// them.
        /// </summary>
        public IolinkDeviceInfo()
        {
            this.OperateMSequenceCapabilityCode = new DeviceInfoIntegerItem();
            this.PreOperateMSequenceCapabilityCode = new DeviceInfoIntegerItem();
            this.RevisionId = new DeviceInfoIntegerItem(true);
            this.PdInDescriptor = new DeviceInfoPdDescItem();
            this.PdOutDescriptor = new DeviceInfoPdDescItem();
            this.VendorId = new DeviceInfoIntegerItem();
            this.DeviceId = new DeviceInfoIntegerItem();
            this.MinCycleTime = new DeviceInfoCycleTimeItem();
            this.MasterCycleTime = new DeviceInfoCycleTimeItem();
            this.VendorName = new DeviceInfoStringItem();
            this.VendorText = new DeviceInfoStringItem();
            this.ProductName = new DeviceInfoStringItem();
            this.ProductId = new DeviceInfoStringItem();
            this.ProductText = new DeviceInfoStringItem();
            this.SerialNumber = new DeviceInfoStringItem();
            this.HardwareRevision = new DeviceInfoStringItem();
            this.FirmwareRevision = new DeviceInfoStringItem();
            this.ApplicationSpecificTag = new DeviceInfoStringItem();
            this.RestartParsing();
        }

        /// <summary>
        /// Decodes one page-channel frame by address and access direction. Frames on other
        /// channels, and unmatched address and direction pairs, are ignored. Every handled branch
        /// reads OnRequestData[0], so such frames must carry at least one data byte. Partial
        /// multi-byte values persist in fields between calls until RestartParsing.
        /// </summary>
        public void ParseFrame(Frame frame)
        {
            PdDescriptor pdDesc;

            if (frame.ComChannel == ComChannel.PAGE)
            {
                if (frame.Address == 0x0 && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    // Master command: nothing to record
                }
                else if (frame.Address == 0x1) // Master Cycle Time
                {
                    // Recorded for reads and writes alike.
                    this.MasterCycleTime.SetValueByCom(new CycleTime(frame.OnRequestData[0]));
                }
                else if (frame.Address == 0x2 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    this.MinCycleTime.SetValueByCom(new CycleTime(frame.OnRequestData[0]));
                }
                else if (frame.Address == 0x3 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // Example byte 0x2B: bits 5..4 give (0x2B & 0x30) >> 4 = 2 for the pre-operate
                    // code, and bits 3..1 give (0x2B & 0x0E) >> 1 = 5 for the operate code. Bits
                    // 7..6 and bit 0 are not read.
                    this.PreOperateMSequenceCapabilityCode.SetValueByCom((frame.OnRequestData[0] & 0x30) >> 4);
                    this.OperateMSequenceCapabilityCode.SetValueByCom((frame.OnRequestData[0] & 0x0E) >> 1);
                }
                else if (frame.Address == 0x4 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // A read gives the device's value and a write gives the master's; once both
                    // are present, the hex display shows them together.
                    this.RevisionId.SetValueByCom(frame.OnRequestData[0]);
                }
                else if (frame.Address == 0x4 && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    this.RevisionId.SetValueByMaster(frame.OnRequestData[0]);
                }
                else if (frame.Address == 0x5 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    pdDesc = PdDescriptor.ParseDescriptorByte(true, frame.OnRequestData[0]);

                    this.PdInDescriptor.SetValueByCom(pdDesc);
                }
                else if (frame.Address == 0x6 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    pdDesc = PdDescriptor.ParseDescriptorByte(false, frame.OnRequestData[0]);

                    this.PdOutDescriptor.SetValueByCom(pdDesc);
                }
                else if (frame.Address == 0x7 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // Clears the high byte before inserting the new one, so a repeated read
                    // replaces it. Example: 0x01 here and 0x2A at address 8 give 0x012A (298).
                    this._vendorId &= 0x00FF;
                    this._vendorId |= (frame.OnRequestData[0] << 8) & 0xFF00;

                    this._isVendorIdMsbSet = true;

                    // Published only once both halves have arrived; after that, each further read
                    // of either half publishes again.
                    if (this._isVendorIdLsbSet && this._isVendorIdMsbSet)
                    {
                        this.VendorId.SetValueByCom(this._vendorId);
                    }
                }
                else if (frame.Address == 0x8 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    this._vendorId &= 0xFF00;
                    this._vendorId |= (frame.OnRequestData[0]) & 0x00FF;

                    this._isVendorIdLsbSet = true;


                    if (this._isVendorIdLsbSet && this._isVendorIdMsbSet)
                    {
                        this.VendorId.SetValueByCom(this._vendorId);
                    }
                }
                else if (frame.Address == 0x9 && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // High byte of the 24-bit device ID. This branch does not publish, so the
                    // value appears only from the middle-byte or low-byte branch once all three
                    // flags are set.
                    this._deviceId &= 0x00FFFF;
                    this._deviceId |= (frame.OnRequestData[0] << 16) & 0xFF0000;
                    this._isDeviceId1Set = true;
                }
                else if (frame.Address == 0x9 && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    // Both operations go through the DeviceIdMaster property.
                    this.DeviceIdMaster &= 0x00FFFF;
                    this.DeviceIdMaster |= (frame.OnRequestData[0] << 16) & 0xFF0000;
                    this.IsDeviceIdMaster1Set = true;
                }
                else if (frame.Address == 0xA && frame.AccessType == AccessType.ACCESS_READ)
                {
                    this._deviceId &= 0xFF00FF;
                    this._deviceId |= (frame.OnRequestData[0] << 8) & 0x00FF00;
                    this._isDeviceId2Set = true;

                    // Example: reads of 0x12, 0x34 and 0x56 at addresses 9, 0xA and 0xB give
                    // 0x123456.
                    if (this._isDeviceId1Set && this._isDeviceId2Set && this._isDeviceId3Set)
                    {
                        this.DeviceId.SetValueByCom(this._deviceId);
                    }
                }
                else if (frame.Address == 0xA && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    this.DeviceIdMaster &= 0xFF00FF;
                    this.DeviceIdMaster |= (frame.OnRequestData[0] << 8) & 0xFF00;
                    this.IsDeviceIdMaster2Set = true;
                }
                else if (frame.Address == 0xB && frame.AccessType == AccessType.ACCESS_READ)
                {
                    this._deviceId &= 0xFFFF00;
                    this._deviceId |= (frame.OnRequestData[0]) & 0x0000FF;
                    this._isDeviceId3Set = true;

                    if (this._isDeviceId1Set && this._isDeviceId2Set && this._isDeviceId3Set)
                    {
                        this.DeviceId.SetValueByCom(this._deviceId);
                    }
                }
                else if (frame.Address == 0xB && frame.AccessType == AccessType.ACCESS_WRITE)
                {
                    this.DeviceIdMaster &= 0xFFFF00;
                    this.DeviceIdMaster |= (frame.OnRequestData[0]) & 0x0000FF;
                    this.IsDeviceIdMaster3Set = true;
                    // The low-byte write is the only master branch that pushes to DeviceId, and it
                    // does so without checking the other two flags. IsDeviceIdOverwritten reports
                    // whether all three bytes arrived.
                    this.DeviceId.SetValueByMaster(this.DeviceIdMaster);
                }
                else if (frame.Address == 0xC && frame.AccessType == AccessType.ACCESS_READ)
                {
                    // The function ID lives only in this property and its flags, and
                    // IsFunctionIdSet tells when both bytes have arrived.
                    this.FunctionId &= 0x00FF;
                    this.FunctionId |= (frame.OnRequestData[0] << 8) & 0xFF00;
                    this.IsFunctionId1Set = true;
                }
                else if (frame.Address == 0xD && frame.AccessType == AccessType.ACCESS_READ)
                {
                    this.FunctionId &= 0xFF00;
                    this.FunctionId |= (frame.OnRequestData[0]) & 0x00FF;
                    this.IsFunctionId2Set = true;
                }
            }
        }

        /// <summary>
        /// Decodes a finished indexed transfer, using only successful reads at indexes 0x10 to
        /// 0x18, each into one string item. The checks are independent, but since each compares a
        /// different index, at most one applies.
        /// </summary>
        public void ParseTransfer(IolinkTransfer transfer)
        {
            // Vendor Name (index 16)
            if (transfer.Index == 0x0010 && transfer.IsRead && transfer.Success)
            {
                // Converts at most 64 bytes from the start of the payload; e.g. an 80-byte payload
                // is cut to 64, while a 10-byte one is used whole.
                this.VendorName.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Vendor Text (index 17) 
            if (transfer.Index == 0x0011 && transfer.IsRead && transfer.Success)
            {
                this.VendorText.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Product Name (index 18)
            if (transfer.Index == 0x0012 && transfer.IsRead && transfer.Success)
            {
                this.ProductName.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Product ID (index 19)
            if (transfer.Index == 0x0013 && transfer.IsRead && transfer.Success)
            {
                this.ProductId.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Product Text (index 20)
            if (transfer.Index == 0x0014 && transfer.IsRead && transfer.Success)
            {
                this.ProductText.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Serial Number (index 21)
            if (transfer.Index == 0x0015 && transfer.IsRead && transfer.Success)
            {
                // The serial number is capped at 16 bytes rather than 64.
                this.SerialNumber.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 16)));
            }

            // Hardware Revision (index 22)
            if (transfer.Index == 0x0016 && transfer.IsRead && transfer.Success)
            {
                this.HardwareRevision.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Firmware Revision (index 23)
            if (transfer.Index == 0x0017 && transfer.IsRead && transfer.Success)
            {
                this.FirmwareRevision.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 64)));
            }

            // Application Specific Tag (index 24)
            if (transfer.Index == 0x0018 && transfer.IsRead && transfer.Success)
            {
                // The application-specific tag is capped at 32 bytes.
                this.ApplicationSpecificTag.SetValueByCom(ByteArrayConverter.ByteArrayToString(transfer.Payload, 0x00, Math.Min(transfer.PayloadLength, 32)));
            }
        }

        /// <summary>
        /// Returns every item to not-set and clears the partial byte assembly, so bytes from an
        /// earlier device or session cannot combine with new ones. Items are reset in place rather
        /// than replaced.
        /// </summary>
        public void RestartParsing()
        {
            this.OperateMSequenceCapabilityCode.Reset();
            this.PreOperateMSequenceCapabilityCode.Reset();
            this.MasterCycleTime.Reset();
            this.MinCycleTime.Reset();
            this.RevisionId.Reset();
            this.PdInDescriptor.Reset();
            this.PdOutDescriptor.Reset();
            this._vendorId = 0;
            this._isVendorIdLsbSet = false;
            this._isVendorIdMsbSet = false;
            this.VendorId.Reset();
            this._deviceId = 0;
            this._isDeviceId1Set = false;
            this._isDeviceId2Set = false;
            this._isDeviceId3Set = false;
            this.DeviceId.Reset();
            // The master device ID and the function ID are reset through their properties, so each
            // raises a change event.
            this.DeviceIdMaster = 0;
            this.IsDeviceIdMaster1Set = false;
            this.IsDeviceIdMaster2Set = false;
            this.IsDeviceIdMaster3Set = false;
            this.FunctionId = 0;
            this.IsFunctionId1Set = false;
            this.IsFunctionId2Set = false;
            this.VendorName.Reset();
            this.VendorText.Reset();
            this.ProductName.Reset();
            this.ProductId.Reset();
            this.ProductText.Reset();
            this.SerialNumber.Reset();
            this.HardwareRevision.Reset();
            this.FirmwareRevision.Reset();
            this.ApplicationSpecificTag.Reset();
        }

        /// <summary>
        /// Raises events for this object's own properties, such as DeviceIdMaster; the items raise
        /// their own events.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Wraps a list of IolinkErrorType, created empty by the constructor.
    /// </summary>
    public class IolinkErrorTypeList
    {
        /// <summary>
        /// Has no access modifier, so the list is private to this class.
        /// </summary>
        List<IolinkErrorType> ErrorTypes;

        public IolinkErrorTypeList()
        {
            this.ErrorTypes = new List<IolinkErrorType>();
        }
    }
}
