using System;
using System.Collections.Generic;
using System.Windows;

namespace JalviRio.ZalveRex.Rotator
{
    /// <summary>
    /// The panel of one device: its rotators live, and Go, CW, CCW and Stop for the selected one.
    /// </summary>
    public partial class Device : Window
    {
        public static List<Device> ActiveForms = new List<Device>();

        private Client.Device Controller { get; set; }

        public Device(Client.Device device, Window owner)
        {
            InitializeComponent();
            if (owner != null) Owner = owner;
            Controller = device;
            Title = device.Name;
            ActiveForms.Add(this);
            device.OnDataReceived += (sender, response) => ShowRotators();
            device.OnConfigurationUpdate += (sender, e) => ShowRotators();
            device.OnConnectionError += (sender, response) => lblStatus.Text = response.Data;
            device.Connect();
        }

        private void ShowRotators()
        {
            if (Controller.Rotators == null) return;
            lblStatus.Text = "";
            var selected = Math.Max(lstRotators.SelectedIndex, 0);
            lstRotators.Items.Clear();
            foreach (var rotator in Controller.Rotators)
                lstRotators.Items.Add(rotator.Name + ": " + rotator.Azimuth + "°" + (rotator.IsRotating ? ", turning" : ""));
            lstRotators.SelectedIndex = Math.Min(selected, lstRotators.Items.Count - 1);
        }

        private Client.Rotator Selected => lstRotators.SelectedIndex < 0 ? null : Controller.Rotators[lstRotators.SelectedIndex];

        private void btnGo_Click(object sender, RoutedEventArgs e)
        {
            var rotator = Selected;
            if (rotator == null) return;
            int azimuth;
            if (int.TryParse(txtAzimuth.Text, out azimuth) && rotator.CanRotate(azimuth))
                Controller.GoTo(rotator.Number, azimuth);
            else
                MessageBox.Show("Enter an azimuth that the rotator can turn to.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void btnCW_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null) Controller.GoCW(Selected.Number);
        }

        private void btnCCW_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null) Controller.GoCCW(Selected.Number);
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            Controller.Stop();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Controller.Disconnect();
            ActiveForms.Remove(this);
        }
    }
}
