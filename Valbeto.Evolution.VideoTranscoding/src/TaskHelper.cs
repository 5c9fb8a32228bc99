using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Helpers for calling async code from synchronous code and for racing tasks.
    /// </summary>
    public static class TaskHelper
    {
        /// <summary>
        /// A TaskFactory dedicated to running synchronous wrappers for async methods.
        /// </summary>
        private static readonly TaskFactory taskFactory = new TaskFactory(
                CancellationToken.None,
                TaskCreationOptions.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

        /// <summary>
        /// Cancellation token sources keyed by name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> timeoutTokens = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// Executes an async Task method and returns the value without a deadlock.
        /// </summary>
        /// <typeparam name="T">The type to return</typeparam>
        /// <param name="func">The async Task method to run</param>
        /// <returns>The value returned from the task.</returns>
        public static T RunSync<T>(Func<Task<T>> func)
        {
            // Starting on the default scheduler runs the task without the caller's synchronization
            // context, so blocking on it cannot deadlock waiting for that context.
            return taskFactory
              .StartNew(func)
              .Unwrap()
              .GetAwaiter()
              .GetResult();
        }

        /// <summary>
        /// Executes an async Task method without returning a value without a deadlock.
        /// </summary>
        /// <param name="func">The async Task method to run</param>
        public static void RunSync(Func<Task> func)
        {
            taskFactory
              .StartNew(func)
              .Unwrap()
              .GetAwaiter()
              .GetResult();
        }

        /// <summary>
        /// Waits for one of the provided tasks to complete execution while matching a predicate.
        /// </summary>
        /// <typeparam name="TResult">The type of value returned.</typeparam>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <param name="predicate">The predicate to match against individual tasks.</param>
        /// <returns>The first value returned, matching the predicate, as a task.</returns>
        public static async Task<TResult> WhenAny<TResult>(IEnumerable<Task<TResult>> tasks, Func<TResult, bool> predicate)
        {
            // A set lets each finished task be removed so it is not awaited again.
            var tasksToTry = new HashSet<Task<TResult>>(tasks);

            while (tasksToTry.Count > 0)
            {
                var completedTask = await Task.WhenAny(tasksToTry).ConfigureAwait(false);
                // Faulted or cancelled tasks are skipped rather than rethrown.
                if (completedTask.Status == TaskStatus.RanToCompletion && predicate(completedTask.Result))
                    return completedTask.Result;

                tasksToTry.Remove(completedTask);
            }

            // If no task matches, including an empty input, the result is default.
            return default(TResult);
        }

        /// <summary>
        /// Waits for the first non-default value to be returned out of the list of tasks.
        /// </summary>
        /// <typeparam name="TResult">The type of value returned.</typeparam>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>The first value not default returned as a task.</returns>
        public static Task<TResult> WhenAnyNonDefault<TResult>(IEnumerable<Task<TResult>> tasks)
        {
            // Null for reference types and zero or false for value types count as no result.
            return WhenAny<TResult>(tasks, t => !EqualityComparer<TResult>.Default.Equals(t, default(TResult)));
        }

        /// <summary>
        /// Waits for the first non-default value to be returned out of the list of tasks.
        /// </summary>
        /// <typeparam name="TResult">The type of value returned.</typeparam>
        /// <param name="tasks">The tasks to wait on for completion.</param>
        /// <returns>The first value not default returned as a task.</returns>
        public static Task<TResult> WhenAnyNonDefault<TResult>(params Task<TResult>[] tasks)
        {
            return WhenAnyNonDefault<TResult>(tasks as IEnumerable<Task<TResult>>);
        }
    }
}
