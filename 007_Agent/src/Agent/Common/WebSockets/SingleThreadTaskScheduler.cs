using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

//
// Agent
// SingleThreadTaskScheduler.cs
//

namespace Agent.Common.WebSockets
{
    /// <summary>
    /// Task scheduler that implements a single thread
    /// </summary>
    public class SingleThreadTaskScheduler : TaskScheduler, IDisposable
    {
        #region Fields

        private readonly BlockingCollection<Task> _taskCollection;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Thread _thread;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the cancellation token
        /// </summary>
        public CancellationToken CancellationToken => _cts.Token;

        /// <summary>
        /// Gets the maximum concurrency level supported by this scheduler
        /// </summary>
        public override int MaximumConcurrencyLevel => 1;

        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public SingleThreadTaskScheduler()
        {
            _taskCollection = new BlockingCollection<Task>();
            _thread = new Thread(ExecuteTasks) { IsBackground = true, Name = nameof(SingleThreadTaskScheduler) };
            _thread.Start();
        }

        #endregion

        #region Methods

        private void ExecuteTasks()
        {
            try
            {
                // Process all available items in the collection
                foreach (var task in _taskCollection.GetConsumingEnumerable(_cts.Token))
                {
                    TryExecuteTask(task);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        /// <summary>
        /// Schedule a function to execute
        /// </summary>
        /// <param name="function">The function to execute</param>
        /// <returns>The task</returns>
        public Task Schedule(Func<Task> function)
        {
            return Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.None, this);
        }

        /// <summary>
        /// Schedule a function with state to execute
        /// </summary>
        /// <param name="function">The function to execute</param>
        /// <param name="state">The state</param>
        /// <returns>The task</returns>
        public Task Schedule(Func<object, Task> function, object state)
        {
            return Task.Factory.StartNew(function, state, CancellationToken.None, TaskCreationOptions.None, this);
        }

        /// <summary>
        /// Cancel current task
        /// </summary>
        public void Cancel()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// Attempt to cancel all pending work and wait for the dedicated thread to exit
        /// </summary>
        public void Dispose()
        {
            _taskCollection.CompleteAdding();
            _cts.Cancel();
            _thread.Join();
            _cts.Dispose();
            _taskCollection.Dispose();
        }

        /// <summary>
        /// Gets an enumerable of the tasks currently scheduled
        /// </summary>
        /// <returns>The tasks</returns>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _taskCollection.ToArray();
        }

        /// <summary>
        /// Queues a task to the scheduler
        /// </summary>
        /// <param name="task">The task to queue</param>
        protected override void QueueTask(Task task)
        {
            // Add the task to the collection
            _taskCollection.TryAdd(task, -1, _cts.Token);
        }

        /// <summary>
        /// Dequeue a task from the scheduler
        /// </summary>
        /// <param name="task">The task to dequeue</param>
        /// <returns>A value indicating success</returns>
        protected override bool TryDequeue(Task task)
        {
            return _taskCollection.TryTake(out task, -1, _cts.Token);
        }

        /// <summary>
        /// Determines whether the provided <see cref="T:System.Threading.Tasks.Task"/> can be executed synchronously in this call, and if it can, executes it
        /// </summary>
        /// <param name="task">The <see cref="T:System.Threading.Tasks.Task"/> to be executed</param>
        /// <param name="taskWasPreviouslyQueued">A Boolean denoting whether or not task has previously been queued. If this parameter is True, then the task may have been consumed from the queue prior to executeTask</param>
        /// <returns>A Boolean value indicating whether the task was executed inline or not</returns>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="task"/> parameter is null</exception>
        /// <exception cref="T:System.InvalidOperationException">The <paramref name="task"/> was already executed</exception>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (taskWasPreviouslyQueued) return false;
            return Thread.CurrentThread == _thread && TryExecuteTask(task);
        }

        #endregion
    }
}
