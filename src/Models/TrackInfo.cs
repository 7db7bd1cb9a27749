namespace Futonizer.Models
{
    /// <summary>
    /// One track as mkvmerge identifies it. Copy is false for a track the user wants stripped.
    /// </summary>
    public class TrackInfo
    {
        public int Id { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Codec { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        public bool Copy { get; set; } = true;
    }
}
