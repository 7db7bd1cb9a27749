/*
 * One progress report from MkvService: the percent done and the estimated throughput.
 */
namespace Futonizer.Models
{
    public class ProcessingProgress
    {
        public double PercentComplete { get; set; }
        public double MegabytesPerSecond { get; set; }
    }
}
