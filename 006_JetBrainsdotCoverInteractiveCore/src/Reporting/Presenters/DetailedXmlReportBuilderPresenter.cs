/*
 * Offers the detailed XML export. The shared strategy handles the save dialog, progress and
 * opening, and calls back into BuildReport, which passes the chosen file name, environment-info
 * flag and progress id straight to the detailed XML builder.
 */
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.Reporting;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
  /// <summary>
  /// Presenter for the detailed XML export.
  /// </summary>
  [SnapshotPresentationComponent]
  internal class DetailedXmlReportBuilderPresenter : IDetailedXmlReportBuilderPresenter
  {
    [NotNull] private readonly IDetailedXmlReportBuilder myBuilder;
    [NotNull] private readonly IReportBuilderPresenterStrategy myStrategy;

    public DetailedXmlReportBuilderPresenter([NotNull] IDetailedXmlReportBuilder builder,
      [NotNull] IReportBuilderPresenterStrategy strategy)
    {
      myBuilder = builder;
      myStrategy = strategy;
    }

    #region IReportBuilderPresenter Members

    public string PresentableFormatName => "Detailed XML";

    public string DefaultExtension => ".xml";

    public void Build()
    {
      // BuildReport runs only if the user picks a file; the strategy reads PresentableFormatName
      // and DefaultExtension to set up the save dialog.
      myStrategy.PerformBuild(this, BuildReport);
    }

    private void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId)
    {
      myBuilder.BuildReport(fileName, includeEnvironmentSpecificInfo, progressId);
    }

    #endregion
  }
}
