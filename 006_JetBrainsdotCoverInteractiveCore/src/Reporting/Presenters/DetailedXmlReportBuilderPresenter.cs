using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Reporting;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
  /// <summary>
  /// Presenter for the detailed XML export. It offers a format name and extension but no Build of
  /// its own here; the builder and strategy are only stored.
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

    #endregion
  }
}
