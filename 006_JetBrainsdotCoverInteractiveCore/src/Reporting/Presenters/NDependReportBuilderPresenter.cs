/*
 * Offers the NDepend-oriented XML export through the shared report strategy, forwarding the chosen
 * file name, environment-info flag and progress id to its builder; null dependencies throw at
 * construction.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.Reporting;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
  [SnapshotPresentationComponent]
  internal class NDependReportBuilderPresenter : INDependReportBuilderPresenter
  {
    [NotNull] private readonly INDependReportBuilder myBuilder;
    [NotNull] private readonly IReportBuilderPresenterStrategy myStrategy;

    public NDependReportBuilderPresenter([NotNull] INDependReportBuilder builder,
      [NotNull] IReportBuilderPresenterStrategy strategy)
    {
      myBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
      myStrategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
    }

    #region IReportBuilderPresenter Members

    public string PresentableFormatName => "XML for NDepend";

    /// <summary>
    /// Shares the .xml extension with the detailed XML export; the save dialog tells the two apart
    /// only by PresentableFormatName.
    /// </summary>
    public string DefaultExtension => ".xml";

    public void Build()
    {
      // BuildReport runs only after the strategy gets a file name from the user.
      myStrategy.PerformBuild(this, BuildReport);
    }

    private void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId)
    {
      myBuilder.BuildReport(fileName, includeEnvironmentSpecificInfo, progressId);
    }

    #endregion
  }
}
