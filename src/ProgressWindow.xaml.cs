using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Futonizer.Models;
using Futonizer.Services;

namespace Futonizer.Views
{
    /// <summary>
    /// Shows live per-file progress while remuxing multiple files in parallel,
    /// waits until ALL of them are finished, then lets the user either close
    /// the window or keep going (dashboard + history remain interactive).
    /// </summary>
    public partial class ProgressWindow : FluentWindow
    {
        /// <summary>
        /// Always at least 1. A value of zero or less becomes 5 in the constructor, because a
        /// semaphore with no slots would never let any file start.
        /// </summary>
        private readonly int _maxConcurrentStrips;
        private readonly IReadOnlyList<QueuedFileItem> _files;
        private readonly string _mkvMergePath;
        private readonly string _outputFolder;

        // One card per file being stripped right now. Added as each file <em>starts</em>
        // (not when it finishes), so with e.g. 5 files in the queue we can show all 5
        // progressing together instead of seeing them appear one at a time.
        private readonly ObservableCollection<JobProgressItem> _activeJobs = new ObservableCollection<JobProgressItem>();

        /// <summary>
        /// Null before processing starts and again once it ends. Callers use ?. so a Cancel or
        /// Close outside that span does nothing.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Changes what CancelCloseButton does. Before this is set the button cancels the batch;
        /// after it, the button closes the window.
        /// </summary>
        private bool _isDone;

        /// <summary>
        /// Input sizes measured once at the start. Per-file progress is weighted by these sizes, so
        /// a large file moves the overall bar more than a small one.
        /// </summary>
        private long _totalInputBytes;
        /// <summary>
        /// Updated with Interlocked and read on the UI thread. Each file's full input size is added
        /// here when that file ends, whether it succeeded or not.
        /// </summary>
        private long _completedBytes;
        private int _finishedCount;

        /// <summary>
        /// True once every file in the queue has finished (background processing
        /// is complete). MainWindow checks this before re-enabling the UI if the
        /// user closed the window while processing was still running.
        /// </summary>
        public bool ProcessingCompleted { get; private set; }

        /// <summary>
        /// True if the user asked to clear the queue (via the "Clear queue
        /// after finishing" checkbox) once everything is done.
        /// </summary>
        public bool ShouldClearQueue { get; private set; }

        public ProgressWindow(IReadOnlyList<QueuedFileItem> files, string mkvMergePath, string outputFolder, int maxConcurrentStrips = 5)
        {
            SystemThemeWatcher.Watch(this);
            InitializeComponent();
            _files = files;
            _mkvMergePath = mkvMergePath;
            _outputFolder = outputFolder;
            _maxConcurrentStrips = maxConcurrentStrips > 0 ? maxConcurrentStrips : 5;

            Title = $"Stripping {files.Count} file{(files.Count == 1 ? "" : "s")}";
            ActiveJobsList.ItemsSource = _activeJobs;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fire and forget. StartProcessingAsync catches its own exceptions and resets the UI
            // in its finally block, so nothing is lost by not awaiting it.
            _ = StartProcessingAsync();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing only requests cancellation. The batch still winds down through the finally
            // block, and MainWindow checks ProcessingCompleted to know when that has happened.
            _cts?.Cancel();
        }

        private void CancelCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDone)
            {
                Close();
                return;
            }

            _cts?.Cancel();
            CancelCloseButton.IsEnabled = false;
            StatusText.Text = "Cancelling...";
        }

        private void AppendLog(string line)
        {
            LogBox.AppendText(line + Environment.NewLine);
            LogBox.ScrollToEnd();
        }

        private void UpdateTotalSpeed()
        {
            if (_activeJobs.Count == 0)
            {
                TotalSpeedText.Text = string.Empty;
                return;
            }

            double combined = _activeJobs.Sum(j => j.MegabytesPerSecond);
            TotalSpeedText.Text = _activeJobs.Count == 1
                ? $"{combined:F1} MB/s"
                : $"{combined:F1} MB/s across {_activeJobs.Count} file(s)";
        }

        /// <summary>
        /// An unreadable or missing file counts as 0 bytes instead of throwing. It still takes part
        /// in the batch, but it adds nothing to the byte totals.
        /// </summary>
        private static long SafeFileLength(string path)
        {
            try { return new FileInfo(path).Length; }
            catch { return 0; }
        }

        /// <summary>
        /// Example: two 100 MB files, one finished and the other at 40%, give (100 + 40) / 200 =
        /// 70%.
        /// </summary>
        private void UpdateTotalProgress()
        {
            // Finished files are already counted in "_completedBytes"; running jobs
            // add their share of bytes based on their current percentage.
            long inFlightBytes = _activeJobs.Sum(j => (long)(j.FileSizeBytes * (j.Percent / 100.0)));
            // The clamp keeps the bar at or below 100% if the reported in-flight progress
            // overshoots.
            long copiedSoFar = Math.Min(_totalInputBytes, _completedBytes + inFlightBytes);

            // If every input file measured 0 bytes, the bar stays at 0 to avoid dividing by zero.
            TotalProgressBar.Value = _totalInputBytes > 0
                ? copiedSoFar * 100.0 / _totalInputBytes
                : 0;
            TotalFilesText.Text = $"{_finishedCount}/{_files.Count} file{(_files.Count == 1 ? "" : "s")} finished";
            double copiedMB = copiedSoFar / (1024.0 * 1024.0);
            double totalMB = _totalInputBytes / (1024.0 * 1024.0);
            TotalBytesText.Text = $"{copiedMB:F0} / {totalMB:F0} MB copied";
        }

        private async Task StartProcessingAsync()
        {
            StatusText.Text = "Stripping tracks...";
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            bool overwritingInPlace = string.IsNullOrWhiteSpace(_outputFolder);
            var service = new MkvService(_mkvMergePath);

            AppendLog($"Starting track removal for {_files.Count} file(s) (up to {_maxConcurrentStrips} at a time)...");
            AppendLog(new string('-', 80));

            int successCount = 0;
            long totalBytesWritten = 0;

            var overallSw = Stopwatch.StartNew();

            // Sizes are read here, before any output is written, so files being overwritten in
            // place are measured before they change.
            _totalInputBytes = _files.Sum(f => SafeFileLength(f.FilePath));
            _completedBytes = 0;
            _finishedCount = 0;
            UpdateTotalProgress();

            try
            {
                // Every file gets a task at once, but only this many get past WaitAsync at the
                // same time. The rest wait for a slot.
                using var semaphore = new SemaphoreSlim(_maxConcurrentStrips);

                async Task ProcessFileAsync(QueuedFileItem file)
                {
                    // Wait our turn before actually hammering the drive.
                    await semaphore.WaitAsync(ct);

                    // The card and the output file share this name. It is computed after acquiring
                    // a slot, so a file still waiting for a slot has no card yet.
                    string outputName = FileNameHelper.ComputeOutputFileName(file.FilePath);

                    var job = new JobProgressItem
                    {
                        FileName = outputName,
                        FileSizeBytes = SafeFileLength(file.FilePath),
                    };
                    // Any change in speed or percent recomputes the batch totals. This handler is
                    // how the overall bar moves while files are still running.
                    job.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName == nameof(JobProgressItem.MegabytesPerSecond))
                            UpdateTotalSpeed();
                        // Keep the overall progress bar and "Copied X / Y MB" in sync
                        // as each file's percentage changes.
                        if (args.PropertyName == nameof(JobProgressItem.Percent))
                            UpdateTotalProgress();
                    };

                    // Collection changes go through the Dispatcher because the ItemsControl is
                    // bound to _activeJobs.
                    Dispatcher.Invoke(() => _activeJobs.Add(job));
                    Dispatcher.Invoke(UpdateTotalSpeed);

                    try
                    {
                        // With no output folder set, the output goes next to its source file.
                        string fileDir = Path.GetDirectoryName(file.FilePath) ?? "";
                        string outputFilePath = overwritingInPlace
                            ? Path.Combine(fileDir, outputName)
                            : Path.Combine(_outputFolder, outputName);

                        var videoTracks = file.Tracks
                            .Where(t => t.Type == "video" && t.Copy)
                            .Select(t => t.Id)
                            .ToList();
                        var audioTracks = file.Tracks
                            .Where(t => t.Type == "audio" && t.Copy)
                            .Select(t => t.Id)
                            .ToList();
                        var subtitleTracks = file.Tracks
                            .Where(t => t.Type == "subtitles" && t.Copy)
                            .Select(t => t.Id)
                            .ToList();

                        // If nothing would be stripped and there are no external
                        // subtitles to mux, skip MKVToolNix muxing and just copy
                        // the bytes instead.
                        bool nothingToStrip =
                            file.Tracks.All(t => t.Copy) &&
                            file.ExternalSubtitles.Count == 0;

                        var progress = new Progress<ProcessingProgress>(p =>
                        {
                            job.Percent = p.PercentComplete;
                            job.MegabytesPerSecond = p.MegabytesPerSecond;
                        });

                        // When every track is kept and no external subtitles are added, a plain
                        // byte copy is used instead of MKVToolNix.
                        ProcessResult result = nothingToStrip
                            ? await service.CopyFileAsync(file.FilePath, outputFilePath, progress, ct)
                            : await service.StripTracksAsync(
                                file.FilePath,
                                outputFilePath,
                                videoTracks,
                                audioTracks,
                                subtitleTracks,
                                file.ExternalSubtitles.ToList(),
                                progress,
                                ct);

                        string tag = result.Success ? "[DONE]" : "[FAIL]";
                        string subNote = file.ExternalSubtitles.Count > 0
                            ? $" (+{file.ExternalSubtitles.Count} external sub{(file.ExternalSubtitles.Count == 1 ? "" : "s")})"
                            : string.Empty;
                        AppendLog($"{tag} {Path.GetFileName(result.OutputFilePath)}{subNote} — {result.Message}");

                        // Add to history
                        HistoryService.Add(new HistoryEntry
                        {
                            Timestamp = DateTime.Now,
                            FileName = result.FileName,
                            FilePath = file.FilePath,
                            Success = result.Success,
                            Message = result.Message,
                        });

                        // Bytes written are counted only for successful files, and they come from
                        // the output size rather than the input size.
                        if (result.Success)
                        {
                            successCount++;
                            // Tally bytes actually written from the output file's size.
                            try
                            {
                                long outBytes = new FileInfo(outputFilePath).Length;
                                Interlocked.Add(ref totalBytesWritten, outBytes);
                            }
                            catch { /* output file might be gone - skip it */ }
                        }
                    }
                    finally
                    {
                        // Runs on success, on failure and on cancellation alike. The card is
                        // removed, the file is counted as finished and its slot is released, so
                        // queued files can still proceed. Release comes last so the next file
                        // starts only after the totals are updated.
                        Dispatcher.Invoke(() => _activeJobs.Remove(job));
                        // The full input size is counted even when the file failed, so the overall
                        // bar reaches 100% once every file has ended.
                        Interlocked.Add(ref _completedBytes, job.FileSizeBytes);
                        Interlocked.Increment(ref _finishedCount);
                        Dispatcher.Invoke(() =>
                        {
                            UpdateTotalSpeed();
                            UpdateTotalProgress();
                        });
                        semaphore.Release();
                    }
                }

                // Kick off ALL files up front so the semaphore decides how many
                // actually run at once - this is what lets us show (e.g.)
                // 5 cards with live progress bars at the same time.
                var tasks = _files.Select(ProcessFileAsync).ToList();
                // A file still waiting in WaitAsync when cancellation is requested throws
                // OperationCanceledException. WhenAll passes that on to the catch below.
                await Task.WhenAll(tasks);

                AppendLog(new string('-', 80));
                AppendLog($"Processing complete: {successCount}/{_files.Count} file(s) succeeded.");
                overallSw.Stop();
                double totalSec = overallSw.Elapsed.TotalSeconds;
                double totalDataMB = totalBytesWritten / (1024.0 * 1024.0);
                // Guards against dividing by zero if the elapsed time is zero.
                double avgSpeed = totalSec > 0 ? totalDataMB / totalSec : 0;
                AppendLog($"Total data written: {totalDataMB / 1024.0:F2} GB in {totalSec:F1}s (avg {avgSpeed:F1} MB/s combined).");
                StatusText.Text = $"Done: {successCount}/{_files.Count} succeeded.";
                NotificationService.ShowToast("Futonizer", $"Done: {successCount}/{_files.Count} file{(_files.Count == 1 ? "" : "s")} succeeded.");
                // Set only after the whole batch has run. A cancelled batch or an error leaves it
                // false.
                ShouldClearQueue = true;
            }
            catch (OperationCanceledException)
            {
                AppendLog(new string('-', 80));
                AppendLog("Cancelled by user. Nothing further was modified.");
                StatusText.Text = "Cancelled.";
                NotificationService.ShowToast("Futonizer", "Cancelled — nothing further was modified.");
            }
            catch (Exception ex)
            {
                AppendLog("Unexpected error: " + ex.Message);
                StatusText.Text = "Error.";
                NotificationService.ShowToast("Futonizer", "Error: " + ex.Message);
            }
            finally
            {
                // Runs in every outcome, so the window always ends in its finished state with the
                // button turned into Close.
                _activeJobs.Clear();
                TotalSpeedText.Text = string.Empty;
                _cts?.Dispose();
                _cts = null;

                _isDone = true;
                // Set last, after the UI reset, so MainWindow sees true only once nothing is still
                // running.
                ProcessingCompleted = true;
                CancelCloseButton.IsEnabled = true;
                CancelCloseButton.Content = "Close";
            }
        }
    }
}
