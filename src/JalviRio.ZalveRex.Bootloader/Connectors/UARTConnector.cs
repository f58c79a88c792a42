namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    using System.IO.Ports;

    /// <summary>
    /// A serial link to the unit's bootloader.
    /// </summary>
    public class UARTConnector : IConnector
    {
        private SerialPort Port { get; set; }

        public int ReceiveTimeout { get; set; } = 500;

        public UARTConnector(string portName, int baudRate)
        {
            Port = new SerialPort(portName, baudRate);
        }

        private SerialPort OpenPort
        {
            get
            {
                if (!Port.IsOpen) Port.Open();
                return Port;
            }
        }

        public void Send(byte[] data, int length) => OpenPort.Write(data, 0, length);

        public byte[] Receive()
        {
            var port = OpenPort;
            port.ReadTimeout = ReceiveTimeout;
            var frame = new FrameBuffer();
            // ReadByte throws TimeoutException when nothing arrives in time.
            while (!frame.Add((byte)port.ReadByte())) ;
            return frame.ToArray();
        }

        public void Close()
        {
            if (Port.IsOpen) Port.Close();
        }

        /// <summary>
        /// The application listens on the same line, so the command goes out on it; the port
        /// argument has no meaning here.
        /// </summary>
        public void GoToBootloader(int port) => OpenPort.Write(ApplicationCommand.RebootToBootloader);
    }
}
