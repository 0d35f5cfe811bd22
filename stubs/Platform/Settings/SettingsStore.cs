// Stand-in for the IDE platform's settings store, settings keys and entries (JetBrains.Application.Settings)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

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

  /// <summary>
  /// A settings key, or one of its entries, by name.
  /// </summary>
  public abstract class SettingsSchemaItem
  {
    protected SettingsSchemaItem(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public bool Covers(string entryName) => entryName == Name || entryName.StartsWith(Name + ".");
  }

  public class SettingsKey : SettingsSchemaItem
  {
    public SettingsKey(string name) : base(name) { }
  }

  public class SettingsEntry : SettingsSchemaItem
  {
    public SettingsEntry(string name) : base(name) { }
  }

  public class SettingsIndexedEntry : SettingsSchemaItem
  {
    public SettingsIndexedEntry(string name) : base(name) { }
  }

  public class SettingsSchema
  {
    public SettingsKey GetKey<TKey>() => new SettingsKey(typeof(TKey).FullName);

    public SettingsEntry GetScalarEntry<TKey, TValue>(Expression<Func<TKey, TValue>> entry) => new SettingsEntry(SettingsStore.NameOf(entry.Body));

    public SettingsIndexedEntry GetIndexedEntry<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry) =>
      new SettingsIndexedEntry(SettingsStore.NameOf(entry.Body));
  }

  public interface IContextBoundSettingsStore
  {
    SettingsSchema Schema { get; }
    TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry);
    void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value);
    void ResetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry);
    TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index);
    void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value);
    IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry);
    IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry);
    void AdviseChange(Lifetime lifetime, SettingsSchemaItem item, Action onChange);
  }

  public interface IContextBoundSettingsStoreLive : IContextBoundSettingsStore
  {
  }

  public interface ISettingsStore
  {
    SettingsSchema Schema { get; }
    IContextBoundSettingsStore BindToContextTransient(ContextRange range);
    IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange range);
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
  /// Keeps what is written, application-wide or in the layer of one mount point, and tells who advised a change.
  /// Given a file, it reads the application-wide values from it and writes them back on each change.
  /// </summary>
  [ShellComponent]
  public class SettingsStore : ISettingsStore, IContextBoundSettingsStoreLive
  {
    private readonly Layer myLayer;
    private readonly Dictionary<string, Layer> myMountPointLayers;

    public SettingsStore() : this(new Layer(), new Dictionary<string, Layer>())
    {
    }

    public SettingsStore(JetBrains.Util.FileSystemPath file) : this(Layer.Load(file), new Dictionary<string, Layer>())
    {
    }

    private SettingsStore(Layer layer, Dictionary<string, Layer> mountPointLayers)
    {
      myLayer = layer;
      myMountPointLayers = mountPointLayers;
    }

    public SettingsSchema Schema { get; } = new SettingsSchema();

    public IContextBoundSettingsStore BindToContextTransient(ContextRange range) => this;

    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange range) => this;

    public IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints)
    {
      var id = mountPoints.First().Id;
      lock (myMountPointLayers)
      {
        if (!myMountPointLayers.TryGetValue(id, out var layer))
          myMountPointLayers[id] = layer = new Layer();
        return new SettingsStore(layer, myMountPointLayers);
      }
    }

    public TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry)
    {
      var member = GetMember(entry.Body);
      lock (myLayer)
      {
        if (myLayer.Values.TryGetValue(NameOf(entry.Body), out var value))
          return value is string text && typeof(TValue) != typeof(string) ? (TValue) Convert.ChangeType(text, typeof(TValue), System.Globalization.CultureInfo.InvariantCulture) : (TValue) value;
      }
      var defaultValue = member.GetCustomAttribute<SettingsEntryAttribute>()?.DefaultValue;
      return defaultValue == null ? default : (TValue) Convert.ChangeType(defaultValue, typeof(TValue));
    }

    public void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value)
    {
      var name = NameOf(entry.Body);
      lock (myLayer)
        myLayer.Values[name] = value;
      myLayer.Changed.Fire(name);
    }

    public void ResetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry)
    {
      var name = NameOf(entry.Body);
      lock (myLayer)
      {
        myLayer.Values.Remove(name);
        myLayer.Indexed.Remove(name);
      }
      myLayer.Changed.Fire(name);
    }

    public TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index)
    {
      lock (myLayer)
        return myLayer.Indexed.TryGetValue(NameOf(entry.Body), out var values) && values.TryGetValue(index, out var value) ? (TValue) value : default;
    }

    public void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value)
    {
      var name = NameOf(entry.Body);
      lock (myLayer)
      {
        if (!myLayer.Indexed.TryGetValue(name, out var values))
          myLayer.Indexed[name] = values = new Dictionary<object, object>();
        values[index] = value;
      }
      myLayer.Changed.Fire(name);
    }

    public IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry)
    {
      lock (myLayer)
        return myLayer.Indexed.TryGetValue(entry.Name, out var values) ? new Dictionary<object, object>(values) : new Dictionary<object, object>();
    }

    /// <summary>
    /// A property that follows the entry and writes what it is set to back to it.
    /// </summary>
    public IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry)
    {
      var name = NameOf(entry.Body);
      var property = new Property<TValue>(lifetime, name, GetValue(entry));
      myLayer.Changed.Advise(lifetime, changed =>
      {
        if (changed == name)
          property.Value = GetValue(entry);
      });
      property.Change.Advise(lifetime, args =>
      {
        if (args.HasNew && !EqualityComparer<TValue>.Default.Equals(GetValue(entry), args.New))
          SetValue(entry, args.New);
      });
      return property;
    }

    public void AdviseChange(Lifetime lifetime, SettingsSchemaItem item, Action onChange) =>
      myLayer.Changed.Advise(lifetime, changed =>
      {
        if (item.Covers(changed))
          onChange();
      });

    private static MemberInfo GetMember(Expression body) =>
      (body as MemberExpression)?.Member ?? throw new ArgumentException("A settings entry must be a field or property of the settings key");

    internal static string NameOf(Expression body)
    {
      var member = GetMember(body);
      return member.DeclaringType?.FullName + "." + member.Name;
    }

    private class Layer
    {
      public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
      public readonly Dictionary<string, Dictionary<object, object>> Indexed = new Dictionary<string, Dictionary<object, object>>();
      public readonly Signal<string> Changed = new Signal<string>("SettingsStore.Changed");

      /// <summary>
      /// The values of the file, as text: each is converted to its entry's type when read.
      /// </summary>
      public static Layer Load(JetBrains.Util.FileSystemPath file)
      {
        var layer = new Layer();
        if (file.ExistsFile)
        {
          foreach (var entry in System.Xml.Linq.XDocument.Load(file.FullPath).Root.Elements("Entry"))
            layer.Values[(string) entry.Attribute("Key")] = (string) entry.Attribute("Value");
        }
        layer.Changed.Advise(Lifetime.Eternal, _ =>
        {
          lock (layer)
            new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("Settings", layer.Values.Select(pair =>
              new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Key", pair.Key),
                new System.Xml.Linq.XAttribute("Value", Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)))))).Save(file.FullPath);
        });
        return layer;
      }
    }
  }
}

namespace JetBrains.Application.Settings.WellKnownRootKeys
{
  [SettingsKey(typeof(object), "Environment settings")]
  public class EnvironmentSettings
  {
  }
}
