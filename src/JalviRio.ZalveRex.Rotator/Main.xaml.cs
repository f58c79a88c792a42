/*
 * Main window that lists the saved device connections and lets the user add, edit, delete or
 * connect to one. The list box is filled from Classes.Configuration.Current.Devices in the same
 * order, and the add and delete handlers change both collections at matching positions so their
 * indices stay aligned. Each change is saved to the configuration at once. Connecting opens a
 * Device window for the selected entry and closes this one.
 */
using System.Windows;
using System.Windows.Input;

namespace JalviRio.ZalveRex.Rotator
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        public Main()
        {
            InitializeComponent();

            // The Delete, Edit and Connect buttons are only usable while a row is selected, and
            // they are dimmed to half opacity otherwise.
            listBox1.SelectionChanged += (ss, ee) =>
                {
                    btnDelete.IsEnabled = btnConnect.IsEnabled = listBox1.SelectedIndex > -1;
                    btnEdit.IsEnabled = btnConnect.IsEnabled = listBox1.SelectedIndex > -1;

                    btnDelete.Opacity = btnConnect.Opacity = listBox1.SelectedIndex > -1 ? 1.0 : 0.5;
                    btnEdit.Opacity = btnConnect.Opacity = listBox1.SelectedIndex > -1 ? 1.0 : 0.5;
                };

            // This repeats the handler's logic for the initial state: nothing is selected yet
            // (SelectedIndex is -1), so the three buttons start disabled at opacity 0.5.
            btnDelete.IsEnabled = btnConnect.IsEnabled = listBox1.SelectedIndex > -1;
            btnEdit.IsEnabled = btnConnect.IsEnabled = listBox1.SelectedIndex > -1;

            btnDelete.Opacity = btnConnect.Opacity = listBox1.SelectedIndex > -1 ? 1.0 : 0.5;
            btnEdit.Opacity = btnConnect.Opacity = listBox1.SelectedIndex > -1 ? 1.0 : 0.5;

            // The list holds the same Client.Device objects as the configuration, so edits made
            // through the list reach the saved data.
            foreach (var d in Classes.Configuration.Current.Devices)
                listBox1.Items.Add(d);

            Classes.Configuration.Current.Save();

            // Starts a fresh, empty collection of open Device windows.
            Device.ActiveForms = new System.Collections.Generic.List<Device>();
        }

        private void Main_Loaded(object sender, RoutedEventArgs e)
        {
            listBox1.Focus();
            // Moves the items view's current position to the first entry.
            listBox1.Items.MoveCurrentToFirst();
            listBox1.Items.MoveCurrentToPosition(0);
        }
        private void Border_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts a window drag.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Button_Minimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Button_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                // The new Device window is made MainWindow before this window closes, so closing
                // this one does not count as closing the application's main window.
                Application.Current.MainWindow = new Device(listBox1.SelectedItem as Client.Device, null);
                Application.Current.MainWindow.Show();

                Close();
            }
        }

        private void listBox1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Marks the event handled and raises Connect's Click event, so a double-click follows
            // the same path as the button, including its null-selection check.
            btnConnect.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        private void btnConnect_MouseEnter(object sender, MouseEventArgs e)
        {
            lblConnect.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00));
        }


        private void btnConnect_MouseLeave(object sender, MouseEventArgs e)
        {
            lblConnect.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves Add, Edit and Delete, and the sender picks the branch.
            if (sender == btnAdd)
            {
                var d = new DeviceAddEdit(null);
                var result = d.ShowDialog();

                if (result.HasValue && result.Value == true)
                {
                    // A new device is appended to the end of both collections, which keeps indices
                    // equal between them.
                    Classes.Configuration.Current.Devices.Add(d.Device);
                    listBox1.Items.Add(d.Device);

                    Classes.Configuration.Current.Save();
                }
            }

            if (sender == btnEdit)
            {
                var d = new DeviceAddEdit(listBox1.SelectedItem as Client.Device);
                var result = d.ShowDialog();

                if (result.HasValue && result.Value == true)
                {
                    // The dialog's values are copied onto the selected instance rather than
                    // swapping in a new object. Refresh then redraws the rows so the changes show.
                    var device = listBox1.SelectedItem as Client.Device;
                    device.Name = d.Device.Name;
                    device.Address = d.Device.Address;
                    device.Port = d.Device.Port;

                    Classes.Configuration.Current.Save();
                    listBox1.Items.Refresh();
                }
            }

            if (sender == btnDelete)
            {
                // The message box defaults to Yes. The index read next is used to remove the item
                // from both collections.
                if (MessageBox.Show("Confirm deleting device connection?", "Delete?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    var i = listBox1.SelectedIndex;

                    Classes.Configuration.Current.Devices.RemoveAt(i);
                    listBox1.Items.RemoveAt(i);

                    Classes.Configuration.Current.Save();
                }
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI with the shell's default handler and marks the
            // navigation handled.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Shows the about dialog modally.
            var f = new frmAbout();
            f.ShowDialog();
        }
    }
}
