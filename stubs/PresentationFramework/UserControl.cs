// Stand-in for WPF's PresentationFramework assembly, which Mono lacks. It holds only the type that
// the client library names (Rotator.Dial), so the library loads under Mono. Nothing compiles
// against it: UseStub.targets copies it beside the programs that run the client library under
// Mono (the tests and the client example). The WPF program never ships it.
namespace System.Windows.Controls
{
    public class UserControl
    {
    }
}
