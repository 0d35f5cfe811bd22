/*
 * Builds the child entries shown when an object value is expanded in the debugger.
 * EnumerateMembersFlat merges instance members of the whole hierarchy through
 * CollectMembersByOverridingRules, while EnumerateMembersWithBaseNode lists the members the role
 * reports directly plus a "base" node for the next ancestor with visible members. Both sort by
 * name and pass the references through RenderReferencesWithVisibilityGroups, which may split off a
 * "Non-public members" group. RenderReferencesAccordingToBrowsableState then applies the
 * DebuggerBrowsable rules. A "Static members" group is appended last when the options ask for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using MetadataLite.API;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.ValueRetrieving;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Roslyn.Utilities;
using TypeSystem;
using static Mono.Debugging.Backend.Values.ValueReferences.ValueReferenceEx;

namespace Mono.Debugging.Backend.Values.Render.ChildrenRenderers
{
  public static class ChildrenRenderingUtil
  {
    public static IEnumerable<IValueEntity> EnumerateMembersFlat<TValue>(IObjectValueRole<TValue> valueRole,
                                                                         IPresentationOptions options,
                                                                         CancellationToken token,
                                                                         IValueServicesFacade<TValue> valueServices)
      where TValue : class
    {
      // Collection runs before anything is yielded, on the first MoveNext. The sort is needed
      // because the collector returns members grouped by name in map order.
      var valueReferences = CollectMembersByOverridingRules(valueRole, token);

      foreach (var valueEntity in RenderReferencesWithVisibilityGroups(valueReferences.OrderBy(ByNameReferenceComparer<TValue>.Instance), options, token, valueServices))
      {
        yield return valueEntity;
      }

      foreach (var valueEntity in EnumerateStaticMembersIfNeeded(valueRole, options, token, valueServices))
      {
        yield return valueEntity;
      }
    }

    public static IEnumerable<IValueEntity> EnumerateMembersWithBaseNode<TValue>(IObjectValueRole<TValue> valueRole,
                                                                                 IPresentationOptions options,
                                                                                 CancellationToken token,
                                                                                 IValueServicesFacade<TValue> valueServices)
      where TValue : class
    {
      // The node points at the nearest ancestor that declares a visible getter property or field.
      // Ancestors declaring none are skipped, so the node never opens onto an empty level.
      var nextBaseRole = FindNextBaseRoleWithVisibleMembers(valueRole);
      if (nextBaseRole != null)
      {
        yield return new ConcreteObjectRoleReference<TValue>(nextBaseRole, "base", false, ValueOriginKind.Base).ToValue(valueServices);
      }

      foreach (var valueEntity in RenderReferencesWithVisibilityGroups(GetPropertiesAndFields(valueRole).OrderBy(ByNameReferenceComparer<TValue>.Instance), options, token, valueServices))
      {
        yield return valueEntity;
      }

      foreach (var valueEntity in EnumerateStaticMembersIfNeeded(valueRole, options, token, valueServices))
      {
        yield return valueEntity;
      }
    }

    public static IEnumerable<IValueEntity> RenderReferencesWithVisibilityGroups<TValue>(IEnumerable<IValueReference<TValue>> references,
                                                                                        IPresentationOptions options,
                                                                                        CancellationToken token,
                                                                                        IValueServicesFacade<TValue> valueServices)
      where TValue : class
    {
      // References whose visibility cannot be determined count as public, so only members proven
      // non-public go into the group.
      if (options.GroupPrivateMembers)
      {
        // SplitByVisibility enumerates the whole input here, so the sequence is consumed fully
        // before the first public entry is yielded.
        var (publicMembers, nonPublicMembers) = SplitByVisibility(references);
        foreach (var entity in RenderReferencesAccordingToBrowsableState(publicMembers, options, token, valueServices))
        {
          yield return entity;
        }

        // The group is left out when no member is non-public, and its children are rendered lazily
        // when the group is expanded.
        if (nonPublicMembers.Count > 0)
          yield return new SimpleEntityGroup("Non-public members", RenderReferencesAccordingToBrowsableState(nonPublicMembers, options, token, valueServices));
      }
      else
      {
        foreach (var entity in RenderReferencesAccordingToBrowsableState(references, options, token, valueServices))
        {
          yield return entity;
        }
      }
    }

    /// <summary>
    /// Only metadata-backed references have an owner. For a property the getter's flags decide, so
    /// a property with a non-public getter counts as non-public; other references return null.
    /// </summary>
    [CanBeNull]
    public static IMetadataVisibilityFlagsOwner GetVisibilityOwner<TValue>([NotNull] IValueReference<TValue> valueReference)
    {
      switch (valueReference)
      {
        case IMetadataEntityValueReference typeMemberValueReference:
        {
          switch (typeMemberValueReference.Entity)
          {
            case IMetadataVisibilityFlagsOwner owner:
              return owner;
            case IMetadataPropertyLite property:
              return property.Getter;
          }

          break;
        }
      }

      return null;
    }

    private static (IReadOnlyList<IValueReference<TValue>> PublicMembers, IReadOnlyList<IValueReference<TValue>> NonPublicMembers) SplitByVisibility<TValue>(IEnumerable<IValueReference<TValue>> references)
    {
      var nonPublicMembers = new List<IValueReference<TValue>>();
      var publicMembers = new List<IValueReference<TValue>>();

      foreach (var reference in references)
      {
        // A null owner makes the comparison true, so it lands in the public list. Input order is
        // kept within each list.
        if (GetVisibilityOwner(reference)?.IsPublic != false)
          publicMembers.Add(reference);
        else
          nonPublicMembers.Add(reference);
      }

      return (publicMembers, nonPublicMembers);
    }

    public static IEnumerable<IValueEntity> RenderReferencesAccordingToBrowsableState<TValue>(IEnumerable<IValueReference<TValue>> references,
                                                                                              IPresentationOptions options,
                                                                                              CancellationToken token,
                                                                                              IValueServicesFacade<TValue> valueServices)
      where TValue : class
    {
      foreach (var reference in references)
      {
        // Never drops the member outright, whatever the visibility options say.
        var browsableState = GetBrowsableState(reference);
        if (browsableState == DebuggerBrowsableState.Never)
          continue;
        var visibilityOwner = GetVisibilityOwner(reference);

        // A member is shown when the options allow its visibility or no owner is known. Any
        // explicit Collapsed or RootHidden state also shows it, e.g. a private field marked
        // RootHidden still has its children inlined when non-public members are off.
        if (visibilityOwner?.AllowedByVisibility(options) != false
            || browsableState != null)
        {
          switch (browsableState)
          {
            // RootHidden replaces the member with its own children, spliced into this level.
            case DebuggerBrowsableState.RootHidden:
            {
              var valueEntity = reference.ToValue(valueServices);
              foreach (var entity in valueEntity.GetChildren(options, token))
              {
                yield return entity;
              }

              break;
            }
            default:
              yield return reference.ToValue(valueServices);
              break;
          }
        }
      }
    }

    /// <summary>
    /// Null means no explicit state; only metadata entity references are asked.
    /// </summary>
    public static DebuggerBrowsableState? GetBrowsableState<TValue>(IValueReference<TValue> reference)
    {
      switch (reference)
      {
        case IMetadataEntityValueReference memberReference:
          return memberReference.Entity.GetDebuggerBrowsableState();
      }

      return null;
    }

    /// <summary>
    /// Walks from reifiedType up through Base, or scans that type alone when withBases is false,
    /// grouping references by DefaultName. The first reference under a name is kept as is. Any
    /// later one, normally from a base type, is wrapped as a hidden base member of the type being
    /// scanned. Both stay listed, and the result is sorted by name.
    /// </summary>
    public static IReadOnlyList<IValueReference<TValue>> CollectStaticMembers<TValue>([NotNull] IReifiedType reifiedType,
                                                                                     bool withBases,
                                                                                     [NotNull] IStackFrame frame,
                                                                                     CancellationToken token)
    {
      IReifiedType current = reifiedType;
      var members = new CompactOneToListMap<string, IValueReference<TValue>>();
      while (current != null)
      {
        token.ThrowIfCancellationRequested();
        // The predicates accept every static property and field, with no getter or attribute
        // filtering as the instance collectors apply.
        var properties = current.GetStaticProperties(frame, p => true)
                                .Cast<IValueReference<TValue>>();
        var fields = current.GetStaticFields(frame, p => true)
                            .Cast<IValueReference<TValue>>();
        foreach (var valueReference in properties.Concat(fields))
        {
          token.ThrowIfCancellationRequested();
          var key = valueReference.DefaultName;
          if (members.ContainsKey(key))
          {
            members.AddValue(key, new HiddenBaseMemberReferenceDecorator<TValue>(valueReference, current.MetadataType));
          }
          else
          {
            members.AddValue(key, valueReference);
          }
        }

        if (!withBases)
          break;

        current = current.Base;
      }

      return members.AllValues.OrderBy(ByNameReferenceComparer<TValue>.Instance).ToList();
    }

    public static IEnumerable<IValueEntity> EnumerateStaticMembersIfNeeded<TValue>(IValueRole<TValue> valueRole,
                                                                                   IPresentationOptions options,
                                                                                   CancellationToken token,
                                                                                   IValueServicesFacade<TValue> valueServices)
      where TValue : class
    {
      if (options.StaticMembers)
      {
        var reifiedType = valueRole.ReifiedType;
        // Static values are read in the originating frame's context; without a frame nothing is
        // produced, not even an empty group.
        if (!valueRole.ValueReference.HasFrame())
          yield break;
        var frame = valueRole.ValueReference.OriginatingFrame;
        var references = CollectStaticMembers<TValue>(reifiedType, options.FlattenHierarchy, frame, token);
        // The group appears only when a static member exists, and its contents get the same
        // visibility grouping, so a nested non-public group can appear inside it.
        if (references.Any())
        {
          yield return new SimpleEntityGroup("Static members", RenderReferencesWithVisibilityGroups(references, options, token, valueServices));
        }
      }
    }

    /// <summary>
    /// Requiring a parameterless getter excludes indexers and set-only properties.
    /// </summary>
    public static bool IsVisibleGetterProperty(this IMetadataPropertyLite property)
    {
      return property.Getter != null && property.Getter.Parameters.Length == 0;
    }

    public static bool IsVisibleField(this IMetadataFieldLite field)
    {
      // Fields carrying CompilerGeneratedAttribute, matched by its full name, are hidden.
      return !field.HasCustomAttribute(typeof(CompilerGeneratedAttribute).FullName);
    }

    public static bool IsVisibleType(this IMetadataTypeLite type)
    {
      // Hierarchy walks stop at types matched by IsObject or IsValueTypeClass, so those never add
      // members or a base node.
      return !type.IsObject() && !type.IsValueTypeClass();
    }

    [CanBeNull]
    private static IObjectValueRole<TValue> FindNextBaseRoleWithVisibleMembers<TValue>(this IObjectValueRole<TValue> role) where TValue : class
    {
      var @base = role.Base;
      if (@base == null || !IsVisibleType(@base.Type))
        return null;

      var baseType = @base.Type;

      // Only the base type's declarations are tested, with the same filters as
      // GetPropertiesAndFields; if none pass, recursion moves one level up. E.g. for C : B : A,
      // with B empty and A having a field, A's role is returned.
      var anyVisibleMembers = baseType.GetProperties().Any(IsVisibleGetterProperty)
                              || baseType.GetFields().Any(IsVisibleField);

      return anyVisibleMembers ? @base : FindNextBaseRoleWithVisibleMembers(@base);
    }

    private static IReadOnlyList<IValueReference<TValue>> GetPropertiesAndFields<TValue>(IObjectValueRole<TValue> role) where TValue : class
    {
      var members = new List<IValueReference<TValue>>();
      members.AddRange(role.GetInstancePropertyReferences(IsVisibleGetterProperty));
      members.AddRange(role.GetInstanceFieldReferences(IsVisibleField));
      return members;
    }

    /// <summary>
    /// Walks from the value's role through its bases until a type fails IsVisibleType, recording
    /// each visible member in ordinal-keyed lists, most derived first. The bool in each entry marks
    /// that entry itself as omitted from the result.
    /// </summary>
    public static IReadOnlyList<IValueReference<TValue>> CollectMembersByOverridingRules<TValue>(this IObjectValueRole<TValue> valueRole, CancellationToken token = default)
      where TValue : class
    {
      var finalMembers = new List<IValueReference<TValue>>();
      var currentBaseRole = valueRole;
      CompactOneToListMap<string, (IValueReference<TValue> member, bool shouldHideBase)> subclassPropertiesAndFields
        = new CompactOneToListMap<string, (IValueReference<TValue> member, bool shouldHideBase)>(StringComparer.Ordinal);

      while (currentBaseRole != null && IsVisibleType(currentBaseRole.Type))
      {
        token.ThrowIfCancellationRequested();
        var properties = currentBaseRole.GetInstancePropertyReferences(IsVisibleGetterProperty);
        foreach (var property in properties)
        {
          if (subclassPropertiesAndFields.ContainsKey(property.DefaultName))
          {
            token.ThrowIfCancellationRequested();
            // Compares with the last entry recorded under this name, the nearest more-derived one
            // seen so far. Against a plain property, the base property is wrapped as a hidden base
            // member and omitted when the derived getter can override the base getter by its
            // flags. If either getter is null, nothing is recorded for it.
            var derivedMember = subclassPropertiesAndFields[property.DefaultName].Last().member;
            switch (derivedMember)
            {
              case InstancePropertyValueReference<TValue> derivedProperty:
                var childPropertyGetter = derivedProperty.Property.Getter;
                var basePropertyGetter = property.Property.Getter;
                if (childPropertyGetter != null && basePropertyGetter != null)
                {
                  var shouldHideBase = childPropertyGetter.CanOverrideByFlags(basePropertyGetter);
                  subclassPropertiesAndFields.AddValue(property.DefaultName, (new HiddenBaseMemberReferenceDecorator<TValue>(property, currentBaseRole.Type), shouldHideBase));
                }

                break;
              default:
                // we don't know, so keep both values
                subclassPropertiesAndFields.AddValue(property.DefaultName, (new HiddenBaseMemberReferenceDecorator<TValue>(property, currentBaseRole.Type), false));
                break;
            }
          }
          else
            subclassPropertiesAndFields.AddValue(property.DefaultName, (property, false));
        }

        var fields = currentBaseRole.GetInstanceFieldReferences(IsVisibleField);
        foreach (var field in fields)
        {
          token.ThrowIfCancellationRequested();
          // Same-named base fields are never omitted, only wrapped so they show as hidden base
          // members.
          if (subclassPropertiesAndFields.ContainsKey(field.DefaultName))
          {
            subclassPropertiesAndFields.AddValue(field.DefaultName, (new HiddenBaseMemberReferenceDecorator<TValue>(field, currentBaseRole.Type), false));
          }
          else
          {
            subclassPropertiesAndFields.AddValue(field.DefaultName, (field, false));
          }
        }

        currentBaseRole = currentBaseRole.Base;
      }

      foreach (var pair in subclassPropertiesAndFields)
      {
        token.ThrowIfCancellationRequested();
        var sameNameEntries = pair.Value;
        // Each name's entries come out base-most first. E.g. Derived overrides property P of Base
        // and both declare field f: the lists are P [P_D, hidden P_B flagged] and f [f_D, hidden
        // f_B], giving P_D, hidden f_B, f_D.
        for (int i = sameNameEntries.Count - 1; i >= 0; i--)
        {
          var (valueReference, shouldHideBase) = sameNameEntries[i];
          if (!shouldHideBase)
            finalMembers.Add(valueReference);
        }
      }

      return finalMembers;
    }
  }
}
