/*
 * Scheduler contract: start a task, and be told when it completes.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public interface IAsyncTaskScheduler
    {
        bool StartSchedule(AsyncTask task);

        void OnTaskCompleted(AsyncTask task);
    }
}
