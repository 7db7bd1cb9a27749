/*
 * Gives a list smooth wheel scrolling: the handler searches the sender's visual tree depth-first
 * for the first ScrollViewer, switches it to pixel scrolling and moves it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Futonizer.Services
{
    public static class SmoothScrollHelper
    {
        /// <summary>
        /// Scrolls the ScrollViewer inside the sending list by a third of the wheel's delta, in
        /// pixels rather than whole items.
        /// </summary>
        public static void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not DependencyObject list || FindScrollViewer(list) is not ScrollViewer viewer)
                return;

            // Without this the offset counts items, not pixels.
            viewer.CanContentScroll = false;
            // A wheel notch up gives a delta of 120, so the offset drops by 40 pixels; a negative
            // delta scrolls down.
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta / 3.0);
            // Marking it handled keeps the list's own wheel scrolling from also running.
            e.Handled = true;
        }

        private static ScrollViewer? FindScrollViewer(DependencyObject element)
        {
            // Checks the element before its children, so the outermost viewer wins.
            if (element is ScrollViewer viewer)
                return viewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                if (FindScrollViewer(VisualTreeHelper.GetChild(element, i)) is ScrollViewer found)
                    return found;
            }
            return null;
        }
    }
}
