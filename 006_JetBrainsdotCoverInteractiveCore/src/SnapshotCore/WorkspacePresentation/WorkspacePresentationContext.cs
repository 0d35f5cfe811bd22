/*
 * Typed context that carries the components passed to a workspace presentation and is shared by
 * its workspace and snapshot containers.
 */
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.Shared.TypedContext;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation
{
  public class WorkspacePresentationContext : TypedContext, IWorkspacePresentationContext
  {
  }
}
