// Stand-in for WPF-UI's Button: WPF's own button.
namespace Wpf.Ui.Controls
{
    public class Button : System.Windows.Controls.Button
    {
    }
}
