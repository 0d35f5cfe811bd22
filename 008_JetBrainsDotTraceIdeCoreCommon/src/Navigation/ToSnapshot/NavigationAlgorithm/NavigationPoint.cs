using JetBrains.Common.Util.Metadata;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  /// <summary>
  /// A function of the snapshot that a declaration was matched to.
  /// </summary>
  public class NavigationPoint
  {
    public NavigationPoint(FunctionUIDm function)
    {
      Function = function;
    }

    public FunctionUIDm Function { get; }
  }
}
