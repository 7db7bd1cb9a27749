/*
 * Holds one file's progress card for data binding. Percent and MegabytesPerSecond raise
 * PropertyChanged on every set, even when the value is unchanged. FileName and FileSizeBytes never
 * notify, so bindings see only the values present when they first read them.
 */
using System.ComponentModel;

namespace Futonizer.Models
{
    /// <summary>
    /// The card of one file being processed.
    /// </summary>
    public class JobProgressItem : INotifyPropertyChanged
    {
        private double _percent;
        private double _megabytesPerSecond;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string FileName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }

        public double Percent
        {
            get => _percent;
            set { _percent = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Percent))); }
        }

        public double MegabytesPerSecond
        {
            get => _megabytesPerSecond;
            set { _megabytesPerSecond = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MegabytesPerSecond))); }
        }
    }
}
