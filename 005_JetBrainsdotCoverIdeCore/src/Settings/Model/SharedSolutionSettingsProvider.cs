/*
 * Binds the settings store to one mount point: the file beside the solution file, named by
 * appending .DotSettings to the solution file's full path. Reads and writes through this provider
 * therefore go to that file. Example: App.sln gives App.sln.DotSettings.
 */
using JetBrains.Application.Settings;
using JetBrains.dotCover.Ide.Core.Settings.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model;
using JetBrains.ProjectModel;

namespace JetBrains.dotCover.Ide.Core.Settings.Model
{
  /// <summary>
  /// The settings layer of the solution's shared settings file.
  /// </summary>
  [SolutionComponent]
  internal class SharedSolutionSettingsProvider : ContextBoundSettingsProvider, ISharedSolutionSettingsProvider
  {
    public SharedSolutionSettingsProvider(ISettingsStore settingsStore, ISolution solution)
      : base(settingsStore.BindToMountPoints(new ISettingsStorageMountPoint[] {new SettingsStorageMountPoint(solution.SolutionFilePath.FullPath + ".DotSettings")}))
    {
    }
  }
}
