/*
 * Default shell component for evaluation tracking and action interception. Both hooks are virtual
 * and empty, so entity-use notifications and pre-execution callbacks do nothing unless a subclass
 * overrides them. The interceptor reports a fixed priority of zero.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ActionsRevised;
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.Application.UI.Components.Theming;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents
{
  [ShellComponent]
  public class DotTraceEvaluationTrackerFacadeBase : IDotTraceEvaluationTrackerFacade, IDotTraceActionInterceptor
  {
    public virtual void FireEntityUsed()
    {
    }

    public int Priority => 0;

    public virtual void DoBeforeExecute(Type actionType)
    {
    }
  }
}
