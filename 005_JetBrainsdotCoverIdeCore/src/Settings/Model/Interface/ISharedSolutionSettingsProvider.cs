using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;

namespace JetBrains.dotCover.Ide.Core.Settings.Model.Interface
{
  /// <summary>
  /// The settings of the solution that are kept with it and shared by its users.
  /// </summary>
  public interface ISharedSolutionSettingsProvider : ISettingsProvider
  {
  }
}
