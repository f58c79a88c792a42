namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    using System.Collections.Generic;

    /// <summary>
    /// A link to a unit's bootloader. It opens on first use; Receive returns one reply frame,
    /// through its unescaped EOT, and throws when nothing arrives within ReceiveTimeout ms.
    /// </summary>
    public interface IConnector
    {
        int ReceiveTimeout { get; set; }
        void Send(byte[] data, int length);
        byte[] Receive();
        void Close();
        /// <summary>
        /// Asks a unit that runs its application to reboot into its bootloader.
        /// </summary>
        void GoToBootloader(int port);
    }

    /// <summary>
    /// The application command that reboots a unit into its bootloader.
    /// </summary>
    internal static class ApplicationCommand
    {
        internal const string RebootToBootloader = "|B";
    }

    /// <summary>
    /// Collects the bytes of one frame and tells when an EOT that no DLE escapes ends it.
    /// </summary>
    internal class FrameBuffer
    {
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;

        private readonly List<byte> bytes = new List<byte>();
        private bool escaped;

        internal bool Add(byte b)
        {
            bytes.Add(b);
            if (escaped)
            {
                escaped = false;
                return false;
            }
            escaped = b == DLE;
            return b == EOT;
        }

        internal byte[] ToArray() => bytes.ToArray();
    }
}
