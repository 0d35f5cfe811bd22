/*
 * Sends dotTrace's call tree, snapshot list and icicle action groups to Rider's frontend, gives a
 * few navigation actions Rider-specific shortcuts, and exposes the dotTrace host model of the
 * current solution. RiderDotTraceActionsSender builds one DotTraceTransformer and passes it with
 * each group id it sends. RiderDotTraceHost reads the host model once, in its constructor.
 */
using JetBrains.Application.UI.ActionsRevised.Loader;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions.Properties;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.Actions;
using JetBrains.Rider.Model;
using JetBrains.DotTrace.Features.Actions.CallTree;
using JetBrains.DotTrace.Features.Actions.Icicle;
using JetBrains.DotTrace.Ide.Rider.Actions;
using JetBrains.DotTrace.Ide.Rider.Helpers.Actions;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local
{
  public class DotTraceTransformer : ActionModelOverridingTransformer
  {
    private readonly IActionDefs myActionDefs;
    public DotTraceTransformer(IconHostBase iconHost, IActionDefs actionDefs) : base(iconHost)
    {
      myActionDefs = actionDefs;
    }

    /// <summary>
    /// Action ids are looked up from the same action definitions the transformer was built with.
    /// The call tree and icicle back actions share Ctrl+Alt+Left, call tree forward gets
    /// Ctrl+Alt+Right, and the call tree double-click/enter action gets F4. Any other id falls
    /// through to the base transform.
    /// </summary>
    protected override ActionDescriptionModel TransformAction(IActionDefWithId actionWithId)
    {
      var actionId = actionWithId.ActionId;

      if (actionId == ActionDefEx.GetActionId<CallTreeNavigateBackAction>(myActionDefs) ||
          actionId == ActionDefEx.GetActionId<IcicleNavigateBackAction>(myActionDefs))
        return Override(actionWithId, null, "Ctrl+Alt+Left", null);

      if (actionId == ActionDefEx.GetActionId<CallTreeNavigateForwardAction>(myActionDefs))
        return Override(actionWithId, null, "Ctrl+Alt+Right", null);

      if (actionId == ActionDefEx.GetActionId<CallTreeDoubleClickAndEnterAction>(myActionDefs))
        return Override(actionWithId, null, "F4", null);

      return base.TransformAction(actionWithId);
    }
  }

  [SolutionComponent]
  public class RiderDotTraceActionsSender
  {
    public RiderDotTraceActionsSender(IActionDefs actionDefs, RiderActionGroupHost riderActionGroupHost, IconHostBase iconHostBase)
    {
      // One transformer instance is shared by all five groups sent below.
      var transformer = new DotTraceTransformer(iconHostBase, actionDefs);

      riderActionGroupHost.SendGroupId (actionDefs.GetActionId<CallTreeContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId (actionDefs.GetActionId<RiderSnapshotListContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId (actionDefs.GetActionId<RiderSnapshotListOpenFromDialog>(), transformer);
      riderActionGroupHost.SendGroupId (actionDefs.GetActionId<RiderControllerSnapshotListContextMenu>(), transformer);
      riderActionGroupHost.SendGroupId (actionDefs.GetActionId<IcicleActionGroup>(), transformer);
    }
  }

  [SolutionComponent]
  public class RiderDotTraceHost
  {
    public DotTraceHost RdHost { get; }
    public RiderDotTraceHost(SolutionModel solutionModel)
    {
      // The host is fetched once here, so RdHost holds the model of the solution that was current
      // when this component was created.
      RdHost = solutionModel.GetCurrentSolution().GetDotTraceHost();
    }
  }
}
