namespace Syromex.UpgradeWrap.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    public class AsyncTask : BaseAsyncTask
    {
        internal AsyncCallback asyncCompleted;

        private IAsyncTaskScheduler scheduler;
        private int started;
        private int stepCount;
        private int step;

        public AsyncTask()
        {
        }

        public AsyncTask(AsyncTaskCompletedEventHandler completed, object userState)
            : base(completed, userState)
        {
        }

        /// <summary>
        /// The task's work; its answer is the task's success.
        /// </summary>
        protected virtual bool OnWork(object workUserState)
        {
            return this.IsSuccess;
        }

        public void Start()
        {
            IAsyncTaskScheduler scheduler = this.scheduler;
            if (scheduler != null)
            {
                scheduler.StartSchedule(this);
            }
            else if (this.BeginStart())
            {
                ThreadPool.QueueUserWorkItem(this.Work);
            }
        }

        public void Start(bool synchronous)
        {
            if (!synchronous)
            {
                this.Start();
            }
            else if (this.BeginStart())
            {
                this.synchronous = true;
                this.Work(null);
            }
        }

        public bool BeginSchedule(IAsyncTaskScheduler scheduler)
        {
            if (this.scheduler != null || !this.BeginStart())
            {
                return false;
            }

            this.scheduler = scheduler;
            return true;
        }

        public void StartByScheduler(IAsyncTaskScheduler scheduler)
        {
            ThreadPool.QueueUserWorkItem(delegate(object workUserState)
            {
                this.Work(workUserState);
                scheduler.OnTaskCompleted(this);
            });
        }

        private bool BeginStart()
        {
            if (Interlocked.Exchange(ref this.started, 1) != 0)
            {
                return false;
            }

            this.ChangeState(AsyncTaskState.Waiting);
            return true;
        }

        private void ChangeState(AsyncTaskState state)
        {
            this.State = state;
            this.OnStateChanged(EventArgs.Empty);
        }

        private void Work(object workUserState)
        {
            lock (this.invokeSyncObject)
            {
                if (this.State != AsyncTaskState.Waiting)
                {
                    return;
                }
                this.State = AsyncTaskState.Working;
            }
            this.OnStateChanged(EventArgs.Empty);

            if (!this.IsCancelled && !this.IsCompleted)
            {
                try
                {
                    bool success = this.OnWork(workUserState);
                    if (!this.IsCancelled)
                    {
                        this.IsSuccess = success;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), "AsyncTask.Work");
                    this.IsSuccess = false;
                    this.Error = ex;
                }
            }

            this.ChangeState(AsyncTaskState.Completed);
            this.DoComplete();
        }

        protected override void OnCompleted(AsyncTaskCompletedEventArgs e)
        {
            base.OnCompleted(e);

            AsyncCallback callback = this.asyncCompleted;
            if (callback != null)
            {
                callback(this);
            }
        }

        /// <summary>
        /// Runs a sub-task to its end on the current worker; cancelling this task cancels it.
        /// </summary>
        protected bool ExecuteTask(AsyncTask task)
        {
            EventHandler cancel = delegate(object sender, EventArgs e) { task.Cancel(); };
            this.Canceling += cancel;
            try
            {
                if (this.IsCancelled)
                {
                    task.Cancel();
                }

                task.Start(true);
                return task.IsSuccessCompleted;
            }
            finally
            {
                this.Canceling -= cancel;
            }
        }

        protected bool WaitTaskDone(IAsyncTask task)
        {
            return task.WaitDone();
        }

        public int StepCount
        {
            get { return this.stepCount; }
            set { this.stepCount = value; }
        }

        public void IncStep()
        {
            Interlocked.Increment(ref this.step);
            if (this.stepCount > 0)
            {
                this.OnProgress(Math.Min(this.step, this.stepCount) * 100 / this.stepCount);
            }
        }

        public void IncStepCount()
        {
            Interlocked.Increment(ref this.stepCount);
        }

        private static int Remaining(int start, int millisecondsTimeout)
        {
            if (millisecondsTimeout == Timeout.Infinite)
            {
                return Timeout.Infinite;
            }

            return Math.Max(0, millisecondsTimeout - unchecked(Environment.TickCount - start));
        }

        /// <summary>
        /// Waits until all tasks completed; false when the time ran out first.
        /// </summary>
        public static bool WaitAll(IAsyncTask[] tasks, int millisecondsTimeout)
        {
            int start = Environment.TickCount;
            foreach (IAsyncTask task in tasks)
            {
                // a task that starts when it is waited for (DummyAsyncTask) starts here
                task.WaitDone(0);
                if (!task.AsyncWaitHandle.WaitOne(Remaining(start, millisecondsTimeout)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Waits for the first task that completes with success;
        /// null when all completed without success, or when the time ran out.
        /// </summary>
        public static IAsyncTask WaitAny(IAsyncTask[] tasks, int millisecondsTimeout)
        {
            int start = Environment.TickCount;
            List<IAsyncTask> pending = new List<IAsyncTask>(tasks);
            foreach (IAsyncTask task in tasks)
            {
                task.WaitDone(0);
            }

            while (pending.Count > 0)
            {
                WaitHandle[] handles = new WaitHandle[pending.Count];
                for (int i = 0; i < handles.Length; i++)
                {
                    handles[i] = pending[i].AsyncWaitHandle;
                }

                int index = WaitHandle.WaitAny(handles, Remaining(start, millisecondsTimeout));
                if (index == WaitHandle.WaitTimeout)
                {
                    return null;
                }

                if (pending[index].IsSuccessCompleted)
                {
                    return pending[index];
                }
                pending.RemoveAt(index);
            }

            return null;
        }
    }
}
