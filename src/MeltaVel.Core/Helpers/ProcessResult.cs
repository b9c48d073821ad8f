/*
 * Carries a process run's exit code, its captured output and error text, and whether it timed out.
 */
namespace MeltaVel.Core.Helpers
{
    public class ProcessResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; } = "";
        public string StandardError { get; set; } = "";
        public bool TimedOut { get; set; }
    }
}
