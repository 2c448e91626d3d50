using System.Threading;

namespace LanvaVel.Russia.Game
{
    /// <summary>
    /// The Russia jobs' bodies, which EngineHost runs on TaskRunner.
    /// </summary>
    internal static class RussiaJobs
    {
        internal static void Run(string job, EngineHost host, CancellationToken token)
        {
            // SKELETON (issue 5, jobs) - the job loops replace this.
            throw new EngineHost.JobAbortException(job + " is not written yet.");
        }
    }
}
