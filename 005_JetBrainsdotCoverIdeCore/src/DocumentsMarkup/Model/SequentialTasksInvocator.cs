/*
 * Runs an async action once per BeginInvoke call, chaining each run after the previous one so that
 * runs never overlap and keep call order.
 */
using System;
using System.Threading.Tasks;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model
{
    internal class SequentialTasksInvocator
    {
        private readonly Func<Task> myAsyncAction;
        private readonly TaskScheduler myTaskScheduler;
        private Task myCurrentTask;

        public SequentialTasksInvocator(TaskScheduler taskScheduler, Func<Task> asyncAction)
        {
            myAsyncAction = asyncAction;
            myTaskScheduler = taskScheduler;
            // A completed starting task lets the first call run at once.
            myCurrentTask = Task.CompletedTask;
        }
        
        public void BeginInvoke()
        {
            lock (this)
            {
                // Unwrap makes the chain wait for the action's returned task to finish, and the
                // lock stops concurrent callers from chaining onto the same predecessor.
                myCurrentTask = myCurrentTask.ContinueWith(_ => myAsyncAction(), myTaskScheduler).Unwrap();
            }
        }
    }
}
