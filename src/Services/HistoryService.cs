/*
 * Persists the history as one JSON array with the newest entry first. Every Add loads the whole
 * file, inserts the new entry at the front, trims the list and rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Futonizer.Models;

namespace Futonizer.Services
{
    /// <summary>
    /// Keeps the newest 1000 processed files in one JSON file under the user's local app data.
    /// </summary>
    public static class HistoryService
    {
        private const int MaxEntries = 1000;

        private static string HistoryFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Futonizer",
            "history.json");

        public static List<HistoryEntry> Load()
        {
            if (!File.Exists(HistoryFilePath))
                return new List<HistoryEntry>();
            // A file holding JSON null gives an empty list; malformed JSON throws JsonException to
            // the caller.
            return JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(HistoryFilePath)) ?? new List<HistoryEntry>();
        }

        public static void Add(HistoryEntry entry)
        {
            var history = Load();
            history.Insert(0, entry);
            // For example, 1000 stored entries plus one new entry gives 1001, and
            // RemoveRange(1000, 1) drops the oldest entry, which is at the end.
            if (history.Count > MaxEntries)
                history.RemoveRange(MaxEntries, history.Count - MaxEntries);

            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFilePath)!);
            File.WriteAllText(HistoryFilePath, JsonSerializer.Serialize(history));
        }
    }
}
