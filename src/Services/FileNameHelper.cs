using System.IO;

namespace Futonizer.Services
{
    public static class FileNameHelper
    {
        /// <summary>
        /// The source's file name with the extension .mkv, since mkvmerge always writes Matroska.
        /// An .mkv source keeps its own name.
        /// </summary>
        public static string ComputeOutputFileName(string filePath)
        {
            return Path.ChangeExtension(Path.GetFileName(filePath), ".mkv");
        }
    }
}
