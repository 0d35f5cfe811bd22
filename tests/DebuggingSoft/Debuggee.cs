/*
 * Compiles the given C# source to a DLL with a portable PDB beside it and loads that DLL into this
 * process by reflection. It also wraps the DLL in a soft debugger session, its metadata and a
 * symbol reader. Stop builds a stack frame in one of the DLL's methods, and Evaluate compiles an
 * expression against that frame and runs the generated IL through the session's executor. Stop
 * must be called before Evaluate, because Evaluate reads the frame and the method token that Stop
 * sets. One lifetime is handed to the session and the symbol reader, and Dispose ends it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Microsoft.DiaSymReader.PortablePdb;
using Mono.Debugger.Soft;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Soft;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.Evaluation.NewGen.VirtualExecution;
using Tests.DebuggerCommon;
using StackFrame = Mono.Debugger.Soft.StackFrame;

namespace Tests.DebuggingSoft
{
  /// <summary>
  /// A target assembly loaded into this process as the debuggee, with a soft debugger session over it and a frame stopped in one of its
  /// methods; expressions are compiled in the frame and run through the session's executor, as the debugger's evaluation does.
  /// </summary>
  internal class Debuggee : IDisposable
  {
    /// <summary>
    /// Passed to the session and the symbol reader, so terminating it in Dispose ends both.
    /// </summary>
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private readonly string myDll;
    /// <summary>
    /// Set by Stop and read by Evaluate to find the method and its symbols. It stays 0 until Stop
    /// has run.
    /// </summary>
    private int myMethodToken;
    private readonly DebuggerModuleMetadata myModule;
    private readonly IManagedSymbolReader mySymbols;

    /// <summary>
    /// Gives the symbol reader only the path of the compiled module.
    /// </summary>
    private class SymbolModule : ISymbolModuleInfo
    {
      public string ModulePath { get; init; }
    }

    /// <summary>
    /// Compilation comes first because every later step reads the DLL, and its PDB, from the path
    /// it returns.
    /// </summary>
    public Debuggee(string source, string name, SoftDebuggerSessionOptions options = null)
    {
      myDll = Target.Compile(source, name);
      VirtualMachine = new VirtualMachine();
      // A null options argument gets default session options.
      Session = new SoftDebuggerSession(myLifetime.Lifetime, VirtualMachine, options ?? new SoftDebuggerSessionOptions(), Logger.GetLogger(typeof(Debuggee)));
      Assembly = System.Reflection.Assembly.LoadFrom(myDll);
      // The metadata is read from the file and the raw image bytes are passed as well.
      myModule = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(myDll)), File.ReadAllBytes(myDll), true, FileSystemPath.Parse(myDll));
      // The PDB is expected next to the DLL, with the same name and a .pdb extension.
      mySymbols = SymManagedReader.Create(new PortablePdbSymReader(File.OpenRead(Path.ChangeExtension(myDll, ".pdb"))), new PathResolutionManager(), DebugInfoType.PortablePdb, () => null,
        myLifetime.Lifetime, Logger.GetLogger(typeof(Debuggee)), new SymbolModule {ModulePath = myDll});
    }

    public Assembly Assembly { get; }
    public VirtualMachine VirtualMachine { get; }
    public SoftDebuggerSession Session { get; }
    public SoftStackFrame Frame { get; private set; }
    public AppDomainMirror Domain => VirtualMachine.RootDomain;

    /// <summary>
    /// Stops in the method with this object, the arguments and the locals given.
    /// </summary>
    public Debuggee Stop(string type, string method, object thisObject, object[] arguments, params object[] locals)
    {
      // The method is found by name and parameter count only. Single throws if no overload, or
      // more than one, has that many parameters.
      var info = Assembly.GetType(type).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        .Single(candidate => candidate.Name == method && candidate.GetParameters().Length == arguments.Length);
      // The same name and parameter count pick the matching method on the mirror side, so both
      // lookups must agree on one overload.
      var methodMirror = Domain.GetType(info.DeclaringType).GetMethods().Single(candidate => candidate.Name == method && candidate.GetParameters().Length == arguments.Length);
      var localTypes = info.GetMethodBody().LocalVariables.Select(local => local.LocalType).ToArray();
      // The frame is on thread 1 at IL offset 0, and this is wrapped only when it is non-null.
      // Each argument is wrapped as its declared parameter type. Locals beyond those given become
      // null of their declared type, so a method with three locals and locals {5} gets 5, null,
      // null.
      var frame = new StackFrame(new ThreadMirror(VirtualMachine, 1, "Main Thread"), methodMirror, 0, thisObject == null ? null : Domain.Wrap(thisObject),
        info.GetParameters().Select((parameter, i) => Domain.Wrap(arguments[i], parameter.ParameterType)).ToArray(),
        localTypes.Select((localType, i) => Domain.Wrap(i < locals.Length ? locals[i] : null, localType)).ToArray());
      // Kept so Evaluate can name this method to the compiler and the symbol reader.
      myMethodToken = info.MetadataToken;
      Frame = new SoftStackFrame(frame);
      // Returns the same instance so a caller can chain Stop onto the constructor.
      return this;
    }

    public DebuggerModuleMetadata Module => myModule;

    /// <summary>
    /// The expression's value, or the compiler's error as a failed result.
    /// </summary>
    public (Value Value, FailedResult Error) Evaluate(string expression)
    {
      var options = Session.Options.EvaluationOptions;
      var compiler = Session.Components.Resolve<CSharpExpressionCompiler>();
      // Describes the stopped method at the frame's current IL offset, with its symbols, so the
      // compiler can resolve locals and parameters there.
      var method = new MethodInfoForCompilation(myModule, myMethodToken, 1, Frame.Frame.ILOffset, null, mySymbols, mySymbols.GetMethod((uint) myMethodToken), new UserObjectInfo[0]);
      var result = compiler.CompileExpression(Frame, method, expression, options);
      // A compile failure is returned as the error and nothing is executed.
      if (result is FailedResult failed)
        return (null, failed);
      var compiled = (SuccessResult) result;
      // The compiled assembly bytes are loaded as metadata so the generated method can be found by
      // the type and method names that the compiler reports.
      var generated = MetadataLoader.Load(compiled.Assembly);
      var generatedMethod = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
      // The body reader is disposed when Evaluate returns, after execution has used the body.
      using var bodies = generated.CreateImageBodyReader();
      var data = new MethodExecutionData(new MetadataLoader(), generatedMethod, bodies.GetMethodBody(generatedMethod), compiled.Assembly, myModule, myMethodToken);
      // The generated IL runs in the stopped frame. On success the error part is null.
      return (Session.Components.Resolve<SoftILCodeExecutor>().ExecuteMethod(Frame, data, options), null);
    }

    /// <summary>
    /// Ends the lifetime that the session and symbol reader were created with.
    /// </summary>
    public void Dispose() => myLifetime.Terminate();
  }
}
