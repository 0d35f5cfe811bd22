/*
 * Creates a workspace presentation and registers it in the registry under the workspace's id. The
 * presentation can then be found by id, for example through the focused workspace id in a data
 * context. The registration is made with the same lifetime that is passed to the presentation, so
 * the registry entry and the presentation are tied to one lifetime.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  [ShellComponent]
  internal class WorkspacePresentationFactory : IWorkspacePresentationFactory
  {
    private readonly IPresentationContainerFactory myContainerFactory;
    private readonly IWorkspacePresentationsRegistry myPresentationsRegistry;

    public WorkspacePresentationFactory(
      [NotNull] IPresentationContainerFactory containersFactory,
      [NotNull] IWorkspacePresentationsRegistry presentationsRegistry)
    {
      myContainerFactory = containersFactory ?? throw new System.ArgumentNullException(nameof(containersFactory));
      myPresentationsRegistry = presentationsRegistry ?? throw new System.ArgumentNullException(nameof(presentationsRegistry));
    }

    public IWorkspacePresentation CreatePresentation(
      Lifetime lifetime,
      dotCover.Workspace.IWorkspace workspace,
      System.Collections.Generic.IEnumerable<object> contextComponents)
    {
      var presentation = new WorkspacePresentation(lifetime, workspace, myContainerFactory, contextComponents);

      // The id comes from the workspace's own components, so the workspace must provide a
      // WorkspaceId component.
      myPresentationsRegistry.RegisterWorkspacePresentation(lifetime, workspace.GetComponent<dotCover.Workspace.WorkspaceId>(), presentation);

      return presentation;
    }
  }
}
