/*
 * Waits on a group of tasks and completes by a chosen ParallelResult rule. Nothing here starts the
 * children; OnWork and outside callers go through WaitDone. In All mode it waits for every task
 * and succeeds only if each one succeeded; otherwise it takes the first task to finish and judges
 * it, optionally against a designated oneTask. The winning task is kept so Result can pass its
 * value through, and Dispose cancels every child.
 */
using System.Collections.Generic;
using System.Threading;

namespace Syromex.UpgradeWrap.Tasks
{
    public class ParallelAsyncTask : AsyncTask, IMultiAsyncTask
    {
        /// <summary>
        /// All waits for every task; OneSuccess and OneFailure both decide on the first task to
        /// finish and differ only in how oneTask is judged.
        /// </summary>
        public enum ParallelResult
        {
            All = 0,
            OneSuccess = 1,
            OneFailure = 2,
        }

        private List<IAsyncTask> tasks;
        private ParallelResult parallelResult;
        /// <summary>
        /// Optional reference task for the One modes; when null, the first finisher is judged only
        /// by its own success.
        /// </summary>
        private IAsyncTask oneTask;

        /// <summary>
        /// First task to finish in the One modes; Result returns its value when this task
        /// succeeded.
        /// </summary>
        private IAsyncTask resultTask;

        public ParallelAsyncTask(IAsyncTask[] tasks, ParallelResult parallelResult, IAsyncTask oneTask, 
            AsyncTaskCompletedEventHandler completed, object userState)
            : base(completed, userState)
        {
            // A null array gives an empty list, so later enumeration and Add need no null checks.
            if (tasks != null)
            {
                this.tasks = new List<IAsyncTask>(tasks);
            }
            else
            {
                this.tasks = new List<IAsyncTask>();
            }
            this.parallelResult = parallelResult;
            this.oneTask = oneTask;
        }

        protected override void Dispose(bool disposing)
        {
            foreach (IAsyncTask task in this.tasks)
            {
                task.Cancel();
            }

            this.tasks = null;

            base.Dispose(disposing);
        }

        public void Add(IAsyncTask task)
        {
            this.tasks.Add(task);
        }

        protected override bool OnWork(object workUserState)
        {
            // The work step only waits; it does not start any child.
            return this.WaitDone();
        }

        public override bool WaitDone(int millisecondsTimeout)
        {
            if (this.parallelResult == ParallelResult.All)
            {
                // A finite timeout that expires leaves this task uncompleted and returns
                // IsSuccessCompleted, so the caller can wait again.
                bool isComplete = WaitAll(this.tasks.ToArray(), millisecondsTimeout);
                if (isComplete)
                {
                    foreach (IAsyncTask item in this.tasks)
                    {
                        // Any child that did not complete successfully clears IsSuccess before
                        // DoComplete finishes this task.
                        if (!item.IsSuccessCompleted)
                        {
                            this.IsSuccess = false;
                        }
                    }

                    this.DoComplete();
                }
            }
            else
            {
                // A null result is handled below as no task having finished.
                IAsyncTask task = WaitAny(this.tasks.ToArray(), millisecondsTimeout);
                if (task != null)
                {
                    this.resultTask = task;
                    bool success = task.IsSuccessCompleted;

                    if (oneTask != null)
                    {
                        // Example with oneTask = A: in OneSuccess mode, A finishing first and
                        // successfully gives success, while B finishing first gives failure even
                        // if B succeeded; in OneFailure mode, A finishing first gives failure,
                        // while B succeeds if it succeeded.
                        if (this.parallelResult == ParallelResult.OneSuccess)
                        {
                            success &= (task == this.oneTask);
                        }
                        else
                        {
                            success &= !(task == this.oneTask);
                        }

                        // On failure the finisher's error details are copied, so callers see why
                        // the deciding task failed.
                        if (!success && task != null)
                        {
                            this.errorText = task.ErrorText;
                            this.errorCode = task.ErrorCode;
                            this.error = task.Error;
                        }
                    }
                    base.DoComplete(success);
                }
                else
                { //all task complete is false;
                    // Only an infinite wait completes the task as failed here; a timed wait that
                    // expires leaves it open for another wait.
                    if (millisecondsTimeout == Timeout.Infinite)
                    {
                        base.DoComplete(false);
                    }
                }
            }
            return this.IsSuccessCompleted;
        }

        public override object Result
        {
            get
            {
                // Falls back to the base result when no task finished or this task did not
                // succeed.
                if (this.resultTask != null && this.IsSuccessCompleted && this.resultTask != null)
                {
                    return this.resultTask.Result;
                }
                else
                {
                    return base.Result;
                }
            }
        }

        /// <summary>
        /// Returns the live list, so callers can add or remove children; IMultiAsyncTask.Tasks
        /// returns a copy instead.
        /// </summary>
        public IList<IAsyncTask> Tasks
        {
            get
            {
                return this.tasks;
            }
        }

        IAsyncTask[] IMultiAsyncTask.Tasks
        {
            get
            {
                return this.tasks.ToArray();
            }
        }
    }
}
