using Syromex.UpgradeWrap.Helpers;
using Syromex.UpgradeWrap.Tasks;

namespace Syromex.UpgradeWrap
{
    /// <summary>
    /// 下载安装、或升级操作接口
    /// </summary>
    public interface IDownloadInstallTask : IAsyncTask
    {
        /// <summary>
        /// 下载进度变化事件
        /// </summary>
        event IProgressChangedEventHandler DownloadProgressChanged;
        /// <summary>
        /// 下载完成事件
        /// </summary>
        event AsyncTaskCompletedEventHandler DownloadCompleted;
        /// <summary>
        /// 安装进度变化事件
        /// </summary>
        event IProgressChangedEventHandler InstallProgressChanged;
        /// <summary>
        /// 安装完成事件
        /// </summary>
        event AsyncTaskCompletedEventHandler InstallCompleted;
    }
}
