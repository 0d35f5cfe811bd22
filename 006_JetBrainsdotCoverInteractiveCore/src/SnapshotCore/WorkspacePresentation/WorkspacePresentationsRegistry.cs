/*
 * Maps workspace ids to their presentations so that the focused workspace's presentation can be
 * looked up. Registration uses a lifetime-aware Add that ties each entry to the lifetime it is
 * given. Lookup of an unknown id returns null instead of throwing.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Collections;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  [ShellComponent]
  internal class WorkspacePresentationsRegistry : IWorkspacePresentationsRegistry
  {
    private readonly IDictionary<dotCover.Workspace.WorkspaceId, IWorkspacePresentation> myPresentations;

    public WorkspacePresentationsRegistry()
    {
      myPresentations = new Dictionary<dotCover.Workspace.WorkspaceId, IWorkspacePresentation>();
    }

    public void RegisterWorkspacePresentation(
      Lifetime lifetime,
      dotCover.Workspace.WorkspaceId workspaceId,
      IWorkspacePresentation workspacePresentation)
    {
      myPresentations.Add(lifetime, workspaceId, workspacePresentation);
    }

    public IWorkspacePresentation TryGetWorkspacePresentation(
      dotCover.Workspace.WorkspaceId workspaceId)
    {
      // GetValueSafe falls back to the supplied null when the id has no entry.
      return myPresentations.GetValueSafe(workspaceId, null);
    }
  }
}
