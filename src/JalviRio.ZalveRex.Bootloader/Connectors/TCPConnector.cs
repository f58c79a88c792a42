namespace JalviRio.ZalveRex.Bootloader.Connectors
{
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// A TCP link to the unit's bootloader port.
    /// </summary>
    public class TCPConnector : IConnector
    {
        private string Address { get; set; }
        private int Port { get; set; }
        private TcpClient Client { get; set; }

        public int ReceiveTimeout { get; set; } = 500;

        public TCPConnector(string address, int port)
        {
            Address = address;
            Port = port;
        }

        private NetworkStream Stream
        {
            get
            {
                if (Client == null || !Client.Connected)
                {
                    Close();
                    Client = new TcpClient();
                    Client.Connect(Address, Port);
                }
                return Client.GetStream();
            }
        }

        public void Send(byte[] data, int length) => Stream.Write(data, 0, length);

        public byte[] Receive()
        {
            var stream = Stream;
            stream.ReadTimeout = ReceiveTimeout;
            var frame = new FrameBuffer();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    Close();
                    throw new IOException("Connection closed by the unit");
                }
                if (frame.Add((byte)b)) return frame.ToArray();
            }
        }

        public void Close()
        {
            Client?.Close();
            Client = null;
        }

        public void GoToBootloader(int port)
        {
            using (var app = new TcpClient(Address, port))
            {
                var command = Encoding.UTF8.GetBytes(ApplicationCommand.RebootToBootloader);
                app.GetStream().Write(command, 0, command.Length);
            }
        }
    }
}
