/*
 * Concrete completion record handed to completion handlers. Every value is fixed at construction
 * except Result and Cancelled, which stay settable. When no text was given, ErrorText fills itself
 * in: it prefers the exception message, then a word chosen from the completion status.
 */
using System;
using System.Runtime.InteropServices;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [Serializable]
    [ComVisible(false)]
    [Guid(TasksConst.Guid_CAsyncTaskCompletedEventArgs)]

    public class CAsyncTaskCompletedEventArgs : AsyncTaskCompletedEventArgs
    {
        private IAsyncTask task;
        private Object result;
        private TaskCompletedStatus status;
        private int errorCode;
        private string errorText;
        public CAsyncTaskCompletedEventArgs(IAsyncTask task, Object userState, object result, TaskCompletedStatus status, int errorCode, string errorText, Exception error)
        {
            this.task = task;
            this.result = result;
            this.status = status;
            this.errorCode = errorCode;
            this.errorText = errorText;
            Error = error;
            // Cancelled is derived from status only here, so setting it later never changes
            // Status.
            Cancelled = (status == TaskCompletedStatus.Cancelled);
            UserState = userState;
        }


        public bool Cancelled { get; set; }

        public Exception Error { get; private set; }

        public Object UserState { get; private set; }
        public IAsyncTask Task
        {
            get { return task; }
        }

        public TaskCompletedStatus Status
        {
            get { return status; }
        }

        public Object Result
        {
            get { return result; }
            set { result = value; }
        }


        public int ErrorCode
        {
            get { return errorCode; }
        }

        public string ErrorText
        {
            get {
                // Fallback order: for example, status Timeout with no text and no exception yields
                // "Timeout", but an exception's Message wins over the status word.
                if (string.IsNullOrEmpty(errorText))
                {
                    if (Error != null)
                    {
                        return Error.Message;
                    }
                    switch (this.status)
                    {
                        case TaskCompletedStatus.Timeout:
                            return "Timeout";
                        case TaskCompletedStatus.Failed:
                            return "Error";
                        case TaskCompletedStatus.Cancelled:
                            return "Cancelled";
                    }
                }
                // Reached for Success or Unknown, or when text was given, so the result can be
                // null or empty.
                return errorText;
            }
        }

    }
}
