namespace Syromex.UpgradeWrap.Tasks
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Runtime.Remoting.Messaging;
    using System.Collections.Generic;
    using Helpers;
    using System.Reflection;
    using System.Diagnostics;

    /// <summary>
    /// Base task with cancel, completion, progress and wait support. Completion is raised once, and
    /// waiters are released on every DoComplete call.
    /// </summary>
    [ComSourceInterfaces(typeof(IAsyncTaskHandlers))]
    public class BaseAsyncTask : AsyncResult, IAsyncTask, IAsyncTaskEvents
    {
        public BaseAsyncTask()
        {
        }

        public BaseAsyncTask(AsyncTaskCompletedEventHandler completed, object userState)
            : this()
        {
            this.completed = completed;
            this.userState = userState;
        }

        /// <summary>
        /// Defaults to Success, so a task completed without setting a status reports success.
        /// </summary>
        protected TaskCompletedStatus status = TaskCompletedStatus.Success;

        internal int errorCode;
        internal string errorText;
        internal Exception error;

        Dictionary<AsyncTaskCompletedEventHandler, object> completedCallbacks =
            new Dictionary<AsyncTaskCompletedEventHandler, object>();

        internal AsyncTaskCompletedEventHandler completed;

        AsyncTaskState taskState;

        protected bool isCancelled = false;

        /// <summary>
        /// Nesting depth of BeginPreventCancel. A Cancel made while it is above zero is only
        /// recorded in hasPreventedCancel.
        /// </summary>
        int preventCancel = 0;
        bool hasPreventedCancel;

        /// <summary>
        /// Disposing an unfinished task cancels it first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.isCompleted)
            {
                this.Cancel();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Does nothing once the task is completed or cancelled. A synchronous task completes on
        /// the calling thread. An asynchronous one is completed here only if it has not started
        /// (None or Waiting); a running one is just flagged.
        /// </summary>
        public virtual void Cancel()
        {
            if (this.IsCompleted || this.isCancelled)
            {
                return;
            }

            if (this.preventCancel > 0)
            {
                this.hasPreventedCancel = true;
                return;
            }

            this.isCancelled = true;
            this.status = TaskCompletedStatus.Cancelled;
            this.OnCanceling(EventArgs.Empty);

            if (this.synchronous)
            {
                this.DoComplete();
            }
            else if (this.taskState == AsyncTaskState.None ||
                     this.taskState == AsyncTaskState.Waiting)
            {
                // Completion is queued to the thread pool, so Completed handlers do not run on the
                // caller's thread.
                ThreadPool.QueueUserWorkItem(this.DoComplete);
            }
        }

        public bool IsPreventingCancel
        {
            get { return this.preventCancel > 0; }
        }

        public void BeginPreventCancel()
        {
            this.preventCancel++;
        }

        /// <summary>
        /// Must pair with BeginPreventCancel. A recorded cancel is replayed only when the outermost
        /// pair ends with reDoPreventedCancel true. hasPreventedCancel is not reset here, so a
        /// later pair can still replay it.
        /// </summary>
        public void EndPreventCancel(bool reDoPreventedCancel)
        {
            this.preventCancel--;
            if (this.preventCancel == 0)
            {
                if (reDoPreventedCancel && this.hasPreventedCancel)
                {
                    this.Cancel();
                }
            }
        }

        private void DoComplete(object userState)
        {
            this.DoComplete();
        }

        /// <summary>
        /// Long waits are split into 500 ms slices so a cancel or completion ends the sleep early.
        /// For 1200 ms, slices start at about 0, 500 and 1000 ms, so the sleep can last about 1500
        /// ms.
        /// </summary>
        public void Sleep(int millisecondsTimeout)
        {
            const int SleepPeriod = 500;

            if (millisecondsTimeout <= SleepPeriod)
            {
                this.WaitDoneInternal(millisecondsTimeout);
                return;
            }

            int startTick = Environment.TickCount;
            while (!this.IsCancelled &&
                   !this.IsCompleted &&
                   (unchecked(Environment.TickCount - startTick) < millisecondsTimeout))
            {
                this.WaitDoneInternal(SleepPeriod);
            }
        }

        public bool WaitDone()
        {
            return this.WaitDone(Timeout.Infinite);
        }

        public virtual bool WaitDone(int millisecondsTimeout)
        {
            this.OnWaiting(EventArgs.Empty);
            return this.WaitDoneInternal(millisecondsTimeout);
        }

        /// <summary>
        /// Returns null on timeout, failure or cancel. Otherwise returns Result.
        /// </summary>
        public object WaitResult(int millisecondsTimeout)
        {
            if (this.WaitDone(millisecondsTimeout))
            {
                return this.Result;
            }

            return null;
        }

        /// <summary>
        /// The handle is taken under the lock only while the task is not done, so a finished task
        /// returns without waiting.
        /// </summary>
        private bool WaitDoneInternal(int millisecondsTimeout)
        {
            WaitHandle waitHandle = null;

            lock (this.invokeSyncObject)
            {
                if (!this.IsCompleted && !this.IsCancelled)
                {
                    waitHandle = this.AsyncWaitHandle;
                }
            }

            if (waitHandle != null)
            {
                waitHandle.WaitOne(millisecondsTimeout, false);
            }

            // Returns the success state, not whether the wait timed out: timeout, failure and
            // cancel all return false.
            return this.IsSuccessCompleted;
        }

        EventHandler canceling;
        public event EventHandler Canceling
        {
            add
            {
                EventHandler current = canceling;
                EventHandler original;
                // CompareExchange returns the value it found. The loop repeats until that equals
                // the value the combined delegate was built from. The other events below use the
                // same pattern.
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref canceling, (EventHandler)Delegate.Combine(original, value), original);

                } while (current != original);
            }
            remove
            {
                EventHandler current = canceling;
                EventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref canceling, (EventHandler)Delegate.Remove(original, value), original);

                } while (current != original);
            }
        }

        [OneWay]
        protected virtual void OnCanceling(EventArgs e)
        {
            DelegateHelper.Call(ref canceling, this, e);
        }

        EventHandler stateChanged;
        public event EventHandler StateChanged
        {
            add
            {
                EventHandler current = stateChanged;
                EventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref stateChanged, (EventHandler)Delegate.Combine(original, value), original);

                } while (current != original);
            }
            remove
            {
                EventHandler current = stateChanged;
                EventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref stateChanged, (EventHandler)Delegate.Remove(original, value), original);

                } while (current != original);
            }
        }

        [OneWay]
        protected virtual void OnStateChanged(EventArgs e)
        {
            DelegateHelper.Call(ref stateChanged, this, e);
        }

        IProgressChangedEventHandler progressChanged;
        public event IProgressChangedEventHandler ProgressChanged
        {
            add
            {
                IProgressChangedEventHandler current = progressChanged;
                IProgressChangedEventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref progressChanged, (IProgressChangedEventHandler)Delegate.Combine(original, value), original);

                } while (current != original);
            }
            remove
            {
                IProgressChangedEventHandler current = progressChanged;
                IProgressChangedEventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref progressChanged, (IProgressChangedEventHandler)Delegate.Remove(original, value), original);

                } while (current != original);
            }
        }

        protected int lastPercent;

        public void ReportProgress(IProgressChangedEventArgs e)
        {
            this.OnProgress(e);
        }

        public void OnProgress(int percent)
        {
            this.OnProgress(percent, userState);
        }

        /// <summary>
        /// Values above 100 are clamped to 100; negative values pass unchanged. A handler can set
        /// Cancel on the args to cancel the task.
        /// </summary>
        public void OnProgress(int percent, object userState)
        {
            percent = Math.Min(percent, 100);

            CancelableProgressChangedEventArgs pArgs =
                new CancelableProgressChangedEventArgs(percent, userState);

            this.OnProgress(pArgs);

            if (pArgs.Cancel)
            {
                this.Cancel();
            }
        }

        /// <summary>
        /// Calls each subscriber separately. A subscriber that throws COMException,
        /// InvalidCastException or TargetInvocationException is unsubscribed through the ref. Any
        /// other exception propagates and skips the remaining subscribers.
        /// </summary>
        public static void CallEventHandler(ref IProgressChangedEventHandler This, object sender, IProgressChangedEventArgs e)
        {
            if (This != null)
            {
                Delegate[] ds = This.GetInvocationList();
                foreach (IProgressChangedEventHandler handler in ds)
                {
                    try
                    {
                        handler(sender, e);
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        This = (IProgressChangedEventHandler)Delegate.Remove(This, handler);
                    }
                    catch (InvalidCastException)
                    {
                        This = (IProgressChangedEventHandler)Delegate.Remove(This, handler);
                    }
                    catch (TargetInvocationException)
                    {
                        This = (IProgressChangedEventHandler)Delegate.Remove(This, handler);
                    }
                }
            }
        }

        public static void CallEventHandler(ref AsyncTaskCompletedEventHandler This, object sender, AsyncTaskCompletedEventArgs e)
        {
            if (This != null)
            {
                Delegate[] ds = This.GetInvocationList();
                foreach (AsyncTaskCompletedEventHandler handler in ds)
                {
                    try
                    {
                        handler(sender, e);
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        This = (AsyncTaskCompletedEventHandler)Delegate.Remove(This, handler);
                    }
                    catch (InvalidCastException)
                    {
                        This = (AsyncTaskCompletedEventHandler)Delegate.Remove(This, handler);
                    }
                    catch (TargetInvocationException)
                    {
                        This = (AsyncTaskCompletedEventHandler)Delegate.Remove(This, handler);
                    }
                }
            }
        }

        [OneWay]
        protected virtual void OnProgress(IProgressChangedEventArgs e)
        {
            // Stored before raising so handlers reading LastPercent see the new value.
            this.lastPercent = e.ProgressPercentage;

            IProgressChangedEventHandler eh = progressChanged;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        [OneWay]
        protected virtual void OnCompleted(AsyncTaskCompletedEventArgs e)
        {
            // The two stages have separate try blocks, so a throwing Completed handler does not
            // stop the AddCompleteEvent callbacks. Exceptions are only traced.
            try
            {
                AsyncTaskCompletedEventHandler eh = this.completed;
                if (eh != null)
                {
                    eh(this, e);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "BaseAsyncTask.Completed Error");
            }

            try
            {
                this.FireCompletedCallbacks();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "BaseAsyncTask.Completed Error");
            }
        }

        EventHandler waiting;
        public event EventHandler Waiting
        {
            add
            {
                EventHandler current = waiting;
                EventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref waiting, (EventHandler)Delegate.Combine(original, value), original);

                } while (current != original);
            }
            remove
            {
                EventHandler current = waiting;
                EventHandler original;
                do
                {
                    original = current;
                    current = Interlocked.CompareExchange(ref waiting, (EventHandler)Delegate.Remove(original, value), original);

                } while (current != original);
            }
        }

        [OneWay]
        protected virtual void OnWaiting(EventArgs e)
        {
            DelegateHelper.Call(ref waiting, this, e);
        }

        public event AsyncTaskCompletedEventHandler Completed
        {
            add
            {
                // The lock keeps a subscription from slipping between the completion check and
                // DoComplete. A handler added after completion is still called once,
                // asynchronously through BeginInvoke, with freshly built args.
                lock (this.invokeSyncObject)
                {
                    if (this.isCompleted)
                    {
                        this.completed += value;

                        if (value != null)
                        {
                            value.BeginInvoke(this, GetCompletedEventArgs(), null, null);
                        }
                    }
                    else
                    {
                        this.completed += value;
                    }
                }

                this.OnHandleCompletedEvent(value);
            }

            remove
            {
                this.completed -= value;
            }
        }

        protected virtual void OnHandleCompletedEvent(AsyncTaskCompletedEventHandler e)
        {
        }

        public void FireCompleted(bool isSuccess)
        {
            this.DoComplete(isSuccess);
        }

        public void FireCompleted(Exception exception)
        {
            this.DoComplete(false, exception);
        }

        /// <summary>
        /// Ignored once completed. Copies status and error details from e, then completes. A
        /// Cancelled status also sets isCancelled.
        /// </summary>
        public void FireCompleted(AsyncTaskCompletedEventArgs e)
        {
            if (!this.isCompleted)
            {
                this.CompletedStatus = e.Status;
                this.error = e.Error;
                this.errorCode = e.ErrorCode;
                this.errorText = e.ErrorText;

                this.DoComplete();
            }
        }

        protected void DoComplete(bool isSucceed)
        {
            this.IsSuccess = isSucceed;
            this.DoComplete();
        }

        protected void DoComplete(bool isSucceed, Exception exception)
        {
            this.IsSuccess = isSucceed;
            if (exception != null)
            {
                this.ErrorText = exception.Message;
            }
            this.error = exception;
            this.DoComplete();
        }

        protected void DoComplete(AsyncTaskCompletedEventArgs e)
        {
            bool oldCompleted;
            lock (this.invokeSyncObject)
            {
                // isCompleted changes under the lock, so only the first caller raises OnCompleted.
                oldCompleted = this.IsCompleted;
                this.isCompleted = true;
            }

            if (!oldCompleted)
            {
                this.OnCompleted(e);
            }

            lock (this.invokeSyncObject)
            {
                // Set on every call, so waiters are released even when completion was already
                // raised.
                if (this.resetEvent != null)
                {
                    this.resetEvent.Set();
                }
            }
        }

        protected void DoComplete()
        {
            this.DoComplete(this.GetCompletedEventArgs(status));
        }

        public AsyncTaskCompletedEventArgs GetCompletedEventArgs()
        {
            return this.GetCompletedEventArgs(this.CompletedStatus);
        }

        public AsyncTaskCompletedEventArgs GetCompletedEventArgs(bool isSucceed)
        {
            // Precedence: cancelled first, then success. Otherwise the current status is kept
            // unchanged.
            TaskCompletedStatus status =
                    this.isCancelled ? TaskCompletedStatus.Cancelled :
                    isSucceed ? TaskCompletedStatus.Success :
                    this.CompletedStatus;

            return this.GetCompletedEventArgs(status);
        }

        public AsyncTaskCompletedEventArgs GetCompletedEventArgs(TaskCompletedStatus status)
        {
            object resultObj = null;
            try
            {
                // Result is virtual and may throw. The exception is recorded as the error so the
                // args can still be built.
                resultObj = this.Result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "BaseAsyncTask.Get Result Error");
                this.errorText = ex.Message;
                this.error = ex;
            }

            AsyncTaskCompletedEventArgs e = new CAsyncTaskCompletedEventArgs(
                this,
                this.userState,
                resultObj,
                status,
                this.errorCode,
                this.errorText,
                this.error);

            return e;
        }

        /// <summary>
        /// One entry per handler; adding it again keeps the first userState. After completion, the
        /// handler is not stored but called once, asynchronously.
        /// </summary>
        public void AddCompleteEvent(AsyncTaskCompletedEventHandler completed, object userState)
        {
            if (completed != null)
            {
                bool isCompleted;
                lock (this.invokeSyncObject)
                {
                    isCompleted = this.isCompleted;
                    if (!isCompleted && !this.completedCallbacks.ContainsKey(completed))
                    {
                        this.completedCallbacks.Add(completed, userState);
                    }
                }

                if (isCompleted)
                {
                    completed.BeginInvoke(
                        this,
                        new CAsyncTaskCompletedEventArgs(this, userState,
                            this.Result, CompletedStatus, this.errorCode, this.errorText, this.error),
                        null,
                        null);
                }

                this.OnHandleCompletedEvent(completed);
            }
        }

        public void RemoveCompleteEvent(AsyncTaskCompletedEventHandler completed)
        {
            if (completed != null)
            {
                lock (this.invokeSyncObject)
                {
                    this.completedCallbacks.Remove(completed);
                }
            }
        }

        public void FireCompletedCallbacks()
        {
            Dictionary<AsyncTaskCompletedEventHandler, object> copyCallbacks;

            lock (this.invokeSyncObject)
            {
                // Copied under the lock and called outside it, so callbacks can add or remove
                // handlers without changing the collection during enumeration or running while the
                // lock is held.
                copyCallbacks = new Dictionary<AsyncTaskCompletedEventHandler, object>(this.completedCallbacks);
            }

            foreach (KeyValuePair<AsyncTaskCompletedEventHandler, object> item in copyCallbacks)
            {
                if (item.Key != null)
                {
                    item.Key(
                        this,
                        new CAsyncTaskCompletedEventArgs(this, item.Value,
                            this.Result, CompletedStatus, this.errorCode, this.errorText, this.error));
                }
            }
        }

        public TaskCompletedStatus CompletedStatus
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
                switch (value)
                {
                    case TaskCompletedStatus.Cancelled:
                        // Only Cancelled changes isCancelled; setting any other status never
                        // clears it.
                        this.isCancelled = true;
                        break;

                    default:
                        break;
                }
            }
        }

        public bool IsSuccess
        {
            get
            {
                return this.status == TaskCompletedStatus.Success;
            }
            protected set
            {
                // true always sets Success. false turns only Success or Unknown into Failed, so
                // Cancelled and other statuses are kept.
                if (value)
                {
                    this.status = TaskCompletedStatus.Success;
                    return;
                }

                if (this.status == TaskCompletedStatus.Success ||
                    this.status == TaskCompletedStatus.Unknown)
                {
                    this.status = TaskCompletedStatus.Failed;
                }
            }
        }

        public bool IsSuccessCompleted
        {
            get { return this.isCompleted && this.status == TaskCompletedStatus.Success; }
        }

        public int LastPercent
        {
            get { return this.lastPercent; }
        }

        public bool IsCancelled
        {
            get { return this.isCancelled; }
        }

        /// <summary>
        /// By default the result is the boxed success flag.
        /// </summary>
        public virtual object Result { get { return this.IsSuccess; } }

        public string ErrorText
        {
            get
            {
                // Never null; an unset text reads as an empty string.
                return (this.errorText == null) ? string.Empty : this.errorText;
            }
            set
            {
                this.errorText = value;
            }
        }

        public int ErrorCode
        {
            get { return this.errorCode; }
            set { this.errorCode = value; }
        }

        public Exception Error
        {
            get { return this.error; }
            protected set
            {
                this.error = value;
                // The exception message fills ErrorText only when no text has been set yet.
                if (value != null && string.IsNullOrEmpty(this.errorText))
                {
                    this.errorText = value.Message;
                }
            }
        }

        public AsyncTaskState State
        {
            get
            {
                return this.taskState;
            }
            protected set
            {
                this.taskState = value;
            }
        }
    }
}
