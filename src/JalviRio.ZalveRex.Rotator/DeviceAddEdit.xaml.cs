using System.Windows;

namespace JalviRio.ZalveRex.Rotator
{
    /// <summary>
    /// Adds a device connection (given null) or edits one.
    /// </summary>
    public partial class DeviceAddEdit : Window
    {
        /// <summary>
        /// The entered values.
        /// </summary>
        public Client.Device Device { get; private set; }

        public DeviceAddEdit(Client.Device device)
        {
            InitializeComponent();
            if (device != null)
            {
                txtName.Text = device.Name;
                txtAddress.Text = device.Address;
                txtPort.Text = device.Port.ToString();
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            int port;
            int.TryParse(txtPort.Text, out port);
            Device = new Client.Device(txtName.Text, txtAddress.Text, port);
            if (Device.IsValid)
                DialogResult = true;
            else
                MessageBox.Show("Enter a name, an address and a port that is a positive number.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
