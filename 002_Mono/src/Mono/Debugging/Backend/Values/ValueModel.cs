/*
 * Wires how a debugger session turns a reference into something the values tree shows. A reference
 * asks a role factory for its primary role. ReferenceBasedValue offers that role to the facade's
 * presenters, highest priority first, and to its children renderers, and otherwise falls back to
 * array elements or object members. ObjectValueRoleBase makes member references whose reads call
 * back into a back end's ReadField and Call. ClrValueBase lets nested presentations on one thread
 * share a data holder, and the adaptor and invocator interfaces let a back end create values and
 * call static methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;
using MetadataLite.API;
using MetadataLite.Services;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.Render.ChildrenRenderers;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using TypeSystem;

namespace Mono.Debugging.Backend.Values
{
  /// <summary>
  /// The value services of a session: how references get their roles, how values are made, shown and expanded.
  /// </summary>
  public interface IValueServicesFacade<TValue> where TValue : class
  {
    IValueRoleFactory<TValue> RoleFactory { get; }
    IValueFactory<TValue> ValueFactory { get; }
    /// <summary>
    /// ValueServicesFacade fills this in descending Priority order, and ReferenceBasedValue relies
    /// on that order by taking the first presenter that accepts.
    /// </summary>
    IReadOnlyList<IValuePresenter<TValue>> Presenters { get; }
    IReadOnlyList<IChildrenRenderer<TValue>> ChildrenRenderers { get; }
    [CanBeNull] ITypeUniverse TypeUniverse { get; }
  }

  [DebuggerSessionComponent]
  public class ValueServicesFacade<TValue> : IValueServicesFacade<TValue> where TValue : class
  {
    public ValueServicesFacade(IValueRoleFactory<TValue> roleFactory, IValueFactory<TValue> valueFactory,
      IEnumerable<IValuePresenter<TValue>> presenters, IEnumerable<IChildrenRenderer<TValue>> childrenRenderers)
    {
      RoleFactory = roleFactory;
      ValueFactory = valueFactory;
      // OrderByDescending is a stable sort, so presenters of equal priority keep their
      // registration order: priorities 0, 10, 0 from A, B, C give B, A, C. ToList fixes that order
      // once for the session.
      Presenters = presenters.OrderByDescending(presenter => presenter.Priority).ToList();
      // Sorted the same way, so a renderer that overrides Priority above 0 is tried before one
      // keeping the ChildrenRendererBase default.
      ChildrenRenderers = childrenRenderers.OrderByDescending(renderer => renderer.Priority).ToList();
    }

    public IValueRoleFactory<TValue> RoleFactory { get; }
    public IValueFactory<TValue> ValueFactory { get; }
    public IReadOnlyList<IValuePresenter<TValue>> Presenters { get; }
    public IReadOnlyList<IChildrenRenderer<TValue>> ChildrenRenderers { get; }

    /// <summary>
    /// Set by injection after construction rather than through the constructor, and may stay null
    /// as the interface's CanBeNull allows.
    /// </summary>
    [Injected]
    public ITypeUniverse TypeUniverse { get; protected internal set; }
  }

  /// <summary>
  /// Shows a role of a value; null declines it for the next presenter.
  /// </summary>
  public interface IValuePresenter<TValue> where TValue : class
  {
    int Priority { get; }
    bool IsApplicable(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder);
    /// <summary>
    /// Returning null after IsApplicable said true is allowed; the caller then moves on to the next
    /// presenter instead of failing.
    /// </summary>
    [CanBeNull] IValuePresentation PresentValue(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token);
  }

  public interface IChildrenRenderer<TValue> where TValue : class
  {
    int Priority { get; }
    bool IsApplicable(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder);
    IEnumerable<IValueEntity> GetChildren(IValueRole role, IMetadataTypeLite instanceType, IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token);
  }

  /// <summary>
  /// A value read through a reference: shown by the first presenter that takes its role, expanded by the first children
  /// renderer that takes it, or as an object's members.
  /// </summary>
  public class ReferenceBasedValue<TValue> : Evaluation.NewGen.ClrValueBase, IValue<TValue> where TValue : class
  {
    private readonly IValueReference<TValue> myReference;
    private readonly IValueServicesFacade<TValue> myServices;

    public ReferenceBasedValue(IValueReference<TValue> reference, IValueServicesFacade<TValue> services)
    {
      myReference = reference;
      myServices = services;
    }

    public IValueReference<TValue> Reference => myReference;

    public IValueRole GetPrimaryRole(IValueFetchOptions options) => myReference.GetPrimaryRole(options);

    /// <summary>
    /// The key is always the reference's default name, whatever the options.
    /// </summary>
    public override KeyPresentation GetKeyPresentation(IPresentationOptions options, CancellationToken token = default) => new KeyPresentation(myReference.DefaultName);

    /// <summary>
    /// A value whose evaluation failed, e.g. a getter that threw, is shown as the error.
    /// </summary>
    protected override IValuePresentation Present(IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token)
    {
      IValueRole role;
      try
      {
        role = GetPrimaryRole(options);
      }
      catch (EvaluatorException e)
      {
        // NoChildren marks the error node as not expandable; GetChildren would give nothing for it
        // anyway, since it catches the same exception.
        return SimplePresentation.Create(new[] {ValuePresentationPart.Default(e.Message)}, ValueResultKind.Error, ValueFlags.NoChildren, null);
      }
      // Presenters arrive in descending priority; the first that both accepts the role and returns
      // a presentation wins, with role.Type passed as the instance type.
      foreach (var presenter in myServices.Presenters)
      {
        // Checked before each presenter, so a cancelled request stops between presenters rather
        // than after the whole list.
        token.ThrowIfCancellationRequested();
        if (presenter.IsApplicable(role, role.Type, options, dataHolder) && presenter.PresentValue(role, role.Type, options, dataHolder, token) is { } presentation)
          return presentation;
      }
      // Reached only when every presenter declined or returned null.
      throw new InvalidOperationException($"No presenter for {myReference.DefaultName}");
    }

    public override IEnumerable<IValueEntity> GetChildren(IPresentationOptions options, CancellationToken token = default)
    {
      IValueRole role;
      try
      {
        role = GetPrimaryRole(options);
      }
      catch (EvaluatorException)
      {
        // Unlike Present, a failed role read gives no children at all rather than an error node.
        return EmptyList<IValueEntity>.Instance;
      }
      // One holder per call is shared by every IsApplicable test and the chosen renderer's
      // GetChildren, so what a test stores is visible to the renderer that wins.
      var dataHolder = new UserDataHolder();
      var renderer = myServices.ChildrenRenderers.FirstOrDefault(candidate => candidate.IsApplicable(role, role.Type, options, dataHolder));
      if (renderer != null)
        return renderer.GetChildren(role, role.Type, options, dataHolder, token);
      // Without a renderer, arrays expand to their elements in index order, each wrapped as a new
      // ReferenceBasedValue with the same services.
      if (role is IArrayValueRole<TValue> arrayRole)
        return arrayRole.GetElementReferences().Select(element => (IValueEntity) element.ToValue(myServices));
      // Objects expand to their members: all levels in one list when FlattenHierarchy is set,
      // otherwise with base types under a separate node.
      if (role is IObjectValueRole<TValue> objectRole)
        return options.FlattenHierarchy
          ? ChildrenRenderingUtil.EnumerateMembersFlat(objectRole, options, token, myServices)
          : ChildrenRenderingUtil.EnumerateMembersWithBaseNode(objectRole, options, token, myServices);
      // Any other role, such as a primitive, string, pointer, null or void, has no children unless
      // a renderer took it.
      return EmptyList<IValueEntity>.Instance;
    }

    public override string ToString() => myReference.DefaultName;
  }
}

namespace Mono.Debugging.Evaluation.NewGen
{
  /// <summary>
  /// A value of the debuggee as the values tree shows it; the presentations made while one is shown share one data holder, so that a
  /// presenter can see what the presentations around it are doing.
  /// </summary>
  public abstract class ClrValueBase : IValue
  {
    /// <summary>
    /// ThreadStatic gives each thread its own slot, so presentations on different threads never
    /// share a holder.
    /// </summary>
    [ThreadStatic] private static IUserDataHolder ourPresentationData;

    public abstract IEnumerable<IValueEntity> GetChildren(IPresentationOptions options, CancellationToken token = default);
    public abstract KeyPresentation GetKeyPresentation(IPresentationOptions options, CancellationToken token = default);
    protected abstract IValuePresentation Present(IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token);

    public IValuePresentation GetValuePresentation(IPresentationOptions options, CancellationToken token = default)
    {
      // Saves whatever an enclosing GetValuePresentation on this thread set, so it can be put back
      // afterwards.
      var outer = ourPresentationData;
      try
      {
        // The outermost call creates the holder and nested calls reuse it. If A's presenter
        // presents child B, both get holder H; when B returns the field is still H, and when A
        // returns it goes back to null, so the next top-level presentation starts fresh.
        return Present(options, ourPresentationData ??= new UserDataHolder(), token);
      }
      finally
      {
        // Runs even if Present throws, so a failed presentation never leaves its holder behind for
        // later, unrelated calls.
        ourPresentationData = outer;
      }
    }
  }
}

namespace Mono.Debugging.Backend.Values.ValueRoles
{
  /// <summary>
  /// A way to look at a value: as an object, a primitive, a string, an array, a pointer, null or void.
  /// </summary>
  public interface IValueRole
  {
    IMetadataTypeLite Type { get; }
  }

  public interface IValueRole<TValue> : IValueRole where TValue : class
  {
    IValueReference<TValue> ValueReference { get; }
    IReifiedType ReifiedType { get; }
  }

  public interface IObjectValueRole : IValueRole
  {
    [CanBeNull] IValueReference GetInstancePropertyReference(string name, bool shouldBeIterable = true);
    [CanBeNull] IValueReference GetInstanceMethodInvocationReference(Func<IMetadataMethodLite, bool> selector);
  }

  public interface IObjectValueRole<TValue> : IObjectValueRole, IValueRole<TValue> where TValue : class
  {
    [CanBeNull] IObjectValueRole<TValue> Base { get; }
    long UniqueId { get; }
    object GetEnumValue(IValueFetchOptions options);
    IEnumerable<InstancePropertyValueReference<TValue>> GetInstancePropertyReferences(Func<IMetadataPropertyLite, bool> filter);
    IEnumerable<IValueReference<TValue>> GetInstanceFieldReferences(Func<IMetadataFieldLite, bool> filter);
    IValueReference<TValue> GetInstanceMethodInvocationReference(IMetadataMethodLite method, IValueReference<TValue>[] arguments);
  }

  /// <summary>
  /// An object seen as one of its types, whose fields and methods a back end reads and calls: its members are those that type declares.
  /// </summary>
  public abstract class ObjectValueRoleBase<TValue> : IObjectValueRole<TValue> where TValue : class
  {
    protected ObjectValueRoleBase(IValueReference<TValue> reference, IMetadataTypeLite type)
    {
      ValueReference = reference;
      Type = type;
    }

    public IMetadataTypeLite Type { get; }
    public IValueReference<TValue> ValueReference { get; }
    public abstract IReifiedType ReifiedType { get; }
    public abstract IObjectValueRole<TValue> Base { get; }
    public abstract long UniqueId { get; }
    public abstract object GetEnumValue(IValueFetchOptions options);
    protected abstract TValue ReadField(IMetadataFieldLite field);
    protected abstract TValue Call(IValueFetchOptions options, IMetadataMethodLite method, IValueReference<TValue>[] arguments);

    /// <summary>
    /// Offers only instance properties whose getter takes no parameters, which leaves out indexers
    /// and setter-only properties; the filter sees just those. Each reference runs the getter
    /// through Call with no arguments, and only when read.
    /// </summary>
    public IEnumerable<InstancePropertyValueReference<TValue>> GetInstancePropertyReferences(Func<IMetadataPropertyLite, bool> filter) =>
      Type.GetProperties().Where(property => property.Getter is {IsStatic: false} && property.Getter.Parameters.Length == 0 && filter(property))
        .Select(property => new InstancePropertyValueReference<TValue>(this, property, options => Call(options, property.Getter, new IValueReference<TValue>[0])));

    /// <summary>
    /// Static fields are skipped; each reference reads its field through ReadField on every
    /// GetValue, with no caching.
    /// </summary>
    public IEnumerable<IValueReference<TValue>> GetInstanceFieldReferences(Func<IMetadataFieldLite, bool> filter) =>
      Type.GetFields().Where(field => !field.IsStatic && filter(field)).Select(field => new InstanceFieldValueReference<TValue>(this, field, _ => ReadField(field)));

    /// <summary>
    /// The reference is named after the method plus "()", e.g. ToString(), and keeps the frame and
    /// role factory of the object's reference. Call runs only when the value is first read.
    /// </summary>
    public IValueReference<TValue> GetInstanceMethodInvocationReference(IMetadataMethodLite method, IValueReference<TValue>[] arguments) =>
      new InvocationReference(ValueReference.OriginatingFrame, ValueReference.RoleFactory, method.Name + "()", options => Call(options, method, arguments));

    public IValueReference GetInstancePropertyReference(string name, bool shouldBeIterable = true)
    {
      // Walks from this level down the Base chain and returns the first level that declares an
      // instance property of that name. A derived property therefore hides a base one of the same
      // name, and the result is null when no level has it.
      for (var level = (IObjectValueRole<TValue>) this; level != null; level = level.Base)
        if (level.GetInstancePropertyReferences(property => property.Name == name).FirstOrDefault() is { } property)
          return property;
      return null;
    }

    /// <summary>
    /// Searches the type's methods through its hierarchy rather than the Base chain. It takes the
    /// first parameterless instance method that is not a constructor and that the selector accepts,
    /// and returns null if there is none.
    /// </summary>
    public IValueReference GetInstanceMethodInvocationReference(Func<IMetadataMethodLite, bool> selector) =>
      Type.GetMethodsThroughHierarchy().FirstOrDefault(method => !method.IsStatic && !method.IsConstructor && method.Parameters.Length == 0 && selector(method)) is { } found
        ? GetInstanceMethodInvocationReference(found, new IValueReference<TValue>[0])
        : null;

    public override string ToString() => $"{Type.FullName} role of {ValueReference.DefaultName}";

    /// <summary>
    /// The result of a call, made once when first read.
    /// </summary>
    private class InvocationReference : ValueReferenceBase<TValue>
    {
      private readonly Func<IValueFetchOptions, TValue> myCall;
      /// <summary>
      /// Null until the call has run.
      /// </summary>
      private TValue myResult;

      public InvocationReference(IStackFrame frame, IValueRoleFactory<TValue> roleFactory, string name, Func<IValueFetchOptions, TValue> call) : base(frame, roleFactory)
      {
        DefaultName = name;
        myCall = call;
      }

      public override string DefaultName { get; }
      /// <summary>
      /// A non-null result is kept and later reads return it without calling again; a null result
      /// is not kept, so the next read calls again.
      /// </summary>
      public override TValue GetValue(IValueFetchOptions options) => myResult ??= myCall(options);
    }
  }

  /// <summary>
  /// Tells which role a referenced value plays.
  /// </summary>
  public interface IValueRoleFactory<TValue>
  {
    IValueRole GetPrimaryRole(IValueReference<TValue> reference, IValueFetchOptions options);

    /// <summary>
    /// Whether a value read before still stands for the debuggee's value.
    /// </summary>
    bool IsValid(TValue value) => true;
  }

  public interface IPrimitiveValueRole : IValueRole
  {
    object GetPrimitive();
  }

  public interface IStringValueRole<TValue> : IStringValueRole, IValueRole<TValue> where TValue : class
  {
  }

  public interface IStringValueRole : IValueRole
  {
    int Length { get; }
    string GetString();
    string GetSubstring(int start, int length);
  }

  public interface IArrayValueRole<TValue> : IValueRole<TValue> where TValue : class
  {
    void SetElement(TValue value, int[] indices);

    /// <summary>
    /// The elements in index order, each named by its indices.
    /// </summary>
    IEnumerable<IValueReference<TValue>> GetElementReferences();
  }

  public interface IPointerLikeValueRole<TValue> : IValueRole<TValue> where TValue : class
  {
    long Address { get; }
    bool IsManagedPointer { get; }
  }

  /// <summary>
  /// The non-generic base lets code that knows no TValue, such as IsNull, test for a null value
  /// with one type check.
  /// </summary>
  public abstract class NullReferenceRole : IValueRole
  {
    protected NullReferenceRole(IMetadataTypeLite type)
    {
      Type = type;
    }

    public IMetadataTypeLite Type { get; }
  }

  public class NullReferenceRole<TValue> : NullReferenceRole, IValueRole<TValue> where TValue : class
  {
    public NullReferenceRole(IValueReference<TValue> reference, IMetadataTypeLite type, IReifiedType reifiedType) : base(type)
    {
      ValueReference = reference;
      ReifiedType = reifiedType;
    }

    public IValueReference<TValue> ValueReference { get; }
    public IReifiedType ReifiedType { get; }
  }

  /// <summary>
  /// Carries only a type and no reference, unlike the null role.
  /// </summary>
  public class VoidValueRole : IValueRole
  {
    public VoidValueRole(IMetadataTypeLite type)
    {
      Type = type;
    }

    public IMetadataTypeLite Type { get; }
  }
}

namespace Mono.Debugging.Backend.Values
{
  /// <summary>
  /// The back end's values in an evaluation context: made from host values, and methods called on them.
  /// </summary>
  public interface IObjectValueAdaptor<TContext, TType, TValue> where TValue : class
  {
    /// <summary>
    /// Turns a host value into the back end's value in the given context.
    /// </summary>
    TValue CreateValue(TContext context, object value);
    IInvocator<TContext, TType, TValue> Invocator { get; }
  }

  public interface IInvocator<TContext, TType, TValue> where TValue : class
  {
    /// <summary>
    /// Returns a task, so the static call may complete after this method returns.
    /// </summary>
    System.Threading.Tasks.Task<TValue> InvokeStaticMethod(TContext context, TType type, string methodName, params TValue[] arguments);
  }
}
