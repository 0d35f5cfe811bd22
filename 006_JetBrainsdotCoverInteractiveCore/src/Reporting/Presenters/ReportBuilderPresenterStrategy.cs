/*
 * Runs the common export flow shared by the report presenters. It asks for a target file starting
 * in the last used folder and remembers that folder. It then runs the presenter's build action
 * under a cancelable progress dialog, reports failures, and offers to open the finished report
 * with the platform's default opener. Presenters supply only a format name, an extension and a
 * build delegate taking file name, environment-info flag and progress id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Common.Util;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Infrastructure.Model.Interface;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.Settings.Model.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;
using JetBrains.dotCover.Workspace.Contract.WorkspaceCore;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
  /// <summary>
  /// Global setting that remembers the folder of the last export, read when the save dialog opens
  /// and written once a file is chosen.
  /// </summary>
  [SettingsKey(typeof(Missing), "Reporting feature settings")]
  public class ReportingFeatureSettings
  {
    [SettingsEntry("", "InitialDirectory")]
    public readonly string InitialDirectory;
  }

  [SnapshotPresentationComponent]
  internal class ReportBuilderPresenterStrategy : IReportBuilderPresenterStrategy
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly IGlobalSettingsProvider mySettingsProvider;
    [NotNull] private readonly IWorkspacePresentableNameManager myWorkspacePresentableNameManager;
    [NotNull] private readonly IWorkspaceProgressTracker myProgressTracker;
    [NotNull] private readonly IReportDialogsPresenter myReportDialogsPresenter;
    [NotNull] private readonly ILogger myLogger;

    public ReportBuilderPresenterStrategy(Lifetime lifetime,
      [NotNull] IGlobalSettingsProvider settingsProvider,
      [NotNull] IWorkspacePresentableNameManager workspacePresentableNameManager,
      [NotNull] IWorkspaceProgressTracker progressTracker,
      [NotNull] IReportDialogsPresenter reportDialogsPresenter,
      [NotNull] ILogger logger)
    {
      myLifetime = lifetime;
      mySettingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
      myWorkspacePresentableNameManager = workspacePresentableNameManager ??
                                          throw new ArgumentNullException(
                                            nameof(workspacePresentableNameManager));
      myProgressTracker = progressTracker ?? throw new ArgumentNullException(nameof(progressTracker));
      myReportDialogsPresenter = reportDialogsPresenter ??
                                 throw new ArgumentNullException(nameof(reportDialogsPresenter));
      myLogger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    #region IReportBuilderPresenterStrategy Members

    public void PerformBuild(IReportBuilderPresenter presenter, Action<string, bool, ProgressId> buildAction)
    {
      var snapshotName = myWorkspacePresentableNameManager.GetPresentableName();
      var fileName = myReportDialogsPresenter.ShowExportDialog(
        presenter.PresentableFormatName,
        snapshotName,
        GetInitialExportDirectory(),
        presenter.DefaultExtension);
      // A null name means the dialog was dismissed, so nothing is built or saved.
      if (fileName == null)
        return;

      var exportDir = Path.GetDirectoryName(fileName);
      // Path.GetDirectoryName returns null for a root path, so such a choice stops the export
      // here.
      if (exportDir == null) throw new ApplicationException("Failed to obtain output directory");

      // Stored before the build, so the folder is remembered even if generation later fails or is
      // canceled.
      SetInitialExportDirectory(exportDir);

      var canceled = false;

      Exception reportGenerationException = null;
      myReportDialogsPresenter.ExecuteActionWithUIProgress(TaskCancelable.Yes,
        progress =>
        {
          try
          {
            // A lifetime scoped to this one build, ending when the action returns or throws, so
            // the progress id created from it does not outlive the export.
            using (var lifetime = new TransientLifetime(myLifetime))
            {
              // Environment-specific info is always requested for exports started here.
              buildAction(fileName,
                true,
                myProgressTracker.CreateProgressId(lifetime, progress));
            }
          }
          catch (OperationCanceledException)
          {
            // Cancellation ends the export silently, with no error or open prompt.
            canceled = true;
          }
          catch (Exception e)
          {
            // Captured rather than rethrown; the message is shown to the user after
            // ExecuteActionWithUIProgress returns, and the full exception goes to the log.
            reportGenerationException = e;
            myLogger.Error(e);
          }
        });

      if (canceled)
        return;

      if (reportGenerationException != null)
      {
        myReportDialogsPresenter.ShowErrorDialog("Failed to create report. " + reportGenerationException.Message);
        return;
      }

      if (myReportDialogsPresenter.ShowYesNoDialog("Report has been successfully generated. Do you want to open it?"))
      {
        try
        {
          var commandToOpenReport = GetCommandToOpenReport();
          myLogger.Verbose("Creating process: " + commandToOpenReport + " " + fileName);
          // The path is quoted so spaces in it stay within one argument.
          Process.Start(commandToOpenReport, "\"" + fileName + "\"");
        }
        catch (Exception e)
        {
          // Failures here, including an unsupported platform from GetCommandToOpenReport, are
          // logged and reported but leave the written report in place.
          myLogger.LogExceptionSilently(e);
          myReportDialogsPresenter.ShowErrorDialog("Failed to open report");
        }
      }
    }

    #endregion

    private string GetInitialExportDirectory()
    {
      return mySettingsProvider.GetValue((ReportingFeatureSettings s) => s.InitialDirectory);
    }

    private void SetInitialExportDirectory(string initialDirectory)
    {
      mySettingsProvider.SetValue((ReportingFeatureSettings s) => s.InitialDirectory, initialDirectory);
    }

    private static string GetCommandToOpenReport()
    {
      string command;
      // Picks each platform's default opener; any other platform throws, which the caller turns
      // into the open-failure dialog.
      switch (PlatformUtil.RuntimePlatform)
      {
        case PlatformUtil.Platform.Windows:
          command = "explorer";
          break;
        case PlatformUtil.Platform.MacOsX:
          command = "open";
          break;
        case PlatformUtil.Platform.Linux:
          command = "xdg-open";
          break;
        default:
          throw new InvalidOperationException(string.Format(
            "Operation system: {0} not supported.", PlatformUtil.RuntimePlatform));
      }

      return command;
    }
  }
}
