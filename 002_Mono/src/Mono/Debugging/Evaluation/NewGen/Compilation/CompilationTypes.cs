using System.Collections.Generic;
using System.Collections.Immutable;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.MetadataAndPdb;
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Evaluation
{
  /// <summary>
  /// The namespaces an expression in a frame may use without qualification.
  /// </summary>
  public interface IImportedNamespacesProvider
  {
    IEnumerable<string> GetImports(IStackFrame frame, IEvaluationOptions options);
  }
}

namespace Mono.Debugging.Evaluation.NewGen.Compilation
{
  public interface IDebuggerExpressionCompiler
  {
    ICompilationResult CompileExpression(IStackFrame frame, MethodInfoForCompilation methodInfo, string exp, IEvaluationOptions options);
    ICompilationResult CompileDisplayString(IStackFrame frame, TypeInfoForCompilation typeInfoForCompilation, string exp, IEvaluationOptions options);
  }

  public interface ICompilationResult { }

  /// <summary>
  /// The compiled expression: an assembly whose type holds the method that computes it.
  /// </summary>
  public class SuccessResult : ICompilationResult
  {
    public SuccessResult(byte[] assembly, string methodName, string typeName, IReadOnlyCollection<string> formatSpecifiers)
    {
      Assembly = assembly;
      MethodName = methodName;
      TypeName = typeName;
      FormatSpecifiers = formatSpecifiers;
    }

    public byte[] Assembly { get; }
    public string MethodName { get; }
    public string TypeName { get; }
    public IReadOnlyCollection<string> FormatSpecifiers { get; }
  }

  public class FailedResult : ICompilationResult
  {
    public FailedResult(string errorMessage, ImmutableArray<AssemblyIdentity> missingAssemblies)
    {
      ErrorMessage = errorMessage;
      MissingAssemblies = missingAssemblies;
    }

    public string ErrorMessage { get; }
    public ImmutableArray<AssemblyIdentity> MissingAssemblies { get; }
  }

  /// <summary>
  /// An object the user created in the debugger, which expressions name by its alias.
  /// </summary>
  public class UserObjectInfo
  {
    public UserObjectInfo(string name, string fullName, string type)
    {
      Name = name;
      FullName = fullName;
      Type = type;
    }

    public string Name { get; }
    public string FullName { get; }
    public string Type { get; }
  }

  /// <summary>
  /// The paused method an expression is compiled in.
  /// </summary>
  public class MethodInfoForCompilation
  {
    public MethodInfoForCompilation(DebuggerModuleMetadata module, int methodToken, int methodVersion, int ilOffset, int? localSigToken,
      [NotNull] IManagedSymbolReader symbolReader, [CanBeNull] IManagedSymbolMethod symbolMethod, IReadOnlyCollection<UserObjectInfo> userObjects)
    {
      Module = module;
      MethodToken = methodToken;
      MethodVersion = methodVersion;
      ILOffset = ilOffset;
      LocalSigToken = localSigToken;
      SymbolReader = symbolReader;
      SymbolMethod = symbolMethod;
      UserObjects = userObjects;
    }

    public DebuggerModuleMetadata Module { get; }
    public int MethodToken { get; }
    public int MethodVersion { get; }
    public int ILOffset { get; }
    public int? LocalSigToken { get; }
    public IManagedSymbolReader SymbolReader { get; }
    public IManagedSymbolMethod SymbolMethod { get; }
    public IReadOnlyCollection<UserObjectInfo> UserObjects { get; }
  }

  /// <summary>
  /// The type a display string is compiled in.
  /// </summary>
  public class TypeInfoForCompilation
  {
    public TypeInfoForCompilation(DebuggerModuleMetadata module, int typeToken)
    {
      Module = module;
      TypeToken = typeToken;
    }

    public DebuggerModuleMetadata Module { get; }
    public int TypeToken { get; }
  }
}

namespace Mono.Debugging.Client.AppDomainsInfo
{
  /// <summary>
  /// An assembly loaded in the debuggee as a reference for the compiler.
  /// </summary>
  public class MetadataReferenceForRoslyn
  {
    public MetadataReferenceForRoslyn(PortableExecutableReference reference, AssemblyIdentity identity)
    {
      Reference = reference;
      Identity = identity;
    }

    public PortableExecutableReference Reference { get; }
    [CanBeNull] public AssemblyIdentity Identity { get; }
    public bool IsEmpty => Identity == null;
  }

  /// <summary>
  /// The assemblies an expression in a frame compiles against: all loaded ones, or the static set (the frame's module's references)
  /// with the frame's own module.
  /// </summary>
  public interface IRoslynReferencesProvider
  {
    bool HasReferences(IStackFrame frame);
    IEnumerable<MetadataReferenceForRoslyn> GetReferences(IStackFrame frame);
    IEnumerable<MetadataReferenceForRoslyn> GetStaticReferences(IStackFrame frame, out MetadataReferenceForRoslyn currentReference);
  }
}
