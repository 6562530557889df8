using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Factory for Polly v8 resilience pipelines.
/// </summary>
public static class ResiliencePipelineFactory
{
    /// <summary>
    /// Retry any exception (fixed delay, no backoff).
    /// </summary>
    public static ResiliencePipeline CreateExceptionRetry(int retryCount, TimeSpan delay)
    {
        // MaxRetryAttempts counts retries after the first call, so retryCount 3 allows up to 4
        // executions.
        return new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                ShouldHandle = new PredicateBuilder().Handle<Exception>(),
                MaxRetryAttempts = retryCount,
                Delay = delay,
                BackoffType = DelayBackoffType.Constant
            })
            .Build();
    }

    /// <summary>
    /// Poll while the result has at least one element—retry while the outcome is non-empty, stop
    /// once a retry comes back empty.
    /// </summary>
    public static ResiliencePipeline<IReadOnlyList<string>> CreatePoll(int maxAttempts, TimeSpan interval, Action<IReadOnlyList<string>> onPoll)
    {
        return new ResiliencePipelineBuilder<IReadOnlyList<string>>()
            .AddRetry(new RetryStrategyOptions<IReadOnlyList<string>>
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Result.Count > 0),
                MaxRetryAttempts = maxAttempts,
                Delay = interval,
                BackoffType = DelayBackoffType.Constant,
                OnRetry = args =>
                {
                    // Called before each wait with the list that caused the retry, letting callers
                    // report what is still pending.
                    onPoll(args.Outcome.Result);
                    return default;
                }
            })
            .Build();
    }

    /// <summary>
    /// Poll attempt budget covering at least the timeout window — one shared calculation for every
    /// poller, so a changed poll interval cannot shrink the budget.
    /// </summary>
    public static int PollAttempts(TimeSpan timeout, TimeSpan interval)
    {
        // Rounds up so the window is covered: 30 s timeout with a 4 s interval gives 8 attempts. A
        // zero or negative interval yields a single attempt instead of dividing by zero.
        return interval > TimeSpan.Zero ? Math.Max(1, (int)Math.Ceiling(timeout.TotalMilliseconds / interval.TotalMilliseconds)) : 1;
    }
}
