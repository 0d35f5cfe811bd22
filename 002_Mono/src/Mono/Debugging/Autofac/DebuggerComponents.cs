using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;

namespace Mono.Debugging.Autofac
{
  /// <summary>
  /// A component created with each debugger session; with a debugger type, only for sessions of that type or a type derived from it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class DebuggerSessionComponentAttribute : Attribute
  {
    public DebuggerSessionComponentAttribute(Type debuggerType = null)
    {
      DebuggerType = debuggerType;
    }

    public Type DebuggerType { get; }
  }

  /// <summary>
  /// A component shared by all debugger sessions.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class DebuggerGlobalComponentAttribute : Attribute
  {
  }

  /// <summary>
  /// A property the container sets after the component is created.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class InjectedAttribute : Attribute
  {
  }

  /// <summary>
  /// Registers the components of the given assemblies for one debugger type: each class under its own type and its interfaces,
  /// open generic classes as open generics, all single instances of the session's scope, with [Injected] properties set.
  /// </summary>
  public static class DebuggerComponentsScan
  {
    public static void RegisterComponents(this ContainerBuilder builder, Type debuggerType, IEnumerable<Assembly> assemblies)
    {
      foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract))
      {
        var sessionAttribute = type.GetCustomAttribute<DebuggerSessionComponentAttribute>();
        if (sessionAttribute == null && type.GetCustomAttribute<DebuggerGlobalComponentAttribute>() == null)
          continue;
        if (sessionAttribute?.DebuggerType != null && !sessionAttribute.DebuggerType.IsAssignableFrom(debuggerType))
          continue;
        if (type.IsGenericTypeDefinition)
          builder.RegisterGeneric(type).AsSelf().AsImplementedInterfaces().SingleInstance().OnActivated(args => InjectProperties(args.Context, args.Instance));
        else
          builder.RegisterType(type).AsSelf().AsImplementedInterfaces().As(BaseClasses(type)).SingleInstance().OnActivated(args => InjectProperties(args.Context, args.Instance));
      }
    }

    /// <summary>
    /// The abstract classes a component derives from, so that a component asked for by its base (a session by its back end's class) is found.
    /// </summary>
    private static Type[] BaseClasses(Type type)
    {
      var result = new List<Type>();
      for (var baseType = type.BaseType; baseType != null && baseType.IsAbstract; baseType = baseType.BaseType)
        result.Add(baseType);
      return result.ToArray();
    }

    private static void InjectProperties(IComponentContext context, object instance)
    {
      for (var type = instance.GetType(); type != null; type = type.BaseType)
      {
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
          if (property.GetCustomAttribute<InjectedAttribute>() != null && property.SetMethod != null && context.TryResolve(property.PropertyType, out var value))
            property.SetValue(instance, value);
        }
      }
    }
  }
}
