/*
 * Value key for a method, identified by module Mvid and method token, as active on one thread. The
 * nested comparer treats two keys as equal only when all three fields match, and mixes the three
 * into one hash.
 */
using System;
using System.Collections.Generic;

namespace Mono.Debugging.Win32.Enc
{
  public struct ActiveMethodKey
  {
    public Guid Mvid { get; }
    public int MethodToken { get; }
    public int ThreadId { get; }

    public ActiveMethodKey(Guid mvid, int methodToken, int threadId)
    {
      Mvid = mvid;
      MethodToken = methodToken;
      ThreadId = threadId;
    }

    internal sealed class EqualityComparer : IEqualityComparer<ActiveMethodKey>
    {
      public static IEqualityComparer<ActiveMethodKey> Instance { get; } = new EqualityComparer();

      public bool Equals(ActiveMethodKey x, ActiveMethodKey y)
      {
        return x.Mvid.Equals(y.Mvid)
               && x.MethodToken == y.MethodToken
               && x.ThreadId == y.ThreadId;
      }

      public int GetHashCode(ActiveMethodKey obj)
      {
        // unchecked lets the multiplications wrap around instead of throwing when the project
        // builds with overflow checking.
        unchecked
        {
          int hashCode = obj.Mvid.GetHashCode();
          hashCode = (hashCode * 397) ^ obj.MethodToken;
          hashCode = (hashCode * 397) ^ obj.ThreadId;
          return hashCode;
        }
      }
    }
  }
}
