/*
 * Installs downloaded module packages and reports progress while doing so. OnWork first tries to
 * start the install-assist Windows service, then runs a timer that raises simulated progress by
 * one each second while it installs every module, holding the toolkit module back until last.
 * Install finds each module's package in packageDir, asks ClientSocket.RequestService to run it
 * and falls back to starting the package directly if that throws. It then waits for that process
 * to exit and raises InstallItemCompleted. The task succeeds only if at least one installer
 * process was obtained.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Syromex.SharpUpgrade;
using Syromex.UpgradeWrap.Helpers;
using System.Threading;

namespace Syromex.UpgradeWrap.Tasks
{
    /// <summary>
    /// 安装任务
    /// </summary>
    class InstallTask : AsyncTask
    {
        /// <summary>
        /// Handed unchanged to ClientSocket.RequestService for every module.
        /// </summary>
        string portPath;
        string packageDir;
        /// <summary>
        /// Keyed by module id; the values supply module_id and installArguments for each install.
        /// </summary>
        Dictionary<string, ModuleUpgradeInfo> m_id2UpgradeInfo;
        public InstallTask(string portPath, string packageDir, Dictionary<string, ModuleUpgradeInfo> id2UpgradeInfo)
        {
            this.portPath = portPath;
            this.packageDir = packageDir;
            this.m_id2UpgradeInfo = id2UpgradeInfo;
        }

        private void StartService()
        {
            try
            {
                using (ServiceController serControl = new ServiceController("Syromex InstallAssist"))
                {
                    if (serControl.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        // Only an administrator starts the service here; other users just get a
                        // tracked event and a trace line.
                        if (OSHelper.IsAdministrator())
                        {
                            serControl.Start();
                            // ServiceController.Start returns without waiting for the service to
                            // reach Running, so this pause gives it time before installs request
                            // it.
                            Sleep(3000);
                        }
                        else
                        {
                            UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ServiceCheck_Install", "0", null);
                            Trace.WriteLine("user not Is Administrator", "InstallTask.StartService");
                        }
                    }
                    else
                    {
                        // Any state other than Stopped is tracked as "1", while a stopped service
                        // seen by a non-administrator is tracked as "0".
                        UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ServiceCheck_Install", "1", null);
                    }
                }
            }
            catch (System.Exception)//出现该类异常：System.ServiceProcess.TimeoutException
            {
                Trace.WriteLine("Exception", "InstallTask.StartService");
            }
        }

        protected override bool OnWork(object workUserState)
        {
            bool result = false;
            OnProgress(0);
            StartService();
            bool bInstallOne = false;//是否安装升级模块

            System.Threading.TimerCallback init = new TimerCallback(SimulationProgress);
            cacheProgress = 0;
            System.Threading.Timer timer = new System.Threading.Timer(init, this, 1, 1000);
            var toolkit_updateinfo = default(ModuleUpgradeInfo);
            try
            {
                foreach (var item in m_id2UpgradeInfo)
                {
                    // The toolkit entry is kept aside and installed after all other modules;
                    // dictionary keys are unique, so there is at most one.
                    if (String.Compare(item.Key, "com.syromex.drfonewin.toolkit") == 0)
                    {
                        toolkit_updateinfo = item.Value;
                        continue;
                    }
                    Install(item.Value, ref bInstallOne);
                }
                if (toolkit_updateinfo != null)
                {
                    Install(toolkit_updateinfo, ref bInstallOne);
                }
                //最后更新toolkit
            }
            finally
            {
                using (ManualResetEvent timerDisposed = new ManualResetEvent(false))
                {
                    // Disposing with a wait handle and waiting on it ensures no SimulationProgress
                    // callback can still report progress after the 98 and 100 below.
                    timer.Dispose(timerDisposed);
                    timerDisposed.WaitOne();
                }
            }
            OnProgress(98);
            Sleep(200);
            if (bInstallOne)
            {
                result = true;
            }
            OnProgress(100);
            return result;
        }

        //安装
        private void Install(ModuleUpgradeInfo info, ref bool bInstallOne)
        {
            int dwProcessId = 0;
            // For example, packageDir "pkg" and module_id "x" give "pkg\x.exe".
            string sourcePath = Path.Combine(packageDir, info.module_id) + ".exe";
            if (File.Exists(sourcePath))
            {
                FileInfo fi = new FileInfo(sourcePath);
                // A missing or zero-length package is skipped without raising InstallItemCompleted
                // and without setting bInstallOne.
                if (fi.Length <= 0)
                {
                    Trace.WriteLine(info.module_id+" download size is <= 0","InstallTask.Package");
                    return;
                }
            }
            else
            {
                Trace.WriteLine(info.module_id+" File not Exists", "InstallTask.Package");
                return;
            }

            try
            {
                dwProcessId = ClientSocket.RequestService(sourcePath, info.installArguments, portPath);
            }
            catch (Exception ex)//如果出现异常（如Timeout），说明后台没有支持服务。
            {
                Trace.WriteLine("Service install error:" + ex.ToString() + ",it will run package ", "InstallTask.RequestService");
                //给出非管理员方式启动安装包的提示
                if (!OSHelper.IsAdministrator())
                {
                    // Copying the event to a local before the null check means a handler removed
                    // on another thread cannot cause a null call.
                    AsyncTaskCompletedEventHandler cancelTop = InstallCancelTop;
                    if (cancelTop != null)
                    {
                        cancelTop(this, new CAsyncTaskCompletedEventArgs(this, userState, true, status, errorCode, errorText, error));
                    }
                }
                ProcessStartInfo runInfo = new ProcessStartInfo(sourcePath);
                runInfo.CreateNoWindow = true;
                runInfo.WindowStyle = ProcessWindowStyle.Normal;
                if (OSHelper.IsAdministrator())
                {
                    // A non-administrator gets the package started with no arguments.
                    runInfo.Arguments = info.installArguments;
                }
                Process p = Process.Start(runInfo);
                OSHelper.SetForegroundWindow(p.MainWindowHandle);//安装进程置前
                dwProcessId = p.Id;
                // This only releases the Process handle; the installer keeps running, and its id
                // is kept so it can be polled below.
                p.Dispose();
            }

            //调用后台安装
            if (dwProcessId > 0)
            {
                int waitCount = 8;
                try
                {
                    // GetProcessById throws once the process has exited, so the empty catch below
                    // is the normal way out of this 100 ms polling loop.
                    while (Process.GetProcessById(dwProcessId) != null)
                    {
                        waitCount--;
                        Sleep(100);
                    }
                }
                catch (Exception)
                {
                }
                AsyncTaskCompletedEventHandler itemCompleted = InstallItemCompleted;
                if (itemCompleted != null)
                {
                    itemCompleted(this, new CAsyncTaskCompletedEventArgs(this, info, true, status, errorCode, errorText, error));
                }

                // Set only when an installer process id was obtained, which decides OnWork's
                // result.
                bInstallOne = true;
            }
            else
            {
                Trace.WriteLine(" dwProcessId <= 0", "InstallTask.PerformInstall");
            }

        }
        int cacheProgress;
        private void SimulationProgress(object obj)
        {
            cacheProgress++;
            // Stops at 97, so the simulated value never reaches the 98 that OnWork reports once
            // all installs finish.
            if (cacheProgress < 98)//滞后于安装进度
            {
                OnProgress(cacheProgress);
            }
        }

        /// <summary>
        /// 安装单个模块安装完成事件
        /// </summary>
        public event AsyncTaskCompletedEventHandler InstallItemCompleted;
        /// <summary>
        /// 启动前弹框提示用户时间
        /// </summary>
        public event AsyncTaskCompletedEventHandler InstallCancelTop;

    }
}
