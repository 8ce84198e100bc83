/*
 * Runs a queue of child tasks one after another inside its own work step, and reports combined
 * progress and per-item completion. Add enqueues children before or during the run. OnWork drains
 * the queue, starting AsyncTask children with Start(true) and waiting on other IAsyncTask children
 * through WaitTaskDone. A failing child clears IsSuccess but does not stop later children, and its
 * error details replace any earlier ones. Child progress events are scaled into one overall
 * percentage using procCount and taskCount, which OnWork maintains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Syromex.UpgradeWrap.Tasks
{
    public class MultiAsyncTask : AsyncTask, IMultiAsyncTask
    {
        /// <summary>
        /// Divisor for overall progress: the queue length when OnWork starts, raised if more
        /// children are processed than that.
        /// </summary>
        private int taskCount;
        /// <summary>
        /// Number of children finished so far, which is also the index of the one running.
        /// </summary>
        private int procCount;
        private Queue<IAsyncTask> tasks;

        /// <summary>
        /// Optional handler told when each AsyncTask child completes; children of other types never
        /// reach it.
        /// </summary>
        private AsyncTaskCompletedEventHandler itemCompleted;

        public MultiAsyncTask(AsyncTaskCompletedEventHandler allComplete, object userState) : base(allComplete, userState)
        {
            this.tasks = new Queue<IAsyncTask>();
        }

        public MultiAsyncTask(AsyncTaskCompletedEventHandler allComplete, AsyncTaskCompletedEventHandler itemCompleted, object userState)
            : base(allComplete, userState)
        {
            this.itemCompleted = itemCompleted;
            this.tasks = new Queue<IAsyncTask>();
        }

        public void Add(IAsyncTask task)
        {
            if (task != null)
            {
                this.tasks.Enqueue(task);
            }
        }

        protected override bool OnWork(object workUserState)
        {
            taskCount = tasks.Count;
            procCount = 0;

            while (tasks.Count > 0)
            {
                try
                {
                    IAsyncTask task = tasks.Dequeue();

                    // Subscribed before the child runs so that every progress report it makes is
                    // counted.
                    task.ProgressChanged += new IProgressChangedEventHandler(OnTaskProgressChanged);

                    AsyncTask asyncTask = task as AsyncTask;
                    if (asyncTask != null)
                    {
                        asyncTask.Completed += new AsyncTaskCompletedEventHandler(OnItemCompleted);
                        // IsSuccess is read right after Start(true) returns, so this branch relies
                        // on that call finishing the child before returning.
                        asyncTask.Start(true);

                        if (!asyncTask.IsSuccess)
                        {
                            IsSuccess = false;
                            error = asyncTask.Error;
                            errorCode = asyncTask.ErrorCode;
                            ErrorText = asyncTask.ErrorText;
                        }
                    }
                    else
                    {
                        if (!WaitTaskDone(task))
                        {
                            this.IsSuccess = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from one child is traced and stored as Error, and the loop goes
                    // on with the next child.
                    Trace.WriteLine("MultiAsync Task Execute Error: " + e.ToString());
                    this.IsSuccess = false;
                    this.Error = e;
                }

                procCount++;
                // Tasks added while OnWork runs can push procCount past the starting count;
                // raising taskCount keeps the divisor at least the number processed.
                if (procCount > taskCount)
                {
                    taskCount = procCount;
                }
            }

            return this.IsSuccess;
        }

        private void OnTaskProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            // Clamping to 100 keeps one child from claiming more than its share of the total.
            int itemProgress = Math.Min(100, e.ProgressPercentage);

            // Example: with 4 tasks, the third child (procCount 2) at 50% gives (200 + 50) / 4 =
            // 62.
            int progress = (procCount * 100 + itemProgress) / taskCount;
            this.OnProgress(progress);
        }

        protected void OnItemCompleted(object sender, AsyncTaskCompletedEventArgs e)
        {
            AsyncTaskCompletedEventHandler completed = this.itemCompleted;
            if (completed != null)
            {
                completed(sender, e);
            }
        }

        /// <summary>
        /// Returns a copy of the children still queued; those already dequeued by OnWork are not
        /// included.
        /// </summary>
        public IAsyncTask[] Tasks
        {
            get
            {
                return this.tasks.ToArray();
            }
        }
    }
}
