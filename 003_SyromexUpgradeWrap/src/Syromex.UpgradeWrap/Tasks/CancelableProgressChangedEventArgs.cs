/*
 * Progress notification whose Cancel and Pause flags can be set by handlers. The code that raised
 * the event can then read a stop or pause request back from the same object once the handlers have
 * run.
 */
using System;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class CancelableProgressChangedEventArgs : IProgressChangedEventArgs
    {
        private int progressPercentage;
        private object userState;
        private bool cancel;
        private bool pause;
        
        public CancelableProgressChangedEventArgs(int progressPercentage, Object userState)
        {
            this.progressPercentage = progressPercentage;
            this.userState = userState;
        }

        public int ProgressPercentage
        {
            get { return this.progressPercentage; }
        }

        public Object UserState
        {
            get { return this.userState; }
        }

        /// <summary>
        /// Writable here, although IProgressChangedEventArgs exposes Cancel as read-only.
        /// </summary>
        public bool Cancel
        {
            get { return this.cancel; }
            set { this.cancel = value; }
        }

        public bool Pause
        {
            get { return this.pause; }
            set { this.pause = value; }
        }
    }
}
