using System;

namespace Ellenex.Iolink
{
    /// <summary>
    /// Order matters only by name; ParseRawFrame maps FALLBACK frames to STARTUP.
    /// </summary>
    public enum OperateState
    {
        STARTUP,
        PRE_OPERATE,
        OPERATE,
        FALLBACK,
        UNKNOWN
    }

    /// <summary>
    /// IO-Link5.08, A.1.1 Table A.2, Bit6-Bit8
    /// </summary>
    public enum EventType
    {
        RESERVED,
        NOTIFICATION,
        WARNING,
        ERROR
    }


    /// <summary>
    /// IO-Link5.08, A.1.1 Table A.2, Bit5
    /// </summary>
    public enum EventSource
    {
        DEVICE,
        MASTER
    }


    /// <summary>
    /// IO-Link5.08, A.1.1 Table A.2, Bit0-Bit4
    /// </summary>
    public enum EventInstance
    {
        UNKNOWN,
        RESRVED,
        APPLICATION
    }


    public enum EventMode
    {
        RESERVED,
        SINGLE_SHOT,
        EVENT_DISAPPEARS,
        EVENT_APPEARS
    }


    /// <summary>
    /// IO-Link5.08, A.1.1 Table A.2, Bit15
    /// </summary>
    public enum EventFlag
    {
        NONE,
        SET
    }


    /// <summary>
    /// IO-Link5.08, Table 78
    /// </summary>
    public enum MSequenceType
    {
        TYPE_0,
        TYPE_1,
        TYPE_2,
        TYPE_RESERVED
    }


    public enum ComChannel
    {
        PROCESS,
        PAGE,
        DIAGNOSIS,
        ISDU,
        ILLEGAL
    }

    public enum AccessType
    {
        ACCESS_READ,
        ACCESS_WRITE,
    }

    /// <summary>
    /// IO-Link5.08, B.1.3, Table B.9 - Status (StatusCode Type 1)
    /// </summary>
    public enum StatusCodeType
    {
        TYPE_1,
        TYPE_2
    }


    public enum DeviceInfoItemStatus
    {
        NOT_SET,
        SET_BY_COM,
        SET_BY_MASTER,
        ERROR_BY_CONFIG,
        ERROR_BY_COM
    }


    /// <summary>
    /// Values follow the 2-bit field extracted in ParseRawFrame, so order must stay 0..3.
    /// </summary>
    public enum PreOperateMSequenceCapabilityCode
    {
        CODE_0,
        CODE_1,
        CODE_2,
        CODE_3
    }

    /// <summary>
    /// Values match the 3-bit field; 2 and 3 are absent, and calcOdLenOperate sends them to its
    /// defaults.
    /// </summary>
    public enum OperateMSequenceCapabilityCode
    {
        CODE_0 = 0,
        CODE_1 = 1,
        CODE_4 = 4,
        CODE_5 = 5,
        CODE_6 = 6,
        CODE_7 = 7
    }


    /// <summary>
    /// IO - Link5.08, A.1.5 Table A.9
    /// </summary>
    public enum PDValid
    {
        VALID,
        INVALID
    }

    public enum FrameCompareError
    {
        NO_ERROR,
        RAW_DATA_MISMATCH,
        BAUDRATE_MISMATCH
    }
}
