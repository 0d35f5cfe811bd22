namespace JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface
{
  /// <summary>
  /// The context components a workspace presentation was created with, found by their types.
  /// </summary>
  public interface IWorkspacePresentationContext
  {
    T TryGetValue<T>() where T : class;
  }
}
