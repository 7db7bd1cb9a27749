// Stand-in for WPF-UI's TextBox: WPF's own text box.
namespace Wpf.Ui.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
    }
}
