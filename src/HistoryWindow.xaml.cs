/*
 * Shows processing history: the constructor loads entries once through HistoryService, binds them
 * to the list and sets the empty hint and count summary from them, while wheel scrolling goes to a
 * shared smooth-scroll helper.
 */
using System.Windows.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Futonizer.Models;
using Futonizer.Services;

namespace Futonizer.Views
{
    /// <summary>
    /// Lets the user scroll through the last 1000 processed files.
    /// </summary>
    public partial class HistoryWindow : FluentWindow
    {
        /// <summary>
        /// One entry reads "1 entry" and three read "3 entries"; with none the summary stays empty
        /// and the hint shows.
        /// </summary>
        public HistoryWindow()
        {
            SystemThemeWatcher.Watch(this);
            InitializeComponent();
            
            // Load history
            var history = HistoryService.Load();
            // History is loaded only here, when the window is built.
            HistoryList.ItemsSource = history;
            
            // Show empty hint if needed
            EmptyHint.Visibility = history.Count == 0 
                ? System.Windows.Visibility.Visible 
                : System.Windows.Visibility.Collapsed;
                
            // Update summary
            SummaryText.Text = history.Count > 0
                ? $"{history.Count} entr{(history.Count == 1 ? "y" : "ies")} (newest first, capped at 1000)"
                : string.Empty;
        }

        private void HistoryList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The tunneling preview event reaches the helper before the list handles the wheel
            // itself.
            SmoothScrollHelper.HandlePreviewMouseWheel(sender, e);
        }
    }
}
