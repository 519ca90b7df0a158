using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Valsadex;

public static class TaskExtensions
{
    /// <summary>
    /// Configures a <see cref="Task"/> to not sync into the UI thread.
    /// It just calls <see cref="Task.ConfigureAwait(bool)"/> with the boolean argument set to false.
    /// </summary>
    public static ConfiguredTaskAwaitable NoSync(this Task task) => task.ConfigureAwait(false);

    /// <summary>
    /// Configures a <see cref="Task"/> to not sync into the UI thread.
    /// It just calls <see cref="Task.ConfigureAwait(bool)"/> with the boolean argument set to false.
    /// </summary>
    public static ConfiguredTaskAwaitable<TResult> NoSync<TResult>(this Task<TResult> task) => task.ConfigureAwait(false);



    /// <summary>
    /// Configures a <see cref="ValueTask"/> to not sync into the UI thread.
    /// It just calls <see cref="ValueTask.ConfigureAwait(bool)"/> with the boolean argument set to false.
    /// </summary>
    public static ConfiguredValueTaskAwaitable NoSync(this ValueTask valueTask) => valueTask.ConfigureAwait(false);

    /// <summary>
    /// Configures a <see cref="ValueTask{TResult}"/> to not sync into the UI thread.
    /// It just calls <see cref="ValueTask{TResult}.ConfigureAwait(bool)"/> with the boolean argument set to false.
    /// </summary>
    public static ConfiguredValueTaskAwaitable<TResult> NoSync<TResult>(this ValueTask<TResult> valueTask) => valueTask.ConfigureAwait(false);



    /// <summary>
    /// Configures a <see cref="IAsyncDisposable"/> to not sync into the UI thread.
    /// It just calls ConfigureAwait with the boolean argument set to false.
    /// </summary>
    public static ConfiguredAsyncDisposable NoSync(this IAsyncDisposable source) => source.ConfigureAwait(false);

    /// <summary>
    /// Configures a <see cref="IAsyncEnumerable{T}"/> to not sync into the UI thread.
    /// It just calls ConfigureAwait with the boolean argument set to false.
    /// </summary>
    public static ConfiguredCancelableAsyncEnumerable<T> NoSync<T>(this IAsyncEnumerable<T> enumerable) => enumerable.ConfigureAwait(false);



    /// <summary>
    /// Awaits the specified <paramref name="task"/> for its whole or up to the given maximum <paramref name="timeout"/> time
    /// (or without any timeout if the default of the <see cref="TimeSpan"/> type is provided and the <paramref name="task"/> never finishes).
    /// On any exception the exception is thrown unwrapped.
    /// </summary>
    /// <param name="task">The task to be awaited.</param>
    /// <param name="timeout">An optional maximum span of time to wait for completion.</param>
    /// <exception cref="Exception">Any exception thrown by the <paramref name="task"/>, unwrapped from an <see cref="AggregateException"/></exception>
    public static void Await(this Task task, TimeSpan timeout = default)
    {
        try
        {
            var awaiter = Task.Run(async () => await task.NoSync());

            if (timeout == default)
                awaiter.Wait();
            else
                awaiter.Wait(timeout);
        }
        catch (AggregateException ae)
        {
            throw ae.GetFirstInner() ?? ae;
        }
    }

    /// <summary>
    /// Gets the first inner exception of the <paramref name="ex"/> if it is an <see cref="AggregateException"/>, or otherwise <paramref name="ex"/> as is.
    /// </summary>
    public static Exception GetFirstInner(this Exception ex)
        => ex is not AggregateException ae ? ex :
            ae.InnerExceptions?.FirstOrDefault() ??
            ae.InnerException ??
            ae;   // weird but true that inner exceptions might not be contained in the collection

    /// <summary>
    /// Awaits the specified <paramref name="task"/> for its whole or up to the given maximum <paramref name="timeout"/> time
    /// (or without any timeout if the default of the <see cref="TimeSpan"/> type is provided and the <paramref name="task"/> never finishes).
    /// Returns the given  <paramref name="defaultResult"/> if the task has not run to completion.
    /// On any exception the exception is thrown unwrapped.
    /// </summary>
    /// <typeparam name="TResult">The type of result the task will provide.</typeparam>
    /// <param name="task">The task to be awaited.</param>
    /// <param name="defaultResult">The default result to be returned if the task has not run to completion.</param>
    /// <param name="timeout">An optional maximum span of time to wait for completion.</param>
    /// <returns>The result provided by the task, or the <paramref name="defaultResult"/> otherwise.</returns>
    /// <exception cref="Exception">Any exception thrown by the <paramref name="task"/>, unwrapped from an <see cref="AggregateException"/></exception>
    public static TResult? Await<TResult>(this Task<TResult> task, TResult? defaultResult = default, TimeSpan timeout = default)
    {
        ((Task)task).Await(timeout);
        return task.Status != TaskStatus.RanToCompletion ? defaultResult : task.Result;
    }

    /// <summary>
    /// Waits busy wasting CPU cycles as long as the specified <paramref name="task"/> will run for its whole
    /// or up to the given maximum <paramref name="timeout"/> time
    /// (or without any timeout if the default of the <see cref="TimeSpan"/> type is provided and the <paramref name="task"/> never finishes).
    /// On timeout or any other exception the exception is thrown unwrapped.
    /// </summary>
    /// <param name="task">The task to be awaited.</param>
    /// <param name="timeout">An optional maximum span of time to wait for completion.</param>
    /// <exception cref="TimeoutException">When a <paramref name="timeout"/> has been specified and is exceeded</exception>
    /// <exception cref="Exception">Any exception thrown by the <paramref name="task"/>, unwrapped from an <see cref="AggregateException"/></exception>
    public static void BusyWait(this Task task, TimeSpan timeout = default)
    {
        var sw = timeout == default ? null : Stopwatch.StartNew();
        try
        {
            if (task.Status == TaskStatus.Created)
                task.Start();
            while (!task.IsCompleted)
            {
                if (sw != null && sw.Elapsed > timeout)
                    throw new TimeoutException();
                Thread.Sleep(TimeSpan.FromMilliseconds(10));
            }
            if (task.IsFaulted)
                throw task.Exception!;
        }
        catch (AggregateException agex)
        {
            throw agex.GetFirstInner();
        }
    }

    /// <summary>
    /// Waits busy wasting CPU cycles as long as the specified <paramref name="task"/> will run for its whole or up to the given maximum <paramref name="timeout"/> time
    /// (or without any timeout if the default of the <see cref="TimeSpan"/> type is provided and the <paramref name="task"/> never finishes).
    /// Returns the given  <paramref name="defaultResult"/> if the task has not run to completion.
    /// On timeout or any other exception the exception is thrown unwrapped.
    /// </summary>
    /// <typeparam name="T">The type of result the task will provide.</typeparam>
    /// <param name="task">The task to be awaited.</param>
    /// <param name="defaultResult">The default result to be returned if the task has not run to completion.</param>
    /// <param name="timeout">An optional maximum span of time to wait for completion.</param>
    /// <returns>The result provided by the task, or the <paramref name="defaultResult"/> otherwise.</returns>
    /// /// <exception cref="TimeoutException">When a <paramref name="timeout"/> has been specified and is exceeded</exception>
    /// <exception cref="Exception">Any exception thrown by the <paramref name="task"/>, unwrapped from an <see cref="AggregateException"/></exception>
    public static T? BusyWait<T>(this Task<T> task, T? defaultResult = default, TimeSpan timeout = default)
    {
        ((Task)task).BusyWait(timeout);
        return task.Status != TaskStatus.RanToCompletion ? defaultResult : task.Result;
    }



    /// <summary>
    /// Runs an action asynchronously in a different thread, without awaiting its result.
    /// Discards the <see cref="Task"/> returned by <see cref="Task.Run(Action)"/>, so that a failure of the action does not end the process.
    /// </summary>
    /// <param name="action">The action to run.</param>
    public static void FireAndForget(Action action) =>
       _ = Task.Run(action);

    /// <summary>
    /// Runs an action asynchronously in a different thread, supported by a <see cref="CancellationToken"/>, without awaiting its result.
    /// Discards the <see cref="Task"/> returned by <see cref="Task.Run(Action)"/>, so that a failure or cancellation of the action does not end the process.
    /// </summary>
    /// <param name="action">The action to run.</param>
    /// <param name="cancellation">The token listening to cancel requests to the action.</param>
    public static void FireAndForget(Action action, CancellationToken cancellation) =>
       _ = Task.Run(action, cancellation);

    /// <summary>
    /// Runs an <see cref="Func{TResult}">asynchronous function</see> asynchronously in a different thread,
    /// without awaiting its result.
    /// Discards the <see cref="Task"/> returned by <see cref="Task.Run(Func{Task})"/>,
    /// so that a failure of the function does not end the process.
    /// </summary>
    /// <param name="function">The function to run.</param>
    public static void FireAndForget(Func<Task> function) =>
       _ = Task.Run(function);

    /// <summary>
    /// Runs an <see cref="Func{TResult}">asynchronous function</see> asynchronously in a different thread,
    /// supported by a <see cref="CancellationToken"/>, without awaiting its result.
    /// Discards the <see cref="Task"/> returned by <see cref="Task.Run(Func{Task})"/>,
    /// so that a failure or cancellation of the function does not end the process.
    /// </summary>
    /// <param name="function">The function to run.</param>
    /// <param name="cancellation">The token listening to cancel requests to the function.</param>
    public static void FireAndForget(Func<Task> function, CancellationToken cancellation) =>
       _ = Task.Run(function, cancellation);

    /// <summary>
    /// Provides a task that has been completed with the given <paramref name="result"/> object.
    /// </summary>
    /// <typeparam name="T">The type of the result object.</typeparam>
    /// <param name="result">The result object to provide the completed task object for.</param>
    public static Task<T> AsCompletedTask<T>(this T result) => Task.FromResult(result);

    /// <summary>
    /// Wraps a <see cref="Task"/> so that its completion does not sync into the UI thread,
    /// for tasks that are combined (e.g. by <see cref="Task.WhenAll(Task[])"/>) rather than awaited directly.
    /// </summary>
    public static async Task AutoSync(this Task task) => await task.ConfigureAwait(false);

    /// <summary>
    /// Wraps a <see cref="Task{TResult}"/> so that its completion does not sync into the UI thread.
    /// </summary>
    public static async Task<T> AutoSync<T>(this Task<T> task) => await task.ConfigureAwait(false);
}
