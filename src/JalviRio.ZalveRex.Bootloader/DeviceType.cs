namespace JalviRio.ZalveRex.Bootloader
{
    using System.ComponentModel;

    /// <summary>
    /// The device-type byte a unit reports: byte 1 of its info reply, byte 3 of its discovery
    /// answer. Every member but INVALID has a description, which DeviceName reads.
    /// </summary>
    public enum DeviceType
    {
        INVALID = 0,
        [Description("Station controller")]
        STATION_GENIUS = 1,
        [Description("Antenna switch 8x2")]
        ANTENNA_GENIUS_8X2 = 2,
        [Description("Antenna switch 8x1")]
        ANTENNA_GENIUS_8X1 = 3,
        [Description("Rotator controller")]
        ROTATOR_GENIUS = 4
    }
}
