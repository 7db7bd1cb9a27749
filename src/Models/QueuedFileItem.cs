using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Futonizer.Models
{
    /// <summary>
    /// A file waiting in the queue, with the tracks to keep and the subtitle files to add.
    /// </summary>
    public class QueuedFileItem
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName => Path.GetFileName(FilePath);
        public List<TrackInfo> Tracks { get; set; } = new List<TrackInfo>();
        public ObservableCollection<string> ExternalSubtitles { get; } = new ObservableCollection<string>();
    }
}
