/*
 * Runs HTTP requests on one shared HttpClient with a 15-second timeout, created lazily under a
 * lock. A canceled request, which is how HttpClient reports a timeout, is retried once after 100
 * ms on a newly created client. If the retry fails as well, the shared client is cleared so the
 * next call creates another, and the exception is rethrown.
 */
using System.Net.Http;

namespace Valsadex;

/// <summary>
/// Simple static encapsulation of a shared Http client, retrying once with a fresh client when a request is canceled.
/// </summary>
public static class RobustHttpClient
{
    private static readonly object httpClientLock = new object();
    private static HttpClient httpClient;
    public static async Task<R> RequestAsync<R>(Func<HttpClient, Task<R>> spawnRequestTask)
    {
        try
        {
            Task<R> task;
            lock (httpClientLock)
            {
                if (httpClient == null)
                {
                    httpClient = new HttpClient()
                    {
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                }
                // The request is started inside the lock, so a concurrent retry cannot swap the
                // client while this request begins.
                task = spawnRequestTask.Invoke(httpClient);
            }
            return await task.NoSync();
        }
        catch (TaskCanceledException)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100)).NoSync();
                Task<R> task;
                lock (httpClientLock)
                {
                    httpClient = new HttpClient()
                    {
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                    task = spawnRequestTask.Invoke(httpClient);
                }
                return await task.NoSync();
            }
            catch (Exception)
            {
                lock (httpClientLock)
                {
                    httpClient = null;
                }
                throw;
            }
        }
    }
}
