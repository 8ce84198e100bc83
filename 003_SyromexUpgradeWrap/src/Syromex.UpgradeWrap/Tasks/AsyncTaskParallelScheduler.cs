/*
 * Runs AsyncTask instances with at most maxParallelTaskCount active at once. Add asks the task's
 * BeginSchedule for permission and queues it. StartSchedule moves tasks from the FIFO queue into
 * the working list and starts them until the limit is reached. OnTaskCompleted removes a finished
 * task and starts the next. All queue and list access goes through syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Syromex.UpgradeWrap.Tasks
{
    public class AsyncTaskParallelScheduler : IAsyncTaskScheduler
    {
        private object syncRoot = new object();

        private int maxParallelTaskCount;
        private Queue<AsyncTask> taskQueue;
        private List<AsyncTask> workingTasks;
        private int workingTaskCount;
        private bool isScheduling;

        /// <summary>
        /// The constructor takes the limit as given; only the MaxParallelTaskCount setter enforces
        /// the 1 to 99 range.
        /// </summary>
        public AsyncTaskParallelScheduler(int maxParallelTaskCount)
        {
            this.maxParallelTaskCount = maxParallelTaskCount;
        }

        public void Add(AsyncTask task)
        {
            lock (syncRoot)
            {
                // A task whose BeginSchedule returns false is not queued, and no scheduling
                // happens.
                if (task.BeginSchedule(this))
                {
                    if (taskQueue == null)
                    {
                        taskQueue = new Queue<AsyncTask>();
                    }
                    taskQueue.Enqueue(task);

                    StartSchedule();
                }
            }
        }

        /// <summary>
        /// Rebuilds the queue without any occurrence of the task, keeping the rest in order. A task
        /// already in the working list is not affected.
        /// </summary>
        public void Remove(AsyncTask task)
        {
            lock (syncRoot)
            {
                if (taskQueue != null && taskQueue.Count > 0)
                {
                    AsyncTask[] tasks = taskQueue.ToArray();
                    taskQueue.Clear();
                    foreach (AsyncTask item in tasks)
                    {
                        if (item != task)
                        {
                            taskQueue.Enqueue(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches running tasks before queued ones and returns the first of type T that matches,
        /// or null when none does.
        /// </summary>
        public T Find<T>(Predicate<T> pred) where T : AsyncTask
        {
            lock (syncRoot)
            {
                if (workingTasks != null)
                {
                    foreach (AsyncTask item in workingTasks)
                    {
                        T t = item as T;
                        if (t != null && pred(t))
                        {
                            return t;
                        }
                    }
                }
                if (taskQueue != null)
                {
                    foreach (AsyncTask item in taskQueue)
                    {
                        T t = item as T;
                        if (t != null && pred(t))
                        {
                            return t;
                        }
                    }
                }
            }
            return null;
        }
        #region IAsyncTaskScheduler 成员

        /// <summary>
        /// Unlike Add, this does not call BeginSchedule. It queues the task only if it is not
        /// already queued, accepts null just to trigger scheduling, and always returns true.
        /// </summary>
        bool IAsyncTaskScheduler.StartSchedule(AsyncTask task)
        {
            lock (syncRoot)
            {
                if (taskQueue == null)
                {
                    taskQueue = new Queue<AsyncTask>();
                } if (task != null && !taskQueue.Contains(task))
                {
                    taskQueue.Enqueue(task);
                }
                StartSchedule();
            }

            return true;
        }

        /// <summary>
        /// isScheduling makes a nested call on the same thread return at once, since the reentrant
        /// lock would not stop it; the outer loop rechecks count and queue on each pass. Example:
        /// with limit 2 and queue A, B, C, A and B start and the count reaches 2. C waits until a
        /// completion drops the count to 1.
        /// </summary>
        private void StartSchedule()
        {
            if (isScheduling)
            {
                return;
            }
            lock (syncRoot)
            {
                isScheduling = true;
                try
                {
                    if (workingTasks == null)
                    {
                        workingTasks = new List<AsyncTask>();
                    }

                    while (workingTaskCount < maxParallelTaskCount)
                    {
                        AsyncTask t = null;
                        if (taskQueue != null && taskQueue.Count > 0)
                        {
                            t = taskQueue.Dequeue();
                            Interlocked.Increment(ref workingTaskCount);
                            workingTasks.Add(t);

                            t.StartByScheduler(this);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    isScheduling = false;
                }
            }
        }
        /// <summary>
        /// StartSchedule runs after the lock is released and takes the lock again itself.
        /// </summary>
        void IAsyncTaskScheduler.OnTaskCompleted(AsyncTask task)
        {
            lock (syncRoot)
            {
                if (workingTasks != null)
                {
                    workingTasks.Remove(task);
                }
                Interlocked.Decrement(ref workingTaskCount);
            }
            StartSchedule();
        }
        #endregion

        public int MaxParallelTaskCount
        {
            get
            {
                return maxParallelTaskCount;
            }
            set
            {
                if (value <= 0 || value >= 100)
                {
                    throw new ArgumentOutOfRangeException("MaxParallelTaskCount");
                }

                if (value != maxParallelTaskCount)
                {
                    Interlocked.Exchange(ref maxParallelTaskCount, value);
                    // Only values 1 to 99 are accepted. Raising the limit starts queued tasks at
                    // once. Lowering it stops nothing that is running; new starts wait until the
                    // count falls below the new value.
                    StartSchedule();
                }
            }
        }

        public int WorkingTaskCount
        {
            get { return workingTaskCount; }
        }
    }
}
