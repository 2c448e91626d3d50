using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanvaVel.Russia.Game;

namespace Automation
{
    /// <summary>
    /// Starts tracked tasks and threads, reports their failures, and runs registered cleanup actions.
    /// </summary>
    internal static class TaskRunner
    {
        private static readonly object gate = new object();
        private static readonly List<Action> resourceCleanup = new List<Action>();
        private static readonly List<Task> tasks = new List<Task>();
        private static readonly List<Thread> threads = new List<Thread>();

        /// <summary>
        /// Starts the action as a tracked task on the default scheduler.
        /// </summary>
        /// <param name="action">The action to run asynchronously.</param>
        /// <returns>A task that completes when the action has finished executing; it
        /// does not propagate exceptions thrown by the action.</returns>
        internal static Task RunTask(Action action)
        {
            // The task is created unstarted and registered before Start, so it is tracked before
            // it can run or finish. RunSafely catches everything, so the task never faults.
            Task task = new Task(() => RunSafely(action));

            lock (gate)
            {
                tasks.Add(task);
            }

            task.Start(TaskScheduler.Default);

            return task;
        }

        /// <summary>
        /// Creates a tracked background thread that runs the given body; the caller starts it.
        /// </summary>
        internal static Thread StartThread(ThreadStart start)
        {
            // The thread is returned unstarted. IsIdle keeps unstarted threads, so a thread that
            // is never started keeps IsIdle false.
            Thread thread = new Thread(() => RunSafely(() => start()));
            thread.IsBackground = true;

            lock (gate)
            {
                threads.Add(thread);
            }

            return thread;
        }

        /// <summary>
        /// Indicates whether all tasks and threads have completed execution.
        /// </summary>
        internal static bool IsIdle
        {
            get
            {
                lock (gate)
                {
                    tasks.RemoveAll(task => task.IsCompleted);
                    // A thread is dropped only once it has been started and has finished.
                    threads.RemoveAll(thread => !thread.IsAlive && (thread.ThreadState & ThreadState.Unstarted) == 0);

                    return tasks.Count == 0 && threads.Count == 0;
                }
            }
        }

        /// <summary>
        /// Runs an action, ignoring cancellation and reporting or logging any other failure.
        /// </summary>
        private static void RunSafely(Action action)
        {
            try
            {
                action();
            }
            catch (OperationCanceledException)
            {
            }
            catch (EngineHost.JobAbortException abort)
            {
                // An abort is reported only when it carries a message and the job is still
                // running.
                if (abort.HasMessage && !EngineHost.CurrentCancellationToken.IsCancellationRequested)
                {
                    EngineHost.Main.ReportError(abort);
                }
            }
            catch (Exception exception)
            {
                // While the job runs, failures are reported. After cancellation they are only
                // logged.
                if (!EngineHost.CurrentCancellationToken.IsCancellationRequested)
                {
                    EngineHost.Main.ReportError(exception);
                }
                else
                {
                    ErrorLogger.LogException(exception);
                }
            }
        }

        /// <summary>
        /// Returns a task that completes once no tracked task or thread remains outstanding.
        /// </summary>
        internal static async Task WaitUntilIdle()
        {
            // Polls every 25 ms. It completes only when a poll finds no tracked work.
            while (!IsIdle)
            {
                await Task.Delay(25).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Queues a cleanup action to be run by <see cref="RunCleanup"/>.
        /// </summary>
        internal static void RegisterCleanup(System.Action action)
        {
            lock (gate)
            {
                resourceCleanup.Add(action);
            }
        }

        /// <summary>
        /// Runs and clears every queued cleanup action. Each one is guarded so one failure cannot
        /// stop the rest.
        /// </summary>
        internal static void RunCleanup()
        {
            System.Action[] actions;
            lock (gate)
            {
                // Copied and cleared under the lock, then run outside it, so slow actions do not
                // block other threads. Actions registered during the run wait for the next call.
                actions = resourceCleanup.ToArray();
                resourceCleanup.Clear();
            }
            foreach (System.Action cleanup in actions)
            {
                try
                {
                    cleanup();
                }
                catch (System.Exception exception)
                {
                    ErrorLogger.LogException(exception);
                }
            }
        }
    }
}
