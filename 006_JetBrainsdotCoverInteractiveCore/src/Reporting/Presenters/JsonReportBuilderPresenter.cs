using System;
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Reporting;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
    /// <summary>
    /// Presenter for the JSON export. It offers only a format name and extension; the builder and
    /// strategy are stored but not used here.
    /// </summary>
    [SnapshotPresentationComponent]
    internal class JsonReportBuilderPresenter : IJsonReportBuilderPresenter
    {
        [NotNull] private readonly IJsonReportBuilder myBuilder;
        [NotNull] private readonly IReportBuilderPresenterStrategy myStrategy;

        public JsonReportBuilderPresenter([NotNull] IJsonReportBuilder builder,
            [NotNull] IReportBuilderPresenterStrategy strategy)
        {
            myBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
            myStrategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        }

        #region IReportBuilderPresenter Members

        public string PresentableFormatName => "JSON";

        public string DefaultExtension => ".json";

        #endregion
    }
}
