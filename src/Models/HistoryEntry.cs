/*
 * One record of a processed file, as HistoryService stores it in JSON; the string defaults keep
 * the strings non-null.
 */
using System;

namespace Futonizer.Models
{
    public class HistoryEntry
    {
        public DateTime Timestamp { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
