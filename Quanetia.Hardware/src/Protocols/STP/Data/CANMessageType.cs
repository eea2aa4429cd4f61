namespace Quanetia.Hardware.Protocols.STP.Data
{
    /// <summary>
    /// Direction of a CAN message: sent (TX) or received (RX).
    /// </summary>
    public enum CANMessageType
    {
        TX,
        RX
    }
}
