/*
 * Tests MkvService against a real mkvmerge. The constructor writes a silent WAV and an SRT file
 * and muxes them into movie.mkv, giving audio track 0 and subtitle track 1, in a temp folder that
 * Dispose removes. StripAsync always keeps only audio track 0, so each test varies only the output
 * path, the external subtitles, the progress sink and the token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Futonizer.Models;
using Futonizer.Services;
using Xunit;

namespace Futonizer.Tests
{
    /// <summary>
    /// Runs the real mkvmerge (on PATH) on a file made here from a silent WAV and an SRT file.
    /// </summary>
    public class MkvServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and source
        /// file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly MkvService _service = new MkvService("mkvmerge");
        private readonly string _source;
        private readonly string _externalSubtitle;

        public MkvServiceTests()
        {
            string wav = Path.Combine(_dir, "audio.wav");
            using (var writer = new BinaryWriter(File.Create(wav)))
            {
                // The header is followed by dataBytes zeroed sample bytes (8000 * 2 * 3 = 48000),
                // which makes the audio silent.
                const int rate = 8000, dataBytes = rate * 2 * 3;
                writer.Write("RIFF"u8); writer.Write(36 + dataBytes); writer.Write("WAVEfmt "u8);
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate);
                writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data"u8); writer.Write(dataBytes); writer.Write(new byte[dataBytes]);
            }
            string srt = Path.Combine(_dir, "embedded.srt");
            _externalSubtitle = Path.Combine(_dir, "external.srt");
            File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
            File.WriteAllText(_externalSubtitle, "1\n00:00:01,000 --> 00:00:02,000\nWorld\n");

            _source = Path.Combine(_dir, "movie.mkv");
            // Waits for the mux so the source exists before any test runs; the exit code is not
            // checked.
            Process.Start("mkvmerge", new[] { "-q", "-o", _source, wav, srt }).WaitForExit();
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private async Task<string[]> TrackTypesAsync(string path) =>
            (await _service.IdentifyAsync(path)).Select(t => t.Type).ToArray();

        /// <summary>
        /// Empty video and subtitle lists become --no-video and --no-subtitles, and { 0 } becomes
        /// --audio-tracks 0.
        /// </summary>
        private Task<ProcessResult> StripAsync(string output, List<string> externalSubtitles, IProgress<ProcessingProgress> progress, CancellationToken ct) =>
            _service.StripTracksAsync(_source, output, new List<int>(), new List<int> { 0 }, new List<int>(), externalSubtitles, progress, ct);

        [Fact]
        public async Task Identify_ListsTracksAndRejectsFilesThatAreNotMedia()
        {
            var tracks = await _service.IdentifyAsync(_source);

            Assert.Equal(new[] { (0, "audio"), (1, "subtitles") }, tracks.Select(t => (t.Id, t.Type)));
            Assert.All(tracks, t => Assert.True(t.Copy));
            Assert.Equal("und", tracks[0].Language);

            string notMedia = Path.Combine(_dir, "notes.mkv");
            File.WriteAllText(notMedia, "not a movie");
            // Text saved with an .mkv extension must be rejected, either through the errors list
            // or through the recognized flag.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _service.IdentifyAsync(notMedia));
        }

        [Fact]
        public async Task Strip_KeepsChosenTracksAddsExternalSubtitleAndReportsProgress()
        {
            // Writes into an out subfolder, created on the next line, so the output path differs
            // from the source.
            string output = Path.Combine(_dir, "out", FileNameHelper.ComputeOutputFileName(_source));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            var progress = new ProgressRecorder();

            var result = await StripAsync(output, new List<string> { _externalSubtitle }, progress, CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal("movie.mkv", result.FileName);
            // The audio comes from the source and the subtitle from the external file; the
            // embedded subtitle was dropped.
            Assert.Equal(new[] { "audio", "subtitles" }, await TrackTypesAsync(output));
            // The last report must be exactly 100.
            Assert.Equal(100, progress.Reports.Last().PercentComplete);
        }

        [Fact]
        public async Task Strip_InPlaceReplacesTheSource()
        {
            var result = await StripAsync(_source, new List<string>(), new ProgressRecorder(), CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal(new[] { "audio" }, await TrackTypesAsync(_source));
            // The listing shows that movie.mkv.tmp replaced the source and that nothing else was
            // left behind.
            Assert.Equal(new[] { "audio.wav", "embedded.srt", "external.srt", "movie.mkv" },
                Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public async Task Strip_FailingMuxReturnsMkvmergesErrorAndLeavesNoOutput()
        {
            string notSubtitle = Path.Combine(_dir, "broken.srt");
            File.WriteAllText(notSubtitle, "not a subtitle");
            string output = Path.Combine(_dir, "failed.mkv");

            // broken.srt is expected to make the mux fail, so the result carries mkvmerge's error
            // text and the output is deleted.
            var result = await StripAsync(output, new List<string> { notSubtitle }, new ProgressRecorder(), CancellationToken.None);

            Assert.False(result.Success);
            Assert.Contains("broken.srt", result.Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public async Task Cancellation_LeavesNoOutputAndTheSourceUntouched()
        {
            byte[] before = File.ReadAllBytes(_source);
            string copy = Path.Combine(_dir, "copy.mkv");
            using var cts = new CancellationTokenSource();
            // The strip is cancelled once mkvmerge is writing; the copy before it starts.
            var cancelOnFirstReport = new ProgressRecorder { OnReport = cts.Cancel };

            // Because reporting is synchronous, the cancel happens inside the line loop, and
            // mkvmerge is killed mid-mux.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => StripAsync(_source, new List<string>(), cancelOnFirstReport, cts.Token));
            // The token is already cancelled, so the first ReadAsync throws after copy.mkv has
            // been created; the catch must delete it for the check below.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.CopyFileAsync(_source, copy, new ProgressRecorder(), cts.Token));

            Assert.Equal(before, File.ReadAllBytes(_source));
            Assert.False(File.Exists(_source + ".tmp"));
            Assert.False(File.Exists(copy));
        }

        [Fact]
        public async Task Copy_WritesTheSameBytesAndLeavesASourceInPlaceAlone()
        {
            string copy = Path.Combine(_dir, "copy.mkv");
            var progress = new ProgressRecorder();

            Assert.True((await _service.CopyFileAsync(_source, copy, progress, CancellationToken.None)).Success);
            // A same-path copy returns without reporting, so only the first copy's reports are
            // recorded.
            Assert.True((await _service.CopyFileAsync(_source, _source, progress, CancellationToken.None)).Success);

            Assert.Equal(File.ReadAllBytes(_source), File.ReadAllBytes(copy));
            // The source holds 48000 bytes of audio plus container overhead, well under one 1 MiB
            // chunk, so the copy makes a single report at 100.
            Assert.Equal(100, progress.Reports.Single().PercentComplete);
        }

        /// <summary>
        /// Records synchronously, unlike Progress&lt;T&gt;, which posts to a captured context, so
        /// every report is already in Reports when the awaited call returns.
        /// </summary>
        private class ProgressRecorder : IProgress<ProcessingProgress>
        {
            public List<ProcessingProgress> Reports { get; } = new List<ProcessingProgress>();
            public Action? OnReport { get; init; }

            public void Report(ProcessingProgress value)
            {
                Reports.Add(value);
                OnReport?.Invoke();
            }
        }
    }
}
