namespace Quanetia.Hardware.Enums
{
    /// <summary>
    /// Protocol a unit reports in its identity line.
    /// </summary>
    public enum ProtocolTypes
    {
        STPv2,
        LDVS,
        LDV,
        NMEA
    }
}
