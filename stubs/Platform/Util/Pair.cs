// Stand-in for the IDE platform's pair and hash map types (JetBrains.Util.Pair, HashMap)
using System.Collections.Generic;

namespace JetBrains.Util
{
  public readonly struct Pair<TFirst, TSecond>
  {
    public Pair(TFirst first, TSecond second)
    {
      First = first;
      Second = second;
    }

    public TFirst First { get; }
    public TSecond Second { get; }
  }

  public static class Pair
  {
    public static Pair<TFirst, TSecond> Of<TFirst, TSecond>(TFirst first, TSecond second) => new Pair<TFirst, TSecond>(first, second);
  }

  public class HashMap<TKey, TValue> : Dictionary<TKey, TValue>
  {
  }
}
