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
    /// <summary>
    /// The stub keeps neither the parent key type nor the description, unlike the platform's
    /// attribute, which exposes both so that keys form a tree under their parent.
    /// </summary>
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

  /// <summary>
  /// Which layers a bound store reads and writes: the application-wide one, or over it the layer of the solution that a data context holds.
  /// A range given as a function is asked again on each use.
  /// </summary>
  public class ContextRange
  {
    private readonly Func<JetBrains.Application.DataContext.IDataContext> myDataContext;

    private ContextRange(Func<JetBrains.Application.DataContext.IDataContext> dataContext) => myDataContext = dataContext;

    public static readonly ContextRange ApplicationWide = new ContextRange(() => null);

    public static ContextRange Smart(JetBrains.Application.DataContext.IDataContext dataContext) => new ContextRange(() => dataContext);

    public static ContextRange Smart(Func<JetBrains.Application.DataContext.IDataContext> dataContext) => new ContextRange(dataContext);

    internal bool IsLive => this != ApplicationWide;

    internal JetBrains.ProjectModel.ISolution Solution => myDataContext()?.GetData(JetBrains.ProjectModel.DataContext.ProjectModelDataConstants.SOLUTION);
  }

  public interface ISettingsSchema
  {
    void RegisterDefaults(JetBrains.Application.Settings.Implementation.HaveDefaultSettings defaults);
    IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints);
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
    public SettingsIndexedEntry(string name, Type indexType, Type valueType) : base(name)
    {
      IndexType = indexType;
      ValueType = valueType;
    }

    public Type IndexType { get; }

    public Type ValueType { get; }
  }

  public class SettingsSchema
  {
    public SettingsKey GetKey<TKey>() => new SettingsKey(typeof(TKey).FullName);


    public SettingsIndexedEntry GetIndexedEntry<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry) =>
      new SettingsIndexedEntry(SettingsStore.NameOf(entry.Body), typeof(TIndex), typeof(TValue));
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
    IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices);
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
  /// Given a file, it reads the application-wide values from it and writes them back on each change; so does the layer of a mount point that names a file in an existing folder.
  /// </summary>
  [ShellComponent]
  public class SettingsStore : ISettingsStore, IContextBoundSettingsStoreLive, ISettingsSchema
  {
    private readonly Layer myLayer;
    private readonly Family myFamily;
    private readonly SettingsStore myFallback;

    public SettingsStore() : this(new Layer())
    {
    }

    public SettingsStore(JetBrains.Util.FileSystemPath file) : this(Layer.Load(file))
    {
    }

    private SettingsStore(Layer layer)
    {
      myLayer = layer;
      myFamily = new Family();
      myFallback = myFamily.Defaults = new SettingsStore(myFamily.MountPointLayers[DefaultsMountPoint.Id] = new Layer(), myFamily, null);
    }

    private SettingsStore(Layer layer, Family family, SettingsStore fallback)
    {
      myLayer = layer;
      myFamily = family;
      myFallback = fallback;
    }

    /// <summary>
    /// The layer that the default settings providers fill, under the application-wide one.
    /// </summary>
    public static readonly ISettingsStorageMountPoint DefaultsMountPoint = new SettingsStorageMountPoint("Defaults");

    public SettingsSchema Schema { get; } = new SettingsSchema();

    private SettingsStore Root => myFallback == null || myFallback == myFamily.Defaults ? this : myFallback.Root;

    public IContextBoundSettingsStore BindToContextTransient(ContextRange range)
    {
      var solution = range.Solution;
      return solution == null ? Root : Root.BindToMountPoint(solution.SolutionFilePath.FullPath + ".DotSettings", Root);
    }

    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange range) => range.IsLive ? new LiveStore(this, range) : Root;

    /// <summary>
    /// Only the first mount point is bound, and an empty sequence throws from First; the platform's
    /// store binds over all the mount points it is given.
    /// </summary>
    public IContextBoundSettingsStore BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mountPoints) => BindToMountPoint(mountPoints.First().Id, null);

    private SettingsStore BindToMountPoint(string id, SettingsStore fallback)
    {
      lock (myFamily.MountPointLayers)
      {
        if (id == DefaultsMountPoint.Id)
          return myFamily.Defaults;
        if (!myFamily.MountPointLayers.TryGetValue(id, out var layer))
        {
          var file = JetBrains.Util.FileSystemPath.Parse(System.IO.Path.GetFullPath(id));
          myFamily.MountPointLayers[id] = layer = file.Parent.ExistsDirectory ? Layer.Load(file) : new Layer();
        }
        return new SettingsStore(layer, myFamily, fallback);
      }
    }

    public void RegisterDefaults(JetBrains.Application.Settings.Implementation.HaveDefaultSettings defaults)
    {
      lock (myFamily.PendingDefaults)
        myFamily.PendingDefaults.Add(defaults);
    }

    /// <summary>
    /// The default settings providers fill their layer when a value is first read after they were created.
    /// </summary>
    private void ApplyDefaults()
    {
      List<JetBrains.Application.Settings.Implementation.HaveDefaultSettings> pending;
      lock (myFamily.PendingDefaults)
      {
        pending = myFamily.PendingDefaults.ToList();
        myFamily.PendingDefaults.Clear();
      }
      foreach (var defaults in pending)
        defaults.InitDefaultSettings(DefaultsMountPoint);
    }

    public TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry)
    {
      var member = GetMember(entry.Body);
      lock (myLayer)
      {
        if (myLayer.Values.TryGetValue(NameOf(entry.Body), out var value))
          return (TValue) Read(value, typeof(TValue));
      }
      if (myFallback != null)
        return myFallback.GetValue(entry);
      var defaultValue = member.GetCustomAttribute<SettingsEntryAttribute>()?.DefaultValue;
      return defaultValue == null ? default : (TValue) Convert.ChangeType(defaultValue, typeof(TValue));
    }

    public void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value)
    {
      var name = NameOf(entry.Body);
      lock (myLayer)
        myLayer.Values[name] = value;
      FireChanged(name);
    }

    /// <summary>
    /// A change of a solution's layer is told to those who listen to the application-wide one too.
    /// </summary>
    private void FireChanged(string name)
    {
      myLayer.Changed.Fire(name);
      if (myFallback != null && myFallback != myFamily.Defaults)
        myFallback.myLayer.Changed.Fire(name);
    }

    public void ResetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry)
    {
      var name = NameOf(entry.Body);
      lock (myLayer)
      {
        myLayer.Values.Remove(name);
        myLayer.Indexed.Remove(name);
      }
      FireChanged(name);
    }

    public TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index) =>
      EnumIndexedValues(Schema.GetIndexedEntry(entry)).TryGetValue(index, out var value) ? (TValue) value : default;

    public void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value)
    {
      var name = NameOf(entry.Body);
      lock (myLayer)
      {
        if (!myLayer.Indexed.TryGetValue(name, out var values))
          myLayer.Indexed[name] = values = new Dictionary<string, object>();
        values[Convert.ToString(index, System.Globalization.CultureInfo.InvariantCulture)] = value;
      }
      FireChanged(name);
    }

    /// <summary>
    /// The entry's values of this layer over those of the layers under it; indices are kept as text, and each is converted to the entry's types when read.
    /// </summary>
    public IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry)
    {
      if (myFallback == null)
        ApplyDefaults();
      var result = myFallback?.EnumIndexedValues(entry) ?? new Dictionary<object, object>();
      lock (myLayer)
      {
        if (myLayer.Indexed.TryGetValue(entry.Name, out var values))
          foreach (var pair in values)
            result[Read(pair.Key, entry.IndexType)] = Read(pair.Value, entry.ValueType);
      }
      return result;
    }

    /// <summary>
    /// The key indices are ignored here, so every value of the entry comes back; the platform's
    /// store narrows the result to the indices given for the keys.
    /// </summary>
    public IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices) => EnumIndexedValues(entry);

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

    private static object Read(object value, Type type) =>
      value is string text && type != typeof(string) ? Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture) : value;

    private static MemberInfo GetMember(Expression body) =>
      (body as MemberExpression)?.Member ?? throw new ArgumentException("A settings entry must be a field or property of the settings key");

    internal static string NameOf(Expression body)
    {
      var member = GetMember(body);
      return member.DeclaringType?.FullName + "." + member.Name;
    }

    private class Family
    {
      public readonly Dictionary<string, Layer> MountPointLayers = new Dictionary<string, Layer>();
      public readonly List<JetBrains.Application.Settings.Implementation.HaveDefaultSettings> PendingDefaults = new List<JetBrains.Application.Settings.Implementation.HaveDefaultSettings>();
      public SettingsStore Defaults;
    }

    /// <summary>
    /// A store bound to a range that is asked again on each use.
    /// </summary>
    private class LiveStore : IContextBoundSettingsStoreLive
    {
      private readonly SettingsStore myStore;
      private readonly ContextRange myRange;

      public LiveStore(SettingsStore store, ContextRange range)
      {
        myStore = store;
        myRange = range;
      }

      private IContextBoundSettingsStore Current => myStore.BindToContextTransient(myRange);

      public SettingsSchema Schema => myStore.Schema;
      public TValue GetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry) => Current.GetValue(entry);
      public void SetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry, TValue value) => Current.SetValue(entry, value);
      public void ResetValue<TKey, TValue>(Expression<Func<TKey, TValue>> entry) => Current.ResetValue(entry);
      public TValue GetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index) => Current.GetIndexedValue(entry, index);
      public void SetIndexedValue<TKey, TIndex, TValue>(Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value) => Current.SetIndexedValue(entry, index, value);
      public IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry) => Current.EnumIndexedValues(entry);
      public IDictionary<object, object> EnumIndexedValues(SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices) => Current.EnumIndexedValues(entry);
      public IProperty<TValue> GetValueProperty<TKey, TValue>(Lifetime lifetime, Expression<Func<TKey, TValue>> entry) => myStore.Root.GetValueProperty(lifetime, entry);
      public void AdviseChange(Lifetime lifetime, SettingsSchemaItem item, Action onChange) => myStore.Root.AdviseChange(lifetime, item, onChange);
    }

    private class Layer
    {
      public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
      public readonly Dictionary<string, Dictionary<string, object>> Indexed = new Dictionary<string, Dictionary<string, object>>();
      public readonly Signal<string> Changed = new Signal<string>("SettingsStore.Changed");

      /// <summary>
      /// The values of the file, as text: each is converted to its entry's type when read. An entry with an index belongs to an indexed entry;
      /// one without a value is left out, so it reads as the entry's default.
      /// </summary>
      public static Layer Load(JetBrains.Util.FileSystemPath file)
      {
        var layer = new Layer();
        if (file.ExistsFile)
        {
          // The file read here, and written back below, is a flat Settings element of Entry
          // elements with Key, Index and Value attributes, not the XAML resource dictionary that
          // the platform keeps in its .DotSettings files.
          foreach (var entry in System.Xml.Linq.XDocument.Load(file.FullPath).Root.Elements("Entry").Where(entry => entry.Attribute("Value") != null))
          {
            var key = (string) entry.Attribute("Key");
            if (entry.Attribute("Index") == null)
              layer.Values[key] = (string) entry.Attribute("Value");
            else
            {
              if (!layer.Indexed.TryGetValue(key, out var values))
                layer.Indexed[key] = values = new Dictionary<string, object>();
              values[(string) entry.Attribute("Index")] = (string) entry.Attribute("Value");
            }
          }
        }
        layer.Changed.Advise(Lifetime.Eternal, _ =>
        {
          lock (layer)
            new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("Settings", layer.Values.Select(pair => Entry(pair.Key, null, pair.Value)),
              layer.Indexed.SelectMany(indexed => indexed.Value.Select(pair => Entry(indexed.Key, pair.Key, pair.Value))))).Save(file.FullPath);
        });
        return layer;
      }

      private static System.Xml.Linq.XElement Entry(string key, string index, object value) =>
        new System.Xml.Linq.XElement("Entry", new System.Xml.Linq.XAttribute("Key", key), index == null ? null : new System.Xml.Linq.XAttribute("Index", index),
          new System.Xml.Linq.XAttribute("Value", Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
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

namespace JetBrains.Application.Settings.Implementation
{
  /// <summary>
  /// Marks a provider of default settings; the container creates it with the shell.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class DefaultSettingsAttribute : ShellComponentAttribute
  {
    public DefaultSettingsAttribute(Type settingsKey) => SettingsKey = settingsKey;
    public Type SettingsKey { get; }
  }

  /// <summary>
  /// Fills the defaults layer of the settings with its values.
  /// </summary>
  public abstract class HaveDefaultSettings
  {
    private readonly ISettingsSchema mySchema;

    protected HaveDefaultSettings(ISettingsSchema settingsSchema, JetBrains.Util.ILogger logger)
    {
      mySchema = settingsSchema;
      settingsSchema.RegisterDefaults(this);
    }

    public abstract string Name { get; }

    public abstract void InitDefaultSettings(ISettingsStorageMountPoint mountPoint);

    protected void SetIndexedValue<TKey, TIndex, TValue>(ISettingsStorageMountPoint mountPoint, Expression<Func<TKey, IIndexedEntry<TIndex, TValue>>> entry, TIndex index, TValue value) =>
      mySchema.BindToMountPoints(new[] {mountPoint}).SetIndexedValue(entry, index, value);
  }
}
