/*
 * Chains async operations so that each begins only after the previously started one has finished.
 * Run claims its place by replacing last before any await, and it releases that place in finally
 * even when the operation throws.
 */
using System;
using System.Threading.Tasks;

namespace Torlavex.Net;

/// <summary>
/// Runs operations against one resource one after another, in the order they were started. Each one's
/// turn ends even when it throws, so a failure never holds back the next.
/// </summary>
public sealed class SerialTasks
{
    Task last = Task.CompletedTask;

    public async Task<T> Run<T>(Func<Task<T>> operation)
    {
        var before = last;
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        last = done.Task;
        try
        {
            await before;
            return await operation();
        }
        finally
        {
            done.TrySetResult(true);
        }
    }
}
