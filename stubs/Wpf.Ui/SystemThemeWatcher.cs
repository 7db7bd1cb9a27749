// Stand-in for WPF-UI's SystemThemeWatcher: paints a window in the system's light or dark app theme
// and repaints it when the user changes that preference.
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Wpf.Ui.Appearance
{
    public static class SystemThemeWatcher
    {
        public static void Watch(Window window)
        {
            Apply(window);
            UserPreferenceChangedEventHandler handler = (_, _) => window.Dispatcher.Invoke(() => Apply(window));
            SystemEvents.UserPreferenceChanged += handler;
            window.Closed += (_, _) => SystemEvents.UserPreferenceChanged -= handler;
        }

        private static void Apply(Window window)
        {
            bool light = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1) is not int value || value != 0;
            window.Background = new SolidColorBrush(light ? Color.FromRgb(243, 243, 243) : Color.FromRgb(32, 32, 32));
            window.Foreground = light ? Brushes.Black : Brushes.White;
        }
    }
}
