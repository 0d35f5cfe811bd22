using JetBrains.Application;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  /// <summary>
  /// The reason given to the viewer for snapshots opened from the IDE.
  /// </summary>
  [ShellComponent]
  public class IdeOpenReason
  {
    public string Reason => "IDE";
  }
}
