using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Debugger.Common;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;
using MetadataLite.Services;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Steppers.Impl;

namespace Example
{
  /// <summary>
  /// The ICorDebug back end's jobs over a target assembly loaded into this process as the debuggee.
  /// </summary>
  public static class DebuggingWin32
  {
    /// <summary>
    /// What the host hands in: no call sites of its own, and source hashes checked for real.
    /// </summary>
    private class Host : IExpressionRangeProvider, ISourceHashCheckerProvider, ITypeDebugInfoProvider, IRazorFilePathResolverManager, IStackWalkerFactory
    {
      public Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn) =>
        Task.FromResult<IReadOnlyList<ExpressionCallSite>>(new ExpressionCallSite[0]);

      public bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors) => path.ExistsFile &&
        (checksum.Length == 20 ? System.Security.Cryptography.SHA1.HashData(File.ReadAllBytes(path.FullPath)) : System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path.FullPath))).SequenceEqual(checksum);
    }

    /// <summary>
    /// Values are printed as the debuggee holds them, not rendered by value roles.
    /// </summary>
    public class NotRendered : DispatchProxy
    {
      protected override object Invoke(MethodInfo method, object[] args) => throw new NotSupportedException($"{method.Name} renders values");
    }

    private static (CorDebuggerSession, IContainer) Start(Lifetime lifetime)
    {
      var builder = new ContainerBuilder();
      builder.RegisterComponents(typeof(GenericCoreClrDebuggerType), new[] {typeof(DebuggerType).Assembly, typeof(CorDebuggerSession).Assembly});
      builder.Register(_ => lifetime);
      builder.RegisterInstance(Logger.GetLogger(typeof(DebuggingWin32)));
      builder.RegisterInstance(new Host()).AsImplementedInterfaces();
      builder.Register(_ => DispatchProxy.Create<IValueRoleFactory<ICorValue>, NotRendered>()).PreserveExistingDefaults();
      builder.Register(_ => DispatchProxy.Create<IValueFactory<ICorValue>, NotRendered>()).PreserveExistingDefaults();
      var components = builder.Build();
      lifetime.OnTermination(components.Dispose);
      var session = components.Resolve<CorDebuggerSession>();
      session.SetICorDebugProcess(ICorDebugProcess.Current);
      return (session, components);
    }

    /// <summary>
    /// Steps over the statement at the IL offset of a new object's method and prints the values its calls returned.
    /// </summary>
    public static int ReturnValues(string dll, string typeAndMethod, int ilOffset)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, components) = Start(lifetime.Lifetime);
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      var method = Assembly.LoadFrom(dll).GetType(typeName).GetMethod(typeAndMethod.Substring(typeName.Length + 1));
      var thread = session.CorProcess.AddThread(Thread.CurrentThread);
      var corFrame = thread.Enter(method, ilOffset, method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), new object[0],
        new object[method.GetMethodBody().LocalVariables.Count]);
      var frame = new StackFrame<ICorDebugFrame>(corFrame, 0, new CallStack(session.GetThread(thread)), session, null,
        components.Resolve<IEnumerable<IFrameValuesProvider<ICorDebugFrame>>>(), components.Resolve<IFramePhysicalAdapterFactory<ICorDebugFrame>>());
      session.StepOver(thread);
      foreach (var value in components.Resolve<IEnumerable<IAdditionalValuesProvider>>().SelectMany(provider => provider.GetAdditionalLocals(frame)))
      {
        var reference = (ReturnValueManager.ReturnValueReference) ((ReferenceBasedValue<ICorValue>) value).Reference;
        var returned = reference.GetValue(null).Value.Unwrap();
        var text = returned switch
        {
          ICorDebugStringValue characters => '"' + LpwstrHelper.GetString(characters.GetString, "The string cannot be read", true) + '"',
          ICorDebugReferenceValue nothing when nothing.IsNull() => "null",
          var other => $"{other.QI<ICorDebugGenericValue>()?.GetValue()} ({session.GetTypeName(other.GetExactType())})"
        };
        Console.WriteLine($"{reference.TryGetFunctionPresentation(CancellationToken.None)} = {text}");
      }
      return 0;
    }
  }
}
