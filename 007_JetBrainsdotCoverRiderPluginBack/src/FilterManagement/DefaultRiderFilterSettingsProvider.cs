/*
 * Supplies the default values for the filtering settings: when defaults are initialized, it marks
 * attribute-exclusion entries as enabled, one for the standard ExcludeFromCodeCoverage attribute
 * and one for each attribute filter reported by the injected generated-code filters provider.
 * Entries are keyed by the attribute class mask, so a mask that is already present is set to true
 * again.
 */
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Implementation;
using JetBrains.dotCover.ClientCore.Filtering.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.FilterManagement
{
  [DefaultSettings(typeof(FilteringSettings))]
  internal class DefaultRiderFilterSettingsProvider : HaveDefaultSettings
  {
    private readonly IGeneratedCodeFiltersProvider myGeneratedCodeFiltersProvider;

    public DefaultRiderFilterSettingsProvider(IGeneratedCodeFiltersProvider generatedCodeFiltersProvider,
      ISettingsSchema settingsSchema, ILogger logger) : base(settingsSchema, logger)
    {
      myGeneratedCodeFiltersProvider = generatedCodeFiltersProvider;
    }

    public override string Name => "Default coverage filtering settings";

    public override void InitDefaultSettings(ISettingsStorageMountPoint mountPoint)
    {
      SetIndexedValue(mountPoint, FilteringSettings.ExcludeAttributeFiltersExpression,
        "System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute", true);

      foreach (var filter in myGeneratedCodeFiltersProvider.GetAttributeFilters())
      {
        // Only the class mask is stored as the key; no other property of the provider's filter is
        // kept.
        SetIndexedValue(mountPoint, FilteringSettings.ExcludeAttributeFiltersExpression, filter.ClassMask, true);
      }
    }
  }
}
