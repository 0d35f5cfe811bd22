// Stand-in for the IDE platform's user data holders (JetBrains.Util.Key, UserDataHolder)
using System;
using System.Collections.Generic;

namespace JetBrains.Util
{
  public class Key
  {
    public Key(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public override string ToString() => Name;
  }

  public class Key<T> : Key
  {
    public Key(string name) : base(name) { }
  }

  public interface IUserDataHolder
  {
    T GetData<T>(Key<T> key) where T : class;
    void PutData<T>(Key<T> key, T value) where T : class;
  }

  public class UserDataHolder : IUserDataHolder
  {
    private readonly Dictionary<Key, object> myData = new Dictionary<Key, object>();

    public T GetData<T>(Key<T> key) where T : class => myData.TryGetValue(key, out var value) ? (T) value : null;

    public void PutData<T>(Key<T> key, T value) where T : class => myData[key] = value;
  }

  public static class UserDataHolderEx
  {
    public static T GetOrCreateDataNoLock<T>(this IUserDataHolder holder, Key<T> key, Func<T> factory) where T : class
    {
      var value = holder.GetData(key);
      if (value == null)
        holder.PutData(key, value = factory());
      return value;
    }
  }
}
