/*
 * Lifecycle stages of an asynchronous task, from None through End.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public enum AsyncTaskState
    {
        None,
        Waiting,
        Working,
        Completed,
        End
    }
}
