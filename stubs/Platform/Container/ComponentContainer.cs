// Stand-in for the IDE platform's component container that creates shell, solution and snapshot components, each with its lifetime and logger (JetBrains.Application.Components)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Application.Catalogs;
using JetBrains.Lifetimes;

namespace JetBrains.Application.Components
{
  public interface IComponentContainer
  {
    T GetComponent<T>();
    T TryGetComponent<T>() where T : class;
  }

  public class ComponentContainer : IComponentContainer
  {
    private readonly Lifetime myLifetime;
    private ComponentContainer myParent;
    private Assembly[] myAssemblies = new Assembly[0];
    private readonly List<object> myComponents = new List<object>();
    private readonly List<Type> myTypes = new List<Type>();
    private readonly HashSet<Type> myCreating = new HashSet<Type>();
    private Lifetime? myComponentsLifetime;

    public ComponentContainer(Lifetime lifetime, IEnumerable<Assembly> assemblies, params object[] hostComponents)
      : this(lifetime, null, typeof(ShellComponentAttribute), assemblies, hostComponents)
    {
    }

    protected ComponentContainer(Lifetime lifetime, ComponentContainer parent, Type level, IEnumerable<Assembly> assemblies, object[] hostComponents)
      : this(lifetime, level.Name)
    {
      if (parent != null)
        ChainTo(parent);
      foreach (var component in hostComponents)
        Register(component);
      RegisterCatalog(level, new PartCatalogSet(assemblies));
      Compose();
    }

    /// <summary>
    /// An empty container; register its catalog, parent and instances, then compose it.
    /// </summary>
    public ComponentContainer(Lifetime lifetime, string name)
    {
      myLifetime = lifetime;
      myComponents.Add(this);
    }

    public Lifetime Lifetime => myLifetime;

    public Assembly[] Assemblies => myAssemblies;

    public void RegisterCatalog<TAttribute>(IPartCatalogSet catalogs) where TAttribute : Attribute => RegisterCatalog(typeof(TAttribute), catalogs);

    public void RegisterCatalog(Type level, IPartCatalogSet catalogs)
    {
      myAssemblies = myAssemblies.Concat(catalogs.Assemblies).Distinct().ToArray();
      myTypes.AddRange(catalogs.Assemblies.Distinct()
        .SelectMany(assembly => assembly.GetTypes())
        .Where(type => type.IsClass && !type.IsAbstract && type.IsDefined(level, false)));
    }

    public void ChainTo(ComponentContainer parent)
    {
      myParent = parent;
      if (myAssemblies.Length == 0)
        myAssemblies = parent.Assemblies;
    }

    /// <summary>
    /// Adds a ready instance; a registered lifetime is the one the composed components are bound to.
    /// </summary>
    public void Register(object component)
    {
      if (component is Lifetime lifetime)
        myComponentsLifetime = lifetime;
      else
        myComponents.Add(component);
      if (component is IContainerOwner owner)
        owner.Container = this;
    }

    /// <summary>
    /// Adds a type to create with the others.
    /// </summary>
    public void Register<T>() => myTypes.Add(typeof(T));

    /// <summary>
    /// Creates the registered types; a type that another one derives from is hidden by it.
    /// </summary>
    public void Compose()
    {
      myTypes.RemoveAll(type => myComponents.Skip(1).Any(type.IsInstanceOfType));
      myTypes.RemoveAll(type => myTypes.Any(other => other != type && (type.IsAssignableFrom(other) || typeof(IHideImplementation<>).MakeGenericType(type).IsAssignableFrom(other))));
      foreach (var type in myTypes.ToList())
        GetOrCreate(type);
    }

    /// <summary>
    /// Creates the components of a lower level (solution, snapshot) with this container's components as their dependencies.
    /// </summary>
    public ComponentContainer CreateChild(Lifetime lifetime, Type level, params object[] hostComponents) =>
      new ComponentContainer(lifetime, this, level, myAssemblies, hostComponents);

    public T GetComponent<T>() => (T) Resolve(typeof(T));

    public T TryGetComponent<T>() where T : class => AllOf(typeof(T)).FirstOrDefault() as T ?? myParent?.TryGetComponent<T>();

    private object GetOrCreate(Type type)
    {
      var existing = myComponents.FirstOrDefault(type.IsInstanceOfType);
      if (existing != null)
        return existing;
      if (!myCreating.Add(type))
        throw new InvalidOperationException("Circular component dependency on " + type);
      var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
      var componentLifetime = (myComponentsLifetime ?? myLifetime).CreateNested();
      var arguments = constructor.GetParameters()
        .Select(p => p.ParameterType == typeof(Lifetime) ? componentLifetime.Lifetime :
          p.ParameterType == typeof(JetBrains.Util.ILogger) ? JetBrains.Util.Logging.Logger.GetLogger(type) : Resolve(p.ParameterType))
        .ToArray();
      var component = constructor.Invoke(arguments);
      if (component is IDisposable disposable)
        componentLifetime.OnTermination(disposable.Dispose);
      myCreating.Remove(type);
      myComponents.Add(component);
      return component;
    }

    private object Resolve(Type type)
    {
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
      {
        var itemType = type.GetGenericArguments()[0];
        var items = AllOf(itemType).Concat(myParent == null ? new object[0] : (IEnumerable<object>) myParent.Resolve(type)).ToArray();
        var array = Array.CreateInstance(itemType, items.Length);
        items.CopyTo(array, 0);
        return array;
      }
      var found = AllOf(type).ToList();
      if (found.Count == 0 && myParent != null)
        return myParent.Resolve(type);
      if (found.Count != 1)
        throw new InvalidOperationException($"{found.Count} components of type {type}");
      return found[0];
    }

    private IEnumerable<object> AllOf(Type type)
    {
      foreach (var candidate in myTypes.Where(type.IsAssignableFrom))
        GetOrCreate(candidate);
      return myComponents.Where(type.IsInstanceOfType).ToList();
    }

    private class PartCatalogSet : IPartCatalogSet
    {
      public PartCatalogSet(IEnumerable<Assembly> assemblies)
      {
        Assemblies = assemblies.ToArray();
      }

      public IEnumerable<Assembly> Assemblies { get; }
    }
  }
}

namespace JetBrains.Application.Components
{
  /// <summary>
  /// An object that is given the container it is registered in (a solution gets its solution container).
  /// </summary>
  public interface IContainerOwner
  {
    ComponentContainer Container { set; }
  }
}

namespace JetBrains.Application.Catalogs
{
  public interface IPartCatalogSet
  {
    IEnumerable<Assembly> Assemblies { get; }
  }
}

namespace JetBrains.Application.Environment
{
  using JetBrains.Application.Components;

  /// <summary>
  /// The assemblies whose parts the shell was composed from.
  /// </summary>
  [ShellComponent]
  public class ShellPartCatalogSet : IPartCatalogSet
  {
    public ShellPartCatalogSet(ComponentContainer shell)
    {
      Assemblies = shell.Assemblies;
    }

    public IEnumerable<Assembly> Assemblies { get; }
  }
}

namespace JetBrains.Application.Components
{
  /// <summary>
  /// A component that stands in place of the given one, which is then not created.
  /// </summary>
  public interface IHideImplementation<T> { }
}
