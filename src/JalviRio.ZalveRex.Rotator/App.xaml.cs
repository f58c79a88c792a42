using System.Windows;

namespace JalviRio.ZalveRex.Rotator
{
    /// <summary>
    /// The program's start: App.xaml opens Main.
    /// </summary>
    public partial class App : Application
    {
    }
}
