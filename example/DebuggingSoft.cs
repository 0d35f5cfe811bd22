/*
 * The target assembly is loaded into this process with reflection, and its objects are wrapped as
 * values of a soft debugger session over a new in-process virtual machine. Frames are therefore
 * built by hand from reflection data. Evaluate and Display compile C# text against the module's
 * metadata and symbols, load the generated assembly and run its method with the session's IL
 * executor in the built frame, then present the result. Children presents a new object of a type
 * and prints its children, opening groups. Start, ValueOf and Print are the shared steps: making
 * the session, turning a raw value into a presentable one, and the recursive listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autofac;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Util.Logging;
using MetadataLite.JetMetadataLite;
using Microsoft.DiaSymReader.PortablePdb;
using Mono.Debugger.Soft;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Soft;
using Mono.Debugging.Soft.CallStacks;
using Mono.Debugging.Soft.Evaluation.NewGen.VirtualExecution;
using StackFrame = Mono.Debugger.Soft.StackFrame;

namespace Example
{
  /// <summary>
  /// The soft debugger's jobs over a target assembly loaded into this process as the debuggee: evaluation in a stopped frame, an object's
  /// children, a type's display string.
  /// </summary>
  public static class DebuggingSoft
  {
    /// <summary>
    /// Carries only the DLL path the symbol reader is given for the module being read.
    /// </summary>
    private class Module : ISymbolModuleInfo
    {
      public string ModulePath { get; init; }
    }

    /// <summary>
    /// Argument text becomes an int when it is a whole number, null for the word null, and stays a
    /// string otherwise. Evaluate then converts each to its parameter's type.
    /// </summary>
    private static object Parse(string text) => int.TryParse(text, out var number) ? number : text == "null" ? null : text;

    public static int Evaluate(string dll, string typeAndMethod, int ilOffset, string expression, string[] arguments)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, assembly) = Start(lifetime.Lifetime, dll);
      // Splits at the last dot, so Ns.Type.Method gives the type Ns.Type and the method Method.
      var typeName = typeAndMethod.Substring(0, typeAndMethod.LastIndexOf('.'));
      // Overloads are told apart only by parameter count. Single throws when none or several have
      // as many parameters as there are arguments.
      var info = assembly.GetType(typeName).GetMethods().Single(method => method.Name == typeAndMethod.Substring(typeName.Length + 1) && method.GetParameters().Length == arguments.Length);
      var domain = session.VirtualMachine.RootDomain;
      // The frame sits on thread id 1 in the same method found through the session's domain. An
      // instance method gets a new this, arguments are converted from their text, and every local
      // starts at its type's default.
      var frame = new SoftStackFrame(new StackFrame(new ThreadMirror(session.VirtualMachine, 1, "Main Thread"), domain.GetType(info.DeclaringType).GetMethods().Single(method => method.Name == info.Name && method.GetParameters().Length == arguments.Length),
        ilOffset, info.IsStatic ? null : domain.Wrap(Activator.CreateInstance(info.DeclaringType)), info.GetParameters().Select((parameter, i) => domain.Wrap(Convert.ChangeType(Parse(arguments[i]), parameter.ParameterType), parameter.ParameterType)).ToArray(),
        info.GetMethodBody().LocalVariables.Select(local => domain.Wrap(local.LocalType.IsValueType ? Activator.CreateInstance(local.LocalType) : null, local.LocalType)).ToArray()));
      // Module metadata and symbols both come from the files on disk, the PDB found by swapping
      // the DLL's extension.
      var module = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(dll)), File.ReadAllBytes(dll), true, FileSystemPath.Parse(dll));
      var symbols = SymManagedReader.Create(new PortablePdbSymReader(File.OpenRead(Path.ChangeExtension(dll, ".pdb"))), new PathResolutionManager(), DebugInfoType.PortablePdb, () => null,
        lifetime.Lifetime, Logger.GetLogger(typeof(DebuggingSoft)), new Module {ModulePath = dll});
      var options = session.Options.EvaluationOptions;
      // Compiling against the method's token and IL offset gives the expression the context of
      // that point in the method.
      var result = session.Components.Resolve<CSharpExpressionCompiler>().CompileExpression(frame,
        new MethodInfoForCompilation(module, info.MetadataToken, 1, ilOffset, null, symbols, symbols.GetMethod((uint) info.MetadataToken), new UserObjectInfo[0]), expression, options);
      // A compile failure prints its message and gives exit code 1 without running anything.
      if (result is FailedResult failed)
      {
        Console.WriteLine("error: " + failed.ErrorMessage);
        return 1;
      }
      var compiled = (SuccessResult) result;
      // The compiled expression comes back as an assembly image. Its generated type and method are
      // found by the names the result carries, and the body reader supplies the IL the executor
      // runs.
      var generated = MetadataLoader.Load(compiled.Assembly);
      var method = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
      using var bodies = generated.CreateImageBodyReader();
      try
      {
        // Runs the generated IL in the built frame. The resulting value is presented under the
        // expression's text as its name.
        var value = session.Components.Resolve<SoftILCodeExecutor>().ExecuteMethod(frame, new MethodExecutionData(new MetadataLoader(), method, bodies.GetMethodBody(method), compiled.Assembly, module, info.MetadataToken), options);
        Console.WriteLine(ValueOf(session, value, frame, expression).GetValuePresentation(PresentationOptions.Default));
      }
      catch (ExpectedInterpreterException e)
      {
        // An exception raised during execution prints its type and message, taking the debuggee's
        // exception type when it came from an invocation. The exit code stays 0.
        Console.WriteLine($"exception: {(e.Exception as InvocationException)?.Exception.Type.FullName ?? e.Exception.GetType().FullName}: {e.Exception.Message}");
      }
      return 0;
    }

    public static int Children(string dll, string typeName)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, assembly) = Start(lifetime.Lifetime, dll);
      // The frame is built on the first method of this class, at offset 0 with no this, arguments
      // or locals.
      var frame = new SoftStackFrame(new StackFrame(new ThreadMirror(session.VirtualMachine, 1, "Main Thread"),
        session.VirtualMachine.RootDomain.GetType(typeof(DebuggingSoft)).GetMethods().First(), 0, null, new Value[0], new Value[0]));
      var value = ValueOf(session, session.VirtualMachine.RootDomain.Wrap(Activator.CreateInstance(assembly.GetType(typeName))), frame, typeName);
      // Prints the object's children with default options, starting with no indent.
      Print(value, PresentationOptions.Default, "");
      return 0;
    }

    /// <summary>
    /// The type's DebuggerDisplay text with each {expression} hole compiled in the type and evaluated on a new object of it.
    /// </summary>
    public static int Display(string dll, string typeName)
    {
      using var lifetime = new LifetimeDefinition();
      var (session, assembly) = Start(lifetime.Lifetime, dll);
      var type = assembly.GetType(typeName);
      var module = new DebuggerModuleMetadata(MetadataLoader.LoadFrom(FileSystemPath.Parse(dll)), File.ReadAllBytes(dll), true, FileSystemPath.Parse(dll));
      // The attribute is read from the lite metadata of the file, not from the reflection type
      // loaded above. A type without one gives exit code 1.
      var display = JetMetadataToLite.ToLite(module.MetadataAssembly.Internals.GetTypeFromQualifiedName(typeName, false)).GetKnownAttributes().OfType<System.Diagnostics.DebuggerDisplayAttribute>().FirstOrDefault();
      if (display == null)
      {
        Console.WriteLine("no DebuggerDisplay");
        return 1;
      }
      var frame = new SoftStackFrame(new StackFrame(new ThreadMirror(session.VirtualMachine, 1, "Main Thread"),
        session.VirtualMachine.RootDomain.GetType(typeof(DebuggingSoft)).GetMethods().First(), 0, null, new Value[0], new Value[0]));
      var target = session.VirtualMachine.RootDomain.Wrap(Activator.CreateInstance(type));
      var options = session.Options.EvaluationOptions;
      // Each {…} hole is replaced by the presentation of its expression's value, and the text
      // around holes is kept. For Count = {Count}, only Count is compiled.
      Console.WriteLine(Regex.Replace(display.Value, "{([^}]*)}", hole =>
      {
        // A hole that fails to compile becomes <error>, while the other holes are still evaluated.
        if (session.Components.Resolve<CSharpExpressionCompiler>().CompileDisplayString(frame, new TypeInfoForCompilation(module, type.MetadataToken), hole.Groups[1].Value, options) is not SuccessResult compiled)
          return "<error>";
        var generated = MetadataLoader.Load(compiled.Assembly);
        var method = ((IMetadataClassType) generated.Internals.GetTypeFromQualifiedName(compiled.TypeName, false)).Type.GetMethods().Single(candidate => candidate.Name == compiled.MethodName);
        using var bodies = generated.CreateImageBodyReader();
        // The generated method runs with the new object as its target, so the hole is evaluated on
        // that object.
        var value = session.Components.Resolve<SoftILCodeExecutor>().ExecuteMethod(frame, new TypeExecutionData<Value>(new MetadataLoader(), method, bodies.GetMethodBody(method), compiled.Assembly, target), options);
        // The value is named after the whole hole, braces included.
        return ValueOf(session, value, frame, hole.Value).GetValuePresentation(PresentationOptions.Default).ToString();
      }));
      return 0;
    }

    private static void Print(IValueEntity entity, IPresentationOptions options, string indent)
    {
      // Values print as key = value and other entities by ToString. Only simple groups are opened,
      // printed two spaces deeper.
      foreach (var child in entity.GetChildren(options))
      {
        Console.WriteLine(indent + (child is IValue value ? $"{value.GetKeyPresentation(options).KeyName} = {value.GetValuePresentation(options)}" : child.ToString()));
        if (child is SimpleEntityGroup)
          Print(child, options, indent + "  ");
      }
    }

    private static (SoftDebuggerSession, Assembly) Start(Lifetime lifetime, string dll)
    {
      // The virtual machine, options and logger are new on each call and tied to the caller's
      // lifetime. The assembly is loaded by its full path into this process.
      var session = new SoftDebuggerSession(lifetime, new VirtualMachine(), new SoftDebuggerSessionOptions(), Logger.GetLogger(typeof(DebuggingSoft)));
      return (session, Assembly.LoadFrom(Path.GetFullPath(dll)));
    }

    private static IValue<Value> ValueOf(SoftDebuggerSession session, Value value, SoftStackFrame frame, string name)
    {
      // The value services come from the session's components. The reference pairs the raw value
      // with its frame and name before it becomes a presentable value.
      var services = session.Components.Resolve<IValueServicesFacade<Value>>();
      return new SimpleValueReference<Value>(value, frame, services.RoleFactory, name).ToValue(services);
    }
  }
}
