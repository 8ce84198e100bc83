/*
 * How a task finished; Unknown is the default zero value.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public enum TaskCompletedStatus
    {
        Unknown,
        Success,
        Failed,
        Timeout,
        Cancelled
    }
}
