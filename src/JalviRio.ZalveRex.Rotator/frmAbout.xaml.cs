using System.Reflection;
using System.Windows;

namespace JalviRio.ZalveRex.Rotator
{
    public partial class frmAbout : Window
    {
        public frmAbout()
        {
            InitializeComponent();
            var name = Assembly.GetExecutingAssembly().GetName();
            lblName.Text = name.Name;
            lblVersion.Text = "Version " + name.Version;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
