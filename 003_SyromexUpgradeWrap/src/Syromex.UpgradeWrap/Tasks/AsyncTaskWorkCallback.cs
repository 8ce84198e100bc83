/*
 * Work callback that receives the running task and the user state, and returns a bool.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    public delegate bool AsyncTaskWorkCallback(AsyncTask sender, object userState);
}
