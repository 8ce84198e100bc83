using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CurlSharp;
using Syromex.UpgradeWrap.Helpers;

namespace Syromex.UpgradeWrap.Tasks
{
    /// <summary>
    /// 下载任务: downloads each module's package into DownloadDir as module_id.exe
    /// </summary>
    class DownloadTask : AsyncTask
    {
        private string appId;
        private string moduleId;
        private Dictionary<string, ModuleUpgradeInfo> id2UpgradeInfo;
        private int downloadTimeOutSec;
        private bool bDebug;

        private Stream stream;
        private long totalSize;
        private long downloadedSize;

        public DownloadTask(string appId, string moduleId, Dictionary<string, ModuleUpgradeInfo> id2UpgradeInfo,
            int downloadTimeOutSec, bool bDebug, AsyncTaskCompletedEventHandler completed, object userState)
            : base(completed, userState)
        {
            this.appId = appId;
            this.moduleId = moduleId;
            this.id2UpgradeInfo = id2UpgradeInfo;
            this.downloadTimeOutSec = downloadTimeOutSec;
            this.bDebug = bDebug;
        }

        public string DownloadDir
        {
            get { return Const.rootFolder; }
        }

        protected override bool OnWork(object workUserState)
        {
            this.totalSize = 0;
            this.downloadedSize = 0;
            foreach (ModuleUpgradeInfo info in this.id2UpgradeInfo.Values)
            {
                this.totalSize += info.file_size;
            }

            foreach (ModuleUpgradeInfo info in this.id2UpgradeInfo.Values)
            {
                if (!this.Download(info))
                {
                    return false;
                }
            }

            return true;
        }

        private bool Download(ModuleUpgradeInfo info)
        {
            string path = Path.Combine(this.DownloadDir, info.module_id + ".exe");
            if (this.bDebug)
            {
                Trace.WriteLine(this.appId + "/" + this.moduleId + ": " + info.download_site + " -> " + path, "DownloadTask.Download");
            }

            CurlCode code;
            using (this.stream = File.Create(path))
            {
                using (CurlEasy curl = new CurlEasy())
                {
                    curl.Timeout = this.downloadTimeOutSec;
                    curl.FollowLocation = true;
                    curl.Url = info.download_site;
                    curl.WriteFunction = this.OnWriteData;
                    code = curl.Perform();
                }
            }

            if (code != CurlCode.Ok)
            {
                this.ErrorCode = (int)code;
                this.ErrorText = code.ToString();
                Trace.WriteLine(info.module_id + " download error " + this.ErrorText, "DownloadTask.Download");
                return false;
            }

            string md5 = HashHelper.ComputeFileMD5(path);
            if (!string.Equals(md5, info.file_md5, StringComparison.OrdinalIgnoreCase))
            {
                this.ErrorText = info.module_id + " md5 " + md5 + " differs from " + info.file_md5;
                Trace.WriteLine(this.ErrorText, "DownloadTask.Download");
                return false;
            }

            return true;
        }

        private int OnWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
            if (this.IsCancelled)
            {
                return 0;
            }

            int count = size * nmemb;
            this.stream.Write(buf, 0, count);
            this.downloadedSize += count;
            if (this.totalSize > 0)
            {
                this.OnProgress((int)(this.downloadedSize * 100 / this.totalSize));
            }

            return count;
        }
    }
}
