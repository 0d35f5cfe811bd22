/*
 * Builds a one-line summary of an object from its pinned members, placed between braces, e.g.
 * "{Id: 5  Name: "a"}". Members are collected by the overriding rules, sorted by name and kept
 * only if PrioritizedMembersManager marks them pinned; each kept member is then presented with its
 * key. State stored in the user data holder is shared by calls that use the same holder. It limits
 * nesting depth, stops cycles between objects and caches finished summaries by object id. A null
 * result means no summary is produced, either because nothing is pinned or because a limit was
 * reached.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.Render.ChildrenRenderers;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Util;
using MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  [DebuggerSessionComponent]
  public class PinToTopPresenter<TValue>: ValuePresenterBase<TValue, IObjectValueRole<TValue>> where TValue: class
  {
    [Injected]
    public PrioritizedMembersManager PrioritizedMembersManager { get; protected internal set; }

    /// <summary>
    /// Nesting budget per data holder: once five summaries are in progress, further calls return
    /// null.
    /// </summary>
    private static int MaxRecursion = 5;
    private static Key<PinToTopExtraData> ExtraDataKey = new Key<PinToTopExtraData>("ExtraDataKey");

    private class PinToTopExtraData
    {
      /// <summary>
      /// Counts down as summaries nest and is restored in the finally block.
      /// </summary>
      public int RecursionLeft;
      /// <summary>
      /// Ids of objects whose summary is still being built.
      /// </summary>
      public readonly ISet<long> CurrentlyPresentingObjects = new HashSet<long>();
      /// <summary>
      /// Finished summaries by object id, reused for later calls with the same holder.
      /// </summary>
      public readonly IDictionary<long, IValuePresentation> CachedPresentations = new Dictionary<long, IValuePresentation>();
    }

    public override IValuePresentation PresentValue(IObjectValueRole<TValue> valueRole, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder,
      CancellationToken token)
    {
      // Created once per holder with the full budget, so every call using that holder shares the
      // depth, cycle and cache state.
      var extraData = dataHolder.GetOrCreateDataNoLock(ExtraDataKey, () => new PinToTopExtraData {RecursionLeft = MaxRecursion});
      if (extraData.RecursionLeft == 0)
      {
        return null;
      }

      var valueId = valueRole.UniqueId;
      // Only positive ids are cached or tracked, so values with an id of zero or below are
      // computed again each time.
      if (valueId > 0 && extraData.CachedPresentations.TryGetValue(valueId, out var cachedPresentation))
      {
        return cachedPresentation;
      }
      
      // An object reached again while its own summary is being built, e.g. through a member that
      // points back to it, returns null rather than recursing.
      if (extraData.CurrentlyPresentingObjects.Contains(valueId))
      {
        return null;
      }
      
      List<IValueReference<TValue>> referencesToPresentList = new List<IValueReference<TValue>>();
      var allReferences = valueRole
        .CollectMembersByOverridingRules(token)
        .OfType<IMetadataEntityValueReference>()
        .OrderBy(r => r.DefaultName);

      foreach (var entityValueReference in allReferences)
      {
        token.ThrowIfCancellationRequested();
        if (!(entityValueReference.Entity is IMetadataTypeMemberLite typeMember) ||
            !PrioritizedMembersManager.IsMemberPinned(typeMember.DeclaringType, entityValueReference.DefaultName))
        {
          continue;
        }

        referencesToPresentList.Add((IValueReference<TValue>) entityValueReference);
      }

      if (referencesToPresentList.Count == 0)
      {
        return null;
      }

      try
      {
        // The budget is taken and the id marked before the members are presented. The finally
        // block undoes both even on cancellation or an exception, so the holder's state stays
        // consistent for later calls.
        extraData.RecursionLeft--;
        if (valueId > 0)
        {
          extraData.CurrentlyPresentingObjects.Add(valueId);
        }
        
        var presentationsArray = ComputePinToTopPresentationImpl(referencesToPresentList, options, token, ValueServices, out var truncated);

        var result = SimplePresentation.Create(presentationsArray, ValueResultKind.Success,
          (truncated ? ValueFlags.EllipsizedValue : ValueFlags.None) | ValueFlags.IsDefaultTypePresentation, instanceType);

        if (valueId > 0)
        {
          extraData.CachedPresentations[valueId] = result;
        }
        
        return result;
      }
      finally
      {
        extraData.RecursionLeft++;
        if (valueId > 0)
        {
          extraData.CurrentlyPresentingObjects.Remove(valueId);
        }
      }
    }
    
    /// <summary>
    /// Same as the implementation below, but drops the truncation flag.
    /// </summary>
    public static IReadOnlyCollection<ValuePresentationPart> ComputePinToTopPresentation([NotNull]List<IValueReference<TValue>> referencesToRender, [NotNull]IPresentationOptions options, CancellationToken token, [NotNull]IValueServicesFacade<TValue> valueServices)
    {
      return ComputePinToTopPresentationImpl(referencesToRender, options, token, valueServices, out _);
    }

    public static ImmutableArray<ValuePresentationPart> ComputePinToTopPresentationImpl([NotNull]List<IValueReference<TValue>> referencesToRender, [NotNull]IPresentationOptions options, CancellationToken token, [NotNull]IValueServicesFacade<TValue> valueServices, out bool truncated)
    {
      truncated = false;
      if (referencesToRender.Count == 0)
      {
        return ImmutableArray<ValuePresentationPart>.Empty;
      }
      
      var presentationBuilder = PresentationBuilder.New().OpenBrace();

      for (int i = 0; i < referencesToRender.Count; ++i)
      {
        token.ThrowIfCancellationRequested();
        // The length check runs before each member, so the text can exceed the limit by one
        // member. E.g. with a limit of 10, if the first member brings the length to 14, the second
        // member is replaced by an ellipsis and the loop ends.
        if (options.EllipsizeStrings && presentationBuilder.FullLength > options.EllipsizedLength)
        {
          truncated = true;
          presentationBuilder.SpecialSymbol($"{PresentationUtil.EllipsisSign}");
          break;
        }
        
        var reference = referencesToRender[i];
        var valueToRender = reference.ToValue(valueServices);
        var limitedOptions = options.WithOverridden(opts =>
        {
          // Nested object values get braces, which sets them apart from the outer summary.
          opts.WrapObjectPresentationWithBraces = true;
        });
        
        var keyPresentation = valueToRender.GetKeyPresentation(limitedOptions, token).KeyName;
        var valuePresentation = valueToRender.GetValuePresentation(limitedOptions, token);
        // The summary counts as truncated if any member value was itself ellipsized.
        if (valuePresentation.Flags.HasFlagFast(ValueFlags.EllipsizedValue))
        {
          truncated = true;
        }
        
        presentationBuilder.Comment(keyPresentation).Comment(": ").Add(valuePresentation.Value.ToArray());
        
        // Two spaces separate members, with none after the last.
        if (i < referencesToRender.Count - 1)
          presentationBuilder.Add(ValuePresentationPart.Space).Add(ValuePresentationPart.Space);
      }
      
      presentationBuilder.ClosedBrace();
      return presentationBuilder.Result();
    }

    public override int Priority => 100;

    public override bool IsApplicable(IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder)
    {
      return options.AllowPinToTop;
    }
  }
}
