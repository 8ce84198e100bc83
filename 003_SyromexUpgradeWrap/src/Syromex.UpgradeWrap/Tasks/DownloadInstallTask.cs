/*
 * Prepares a download-and-install by fetching one module's upgrade record before the inherited
 * work runs. OnPreWork runs a WASNewUpgradeTask through ExecuteTask and stores the first returned
 * record in the inherited upgradeInfo field, so later steps depend on this call having succeeded.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.ServiceProcess;
using CurlSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    /// <summary>
    /// 下载安装任务
    /// </summary>
    class DownloadInstallTask : AppUpgradeTask
    {
        private string language;
        private string sku;
        private string moduleId;
        private int requestTimeOutSec;

        /// <summary>
        /// The fields assigned here but not declared in this class are inherited; no request is
        /// made until OnPreWork.
        /// </summary>
        public DownloadInstallTask(string app_id, string language, string sku,
            string moduleId, string installArguments, string portPath, int requestTimeOutSec, int downloadTimeOutSec, bool bDebug)
        {
            this.app_id = app_id;
            this.language = language;
            this.sku = sku;
            this.moduleId = moduleId;
            
            this.installArguments = installArguments;
            this.portPath = portPath;

            this.requestTimeOutSec = requestTimeOutSec;
            this.downloadTimeOutSec = downloadTimeOutSec;
            this.bDebug = bDebug;
        }

        /// <summary>
        /// 开始前准备:请求upgrade info
        /// </summary>
        /// <returns></returns>
        protected override bool OnPreWork()
        {
            Dictionary<string,string> moduleId2Ver = new Dictionary<string,string>();
            moduleId2Ver[moduleId] = "0.0.0"; //无条件升级
            // Because isSaveResponse is false, the response's modules list is deserialized into
            // UpgradeInfos instead of being written to a file; requestTimeOutSec becomes the curl
            // timeout.
            WASNewUpgradeTask upgradeTask = new WASNewUpgradeTask(app_id,language,sku,moduleId2Ver, requestTimeOutSec, false);

            bool result =  ExecuteTask(upgradeTask);
            if (result)
            {
                List<ModuleUpgradeInfo> upgradeInfos = upgradeTask.UpgradeInfos;
                // An empty or missing list counts as failure, although no trace line is written
                // for it.
                if (upgradeInfos != null && upgradeInfos.Count > 0)
                    upgradeInfo = upgradeInfos[0];
                else
                    result = false;
            }
            else
            {
                Trace.WriteLine("get download info fail.", "DownloadInstallTask.OnPreWork");
            }

            return result;
        }
    }
}
