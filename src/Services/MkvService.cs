/*
 * Wraps the mkvmerge command-line tool, and every run goes through RunMkvMergeAsync, which streams
 * stdout lines to a callback and kills the process on cancellation. IdentifyAsync parses the JSON
 * printed for -J into track records. StripTracksAsync builds a mux command from the kept track ids
 * and the extra subtitle files, and turns mkvmerge's #GUI# progress and error lines into reports.
 * CopyFileAsync copies the bytes itself when nothing needs muxing. Both return a ProcessResult
 * named after the output path and delete partial output when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Futonizer.Models;

namespace Futonizer.Services
{
    /// <summary>
    /// Runs mkvmerge to identify and strip tracks, and copies files that need no muxing.
    /// </summary>
    public class MkvService
    {
        private readonly string _mkvMergePath;

        public MkvService(string mkvMergePath)
        {
            _mkvMergePath = mkvMergePath;
        }

        public async Task<List<TrackInfo>> IdentifyAsync(string filePath)
        {
            // The exit code is ignored here and failure is decided from the JSON; output that is
            // not JSON makes JsonDocument.Parse throw.
            var (_, lines) = await RunMkvMergeAsync(new[] { "-J", filePath }, _ => { }, CancellationToken.None);
            using var json = JsonDocument.Parse(string.Join("\n", lines));
            var root = json.RootElement;
            var errors = root.GetProperty("errors").EnumerateArray().Select(e => e.GetString()!.Trim()).ToList();
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
            // An unrecognized container throws even when the errors array is empty.
            if (!root.GetProperty("container").GetProperty("recognized").GetBoolean())
                throw new InvalidOperationException($"The type of file '{filePath}' could not be recognized.");

            // A track without properties or without a language gets an empty Language instead of
            // failing.
            return root.GetProperty("tracks").EnumerateArray().Select(t => new TrackInfo
            {
                Id = t.GetProperty("id").GetInt32(),
                Type = t.GetProperty("type").GetString() ?? string.Empty,
                Codec = t.GetProperty("codec").GetString() ?? string.Empty,
                Language = t.TryGetProperty("properties", out var p) && p.TryGetProperty("language", out var l)
                    ? l.GetString() ?? string.Empty
                    : string.Empty,
            }).ToList();
        }

        public async Task<ProcessResult> StripTracksAsync(
            string inputFilePath,
            string outputFilePath,
            List<int> videoTrackIds,
            List<int> audioTrackIds,
            List<int> subtitleTrackIds,
            List<string> externalSubtitles,
            IProgress<ProcessingProgress> progress,
            CancellationToken ct)
        {
            // mkvmerge cannot read and write the same file, so an in-place strip goes to a
            // temporary file that replaces the source only on success.
            bool inPlace = IsSameFile(inputFilePath, outputFilePath);
            string target = inPlace ? outputFilePath + ".tmp" : outputFilePath;

            var args = new List<string> { "--gui-mode", "-o", target };
            // Each track type gets either its id list or a none flag. These options come before
            // inputFilePath, so they apply only to that file, and the external subtitle files
            // after it keep all their tracks. For example, video [], audio [0] and subtitles []
            // give --no-video --audio-tracks 0 --no-subtitles.
            AddTrackSelection(args, "--video-tracks", "--no-video", videoTrackIds);
            AddTrackSelection(args, "--audio-tracks", "--no-audio", audioTrackIds);
            AddTrackSelection(args, "--subtitle-tracks", "--no-subtitles", subtitleTrackIds);
            args.Add(inputFilePath);
            args.AddRange(externalSubtitles);

            // The speed estimate scales the input size by the reported percentage, because
            // progress lines carry only a percentage.
            long inputBytes = new FileInfo(inputFilePath).Length;
            var sw = Stopwatch.StartNew();
            var errors = new List<string>();
            int exitCode;
            try
            {
                (exitCode, _) = await RunMkvMergeAsync(args, line =>
                {
                    // The prefixes are 14 and 11 characters long, so '#GUI#progress 42%' becomes
                    // '42%', is trimmed to '42' and parses to 42; lines matching neither prefix
                    // are ignored.
                    if (line.StartsWith("#GUI#progress ") && double.TryParse(line.Substring(14).TrimEnd('%'), out double percent))
                        Report(progress, percent, inputBytes, sw);
                    else if (line.StartsWith("#GUI#error "))
                        errors.Add(line.Substring(11));
                }, ct);
            }
            catch (OperationCanceledException)
            {
                // Deletes the temp file or the output file; an in-place strip never writes the
                // source, so the source stays intact.
                File.Delete(target);
                throw;
            }

            // Exit code 1 means mkvmerge finished with warnings; the output is still complete.
            if (exitCode > 1)
            {
                File.Delete(target);
                // The message joins mkvmerge's error lines, or falls back to the exit code when
                // none were printed; FileName comes from outputFilePath, not from the temp path.
                return Result(false, string.Join(" ", errors.DefaultIfEmpty($"mkvmerge exited with code {exitCode}.")), outputFilePath);
            }

            if (inPlace)
                File.Move(target, outputFilePath, true);
            return Result(true, $"Stripped in {sw.Elapsed.TotalSeconds:F1}s.", outputFilePath);
        }

        public async Task<ProcessResult> CopyFileAsync(string inputFilePath, string outputFilePath, IProgress<ProcessingProgress> progress, CancellationToken ct)
        {
            // A same-path call returns success at once, without opening the file or reporting
            // progress.
            if (IsSameFile(inputFilePath, outputFilePath))
                return Result(true, "Nothing to strip; the file is kept as it is.", outputFilePath);

            var sw = Stopwatch.StartNew();
            try
            {
                using var input = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
                using var output = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
                // The copy uses 1 MiB chunks with one report per chunk, so a 3 MiB file reports
                // about 33.3, 66.7 and 100. An empty file reports nothing and never divides by
                // zero.
                var buffer = new byte[1 << 20];
                long copied = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    copied += read;
                    Report(progress, copied * 100.0 / input.Length, input.Length, sw);
                }
            }
            catch (OperationCanceledException)
            {
                // Both streams are disposed when control leaves the try block, before this runs,
                // so the output, opened with FileShare.None, is no longer held open and can be
                // deleted.
                File.Delete(outputFilePath);
                throw;
            }
            return Result(true, $"Copied in {sw.Elapsed.TotalSeconds:F1}s (nothing to strip).", outputFilePath);
        }

        private static void AddTrackSelection(List<string> args, string keepOption, string noneOption, List<int> trackIds)
        {
            if (trackIds.Count == 0)
            {
                args.Add(noneOption);
                return;
            }
            args.Add(keepOption);
            args.Add(string.Join(",", trackIds));
        }

        private static bool IsSameFile(string first, string second)
        {
            // Full paths are compared case-insensitively, so 'Movie.mkv' and 'MOVIE.MKV' in the
            // same folder count as the same file.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }

        private static void Report(IProgress<ProcessingProgress> progress, double percent, long totalBytes, Stopwatch sw)
        {
            double seconds = sw.Elapsed.TotalSeconds;
            // For example, a 200 MiB input at 50% after 4 seconds gives 100 MiB / 4 s = 25. Zero
            // elapsed time reports 0 instead of dividing by zero.
            double megabytes = totalBytes * percent / 100.0 / (1024.0 * 1024.0);
            progress.Report(new ProcessingProgress
            {
                PercentComplete = percent,
                MegabytesPerSecond = seconds > 0 ? megabytes / seconds : 0,
            });
        }

        private static ProcessResult Result(bool success, string message, string outputFilePath)
        {
            return new ProcessResult
            {
                Success = success,
                Message = message,
                FileName = Path.GetFileName(outputFilePath),
                OutputFilePath = outputFilePath,
            };
        }

        /// <summary>
        /// Runs mkvmerge with no window and hands each line it prints to onLine as it arrives.
        /// On cancellation mkvmerge is killed and OperationCanceledException is thrown.
        /// </summary>
        private async Task<(int ExitCode, List<string> Lines)> RunMkvMergeAsync(IEnumerable<string> args, Action<string> onLine, CancellationToken ct)
        {
            // Only stdout is redirected, and it carries both the JSON and the #GUI# lines;
            // ArgumentList passes each argument separately, so paths with spaces arrive intact.
            var startInfo = new ProcessStartInfo(_mkvMergePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo)!;
            var lines = new List<string>();
            try
            {
                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync(ct)) != null)
                {
                    lines.Add(line);
                    onLine(line);
                }
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole process tree, then waits without the token so that mkvmerge has
                // exited before callers delete its output file.
                process.Kill(true);
                await process.WaitForExitAsync();
                throw;
            }
            return (process.ExitCode, lines);
        }
    }
}
