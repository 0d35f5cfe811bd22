/*
 * Renders the children of an object whose type carries DebuggerTypeProxyAttribute by showing the
 * members of a proxy object built in the debuggee. IsApplicable requires a frame, a value, the
 * EvaluateDebuggerTypeProxy option and the attribute. GetChildren resolves the proxy type name and
 * builds the proxy through CreateProxyInstance. It yields the proxy's children and then a Raw View
 * group. That group re-renders the original value with EvaluateDebuggerTypeProxy off, so this
 * renderer does not apply to it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Logging;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using MetadataLite.Services;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using TypeSystem;
using static Mono.Debugging.Backend.Values.ValueReferences.ValueReferenceEx;

namespace Mono.Debugging.Backend.Values.Render.ChildrenRenderers
{
  [DebuggerSessionComponent]
  public class DebuggerTypeProxyChildrenRenderer<TValue> : ChildrenRendererBase<TValue, IObjectValueRole<TValue>> where TValue : class
  {
    [Injected]
    public ITypeUniverse TypeUniverse { get; protected internal set; }
    [Injected]
    public IMetadataLiteInvocator<TValue> Invocator { get; protected internal set; }

    protected override IEnumerable<IValueEntity> GetChildren(IObjectValueRole<TValue> valueRole,
                                                             IMetadataTypeLite instanceType,
                                                             IPresentationOptions options,
                                                             IUserDataHolder dataHolder,
                                                             CancellationToken token)
    {
      // IsApplicable only matched the attribute by full name. If GetKnownAttributes yields none,
      // this exception surfaces from the iterator when enumeration starts.
      var debuggerTypeProxyAttribute = instanceType.GetKnownAttributes().OfType<DebuggerTypeProxyAttribute>().FirstOrDefault()
                                       ?? throw new InvalidOperationException($"No {nameof(DebuggerTypeProxyAttribute)} on type {instanceType.FullName}");
      var proxyTypeName = debuggerTypeProxyAttribute.ProxyTypeName;
      // If the name does not parse as a class type, or cannot be qualified or resolved below,
      // nothing is yielded at all, not even the Raw View group.
      var metadataTypeName = TypeNamesUtil.ParseTypeName(proxyTypeName) as IMetadataClassType;
      if (metadataTypeName == null)
        yield break;
      // A name without an assembly is qualified with the instance type's assembly: "Ns.ListProxy"
      // becomes "Ns.ListProxy, " followed by that assembly's full name.
      if (metadataTypeName.Type.DeclaringAssemblyName == null)
      {
        var assembly = instanceType.Assembly;
        if (assembly?.FullName == null)
          yield break;
        metadataTypeName = TypeNamesUtil.ParseTypeName(proxyTypeName + ", " + assembly.FullName) as IMetadataClassType;
      }

      if (metadataTypeName == null)
        yield break;
      var frame = valueRole.ValueReference.OriginatingFrame;
      var proxyType = TypeUniverse.GetTypeByAssemblyQualifiedName(frame, metadataTypeName);
      if (proxyType == null)
      {
        Logger.Trace($"Cannot load proxy type {proxyTypeName} for type {instanceType.FullName}");
        yield break;
      }

      // An open generic proxy is closed over the instance type's generic arguments, e.g. a
      // one-parameter proxy for a type instantiated with int becomes the proxy over int.
      if (proxyType.GenericParameterCount > 0)
      {
        proxyType = proxyType.MakeGenericType(instanceType.GenericArguments);
      }


      // When no proxy value is created, the null-conditional falls back to an empty sequence, so
      // only the Raw View group remains.
      var proxyValue = CreateProxyInstance(proxyType, valueRole.ValueReference, ValueServices, Invocator, Logger);
      // The proxy's children are rendered with non-public members off and no grouping, so only its
      // public members appear, flat.
      foreach (var valueEntity in proxyValue?.GetChildren(options.WithOverridden(opts =>
                                                                                {
                                                                                  opts.NonPublicMembers = false;
                                                                                  opts.GroupPrivateMembers = false;
                                                                                }), token) ?? Enumerable.Empty<IValueEntity>())
      {
        token.ThrowIfCancellationRequested();
        yield return valueEntity;
      }

      yield return new SimpleEntityGroup("Raw View",
                                         valueRole.ValueReference.ToValue(ValueServices).GetChildren(
                                           options.WithOverridden(opts => { opts.EvaluateDebuggerTypeProxy = false; }), token));
    }

    protected override bool IsApplicable(IObjectValueRole<TValue> role,
                                         IMetadataTypeLite type,
                                         IPresentationOptions options,
                                         IUserDataHolder dataHolder)
    {
      return role.ValueReference.HasFrame() && role.ValueReference.HasValue()
                                            && options.EvaluateDebuggerTypeProxy
                                            && type.HasCustomAttribute(typeof(DebuggerTypeProxyAttribute).FullName);
    }

    public static IValue<TValue> CreateProxyInstance(IMetadataTypeLite proxyType,
                                                     IValueReference<TValue> originalValueReference,
                                                     IValueServicesFacade<TValue> valueServices,
                                                     IMetadataLiteInvocator<TValue> invocator,
                                                     ILogger logger)
    {
      // The first constructor with exactly one parameter is chosen; its parameter type is not
      // checked against the instance type.
      var ctor = proxyType.GetMethods().FirstOrDefault(method =>
      {
        return method.IsConstructor && method.Parameters.Length == 1;
      });
      if (ctor == null)
      {
        logger.Trace($"Cannot find constructor on proxy type {proxyType.FullName}");
        // Null is returned here, and GetChildren then shows only the raw view.
        return null;
      }

      var reference = new DebuggerTypeProxyValueReference<TValue>(proxyType, ctor, originalValueReference, valueServices, invocator);
      return reference.ToValue(valueServices);
    }

    public override int Priority => 100;
  }
}
