/*
 * The outcome of one file from MkvService: whether it succeeded, a message, and the output file's
 * name and path.
 */
namespace Futonizer.Models
{
    public class ProcessResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string OutputFilePath { get; set; } = string.Empty;
    }
}
