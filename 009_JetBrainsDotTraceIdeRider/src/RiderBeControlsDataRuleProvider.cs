/*
 * Routes requests for data rules to providers registered under an enclosing control id. A subclass
 * registers a provider for a lifetime. GetDataRules looks up the enclosing id carried by the
 * requested constant and asks that provider for the rules of the specific control id. Any
 * unmatched request yields an empty sequence.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Diagnostics;
using JetBrains.DotTrace.Ide.Rider.SnapshotComponents.Local.Features;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Rider.Model.UIAutomation;
using JetBrains.Util;
using JetBrains.Util.Conditions;

namespace JetBrains.DotTrace.Ide.Rider
{
  public abstract class RiderBeControlsDataRuleProvider
  {
    private readonly Dictionary<string, ShellComponents.GetDataRules> myEnclosingControlToDataRuleProvider =
      new Dictionary<string, ShellComponents.GetDataRules>();

    private static readonly ILogger ourLogger = JetBrains.Util.Logging.Logger.GetLogger<SnapshotDataRulesProvider>();

    public IEnumerable<IDataRule> GetDataRules([NotNull] RdDataConstant constant)
    {
      ourLogger.Trace()?.Log($"GetDataRules constant: {constant}");
      // A request is served only when the constant is a BeControlConstant, has a non-null
      // enclosing id, and a provider is registered for that id. Every other constant falls through
      // to the empty result.
      if (constant is BeControlConstant control &&
          control.EnclosingControlId != null &&
          myEnclosingControlToDataRuleProvider.TryGetValue(control.EnclosingControlId, out var provider))
      {
        ourLogger.Trace()?.Log($"GetDataRules for id: {control.ControlId}");
        return provider(control.ControlId);
      }

      return Enumerable.Empty<IDataRule>();
    }

    public void RegisterDataRuleProvider([NotNull] Lifetime lifetime,
      [NotNull] string enclosingControlId,
      [NotNull] ShellComponents.GetDataRules provider)
    {
      ourLogger.Trace()?.Log($"RegisterDataRuleProvider, enclosingId: {enclosingControlId},  provider: {provider}");
      // Bracket adds the provider when registration happens and removes it when the lifetime ends.
      // Dictionary.Add throws if the same enclosing id is already registered.
      lifetime.Bracket(
        () => { myEnclosingControlToDataRuleProvider.Add(enclosingControlId, provider); },
        () => { myEnclosingControlToDataRuleProvider.Remove(enclosingControlId); }
      );
    }
  }
}
