/*
 * Resolves components of a workspace presentation; the class constraint lets TryGetComponent
 * return null.
 */
namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface
{
  public interface IWorkspacePresentation
  {
    T GetComponent<T>() where T : class;
    T TryGetComponent<T>() where T : class;
  }
}
