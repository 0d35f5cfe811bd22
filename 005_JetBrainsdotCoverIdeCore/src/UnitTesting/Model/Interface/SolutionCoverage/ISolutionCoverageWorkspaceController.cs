/*
 * Binds solution coverage to a workspace made by a factory and signals the bound workspace. It
 * runs actions against that workspace, reporting through a bool whether each action ran, and
 * closes the workspace asynchronously.
 */
using System;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage
{
  public interface ISolutionCoverageWorkspaceController
  {
    Task BindToWorkspaceAsync(IWorkspaceFactory workspaceFactory);

    ISignal<IWorkspace> BoundToWorkspace { get; }

    bool TryExecuteWithWorkspace(Action<IWorkspace> action);

    Task CloseWorkspaceAsync();
  }
}
