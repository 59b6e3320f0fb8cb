using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TF6420DBSrv.Core.Server
{
    /// <summary>
    /// Provides a task scheduler that ensures a maximum concurrency level while 
    /// running on top of the ThreadPool.
    /// </summary>
    public class ObservableTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// Whether the current thread is processing work items.
        /// </summary>
        [ThreadStatic]
        private static bool _currentThreadIsProcessingItems;
        /// <summary>
        /// The maximum degree of parallelism to provide this scheduler.
        /// </summary>
        private readonly int _maxDegreeOfParallelism;
        /// <summary>
        /// The number of delegates currently queued or running.
        /// </summary>
        private int _delegatesQueuedOrRunning = 0;
        /// <summary>
        /// A list of tasks to be executed
        /// </summary>
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        /// <summary>
        /// Highest queue length seen since construction or the last Reset. It is written only under
        /// the _tasks lock.
        /// </summary>
        private int _max = 0;
        /// <summary>
        /// Initializes an instance of the ObservableTaskScheduler class with the
        /// specified degree of parallelism.
        /// </summary>
        /// <param name="maxDegreeOfParallelism">The maximum degree of parallelism provided by this scheduler.</param>
        public ObservableTaskScheduler(int maxDegreeOfParallelism)
        {
            // At least one worker is required, or queued tasks would never run.
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException("maxDegreeOfParallelism");
            }
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }
        /// <summary>
        /// Gets the number of tasks currently scheduled.
        /// </summary>
        public int Count
        {
            get { lock (_tasks) return _tasks.Count; }
        }
        public int Max
        {
            get { return this._max; }
        }
        /// <summary>
        /// Gets the maximum concurrency level supported by this scheduler.
        /// </summary>
        public sealed override int MaximumConcurrencyLevel { get { return _maxDegreeOfParallelism; } }
        public void Reset()
        {
            this._max = 0;
        }
        /// <summary>
        /// Gets an enumerable of the tasks currently scheduled on this scheduler.
        /// </summary>
        /// <returns>An enumerable of the tasks currently scheduled.</returns>
        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            bool lockTaken = false;
            try
            {
                // Uses TryEnter so a debugger query never blocks on a held lock.
                // NotSupportedException tells the caller the list is unavailable right now.
                Monitor.TryEnter(_tasks, ref lockTaken);
                if (lockTaken)
                    return _tasks;
                else
                    throw new NotSupportedException();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_tasks);
            }
        }
        /// <summary>
        /// Queues a task to the scheduler.
        /// </summary>
        /// <param name="task">The task to be queued.</param>
        protected sealed override void QueueTask(Task task)
        {
            // Add the task to the list of tasks to be processed.  If there aren't enough
            // delegates currently queued or running to process tasks, schedule another.
            lock (_tasks)
            {
                _tasks.AddLast(task);
                // Each pool work item drains the list until it is empty, so at most
                // _maxDegreeOfParallelism run at once. Example: with a limit of 2 and five tasks
                // queued, two work items start and share all five tasks.
                if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
                {
                    ++_delegatesQueuedOrRunning;
                    NotifyThreadPoolOfPendingWork();
                }
                // Peak tracking happens after the add, so the count includes the new task.
                if(_tasks.Count > this._max)
                {
                    _max = _tasks.Count;
                }
                
            }
        }
        /// <summary>
        /// Attempts to remove a previously scheduled task from the scheduler.
        /// </summary>
        /// <param name="task">The task to be removed.</param>
        /// <returns>Whether the task could be found and removed.</returns>
        protected sealed override bool TryDequeue(Task task)
        {
            // Succeeds only if no worker has taken the task off the list yet.
            lock (_tasks) return _tasks.Remove(task);
        }
        /// <summary>
        /// Attempts to execute the specified task on the current thread.
        /// </summary>
        /// <param name="task">The task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued"></param>
        /// <returns>Whether the task could be executed on the current thread.</returns>
        protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // If this thread isn't already processing a task, we don't support inlining
            if (!_currentThreadIsProcessingItems) return false;
            // If the task was previously queued, remove it from the queue before running it
            if (taskWasPreviouslyQueued) return TryDequeue(task) && TryExecuteTask(task);
            // Try to run the task.
            return TryExecuteTask(task);


        }

        /// <summary>Inform the ThreadPool that there's work to be executed for this scheduler.</summary>
        private void NotifyThreadPoolOfPendingWork()
        {
            // Tasks capture their own ExecutionContext, so the pool item does not need to flow
            // one.
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                // Note that the current thread is now processing work items.
                // This is necessary to enable inlining of tasks into this thread.
                _currentThreadIsProcessingItems = true;
                try
                {
                    // Process all available items in the queue.
                    while (true)
                    {
                        Task item;
                        lock (_tasks)
                        {
                            // When there are no more items to be processed,
                            // note that we're done processing, and get out.
                            if (_tasks.Count == 0)
                            {
                                // Decremented under the same lock that QueueTask checks. A task
                                // added right after this therefore starts a new work item and is
                                // not left stranded.
                                --_delegatesQueuedOrRunning;
                                break;
                            }
                            // Get the next item from the queue
                            item = _tasks.First.Value;
                            // Tasks are taken from the front, so they start in FIFO order.
                            _tasks.RemoveFirst();
                        }
                        // Execute the task we pulled out of the queue
                        TryExecuteTask(item);
                    }
                }
                // We're done processing items on the current thread
                finally { _currentThreadIsProcessingItems = false; }
            }, null);
        }
    }
}
