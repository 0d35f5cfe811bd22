/*
 * Creates a presentation for a workspace, bounded by a lifetime and seeded with extra context
 * component objects.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Workspace;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface
{
  public interface IWorkspacePresentationFactory
  {
    IWorkspacePresentation CreatePresentation(Lifetime lifetime, IWorkspace workspace, IEnumerable<object> contextComponents);
  }
}
