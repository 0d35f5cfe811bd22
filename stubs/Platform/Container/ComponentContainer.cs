// Stand-in for the IDE platform's component container that creates shell, solution and snapshot components (JetBrains.Application.Components)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Lifetimes;

namespace JetBrains.Application.Components
{
  public class ComponentContainer
  {
    private readonly Lifetime myLifetime;
    private readonly ComponentContainer myParent;
    private readonly Assembly[] myAssemblies;
    private readonly List<object> myComponents = new List<object>();
    private readonly List<Type> myTypes;
    private readonly HashSet<Type> myCreating = new HashSet<Type>();

    public ComponentContainer(Lifetime lifetime, IEnumerable<Assembly> assemblies, params object[] hostComponents)
      : this(lifetime, null, typeof(ShellComponentAttribute), assemblies, hostComponents)
    {
    }

    protected ComponentContainer(Lifetime lifetime, ComponentContainer parent, Type level, IEnumerable<Assembly> assemblies, object[] hostComponents)
    {
      myLifetime = lifetime;
      myParent = parent;
      myAssemblies = assemblies.Distinct().ToArray();
      myComponents.Add(this);
      myComponents.AddRange(hostComponents);
      myTypes = myAssemblies
        .SelectMany(assembly => assembly.GetTypes())
        .Where(type => type.IsClass && !type.IsAbstract && type.IsDefined(level, false))
        .Where(type => !hostComponents.Any(type.IsInstanceOfType))
        .ToList();
      foreach (var type in myTypes)
        GetOrCreate(type);
    }

    public Lifetime Lifetime => myLifetime;

    public Assembly[] Assemblies => myAssemblies;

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
      var componentLifetime = myLifetime.CreateNested();
      var arguments = constructor.GetParameters()
        .Select(p => p.ParameterType == typeof(Lifetime) ? componentLifetime.Lifetime : Resolve(p.ParameterType))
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
  }
}
