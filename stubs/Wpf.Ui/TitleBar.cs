// Stand-in for WPF-UI's TitleBar: shows its Title as plain content.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class TitleBar : ContentControl
    {
        /// <summary>
        /// Title becomes plain Content here, whereas WPF-UI's TitleBar also draws caption buttons.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
                new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

        public TitleBar()
        {
            Margin = new Thickness(12, 8, 12, 4);
        }

        public string? Title
        {
            get => (string?)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }
}
