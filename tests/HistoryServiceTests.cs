/*
 * Checks HistoryService's cap and ordering by adding 1001 entries to an empty, per-run history
 * folder and reloading them from disk.
 */
using System;
using System.IO;
using Futonizer.Models;
using Futonizer.Services;
using Xunit;

namespace Futonizer.Tests
{
    public class HistoryServiceTests
    {
        [Fact]
        public void Add_KeepsTheNewest1000FirstAcrossLoads()
        {
            // On Linux the local application data folder follows XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            // HistoryFilePath is computed on each access, so the variable set above takes effect,
            // and the fresh folder must start empty.
            Assert.Empty(HistoryService.Load());

            for (int i = 0; i < 1001; i++)
                HistoryService.Add(new HistoryEntry { Timestamp = new DateTime(2026, 1, 1).AddMinutes(i), FileName = $"{i}.mkv", FilePath = $"/videos/{i}.mkv", Success = i % 2 == 0, Message = $"message {i}" });

            var history = HistoryService.Load();
            Assert.Equal(1000, history.Count);
            Assert.Equal(new DateTime(2026, 1, 1).AddMinutes(1000), history[0].Timestamp);
            Assert.Equal("1000.mkv", history[0].FileName);
            Assert.Equal("/videos/1000.mkv", history[0].FilePath);
            Assert.True(history[0].Success);
            Assert.Equal("message 1000", history[0].Message);
            // Entry 0 was the oldest and was trimmed, so index 999 holds entry 1; entry 1000 is
            // even, which is why its Success is true.
            Assert.Equal("1.mkv", history[999].FileName);
        }
    }
}
