/*
 * Provides an AsyncTask whose outcome is fixed when it is constructed: the success flag, result,
 * error text and completion hooks are all supplied up front, and no work step is overridden. The
 * task starts itself the first time a caller waits on it, registers a completion handler or reads
 * Result, so callers never need to call Start.
 */
using System;

namespace Syromex.UpgradeWrap.Tasks
{
    public class DummyAsyncTask : AsyncTask
    {
        private object result;

        /// <summary>
        /// With no explicit result, Result returns the boxed success flag itself.
        /// </summary>
        public DummyAsyncTask(bool isSuccess, object userState)
        {
            this.result = isSuccess;
            this.IsSuccess = isSuccess;
            this.userState = userState;
        }

        public DummyAsyncTask(bool isSuccess, object result, object userState)
        {
            this.result = result;
            this.IsSuccess = isSuccess;
            this.userState = userState;
        }

        /// <summary>
        /// The handler is added through the completed field rather than the public event, so
        /// registering it does not trigger CheckStart.
        /// </summary>
        public DummyAsyncTask(bool isSuccess, string errorText, AsyncTaskCompletedEventHandler completed, object userState)
        {
            this.result = isSuccess;
            this.IsSuccess = isSuccess;
            this.userState = userState;
            this.ErrorText = errorText;
            this.completed += completed;
        }

        public DummyAsyncTask(bool isSuccess, AsyncCallback callback, object userState)
        {
            this.result = isSuccess;
            this.IsSuccess = isSuccess;
            this.userState = userState;
            this.asyncCompleted = callback;
        }

        protected override void OnWaiting(EventArgs e)
        {
            base.OnWaiting(e);
            this.CheckStart();
        }

        protected override void OnHandleCompletedEvent(AsyncTaskCompletedEventHandler e)
        {
            base.OnHandleCompletedEvent(e);
            this.CheckStart();
        }

        /// <summary>
        /// Start is called only while State is still None, so it is skipped once the task has left
        /// that state.
        /// </summary>
        private void CheckStart()
        {
            if (this.State == AsyncTaskState.None)
            {
                this.Start();
            }
        }

        public override object Result
        {
            get
            {
                this.CheckStart();
                return this.result;
            }
        }
    }
}
