// Stand-in for WPF-UI's FluentWindow: a plain Window that keeps the operating system's title bar.
using System.Windows;

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
            DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow));

        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }
    }
}
