// Stand-in for the IDE platform's settings store, settings keys and entries (JetBrains.Application.Settings)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace JetBrains.Application.Settings
{
  [AttributeUsage(AttributeTargets.Class)]
  public class SettingsKeyAttribute : Attribute
  {
    public SettingsKeyAttribute(Type parent, string description)
    {
    }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class SettingsEntryAttribute : Attribute
  {
    public SettingsEntryAttribute(object defaultValue, string description)
    {
      DefaultValue = defaultValue;
    }

    public object DefaultValue { get; }
  }

  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class SettingsIndexedEntryAttribute : Attribute
  {
    public SettingsIndexedEntryAttribute(string description)
    {
    }
  }

  public interface IIndexedEntry<TIndex, TValue> { }

  public enum ContextRange
  {
    ApplicationWide
  }

  public interface IContextBoundSettingsStore
  {
    TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry);
    void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value);
    TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index);
    void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value);
  }

  public interface ISettingsStore
  {
    IContextBoundSettingsStore BindToContextTransient(ContextRange range);
    IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints);
  }

  public interface ISettingsStorageMountPoint
  {
    string Id { get; }
  }

  public class SettingsStorageMountPoint : ISettingsStorageMountPoint
  {
    public SettingsStorageMountPoint(string id)
    {
      Id = id;
    }

    public string Id { get; }
  }

  /// <summary>
  /// Keeps what is written, application-wide or in the layer of one mount point.
  /// </summary>
  [ShellComponent]
  public class SettingsStore : ISettingsStore, IContextBoundSettingsStore
  {
    private readonly Dictionary<string, object> myValues;
    private readonly Dictionary<string, Dictionary<string, object>> myMountPointValues;

    public SettingsStore() : this(new Dictionary<string, object>(), new Dictionary<string, Dictionary<string, object>>())
    {
    }

    private SettingsStore(Dictionary<string, object> values, Dictionary<string, Dictionary<string, object>> mountPointValues)
    {
      myValues = values;
      myMountPointValues = mountPointValues;
    }

    public IContextBoundSettingsStore BindToContextTransient(ContextRange range) => this;

    public IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints)
    {
      var id = mountPoints.First().Id;
      lock (myMountPointValues)
      {
        if (!myMountPointValues.TryGetValue(id, out var values))
          myMountPointValues[id] = values = new Dictionary<string, object>();
        return new SettingsStore(values, myMountPointValues);
      }
    }

    public TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry)
    {
      var member = GetMember(entry.Body);
      lock (myValues)
      {
        if (myValues.TryGetValue(NameOf(member, null), out var value))
          return (TValue) value;
      }
      var defaultValue = member.GetCustomAttribute<SettingsEntryAttribute>()?.DefaultValue;
      return defaultValue == null ? default : (TValue) Convert.ChangeType(defaultValue, typeof(TValue));
    }

    public void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value)
    {
      lock (myValues)
        myValues[NameOf(GetMember(entry.Body), null)] = value;
    }

    public TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index)
    {
      lock (myValues)
        return myValues.TryGetValue(NameOf(GetMember(entry.Body), index), out var value) ? (TValue) value : default;
    }

    public void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value)
    {
      lock (myValues)
        myValues[NameOf(GetMember(entry.Body), index)] = value;
    }

    private static MemberInfo GetMember(Expression body) =>
      (body as MemberExpression)?.Member ?? throw new ArgumentException("A settings entry must be a field or property of the settings key");

    private static string NameOf(MemberInfo member, object index) =>
      member.DeclaringType?.FullName + "." + member.Name + (index == null ? "" : "[" + index + "]");
  }
}
