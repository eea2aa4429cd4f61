namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Result of an STP session, device or channel operation.
    /// </summary>
    public enum STPError
    {
        OK,
        AlreadyConnected,
        BufferToSmall,
        CantLockChannel,
        ChannelCreateFailed,
        ChannelLocked,
        CouldNotConnect,
        FIFOFull,
        HardwareError,
        InvalidChannel,
        InvalidDevice,
        InvalidSetting,
        NoData,
        NotConnected,
        NotManagement,
        NotSupported,
        RecvFail,
        SendFail,
        Timeout,
        TooMuchData
    }

    /// <summary>
    /// Channel numbers of an STP device; Avg (0) is the management channel, and MaxComponentID
    /// is the size of the channel table.
    /// </summary>
    public enum STPComponentID : byte
    {
        Avg = 0,
        MaxComponentID = 16
    }

    public enum STPDeviceType
    {
        None,
        USB,
        RS232,
        JABBER,
        GATEWAY
    }

    /// <summary>
    /// Protocol version, the low seven bits of a frame's header byte.
    /// </summary>
    public enum STPVersion : byte
    {
        Unknown = 0,
        Version1 = 1,
        Version2 = 2
    }

    public enum STPDeviceStatus
    {
        Unknown,
        NotDetected,
        Offline,
        Online
    }

    /// <summary>
    /// Status byte of a configuration reply; OK and E_CFG_RSP_STAT_OK both name the 0 a device
    /// sends for success.
    /// </summary>
    public enum STPConfigStatus : byte
    {
        E_CFG_RSP_STAT_OK = 0,
        OK = E_CFG_RSP_STAT_OK,
        E_CFG_RSP_RANGE_ERR = 1,
        E_CFG_RSP_NO_RESPONSE = 0xFF
    }

    public enum STPManagementRequest : byte
    {
        SET,
        E_MGMT_NOTIFICATION
    }

    public enum STPManagementParameterType : byte
    {
        NONE,
        BOOL,
        UINT8,
        UINT16,
        UINT32,
        BYTEARRAY
    }

    public enum STPCANBusStatus
    {
        BusOn
    }
}
