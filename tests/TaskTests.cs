using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Syromex.UpgradeWrap;
using Syromex.UpgradeWrap.Helpers;
using Syromex.UpgradeWrap.Tasks;
using Xunit;

namespace Syromex.Tests
{
    public class TaskTests
    {
        /// <summary>
        /// Runs the given body as the work: true ends the task Success, false ends it Failed.
        /// Report exposes the protected OnProgress.
        /// </summary>
        private class WorkTask : AsyncTask
        {
            public Func<WorkTask, bool> Body;

            public WorkTask(Func<WorkTask, bool> body, AsyncTaskCompletedEventHandler completed = null)
                : base(completed, null)
            {
                this.Body = body;
            }

            protected override bool OnWork(object workUserState)
            {
                return this.Body(this);
            }

            public void Report(int percent)
            {
                this.OnProgress(percent);
            }
        }

        [Fact]
        public void StartedTaskReportsProgressAndCompletes()
        {
            var percents = new List<int>();
            var states = new List<AsyncTaskState>();
            AsyncTaskCompletedEventArgs completed = null;
            var task = new WorkTask(t => { t.Report(50); t.Report(100); return true; }, (s, e) => completed = e);
            task.ProgressChanged += (s, e) => percents.Add(e.ProgressPercentage);
            task.StateChanged += (s, e) => states.Add(((IAsyncTask)s).State);

            task.Start();

            Assert.True(task.WaitDone(10000));
            Assert.Equal(new[] { 50, 100 }, percents);
            Assert.Equal(new[] { AsyncTaskState.Waiting, AsyncTaskState.Working, AsyncTaskState.Completed }, states.ToArray());
            Assert.Equal(TaskCompletedStatus.Success, completed.Status);
            Assert.Same(task, completed.Task);
        }

        [Fact]
        public void FailingOrThrowingWorkCompletesTheTaskFailed()
        {
            var failing = new WorkTask(t => false);
            failing.Start();
            // WaitDone answers false for a task that ended Failed, so IsCompleted is what tells a
            // finished task from a timeout.
            Assert.False(failing.WaitDone(10000));
            Assert.True(failing.IsCompleted);
            Assert.Equal(TaskCompletedStatus.Failed, failing.CompletedStatus);

            var error = new IOException("disk gone");
            var throwing = new WorkTask(t => { throw error; });
            throwing.Start();
            Assert.False(throwing.WaitDone(10000));
            Assert.Same(error, throwing.Error);
            Assert.Equal("disk gone", throwing.GetCompletedEventArgs().ErrorText);
        }

        [Fact]
        public void CancelEndsARunningAndANotStartedTask()
        {
            var working = new ManualResetEvent(false);
            var running = new WorkTask(t => { working.Set(); while (!t.IsCancelled) Thread.Sleep(10); return true; });
            running.Start();
            // Waits until the body runs so Cancel meets a working task, not a waiting one.
            Assert.True(working.WaitOne(10000));
            running.Cancel();
            Assert.True(running.AsyncWaitHandle.WaitOne(10000));
            Assert.False(running.IsSuccessCompleted);
            // The body returns true once it sees IsCancelled, yet the task must end Cancelled, not
            // Success.
            Assert.Equal(TaskCompletedStatus.Cancelled, running.CompletedStatus);

            var completed = new ManualResetEvent(false);
            var notStarted = new WorkTask(t => true, (s, e) => completed.Set());
            // Cancel on a never-started task still completes it and runs the completed handler.
            notStarted.Cancel();
            Assert.True(completed.WaitOne(10000));
            Assert.Equal(TaskCompletedStatus.Cancelled, notStarted.GetCompletedEventArgs().Status);
        }

        [Fact]
        public void MultiAsyncTaskRunsItsTasksInOrderAndCarriesAFailureUp()
        {
            var order = new List<int>();
            var items = new List<IAsyncTask>();
            // The handler in the second place must run once per added task, three times in all.
            var multi = new MultiAsyncTask(null, (s, e) => items.Add(e.Task), null);
            for (int i = 1; i <= 3; i++)
            {
                int n = i;
                multi.Add(new WorkTask(t =>
                {
                    order.Add(n);
                    if (n == 2)
                    {
                        t.ErrorText = "second failed";
                        return false;
                    }
                    return true;
                }));
            }

            multi.Start();

            Assert.False(multi.WaitDone(10000));
            // A failed task does not stop the rest: all three run in order and the failure's
            // ErrorText reaches the multi task.
            Assert.Equal(new[] { 1, 2, 3 }, order);
            Assert.Equal(3, items.Count);
            Assert.Equal(TaskCompletedStatus.Failed, multi.CompletedStatus);
            Assert.Equal("second failed", multi.ErrorText);

            var notStarting = new WorkTask(t => true);
            // A StateChanged handler that throws must fail the multi task with the exception's
            // message as ErrorText.
            notStarting.StateChanged += (s, e) => { throw new InvalidOperationException("cannot start"); };
            var throwing = new MultiAsyncTask(null, null);
            throwing.Add(notStarting);
            throwing.Start();
            Assert.False(throwing.WaitDone(10000));
            Assert.Equal("cannot start", throwing.ErrorText);
        }

        [Fact]
        public void ParallelAsyncTaskWaitsForAllOrForOneSuccess()
        {
            var ok = new WorkTask(t => true);
            var failed = new WorkTask(t => { Thread.Sleep(100); return false; });
            var all = new ParallelAsyncTask(new IAsyncTask[] { ok, failed }, ParallelAsyncTask.ParallelResult.All, null, null, null);
            ok.Start();
            failed.Start();
            all.Start();
            Assert.False(all.WaitDone(10000));
            Assert.True(all.IsCompleted);
            // All waits for every member, so the failure landing 100 ms later is done too and
            // makes WaitDone false.
            Assert.True(failed.IsCompleted);

            var fast = new DummyAsyncTask(true, "fast", null);
            var slow = new WorkTask(t => { Thread.Sleep(300); return false; });
            var one = new ParallelAsyncTask(new IAsyncTask[] { slow, fast }, ParallelAsyncTask.ParallelResult.OneSuccess, fast, null, null);
            slow.Start();
            one.Start();
            // The already-completed fast task satisfies OneSuccess before slow fails at 300 ms,
            // and "fast" becomes the Result.
            Assert.True(one.WaitDone(10000));
            Assert.Equal("fast", one.Result);
        }

        [Fact]
        public void DummyAsyncTaskCompletesWithTheOutcomeItHolds()
        {
            AsyncTaskCompletedEventArgs completed = null;
            var failed = new DummyAsyncTask(false, "no", (s, e) => completed = e, "state");
            // A DummyAsyncTask is complete from construction, with no Start: the handler has
            // already run with its user state.
            Assert.False(failed.WaitDone(10000));
            Assert.Equal(TaskCompletedStatus.Failed, completed.Status);
            Assert.Equal("state", completed.UserState);

            var called = new ManualResetEvent(false);
            IAsyncResult callbackResult = null;
            var succeeded = new DummyAsyncTask(true, r => { callbackResult = r; called.Set(); }, null);
            Assert.Equal(true, succeeded.Result);
            Assert.True(called.WaitOne(10000));
            Assert.Same(succeeded, callbackResult);
            Assert.True(succeeded.IsSuccessCompleted);
        }

        [Fact]
        public void SchedulerRunsNoMoreThanMaxParallelTaskCountAtOnce()
        {
            // Added tasks start without a Start call; with a limit of two, six 50 ms bodies need
            // at least three rounds.
            var scheduler = new AsyncTaskParallelScheduler(2);
            int running = 0;
            int most = 0;
            var tasks = new List<IAsyncTask>();
            for (int i = 0; i < 6; i++)
            {
                var task = new WorkTask(t =>
                {
                    int now = Interlocked.Increment(ref running);
                    // Reading most and storing the larger value is not atomic, so it is locked;
                    // the counter itself uses Interlocked.
                    lock (tasks)
                    {
                        most = Math.Max(most, now);
                    }
                    Thread.Sleep(50);
                    Interlocked.Decrement(ref running);
                    return true;
                });
                tasks.Add(task);
                scheduler.Add(task);
            }
            Assert.Null(scheduler.Find<DummyAsyncTask>(d => d.IsSuccess));

            Assert.True(AsyncTask.WaitAll(tasks.ToArray(), 10000));
            Assert.All(tasks, t => Assert.True(t.IsSuccessCompleted));
            Assert.InRange(most, 1, 2);
        }

        [Fact]
        public void CopyToAsyncCopiesAFileWithProgressTo100()
        {
            string source = Path.GetTempFileName();
            // The GUID folder does not exist yet, so the copy has to create it.
            string destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/copy.bin");
            byte[] data = new byte[300000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(source, data);

            int last = 0;
            AsyncTask task;
            using (Stream stream = File.OpenRead(source))
            {
                // 300000 bytes make 73 full 4096-byte chunks and one of 992 bytes.
                task = stream.CopyToAsync(destination, 4096);
                task.ProgressChanged += (s, e) => last = e.ProgressPercentage;
                task.Start();
                Assert.True(task.WaitDone(10000));
            }

            Assert.Equal(100, last);
            Assert.Equal(data, File.ReadAllBytes(destination));
        }

        [Fact]
        public void UpgradeInterfaceCallBeforeOnInitializeThrows()
        {
            // UpgradeInterface is process-wide: the check runs in a domain where OnInitialize never ran
            AppDomain domain = AppDomain.CreateDomain("before-initialize", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(QueryBeforeInitialize);
                // Only the type name comes back through domain data, as a string.
                Assert.Equal(typeof(NullReferenceException).FullName, domain.GetData("thrown"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void QueryBeforeInitialize()
        {
            try
            {
                UpgradeInterface.OnQueryUpgrade(new Dictionary<string, string>());
            }
            catch (Exception ex)
            {
                AppDomain.CurrentDomain.SetData("thrown", ex.GetType().FullName);
            }
        }
    }
}
