/*
 * Holds the queue of Matroska files in an observable collection bound to the list, so adding or
 * clearing items updates the list directly. Adding files identifies each one with mkvmerge at the
 * path currently typed in the box, and subtitles are attached to the selected queued file. Start
 * hands a copy of the queue to a progress window and keeps Start disabled until that window
 * reports it has finished.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Futonizer.Models;
using Futonizer.Services;

namespace Futonizer.Views
{
    /// <summary>
    /// Queues files with the tracks to keep and the subtitles to add, and opens the batch and
    /// history windows.
    /// </summary>
    public partial class MainWindow : FluentWindow
    {
        private readonly ObservableCollection<QueuedFileItem> _queue = new ObservableCollection<QueuedFileItem>();

        public MainWindow()
        {
            SystemThemeWatcher.Watch(this);
            InitializeComponent();
            QueueList.ItemsSource = _queue;
        }

        private async void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Multiselect = true, Filter = "Matroska files (*.mkv)|*.mkv" };
            if (dialog.ShowDialog(this) != true)
                return;

            // A new service is made per click, so a changed mkvmerge path takes effect on the next
            // add.
            var service = new MkvService(MkvMergePathBox.Text);
            foreach (string path in dialog.FileNames)
            {
                try
                {
                    // Files are identified one at a time, and a file is queued only after
                    // identification succeeds; a failure shows its message and the loop moves on
                    // to the next file.
                    _queue.Add(new QueuedFileItem { FilePath = path, Tracks = await service.IdentifyAsync(path) });
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(this, ex.Message, "Futonizer", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void AddSubtitlesButton_Click(object sender, RoutedEventArgs e)
        {
            if (QueueList.SelectedItem is not QueuedFileItem file)
                return;

            var dialog = new OpenFileDialog { Multiselect = true, Filter = "Subtitles (*.srt;*.ass;*.ssa;*.sup)|*.srt;*.ass;*.ssa;*.sup" };
            if (dialog.ShowDialog(this) != true)
                return;
            // Paths are appended without checking for duplicates, so picking the same subtitle
            // twice adds it twice.
            foreach (string path in dialog.FileNames)
                file.ExternalSubtitles.Add(path);
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // ToList passes a snapshot, so clearing or adding to the queue later does not change
            // the list the window works on.
            var window = new ProgressWindow(_queue.ToList(), MkvMergePathBox.Text, OutputFolderBox.Text) { Owner = this };
            StartButton.IsEnabled = false;
            window.Closed += async (_, _) =>
            {
                // Closing the window only cancels the batch; the UI comes back once it has wound down.
                while (!window.ProcessingCompleted)
                    await Task.Delay(200);
                StartButton.IsEnabled = true;
                // The queue is cleared only when the window asks for it and the box is checked.
                if (window.ShouldClearQueue && ClearQueueCheckBox.IsChecked == true)
                    _queue.Clear();
            };
            window.Show();
        }

        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            new HistoryWindow { Owner = this }.Show();
        }

        private void QueueList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            SmoothScrollHelper.HandlePreviewMouseWheel(sender, e);
        }
    }
}
