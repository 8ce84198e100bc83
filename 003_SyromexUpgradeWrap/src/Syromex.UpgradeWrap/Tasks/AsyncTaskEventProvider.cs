/*
 * Subscribes to the IAsyncTaskHandlers connection point of the given container and turns the
 * callbacks it receives into ordinary .NET events. The constructor finds the connection point and
 * calls Advise, keeping the cookie. Dispose or the finalizer later calls Unadvise with that cookie
 * and releases the connection point. Each incoming call passes through an explicit
 * IAsyncTaskHandlers method to a protected On method, which substitutes the container for a
 * managed sender before invoking subscribers. Handler lists are updated with lock-free
 * compare-and-swap loops.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting.Messaging;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    class AsyncTaskEventProvider : IAsyncTaskEvents, IAsyncTaskHandlers, IDisposable
    {
        public AsyncTaskEventProvider(IConnectionPointContainer container)
        {
            // Called first, before this object is handed to the connection point.
            InProcComObjectHelper.HandleQueryInterface(this, typeof(IAsyncTaskHandlers));

            this.connectionPointContainer = container;

            Guid handlersGuid = typeof(IAsyncTaskHandlers).GUID;
            // Finds the connection point by the GUID of IAsyncTaskHandlers, the same interface
            // this class implements as the sink.
            connectionPointContainer.FindConnectionPoint(ref handlersGuid, out connectionPoint);

            if (System.Runtime.InteropServices.Marshal.IsComObject(container))
            {
                object customHandlers = null;
                // GetComInterfaceForObject returns an AddRef'd interface pointer for this object.
                // It is wrapped into an object for Advise and released below, once the wrapper
                // holds its own reference.
                IntPtr unknownHandler = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(this, typeof(IAsyncTaskHandlers));

                customHandlers = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(unknownHandler);
                if (connectionPoint != null && customHandlers != null)
                {
                    // we're dealing with a COM object, so we need to pass out a reference
                    // to ourselves as an RCW
                    connectionPoint.Advise(customHandlers, out cookie);
                }
                System.Runtime.InteropServices.Marshal.Release(unknownHandler);
            }
            else
            {
                // A managed container receives this object directly as the sink.
                connectionPoint.Advise(this, out cookie);
            }
        }

        /// <summary>
        /// Finalizer backstop for when Dispose is never called; it runs the same cleanup.
        /// </summary>
        ~AsyncTaskEventProvider()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize after explicit cleanup keeps the finalizer from repeating it.
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The disposing flag is not consulted, so both paths unadvise and release the connection
        /// point. Nulling the field makes a second call a no-op. The empty catch keeps failures
        /// from escaping, which matters during finalization, where an unhandled exception ends the
        /// process.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            lock (this)
            {
                try
                {
                    if (connectionPoint != null)
                    {
                        connectionPoint.Unadvise(cookie);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(connectionPoint);
                        connectionPoint = null;
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Token returned by Advise and required by Unadvise to drop this exact subscription.
        /// </summary>
        private int cookie;
        private IConnectionPoint connectionPoint;
        /// <summary>
        /// Kept so the On methods can substitute it for a managed sender.
        /// </summary>
        private IConnectionPointContainer connectionPointContainer;


        /// <summary>
        /// OneWay marks the method as fire-and-forget for .NET Remoting callers. Subscribers
        /// receive the container in place of a managed sender, while a COM sender passes through
        /// unchanged. The delegate is snapshotted first, so a concurrent unsubscribe cannot null it
        /// between the check and the call.
        /// </summary>
        [OneWay]
        protected void OnProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            IProgressChangedEventHandler progressChanged = progressChangedDelegate;
            if (!System.Runtime.InteropServices.Marshal.IsComObject(sender))
            {
                sender = this.connectionPointContainer;
            }
            if (progressChanged != null)
                progressChanged(sender, e);
        }

        /// <summary>
        /// Same sender substitution and snapshot as OnProgressChanged, for completion.
        /// </summary>
        [OneWay]
        protected void OnCompleted(object sender, AsyncTaskCompletedEventArgs e)
        {
            AsyncTaskCompletedEventHandler completed = completedDelegate;
            if (!System.Runtime.InteropServices.Marshal.IsComObject(sender))
            {
                sender = this.connectionPointContainer;
            }
            if (completed != null)
                completed(sender, e);
        }

        /// <summary>
        /// Same pattern, for state changes.
        /// </summary>
        [OneWay]
        protected void OnStateChanged(object sender, EventArgs e)
        {
            EventHandler stateChanged = stateChangedDelegate;
            if (!System.Runtime.InteropServices.Marshal.IsComObject(sender))
            {
                sender = this.connectionPointContainer;
            }
            if (stateChanged != null)
                stateChanged(sender, e);
        }

        [OneWay]
        protected void OnCanceling(object sender, EventArgs e)
        {
            EventHandler cancelling = cancelingDelegate;
            if (!System.Runtime.InteropServices.Marshal.IsComObject(sender))
            {
                sender = this.connectionPointContainer;
            }
            if (cancelling != null)
                cancelling(sender, e);
        }

        private IProgressChangedEventHandler progressChangedDelegate;

        /// <summary>
        /// Compare-and-swap loop: combine with the current list and publish only if no other thread
        /// changed the field meanwhile, retrying otherwise. Concurrent add and remove calls
        /// therefore never lose each other's handlers.
        /// </summary>
        public event IProgressChangedEventHandler ProgressChanged
        {
            add
            {
                IProgressChangedEventHandler oldHandler;
                IProgressChangedEventHandler newHandler;
                do
                {
                    oldHandler = progressChangedDelegate;
                    newHandler = (IProgressChangedEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<IProgressChangedEventHandler>(ref progressChangedDelegate, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                IProgressChangedEventHandler oldHandler;
                IProgressChangedEventHandler newHandler;
                do
                {
                    oldHandler = progressChangedDelegate;
                    newHandler = (IProgressChangedEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<IProgressChangedEventHandler>(ref progressChangedDelegate, newHandler, oldHandler) != oldHandler);
            }
        }

        private AsyncTaskCompletedEventHandler completedDelegate;
        /// <summary>
        /// Completed, Canceling and StateChanged use the same loop on their own backing fields.
        /// </summary>
        public event AsyncTaskCompletedEventHandler Completed
        {
            add
            {
                AsyncTaskCompletedEventHandler oldHandler;
                AsyncTaskCompletedEventHandler newHandler;
                do
                {
                    oldHandler = completedDelegate;
                    newHandler = (AsyncTaskCompletedEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<AsyncTaskCompletedEventHandler>(ref completedDelegate, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                AsyncTaskCompletedEventHandler oldHandler;
                AsyncTaskCompletedEventHandler newHandler;
                do
                {
                    oldHandler = completedDelegate;
                    newHandler = (AsyncTaskCompletedEventHandler)Delegate.Remove(oldHandler, value); ;
                } while (System.Threading.Interlocked.CompareExchange<AsyncTaskCompletedEventHandler>(ref completedDelegate, newHandler, oldHandler) != oldHandler);
            }
        }

        private EventHandler cancelingDelegate;
        public event EventHandler Canceling
        {
            add
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                do
                {
                    oldHandler = cancelingDelegate;
                    newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref cancelingDelegate, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                do
                {
                    oldHandler = cancelingDelegate;
                    newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref cancelingDelegate, newHandler, oldHandler) != oldHandler);
            }
        }

        private EventHandler stateChangedDelegate;
        public event EventHandler StateChanged
        {
            add
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                do
                {
                    oldHandler = stateChangedDelegate;
                    newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref stateChangedDelegate, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                EventHandler oldHandler;
                EventHandler newHandler;
                do
                {
                    oldHandler = stateChangedDelegate;
                    newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref stateChangedDelegate, newHandler, oldHandler) != oldHandler);
            }
        }

        #region IAsyncTaskHandlers 成员

        /// <summary>
        /// The connection point invokes these explicit implementations. They stay off the public
        /// surface and forward straight to the matching On method.
        /// </summary>
        void IAsyncTaskHandlers.ProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            OnProgressChanged(sender, e);
        }

        void IAsyncTaskHandlers.Completed(object sender, AsyncTaskCompletedEventArgs e)
        {
            OnCompleted(sender, e);
        }

        void IAsyncTaskHandlers.StateChanged(object sender, EventArgs e)
        {
            OnStateChanged(sender, e);
        }

        void IAsyncTaskHandlers.Canceling(object sender, EventArgs e)
        {
            OnCanceling(sender, e);
        }
        #endregion
    }
}
