/*
 * Converts coverage filters to and from a settings string of four semicolon-separated masks:
 * module, module version, class and function. ToSettingsString joins the masks, and TryParse
 * splits them into a new filter.
 */
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public static class CoverageFilterSettingsStringParser
  {
    public static bool TryParse(string settingsString, out CoverageFilter coverageFilter)
    {
      coverageFilter = null;
      if (StringUtil.IsNullOrEmpty(settingsString))
        return false;

      var parts = settingsString.Split(';');
      // Exactly four fields are required. For example, "a;b;c" or "a;b;c;d;e" returns false and
      // leaves coverageFilter null.
      if (parts.Length!=4)
        return false;

      coverageFilter = new CoverageFilter(
        parts[0],
        parts[1],
        parts[2],
        parts[3],
        true);
      return true;
    }

    /// <summary>
    /// Only the four masks are written. A filter read back through TryParse gets the fixed true
    /// from its constructor call.
    /// </summary>
    public static string ToSettingsString(this CoverageFilter coverageFilter)
    {
      return coverageFilter.ModuleMask
             + ";" + coverageFilter.ModuleVersionMask
             + ";" + coverageFilter.ClassMask
             + ";" + coverageFilter.FunctionMask
             ;
    }
  }
}
