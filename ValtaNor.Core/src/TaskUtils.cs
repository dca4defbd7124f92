/*
 * Runs an async operation again after faults or cancellations until a policy says to stop, and
 * exposes the whole sequence as one task backed by a TaskCompletionSource. Each attempt attaches a
 * continuation that asks shouldRetryOnFault, waits retryDelayMillis for the next attempt number,
 * and calls the long overload again with the same tcs, a higher attempt count and the exceptions
 * gathered so far. The shared task succeeds on the first success, faults with every collected
 * exception, or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValtaNor.Core
{
    public static class TaskUtils
    {
        public static Task RetryWhile(Func<Task> func, Func<Exception, int, bool> shouldRetryOnFault, Func<int, int> retryDelayMillis)
        {
            // Begins with zero attempts and no exceptions; a synchronous throw from this first
            // func call escapes to the caller instead of faulting the returned task.
            return RetryWhile(func, shouldRetryOnFault, retryDelayMillis, new TaskCompletionSource<object>(), 0, Enumerable.Empty<Exception>());
        }

        public static Task RetryWhile(Func<Task> func, Func<Exception, int, bool> shouldRetryOnFault, Func<int, int> retryDelayMillis, TaskCompletionSource<object> tcs, int previousAttempts, IEnumerable<Exception> previousExceptions)
        {
            // Completion is reported through tcs; a throw inside the async lambda, from a callback
            // or from func on a retry, faults tcs through the unwrapped task.
            func().ContinueWith<Task>(async (antecedent) =>
            {
                // Cancellation is retried while shouldRetryOnFault agrees, as a fault is, and
                // otherwise cancels the whole sequence.
                if (antecedent.IsCanceled)
                {
                    // The policy sees attempt counts starting at 0, so the first failure is judged
                    // with 0 and the delay before the first retry is retryDelayMillis(1).
                    if (shouldRetryOnFault(new TaskCanceledException(antecedent), previousAttempts))
                    {
                        var attempts = previousAttempts + 1;
                        await Task.Delay(retryDelayMillis(attempts));
                        // The recursive call returns tcs.Task, so this continuation stays pending
                        // until the whole sequence ends; exceptions from a cancelled attempt are
                        // not added to the list.
                        await RetryWhile(func, shouldRetryOnFault, retryDelayMillis, tcs, attempts, previousExceptions);
                    }
                    else
                    {
                        tcs.TrySetCanceled();
                    }
                }
                else if (antecedent.IsFaulted)
                {
                    var ex = antecedent.Exception;
                    // Flatten removes nested AggregateExceptions, so allSoFar holds one leaf
                    // exception per fault across all attempts, while the policy receives the
                    // AggregateException itself.
                    var allSoFar = previousExceptions.Concat(ex.Flatten().InnerExceptions);

                    if (shouldRetryOnFault(ex, previousAttempts))
                    {
                        var attempts = previousAttempts + 1;
                        await Task.Delay(retryDelayMillis(attempts));
                        await RetryWhile(func, shouldRetryOnFault, retryDelayMillis, tcs, attempts, allSoFar);
                    }
                    else
                    {
                        // Faulted and shouldn't retry
                        tcs.TrySetException(allSoFar);
                    }
                }
                else
                {
                    // Success, signal completion
                    tcs.TrySetResult(null);
                }
            }, TaskContinuationOptions.ExecuteSynchronously).Unwrap()
                .ContinueWith(t => tcs.TrySetException(t.Exception.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);

            // Callers see only tcs.Task, never the task of any single attempt.
            return tcs.Task;
        }
    }
}
