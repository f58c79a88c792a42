namespace JalviRio.ZalveRex.Bootloader
{
    /// <summary>
    /// The link the bootloader is reached over.
    /// </summary>
    public enum BootloaderType
    {
        Ethernet,
        Serial,
        HID
    }
}
