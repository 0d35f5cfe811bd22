/*
 * Shows the report-export dialogs through platform services: yes/no and error message boxes titled
 * by Caption, a file-save dialog, and a free-threaded task with progress for the export itself.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Progress;
using JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters
{
  /// <summary>
  /// The report export's dialogs, shown through the platform's message boxes, file-save dialog and
  /// progress.
  /// </summary>
  [ShellComponent]
  internal class ReportDialogsPresenter : IReportDialogsPresenter
  {
    private const string Caption = "dotCover";

    private readonly FileSaveDialog myFileSaveDialog;
    private readonly UITaskExecutor myTaskExecutor;

    public ReportDialogsPresenter(FileSaveDialog fileSaveDialog, UITaskExecutor taskExecutor)
    {
      myFileSaveDialog = fileSaveDialog;
      myTaskExecutor = taskExecutor;
    }

    public bool ShowYesNoDialog(string message)
    {
      return MessageBox.ShowYesNo(message, Caption);
    }

    public void ShowErrorDialog(string errorMessage)
    {
      MessageBox.ShowError(errorMessage, Caption);
    }

    public string ShowExportDialog(string presentableFormatName, string initFilename, string initDirectory, string defaultExtension)
    {
      // The suggested file name is the name plus the extension, so "report" and ".html" give
      // "report.html"; when the dialog returns no file, the result is null.
      return myFileSaveDialog.ChooseFile(initFilename + defaultExtension, initDirectory)?.FullPath;
    }

    public void ExecuteActionWithUIProgress(TaskCancelable taskCancelable, Action<IProgressIndicator> action)
    {
      // Runs the action on the executor's free-threaded side under the title "Exporting report",
      // with the cancelable task passed through.
      myTaskExecutor.FreeThreaded.ExecuteTask("Exporting report", taskCancelable, action);
    }
  }
}
