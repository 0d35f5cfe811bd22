/*
 * Lets a strategy decide how a report build runs; it receives the presenter and the action that
 * performs the build.
 */
using System;
using JetBrains.dotCover.Workspace.Contract.Infrastructure;

namespace JetBrains.dotCover.Interactive.Core.Reporting.Presenters.Interface
{
  public interface IReportBuilderPresenterStrategy
  {
    void PerformBuild(IReportBuilderPresenter presenter, Action<string, bool, ProgressId> buildAction);
  }
}
