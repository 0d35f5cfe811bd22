/*
 * Maps workspace ids to their presentations; each registration is tied to a lifetime, and a lookup
 * by id may find nothing.
 */
using JetBrains.dotCover.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface
{
  public interface IWorkspacePresentationsRegistry
  {
    void RegisterWorkspacePresentation(Lifetime lifetime, WorkspaceId workspaceId, IWorkspacePresentation workspacePresentation);
    IWorkspacePresentation TryGetWorkspacePresentation(WorkspaceId workspaceId);
  }
}
