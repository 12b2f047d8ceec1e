/*
 * Copies files with retries. CopyWithRetry wraps File.Copy in an action, and the void Retry adapts
 * that action to the generic Retry by returning a dummy 0. The generic Retry catches filtered
 * exceptions, sleeps via Backoff, then calls onRetry before trying again.
 */
using System;
using System.IO;
using System.Threading;

namespace Keysight.SmartInstaller.Helpers;

public static class FileSystem
{
    /// <summary> Copy a file with retries on IOException or UnauthorizedAccessException. </summary>
    public static void CopyWithRetry(string sourceFileName, string destFileName, bool overwrite = true, int maxRetries = 5, int sleepBaseMs = 100, Action onRetry = null)
        => Retry(() => File.Copy(sourceFileName, destFileName, overwrite)
            , ex => ex is IOException or UnauthorizedAccessException
            , maxRetries, sleepBaseMs, onRetry);

    private static void Retry(Action function, Func<Exception, bool> retryOn = null, int maxRetries = 5, int sleepBaseMs = 100, Action onRetry = null)
        => Retry(() =>
        {
            function();
            return 0;
        }, retryOn, maxRetries, sleepBaseMs, onRetry);

    private static T Retry<T>(Func<T> function, Func<Exception, bool> retryOn = null, int maxRetries = 5, int sleepBaseMs = 100, Action onRetry = null)
    {
        retryOn ??= _ => true;
        // With the default maxRetries of 5, four guarded attempts run here and a fifth runs
        // unguarded below, so maxRetries counts all attempts. At 1 or less, only the unguarded
        // call runs.
        for (int retry = 0; retry < maxRetries - 1; retry++)
        {
            try
            {
                return function();
            }
            catch (Exception e)
            {
                if (retryOn(e))
                {
                    Backoff(retry, sleepBaseMs);
                    onRetry?.Invoke();
                }
                else
                {
                    // Exceptions the filter rejects propagate at once, without sleeping or calling
                    // onRetry.
                    throw;
                }
            }
        }
        return function(); // Try one last time and don't catch the exception if it fails.
    }

    private static void Backoff(int retry, int sleepBaseMs = 100)
    {
        // Exponential backoff with jitter
        // https://en.wikipedia.org/wiki/Exponential_backoff
        // https://github.com/aws-samples/aws-arch-backoff-simulator

        double expSleep = Math.Pow(2, retry) * sleepBaseMs;
        Random random = new Random();
        double jitter = 1 + 0.2 * (random.NextDouble() - 0.5); // +- 0.1 jitter
        // The jitter factor lies between 0.9 and 1.1, so retry 2 with a 100 ms base sleeps 360 to
        // 440 ms; the cast truncates.
        int sleepMs = (int)(expSleep * jitter);

        // A zero or negative base gives no sleep at all.
        if (sleepMs > 0)
        {
            Thread.Sleep(sleepMs);
        }
    }
}
