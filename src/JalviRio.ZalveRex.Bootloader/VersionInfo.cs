/*
 * Holds a major and minor version number, settable only within its own assembly.
 */
namespace JalviRio.ZalveRex.Bootloader
{
    public class VersionInfo
    {
        public int MajorVersion { get; internal set; }
        public int MinorVersion { get; internal set; }
    }
}
