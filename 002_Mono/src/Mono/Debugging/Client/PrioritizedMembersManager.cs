/*
 * Keeps, per tag string, a set of member names marked as prioritized. Type and method tags come
 * from TagUtil, so all generic instantiations of one definition share a set. The extension helpers
 * report whether a frame has any pinned entries, and whether a given member or local is among
 * them.
 */
using System.Collections.Generic;

using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;

using MetadataLite.API;

using Mono.Debugging.Autofac;

namespace Mono.Debugging.Client
{
  [DebuggerSessionComponent]
  public class PrioritizedMembersManager : IPrioritizedMembersManager
  {
    /// <summary>
    /// Values are kept as sets, so adding the same member twice under one tag keeps a single entry.
    /// </summary>
    private readonly OneToSetMap<string, string> myTagToMembersMap =
      new OneToSetMap<string, string>();

    public void AddPrioritizedMember([NotNull] string tag, [NotNull] string memberName)
    {
      myTagToMembersMap.Add(tag, memberName);
    }

    public void RemovePrioritizedMember([NotNull] string tag, [NotNull] string memberName)
    {
      myTagToMembersMap.Remove(tag, memberName);
    }
    
    /// <summary>
    /// An unknown tag yields an empty set rather than null.
    /// </summary>
    [NotNull]
    public ISet<string> GetPrioritizedMembers([NotNull] string tag) =>
    myTagToMembersMap.GetValuesSafe(tag);

    public void AddPrioritizedMember(Lifetime lifetime, string parentTag, string memberName)
    {
      AddPrioritizedMember(parentTag, memberName);
      // Removal on termination is not reference-counted. If two lifetimes add the same pair, the
      // first to end removes it for both.
      lifetime.OnTermination(() => RemovePrioritizedMember(parentTag, memberName));
    }

    public ISet<string> GetMembersForType(IMetadataTypeLite type) => GetPrioritizedMembers(type.GetTag());
  }

  public static class PrioritizedMembersManagerUtil
  {
    /// <summary>
    /// Frames and locals share the method tag, so any pinned local of the method counts as a pinned
    /// item.
    /// </summary>
    public static bool FrameHasPinnedItems(this PrioritizedMembersManager manager,
      IMetadataMethodLite method)
      => manager.GetPrioritizedMembers(method.GetTag()).Count > 0;
    
    public static bool IsMemberPinned(this PrioritizedMembersManager manager,
      IMetadataTypeLite type, string memberName)
      => manager.GetMembersForType(type).Contains(memberName);

    public static bool IsLocalPinned(this PrioritizedMembersManager manager,
      IMetadataMethodLite method, string localName)
      => manager.GetPrioritizedMembers(method.GetTag()).Contains(localName);
  }
}
