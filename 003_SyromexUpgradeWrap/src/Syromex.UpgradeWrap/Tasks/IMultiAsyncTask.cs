/*
 * Exposes a group of tasks as an array.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public interface IMultiAsyncTask
    {
        IAsyncTask[] Tasks { get; }
    }
}
