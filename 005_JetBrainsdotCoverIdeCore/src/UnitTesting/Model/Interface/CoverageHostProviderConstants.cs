/*
 * Holds the string id of the coverage host provider.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public static class CoverageHostProviderConstants
  {
    public const string ProviderId = "Cover";
  }
}
