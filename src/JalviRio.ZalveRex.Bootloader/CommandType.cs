namespace JalviRio.ZalveRex.Bootloader
{
    /// <summary>
    /// Bootloader command codes. A 1.0 bootloader uses the codes 239 lower (see
    /// Bootloader.OldProtocol); READ_INFO_B10 is its info request. A reply's first byte echoes the
    /// command.
    /// </summary>
    public enum CommandType : byte
    {
        READ_INFO_B10 = 0x01,
        READ_INFO = 0xF0,
        ERASE_PROGRAM = 0xF1,
        WRITE_FLASH = 0xF2,
        RUN_APP = 0xF4,
        READ_RESERVED = 0xF5,
        ERASE_RESERVED = 0xF6,
        WRITE_RESERVED = 0xF7
    }
}
