/*
 * Event arguments carrying one read-write Cancel flag, false unless set through the constructor or
 * the property, that a handler can set for the raising code to inspect.
 */
using System;
namespace Syromex.UpgradeWrap.Tasks
{
    [Serializable]
    public class CancelableEventArgs : ICancelEventArgs
    {
        public CancelableEventArgs()
            : this(false)
        {
        }

        public CancelableEventArgs(bool cancel)
        {
            this.cancel = cancel;
        }

        private bool cancel;
        public bool Cancel
        {
            get
            {
                return cancel;
            }
            set
            {
                cancel = value;
            }
        }
    }
}
