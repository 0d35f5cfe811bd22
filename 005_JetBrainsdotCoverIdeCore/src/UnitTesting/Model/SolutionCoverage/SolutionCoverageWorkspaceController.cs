/*
 * Binds one solution coverage workspace asynchronously, publishes it as the active workspace and
 * through BoundToWorkspace, and closes it on request. Binding and closing start as main-guarded
 * tasks on the component lifetime. Workspace creation runs on the thread pool, and its
 * continuation resumes on the captured synchronization context to update state. The workspace
 * fields are cleared whenever the workspace lifetime terminates. A close request that arrives
 * during binding terminates the binding lifetime, so the continuation discards the created
 * workspace and cancels.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Ide.Core.Workspaces.Model;
using JetBrains.dotCover.Ide.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class SolutionCoverageWorkspaceController : FeatureSpecificActiveWorkspaceTrackerBase, ISolutionCoverageWorkspaceController
  {
    /// <summary>
    /// Component lifetime; it is the parent of the binding lifetime and scopes the main-guarded
    /// tasks.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly ISolutionCoverageNotificationsSink myNotificationsSink;
    private readonly IThreading myThreading;
    [CanBeNull]
    private IWorkspace myWorkspace;
    [CanBeNull]
    private LifetimeDefinition myWorkspaceLifetimeDefinition;
    
    [CanBeNull]
    private Task myWorkspaceBindingTask;
    
    [CanBeNull]
    private LifetimeDefinition myWorkspaceBindingLifetimeDefinition;

    public SolutionCoverageWorkspaceController(Lifetime lifetime, 
      ISolutionCoverageNotificationsSink notificationsSink, 
      IActiveWorkspaceTracker activeWorkspaceTracker,
      IThreading threading)
      : base(lifetime, activeWorkspaceTracker)
    {
      myLifetime = lifetime;
      myNotificationsSink = notificationsSink;
      myThreading = threading;
      BoundToWorkspace = new JetBrains.DataFlow.Signal<IWorkspace>(lifetime, "SolutionCoverageWorkspaceController.BoundToWorkspace");
      // On component shutdown, terminating the bound workspace's lifetime also runs the handler
      // that clears the fields.
      lifetime.OnTermination(() =>
      {
        myThreading.Dispatcher.AssertAccess();
        if (myWorkspace != null)
        {
          myWorkspaceLifetimeDefinition.Terminate();
        }
      });
    }

    [ThreadSafe]
    public Task BindToWorkspaceAsync(IWorkspaceFactory workspaceFactory)
    {
      return myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
      {
        // Created before the background work starts, so a close request arriving in the meantime
        // has something to terminate.
        myWorkspaceBindingLifetimeDefinition = myLifetime.CreateNested();

        // A false return from the factory becomes an exception, which the continuation rethrows
        // and the final continuation reports.
        var creationTask = Task.Run(() =>
        {
          if (!workspaceFactory.CreateWorkspace(new ISolutionCoverageNotificationsSink[] { myNotificationsSink }, out var storageLifetimeDefinition, out var workspace))
          {
            throw new ApplicationException("Failed to create external storage for coverage results");
          }
          return new WorkspaceBindingResult(workspace, storageLifetimeDefinition);
        });

        // Uses the synchronization context of the main-guarded task, so the shared fields are
        // updated on the main thread.
        myWorkspaceBindingTask = creationTask.ContinueWith(coreTask =>
          {
          // back on the main thread
            myWorkspaceBindingTask = null;

            var bindingLifetime = myWorkspaceBindingLifetimeDefinition.Lifetime;
            if (bindingLifetime.IsNotAlive)
            {
              // Binding was cancelled while workspace was being created
              if (coreTask.Status == TaskStatus.RanToCompletion)
              {
                // A workspace created despite cancellation is terminated here so its storage does
                // not stay alive.
                coreTask.Result.WorkspaceLifetimeDefinition.Terminate();
              }
              myWorkspaceBindingLifetimeDefinition = null;
              throw new OperationCanceledException();
            }

            myWorkspaceBindingLifetimeDefinition.Terminate();
            myWorkspaceBindingLifetimeDefinition = null;

            if (coreTask.Exception != null)
            {
              // Rethrowing faults this continuation, and the next continuation unwraps the error
              // with GetBaseException.
              throw coreTask.Exception;
            }

            var workspaceLifetime = coreTask.Result.WorkspaceLifetimeDefinition.Lifetime;
            if (workspaceLifetime.IsNotAlive)
            {
              // Workspace terminated while the task was running
              throw new OperationCanceledException();
            }

            myWorkspace = coreTask.Result.Workspace;
            myWorkspaceLifetimeDefinition = coreTask.Result.WorkspaceLifetimeDefinition;

            // Ties field cleanup to the workspace lifetime, so both closing and component shutdown
            // reset state just by terminating it.
            myWorkspaceLifetimeDefinition.Lifetime.OnTermination(() =>
            {
              myWorkspace = null;
              myWorkspaceLifetimeDefinition = null;
            });
            // The active value is scoped to the workspace's own lifetime.
            ActiveWorkspace.SetValue(myWorkspace.Lifetime, myWorkspace);
            BoundToWorkspace.Fire(myWorkspace);
          }, TaskScheduler.FromCurrentSynchronizationContext()).ContinueWith(
          t =>
          {
            // Cancellations end silently; other failures, such as the factory failing, reach the
            // sink as an error message.
            if (t.Exception != null)
            {
              var ex = t.Exception.GetBaseException();

              // only show the exception in notifications if it's not a cancellation
              if (!(ex is OperationCanceledException))
              {
                myNotificationsSink.AddErrorNotification(ex.Message);
              }
            }
          });
      });
    }

    public ISignal<IWorkspace> BoundToWorkspace { get; }

    [ThreadSafe]
    public bool TryExecuteWithWorkspace(Action<IWorkspace> action)
    {
      // Reads the field once, so a concurrent reset cannot change the workspace between the checks
      // and the call.
      var workspace = myWorkspace;
      if (workspace == null)
      {
        return false;
      }

      if (workspace.HasCommunicationIssues())
      {
        return false;
      }

      // Yields false without running the action if the workspace lifetime has already terminated.
      return workspace.Lifetime.TryExecute(() => { action(workspace); }).Succeed;
    }

    [ThreadSafe]
    public Task CloseWorkspaceAsync()
    {
      return myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () => 
      {
    
         // With nothing bound and no bind in progress, closing does nothing.
         if (myWorkspace == null)
         {
         // Cancel task that is being bound currently (if any).
          if (myWorkspaceBindingTask == null)
          {
            return;
          }
          
          // This makes the binding continuation throw OperationCanceledException and release any
          // workspace created meanwhile.
          myWorkspaceBindingLifetimeDefinition?.Terminate();

          // The binding task will cancel itself after it completes (and the exception will be reported to the client).
          myWorkspaceBindingTask.AttachedToParent();
         }
          else
          {
            // The OnTermination handler registered during binding clears the fields.
            myWorkspaceLifetimeDefinition.Terminate();
          }
       });
    }

    public override int Priority => 1000;

    /// <summary>
    /// Carries the new workspace and its storage lifetime definition from the background task to
    /// the main-thread continuation.
    /// </summary>
    private class WorkspaceBindingResult
    {
      public WorkspaceBindingResult(IWorkspace workspace, LifetimeDefinition workspaceLifetimeDefinition)
      {
        Workspace = workspace;
        WorkspaceLifetimeDefinition = workspaceLifetimeDefinition;
      }

      public IWorkspace Workspace { get; }
      public LifetimeDefinition WorkspaceLifetimeDefinition { get; }
    }
  }
}
