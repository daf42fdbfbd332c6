/*
 * Exposes the job state the presentation reads: the jobs, server time in milliseconds, raze and
 * collect filters, and a pending raze.
 */
using UnityEngine;
using Torlavex.Play;

namespace Torlavex.Presentation
{
    public interface IJobSource
    {
        ActionJobs Jobs { get; }
        long ServerNowMs { get; }
        string RazeFilter { get; }
        RazeRequest PendingRaze { get; }
        string CollectFilter { get; }
    }
}
