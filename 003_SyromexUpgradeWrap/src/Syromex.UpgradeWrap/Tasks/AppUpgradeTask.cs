/*
 * Runs one module's upgrade as a background task: an overridable pre-check, then a DownloadTask,
 * then an InstallTask fed from the download's directory. Each step runs only if the previous one
 * reported success. Both child tasks receive the same single-entry dictionary keyed by module_id,
 * so the installer sees the same ModuleUpgradeInfo the downloader used, including the install
 * arguments copied onto it. Progress and completion events from each child are relayed unchanged,
 * original sender included, through four separate events. Any exception in the sequence is traced
 * and turns the result into false.
 */
using System;
using System.Windows.Forms;
using Syromex.UpgradeWrap;
using Syromex.UpgradeWrap.Helpers;
using System.Collections.Generic;

namespace Syromex.UpgradeWrap.Tasks
{
    class AppUpgradeTask : AsyncTask, IDownloadInstallTask
    {

        protected string app_id;
        protected ModuleUpgradeInfo upgradeInfo;
        protected string portPath;
        protected string installArguments;
        protected int downloadTimeOutSec;
        protected bool bDebug;


        /// <summary>
        /// Leaves every field at its default, so upgradeInfo is null. With the base OnPreWork,
        /// OnWork then throws at its first use of upgradeInfo, and its catch reports false.
        /// </summary>
        public AppUpgradeTask()
        {

        }

        public AppUpgradeTask(string app_id, ModuleUpgradeInfo upgradeInfo, string installArguments, string portPath, int downloadTimeOutSec, bool bDebug)
        {
            this.app_id = app_id;
            this.upgradeInfo = upgradeInfo;
            this.portPath = portPath;
            this.installArguments = installArguments;
            this.downloadTimeOutSec = downloadTimeOutSec;
            this.bDebug = bDebug;
        }

        /// <summary>
        /// Hook run before the download. Returning false skips both download and install and makes
        /// OnWork return false; the base version always proceeds.
        /// </summary>
        protected virtual bool OnPreWork()
        {
            return true;
        }
        protected override bool OnWork(object workUserState)
        {
            System.Diagnostics.Trace.WriteLine("begin", "AppUpgradeTask.OnWork");


            bool bRet = false;

            try
            {
                bRet = this.OnPreWork();
                

                if (bRet)
                {
                    System.Diagnostics.Trace.WriteLine("start DownloadTask ", "AppUpgradeTask.OnWork");

                    // Copied onto the shared info object so that the installer, which receives
                    // that object through the filter dictionary, sees these arguments.
                    upgradeInfo.installArguments = this.installArguments;
                    Dictionary<string, ModuleUpgradeInfo> filter = new Dictionary<string, ModuleUpgradeInfo>();
                    filter[upgradeInfo.module_id] = this.upgradeInfo;

                    // Handlers are attached before ExecuteTask, so they are in place for every
                    // notification the download raises while it runs.
                    DownloadTask downloadTask = new DownloadTask(this.app_id, this.upgradeInfo.module_id, filter, this.downloadTimeOutSec, this.bDebug, null, null);
                    downloadTask.Completed += new AsyncTaskCompletedEventHandler(downloadTask_Completed);
                    downloadTask.ProgressChanged += new IProgressChangedEventHandler(downloadTask_ProgressChanged);
                    bRet = this.ExecuteTask(downloadTask);


                    if (bRet)
                    {
                        System.Diagnostics.Trace.WriteLine("start InstallTask.", "AppUpgradeTask.OnWork");
                        // DownloadDir is read from the finished download task and handed to the
                        // installer together with the same filter.
                        InstallTask installTask = new InstallTask(portPath, downloadTask.DownloadDir, filter);
                        installTask.ProgressChanged += new IProgressChangedEventHandler(installTask_ProgressChanged);
                        installTask.Completed += new AsyncTaskCompletedEventHandler(installTask_Completed);
                        bRet = this.ExecuteTask(installTask);
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure from either child, or from a null upgradeInfo, is traced with its
                // stack and reported as false rather than propagated.
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "AppUpgradeTask.OnWork");
                bRet = false;
            }
            System.Diagnostics.Trace.WriteLine(" end:" + bRet, "AppUpgradeTask.OnWork");

            return bRet;
        }



        /// <summary>
        /// Each of the four relay handlers copies its event field into a local before the null
        /// check. A concurrent remove that clears the field between the check and the call
        /// therefore cannot cause a NullReferenceException.
        /// </summary>
        void installTask_Completed(object sender,AsyncTaskCompletedEventArgs e)
        {
            AsyncTaskCompletedEventHandler installCompleted = this.installCompleted;
            if (installCompleted != null)
                installCompleted(sender, e);
        }

        void installTask_ProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            IProgressChangedEventHandler installProgressChanged = this.installProgressChanged;
            if (installProgressChanged != null)
                installProgressChanged(sender, e);
        }

        void downloadTask_ProgressChanged(object sender, IProgressChangedEventArgs e)
        {
            IProgressChangedEventHandler downloadProgressChanged = this.downloadProgressChanged;
            if (downloadProgressChanged != null)
                downloadProgressChanged(sender, e);
        }

        void downloadTask_Completed(object sender, AsyncTaskCompletedEventArgs e)
        {
            AsyncTaskCompletedEventHandler downloadCompleted= this.downloadCompleted;
            if (downloadCompleted != null)
                downloadCompleted(sender, e);
        }

        /// <summary>
        /// Both properties read through upgradeInfo and throw NullReferenceException when it is
        /// null, as after the parameterless constructor.
        /// </summary>
        public string ModuleId
        {
            get
            {
                return upgradeInfo.module_id;
            }
        }
        public string ModuleVersion
        {
            get
            {
                return upgradeInfo.module_version_name;
            }
        }


        private IProgressChangedEventHandler downloadProgressChanged;
        /// <summary>
        /// Lock-free accessor: read the current delegate, build the combined one, and publish it
        /// with CompareExchange only if the field still holds what was read; otherwise retry.
        /// Example: two threads add at once and both read null. One swap succeeds; the other sees
        /// the changed field, rereads, and combines with the winner's handler, so neither
        /// subscription is lost.
        /// </summary>
        public event IProgressChangedEventHandler DownloadProgressChanged
        {
            add
            {
                IProgressChangedEventHandler oldHandler;
                IProgressChangedEventHandler newHandler;
                do
                {
                    oldHandler = downloadProgressChanged;
                    newHandler = (IProgressChangedEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<IProgressChangedEventHandler>(ref downloadProgressChanged, newHandler, oldHandler) != oldHandler);
            }
            // Removal uses the same retry loop. Removing a handler that was never added leaves the
            // list unchanged.
            remove
            {
                IProgressChangedEventHandler oldHandler;
                IProgressChangedEventHandler newHandler;
                do
                {
                    oldHandler = downloadProgressChanged;
                    newHandler = (IProgressChangedEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<IProgressChangedEventHandler>(ref downloadProgressChanged, newHandler, oldHandler) != oldHandler);
            }
        }

        private AsyncTaskCompletedEventHandler downloadCompleted;
        /// <summary>
        /// Same compare-and-swap pattern, raised by downloadTask_Completed with the download task
        /// as sender.
        /// </summary>
        public event AsyncTaskCompletedEventHandler DownloadCompleted
        {
            add
            {
                AsyncTaskCompletedEventHandler oldHandler;
                AsyncTaskCompletedEventHandler newHandler;
                do
                {
                    oldHandler = downloadCompleted;
                    newHandler = (AsyncTaskCompletedEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<AsyncTaskCompletedEventHandler>(ref downloadCompleted, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                AsyncTaskCompletedEventHandler oldHandler;
                AsyncTaskCompletedEventHandler newHandler;
                do
                {
                    oldHandler = downloadCompleted;
                    newHandler = (AsyncTaskCompletedEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<AsyncTaskCompletedEventHandler>(ref downloadCompleted, newHandler, oldHandler) != oldHandler);
            }
        }

        private IProgressChangedEventHandler installProgressChanged;
        /// <summary>
        /// Same pattern, raised with the install task as sender.
        /// </summary>
        public event IProgressChangedEventHandler InstallProgressChanged
        {
            add
            {
                IProgressChangedEventHandler oldHandler;
                IProgressChangedEventHandler newHandler;
                do
                {
                    oldHandler = installProgressChanged;
                    newHandler = (IProgressChangedEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<IProgressChangedEventHandler>(ref installProgressChanged, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                IProgressChangedEventHandler oldHandler;
                IProgressChangedEventHandler newHandler;
                do
                {
                    oldHandler = installProgressChanged;
                    newHandler = (IProgressChangedEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<IProgressChangedEventHandler>(ref installProgressChanged, newHandler, oldHandler) != oldHandler);
            }
        }

        private AsyncTaskCompletedEventHandler installCompleted;
        /// <summary>
        /// Same pattern. It can fire only after a successful download, since the install task is
        /// created only then.
        /// </summary>
        public event AsyncTaskCompletedEventHandler InstallCompleted
        {
            add
            {
                AsyncTaskCompletedEventHandler oldHandler;
                AsyncTaskCompletedEventHandler newHandler;
                do
                {
                    oldHandler = installCompleted;
                    newHandler = (AsyncTaskCompletedEventHandler)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<AsyncTaskCompletedEventHandler>(ref installCompleted, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                AsyncTaskCompletedEventHandler oldHandler;
                AsyncTaskCompletedEventHandler newHandler;
                do
                {
                    oldHandler = installCompleted;
                    newHandler = (AsyncTaskCompletedEventHandler)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange<AsyncTaskCompletedEventHandler>(ref installCompleted, newHandler, oldHandler) != oldHandler);
            }
        }
    }
}
