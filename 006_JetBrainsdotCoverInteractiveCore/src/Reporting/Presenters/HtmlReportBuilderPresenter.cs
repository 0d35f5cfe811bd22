/*
 * Offers the HTML export through the shared report strategy. Unlike the plain presenters, it adds
 * the current path-mapping root and the custom web proxy settings to the builder call, and it
 * rejects null dependencies with ArgumentNullException.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.DocumentsMarkup.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.Reporting;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
  [SnapshotPresentationComponent]
  internal class HtmlReportBuilderPresenter : IHtmlReportBuilderPresenter
  {
    [NotNull]
    private readonly IHtmlReportBuilder myBuilder;
    [NotNull]
    private readonly IReportBuilderPresenterStrategy myStrategy;
    [NotNull]
    private readonly IPathMappingRootProvider myPathMappingRootProvider;
    [NotNull]
    private readonly ICustomWebProxySettingsProvider myCustomWebProxySettingsProvider;

    public HtmlReportBuilderPresenter(
      [NotNull] IHtmlReportBuilder builder, 
      [NotNull] IReportBuilderPresenterStrategy strategy,
      [NotNull] IPathMappingRootProvider pathMappingRootProvider,
      [NotNull] ICustomWebProxySettingsProvider customWebProxySettingsProvider)
    {
      myBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
      myStrategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
      myPathMappingRootProvider = pathMappingRootProvider ?? throw new ArgumentNullException(nameof(pathMappingRootProvider));
      myCustomWebProxySettingsProvider = customWebProxySettingsProvider ?? throw new ArgumentNullException(nameof(customWebProxySettingsProvider));
    }

    #region IReportBuilderPresenter Members

    public string PresentableFormatName => "HTML";

    public string DefaultExtension => ".html";

    public void Build()
    {
      // The strategy shows the save dialog with the HTML name and extension, then invokes
      // BuildReport with the chosen file inside its progress UI.
      myStrategy.PerformBuild(this, BuildReport);
    }

    private void BuildReport(string fileName, bool includeEnvironmentSpecificInfo,
      ProgressId progressId)
    {
      // Null when no root is configured, since the conditional access stops at a null RootPath
      // value.
      var rootPath = myPathMappingRootProvider.RootPath.Value?.FullPath;
      // The roots argument holds the single mapped root or is empty, never a null entry; proxy
      // settings are fetched at each build, so the current values apply to every export.
      myBuilder.BuildReport(fileName, includeEnvironmentSpecificInfo, false, rootPath != null ? new[] { rootPath } : EmptyArray<string>.Instance, myCustomWebProxySettingsProvider.GetSettings(), progressId);
    }

    #endregion
  }
}
