using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Debugger.Common;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.RazorPathResolution;

namespace Example
{
  /// <summary>
  /// The ICorDebug back end's jobs over a target assembly loaded into this process as the debuggee, its session made by the container.
  /// </summary>
  public static class DebuggingWin32
  {
    private class Host : IExpressionRangeProvider, ISourceHashCheckerProvider, ITypeDebugInfoProvider, IRazorFilePathResolverManager, IStackWalkerFactory
    {
      public Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startColumn, int endLine, int endColumn) =>
        Task.FromResult<IReadOnlyList<ExpressionCallSite>>(new ExpressionCallSite[0]);

      public bool? CheckHash(FileSystemPath path, byte[] checksum, bool logErrors) => null;
    }

    /// <summary>
    /// Stops in the method at the IL offset with default arguments and locals, evaluates the expression and prints its presentation.
    /// </summary>
    public static int Evaluate(string dll, string typeAndMethod, int ilOffset, string expression)
    {
      using var lifetime = new LifetimeDefinition();
      var builder = new ContainerBuilder();
      builder.RegisterComponents(typeof(GenericCoreClrDebuggerType), new[] {typeof(DebuggerType).Assembly, typeof(CorDebuggerSession).Assembly});
      builder.Register(_ => lifetime.Lifetime);
      builder.RegisterInstance(Logger.GetLogger(typeof(DebuggingWin32)));
      builder.RegisterInstance(new Host()).AsImplementedInterfaces();
      using var components = builder.Build();
      var session = components.Resolve<CorDebuggerSession>();
      session.SetICorDebugProcess(ICorDebugProcess.Current);
      var thread = session.CorProcess.AddThread(System.Threading.Thread.CurrentThread);
      var assembly = Assembly.LoadFrom(dll);
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      var info = assembly.GetType(typeName).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
        .First(method => method.Name == typeAndMethod.Substring(typeName.Length + 1));
      object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
      var corFrame = thread.Enter(info, ilOffset, info.IsStatic ? null : Activator.CreateInstance(info.DeclaringType), info.GetParameters().Select(parameter => Default(parameter.ParameterType)).ToArray(),
        info.GetMethodBody().LocalVariables.Select(local => Default(local.LocalType)).ToArray());
      var frame = new StackFrame<ICorDebugFrame>(corFrame, 0, new CallStack(session.GetThread(thread)), session, null,
        components.Resolve<IEnumerable<IFrameValuesProvider<ICorDebugFrame>>>(), components.Resolve<IFramePhysicalAdapterFactory<ICorDebugFrame>>());
      var module = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(dll)), File.ReadAllBytes(dll), true, FileSystemPath.Parse(dll));
      var symbols = session.GetReaderForModule(corFrame.GetFunction().GetModule());
      var options = session.EvaluationOptions;
      var result = components.Resolve<CSharpExpressionCompiler>().CompileExpression(frame,
        new MethodInfoForCompilation(module, info.MetadataToken, 1, ilOffset, null, symbols, symbols.GetMethod((uint) info.MetadataToken), new UserObjectInfo[0]), expression, options);
      if (result is FailedResult failed)
      {
        Console.WriteLine("error: " + failed.ErrorMessage);
        return 1;
      }
      var compiled = (SuccessResult) result;
      var generated = MetadataLoader.Load(compiled.Assembly);
      var method = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
      using var bodies = generated.CreateImageBodyReader();
      var value = components.Resolve<CorILCodeExecutor>().ExecuteMethod(frame, new MethodExecutionData(new MetadataLoader(), method, bodies.GetMethodBody(method), compiled.Assembly, module, info.MetadataToken), options);
      var reference = new SimpleValueReference<ICorValue>(value, frame, components.Resolve<IValueRoleFactory<ICorValue>>(), expression);
      Console.WriteLine(new ReferenceBasedValue<ICorValue>(reference, components.Resolve<IValueServicesFacade<ICorValue>>()).GetValuePresentation(PresentationOptions.Default));
      return 0;
    }
  }
}
