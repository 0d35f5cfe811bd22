/*
 * Declares the global settings key for filters as three string entries. Two hold the coverage and
 * attribute filter sets as XML, and the third holds a semicolon-joined list of default attribute
 * masks already applied. PerScopeFilterSettingsAccessor reads each entry through a lambda.
 */
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
  [SettingsKey(typeof (Missing), "Global coverage and attribute filters' settings")]
  internal class GlobalFilterSettingsManagerSettings
  {
    [SettingsEntry("", "Coverage filters")] [UsedImplicitly] public readonly string CoverageFilterXml;
    [SettingsEntry("", "Attribute filters")] [UsedImplicitly] public readonly string AttributeFilterXml;
    [SettingsEntry("", "Applied default attribute filters")] [UsedImplicitly] public readonly string AppliedDefaultAttributeFilterString;
  }
}
