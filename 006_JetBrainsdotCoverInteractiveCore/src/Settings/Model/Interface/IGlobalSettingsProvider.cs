namespace JetBrains.dotCover.Interactive.Core.Settings.Model.Interface
{
  /// <summary>
  /// Settings kept for the whole application, not for one solution or snapshot.
  /// </summary>
  public interface IGlobalSettingsProvider : ISettingsProvider
  {
  }
}
