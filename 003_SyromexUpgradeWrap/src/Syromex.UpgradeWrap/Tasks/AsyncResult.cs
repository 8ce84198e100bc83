namespace Syromex.UpgradeWrap.Tasks
{
    using System;
    using System.Threading;

    public class AsyncResult : MarshalByRefObject, IAsyncResult, IDisposable
    {
        public AsyncResult()
        {
        }

        ~AsyncResult()
        {
            // Finalizer path skips closing the event.
            this.Dispose(false);
        }

        internal ManualResetEvent resetEvent;
        internal object invokeSyncObject = new object();
        internal bool isCompleted = false;

        protected bool synchronous;
        protected object userState;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ManualResetEvent reset = this.resetEvent;
                if (reset != null)
                {
                    // Cleared before closing so a later read of AsyncWaitHandle creates a new
                    // event instead of returning the closed one.
                    this.resetEvent = null;
                    reset.Close();
                }
            }
        }

        WaitHandle IAsyncResult.AsyncWaitHandle
        {
            get { return this.AsyncWaitHandle; }
        }

        public EventWaitHandle AsyncWaitHandle
        {
            get
            {
                if (this.resetEvent == null)
                {
                    lock (this.invokeSyncObject)
                    {
                        // Checked again under the lock so concurrent callers create only one
                        // event.
                        if (this.resetEvent == null)
                        {
                            this.resetEvent = new ManualResetEvent(false);
                            // The event is created only when first requested. If completion came
                            // earlier, it must start signalled or waiters would block forever.
                            if (this.isCompleted)
                            {
                                this.resetEvent.Set();
                            }
                        }
                    }
                }

                return this.resetEvent;
            }
        }

        public bool CompletedSynchronously
        {
            get { return this.isCompleted && this.synchronous; }
        }

        public bool Synchronous
        {
            get { return this.synchronous; }
        }

        public bool IsCompleted
        {
            get { return this.isCompleted; }
        }

        public object AsyncState
        {
            get { return this.userState; }
        }

        public object UserState
        {
            get { return this.userState; }
        }

        public object SyncRoot
        {
            get { return this.invokeSyncObject; }
        }
    }
}
