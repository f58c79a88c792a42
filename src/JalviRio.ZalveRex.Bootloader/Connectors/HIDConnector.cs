namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    using HidSharp;
    using System;
    using System.IO;

    /// <summary>
    /// The unit's USB HID bootloader. Frames go out in 64-byte reports, split as needed, and
    /// replies are read report by report.
    /// </summary>
    public class HIDConnector : IConnector
    {
        /// <summary>
        /// The HID bootloader's default USB ids.
        /// </summary>
        private const int VENDOR_ID = 0x04D8;
        private const int PRODUCT_ID = 0x003C;
        private const int REPORT_SIZE = 64;

        private HidStream Stream { get; set; }

        public int ReceiveTimeout { get; set; } = 100;

        private HidStream OpenStream
        {
            get
            {
                if (Stream == null)
                {
                    var device = DeviceList.Local.GetHidDeviceOrNull(VENDOR_ID, PRODUCT_ID);
                    if (device == null) throw new IOException("No HID bootloader found");
                    Stream = device.Open();
                }
                return Stream;
            }
        }

        public void Send(byte[] data, int length)
        {
            var stream = OpenStream;
            for (int offset = 0; offset < length; offset += REPORT_SIZE)
            {
                // Byte 0 is the report id.
                var report = new byte[REPORT_SIZE + 1];
                Array.Copy(data, offset, report, 1, Math.Min(REPORT_SIZE, length - offset));
                stream.Write(report);
            }
        }

        public byte[] Receive()
        {
            var stream = OpenStream;
            stream.ReadTimeout = ReceiveTimeout;
            var frame = new FrameBuffer();
            while (true)
            {
                var report = stream.Read();
                for (int i = 1; i < report.Length; i++)
                    if (frame.Add(report[i])) return frame.ToArray();
            }
        }

        public void Close()
        {
            Stream?.Close();
            Stream = null;
        }

        /// <summary>
        /// There is no application link over HID: the unit enters its bootloader by its button,
        /// which Connect waits for.
        /// </summary>
        public void GoToBootloader(int port)
        {
        }
    }
}
