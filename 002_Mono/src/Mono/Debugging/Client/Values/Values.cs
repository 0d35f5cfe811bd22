using JetBrains.Annotations;
using System.Collections.Generic;
using System.Threading;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Client.Values
{
  /// <summary>
  /// An object of the debugger's tree: a frame, a value, and the one it hangs under.
  /// </summary>
  public interface IDebuggerHierarchyObject
  {
    [CanBeNull] IDebuggerHierarchyObject Parent { get; }
  }

  /// <summary>
  /// A node of the values tree: a value or a group of them.
  /// </summary>
  public interface IValueEntity
  {
    IEnumerable<IValueEntity> GetChildren(IPresentationOptions options, CancellationToken token = default);
  }

  public interface IValue : IValueEntity
  {
    KeyPresentation GetKeyPresentation(IPresentationOptions options, CancellationToken token = default);
    IValuePresentation GetValuePresentation(IPresentationOptions options, CancellationToken token = default);
  }

  public interface IValue<TValue> : IValue where TValue : class
  {
    IValueRole GetPrimaryRole(IValueFetchOptions options);
  }

  /// <summary>
  /// A named group whose children are enumerated when it is expanded.
  /// </summary>
  public class SimpleEntityGroup : IValueEntity
  {
    private readonly IEnumerable<IValueEntity> myChildren;

    public SimpleEntityGroup(string name, IEnumerable<IValueEntity> children)
    {
      Name = name;
      myChildren = children;
    }

    public string Name { get; }

    public IEnumerable<IValueEntity> GetChildren(IPresentationOptions options, CancellationToken token = default) => myChildren;

    public override string ToString() => Name;
  }
}
