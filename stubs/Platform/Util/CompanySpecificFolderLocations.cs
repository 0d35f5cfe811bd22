// Stand-in for the IDE platform's well-known folders (JetBrains.Util.CompanySpecificFolderLocations)
using System.IO;

namespace JetBrains.Util
{
  public static class CompanySpecificFolderLocations
  {
    public static string TempFolder => Path.GetTempPath();
  }
}
