/*
 * Offers the JSON export. The shared strategy asks for a target file and runs BuildReport under
 * its progress UI, which forwards the file name, environment-info flag and progress id to the JSON
 * builder. Null dependencies are rejected at construction.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.Reporting;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
    /// <summary>
    /// Presenter for the JSON export.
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

        public void Build()
        {
            // Passes itself so the strategy can label the save dialog with the JSON name and
            // default to the .json extension; nothing is built if the dialog is dismissed.
            myStrategy.PerformBuild(this, BuildReport);
        }

        private void BuildReport(string fileName, bool includeEnvironmentSpecificInfo, ProgressId progressId)
        {
            myBuilder.BuildReport(fileName, includeEnvironmentSpecificInfo, progressId);
        }

        #endregion
    }
}
