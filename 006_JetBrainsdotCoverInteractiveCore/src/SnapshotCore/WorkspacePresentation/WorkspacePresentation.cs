/*
 * Holds the component containers that present one workspace: a workspace-level container created
 * once, and a snapshot-level container rebuilt on each change of the workspace's snapshot
 * container. The constructor builds a context from the given components and a provider that
 * mirrors the current snapshot presentation container. It injects both into the workspace
 * container, then subscribes to snapshot container changes. On each change, the previous snapshot
 * lifetime is terminated, and either a new container is created with the workspace context
 * injected or the property is cleared. Component lookup tries the snapshot container first and
 * falls back to the workspace container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Collections;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  internal class WorkspacePresentation : IWorkspacePresentation
  {
    private readonly Lifetime myLifetime;
    private readonly IPresentationContainerFactory myPresentationContainersFactory;
    private readonly ILightContainer myWorkspaceContainer;
    private readonly Property<ILightContainer> mySnapshotPresentationContainer;
    /// <summary>
    /// Lifetime of the current snapshot presentation container. It is nested in myLifetime and
    /// replaced on every snapshot change.
    /// </summary>
    private LifetimeDefinition mySnapshotPresentationContainerLifetimeDef;

    public WorkspacePresentation(
      Lifetime lifetime,
      JetBrains.dotCover.Workspace.IWorkspace workspace,
      IPresentationContainerFactory presentationContainerFactory,
      IEnumerable<object> contextComponents)
    {
      myLifetime = lifetime;
      myPresentationContainersFactory = presentationContainerFactory ?? throw new ArgumentNullException(nameof(presentationContainerFactory));

      // Set up snapshot presentation provider
      mySnapshotPresentationContainer = new Property<ILightContainer>(lifetime, $"{nameof(WorkspacePresentation)}.SnapshotContainer");

      var snapshotPresentationProvider = new SnapshotPresentationProvider(lifetime);
      // FlowInto copies each new value into the provider's property, so components that receive
      // the provider see the current snapshot container.
      mySnapshotPresentationContainer.FlowInto(lifetime, snapshotPresentationProvider.SnapshotPresentationContainer);

      // Add context provider
      var context = new WorkspacePresentationContext();
      foreach (var ctx in contextComponents)
        context.AddValue(ctx);
      
      // Add context provider and snapshot presentation provider to workspace context
      var injectableComponents = new List<object>{context, snapshotPresentationProvider};

      // Create workspace presentation container
      myWorkspaceContainer = presentationContainerFactory.CreateWorkspacePresentationContainer(
        lifetime,
        workspace.WorkspaceContainer,
        injectableComponents,
        NullProgressIndicator.Create());

      // Track snapshot container changes
      workspace.SnapshotContainer.Change.Advise_HasNew(lifetime, args => UpdateSnapshotPresentationContainer(args.New));
    }

    public T GetComponent<T>() where T : class
    {
      var comp = TryGetComponent<T>();
      if (comp == null)
        throw new ApplicationException($"Component '{typeof(T).Name}' not found");

      return comp;
    }

    public T TryGetComponent<T>() where T : class
    {
      // Snapshot components shadow workspace ones: if both containers provide T, the snapshot
      // container's instance is returned. With no snapshot container, the lookup goes straight to
      // the workspace container.
      var comp = mySnapshotPresentationContainer.Value?.TryGetComponent<T>();
      return comp ?? myWorkspaceContainer.TryGetComponent<T>();
    }

    private void UpdateSnapshotPresentationContainer(ILightContainer snapshotContainer)
    {
      // Dispose presenters from previous snapshot container if it exists
      mySnapshotPresentationContainerLifetimeDef?.Terminate();
      // The old definition is terminated first, so the old container ends before a new one is
      // built. A new definition is created even for a null snapshot, so the next change always has
      // one to terminate.
      mySnapshotPresentationContainerLifetimeDef = Lifetime.Define(myLifetime);

      // Create presentation container for new snapshot container
      if (snapshotContainer == null)
      {
        mySnapshotPresentationContainer.Value = null;
        return;
      }

      // Injecting the workspace context gives snapshot components the same context values that the
      // workspace container holds.
      mySnapshotPresentationContainer.Value = myPresentationContainersFactory.CreateSnapshotPresentationContainer(
        mySnapshotPresentationContainerLifetimeDef.Lifetime,
        snapshotContainer,
        new[]
        {
          myWorkspaceContainer.GetComponent<IWorkspacePresentationContext>()
        },
        NullProgressIndicator.Create());
    }

    /// <summary>
    /// Exposes the snapshot presentation container to components of the workspace container. Its
    /// value is set only through the FlowInto in the constructor.
    /// </summary>
    private class SnapshotPresentationProvider : ISnapshotPresentationProvider
    {
      public SnapshotPresentationProvider(Lifetime lifetime)
      {
        SnapshotPresentationContainer = new Property<ILightContainer>(lifetime, $"{nameof(SnapshotPresentationProvider)}.{nameof(SnapshotPresentationContainer)}");
      }

      public IProperty<ILightContainer> SnapshotPresentationContainer { get; }
    }
  }
}
