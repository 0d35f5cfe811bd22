// Stand-ins for the compiler internals that the expression evaluator's callers name: public types in place of internal ones, extension members in place of internal members.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using Microsoft.CodeAnalysis.CSharp;

namespace Microsoft.CodeAnalysis
{
  public sealed class DiagnosticBag
  {
    private readonly List<Diagnostic> myDiagnostics = new List<Diagnostic>();

    public static DiagnosticBag GetInstance() => new DiagnosticBag();

    /// <summary>
    /// Only error-severity diagnostics are kept, so warnings never reach the caller and
    /// ToReadOnlyAndFree returns errors alone; Roslyn's bag keeps every diagnostic and HasAnyErrors
    /// checks severity.
    /// </summary>
    internal void AddRange(IEnumerable<Diagnostic> diagnostics) => myDiagnostics.AddRange(diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error));

    public bool HasAnyErrors() => myDiagnostics.Count > 0;

    /// <summary>
    /// Nothing is pooled here: the list is copied and the bag is left as it was, whereas Roslyn
    /// returns the bag to a pool.
    /// </summary>
    public ImmutableArray<Diagnostic> ToReadOnlyAndFree() => myDiagnostics.ToImmutableArray();
  }

  public sealed class PEModule
  {
    private readonly object myModule;

    internal PEModule(object module) => myModule = module;

    public MethodBodyBlock GetMethodBodyOrThrow(MethodDefinitionHandle handle) => (MethodBodyBlock) CompilerInternals.Call(myModule, "GetMethodBodyOrThrow", handle);
  }

  public static class CompilerInternals
  {
    internal static object Call(object target, string name, params object[] arguments) =>
      target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, arguments.Select(argument => argument.GetType()).ToArray()).Invoke(target, arguments);

    private static object Get(object target, string name) => target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    extension(Diagnostic diagnostic)
    {
      public int Code => (int) Get(diagnostic, "Code");

      public IReadOnlyList<object> Arguments => ((IReadOnlyList<object>) Get(diagnostic, "Arguments") ?? Array.Empty<object>())
        .Select(argument => argument?.GetType().FullName == "Microsoft.CodeAnalysis.CSharp.Symbols.Metadata.PE.PEAssemblySymbol"
          ? new CSharp.Symbols.Metadata.PE.PEAssemblySymbol((AssemblyIdentity) argument.GetType().GetProperty("Identity").GetValue(argument))
          : argument).ToList();
    }

    extension(AssemblyIdentity)
    {
      public static AssemblyIdentity FromAssemblyReference(AssemblyName reference) =>
        (AssemblyIdentity) typeof(AssemblyIdentity).GetMethod(nameof(FromAssemblyReference), BindingFlags.Static | BindingFlags.NonPublic, new[] {typeof(AssemblyName)}).Invoke(null, new object[] {reference});
    }

    extension(ModuleMetadata metadata)
    {
      public PEModule Module => new PEModule(Get(metadata, "Module"));

      public MetadataReader MetadataReader => metadata.GetMetadataReader();
    }

    extension(CSharpCompilationOptions options)
    {
      public CSharpCompilationOptions WithTopLevelBinderFlags(BinderFlags flags) =>
        (CSharpCompilationOptions) Call(options, nameof(WithTopLevelBinderFlags), Enum.ToObject(typeof(CSharpCompilation).Assembly.GetType(typeof(BinderFlags).FullName), (uint) flags));

      public CSharpCompilationOptions WithReferencesSupersedeLowerVersions(bool value) => (CSharpCompilationOptions) Call(options, nameof(WithReferencesSupersedeLowerVersions), value);
    }
  }
}

namespace Microsoft.CodeAnalysis.CSharp
{
  public enum BinderFlags : uint
  {
  }

  public enum ErrorCode
  {
    ERR_NoTypeDef = 12,
    ERR_QueryNoProviderStandard = 1935,
  }
}

namespace Microsoft.CodeAnalysis.CSharp.Symbols
{
  public sealed class ModuleSymbol
  {
    internal ModuleSymbol(IModuleSymbol module) => Symbol = module;

    internal IModuleSymbol Symbol { get; }

    public ModuleMetadata GetMetadata() => Symbol.GetMetadata();

    internal ISymbol GetMember(int token) => Types(Symbol.GlobalNamespace).SelectMany(type => type.GetMembers().Prepend(type)).First(member => member.MetadataToken == token);

    private static IEnumerable<INamedTypeSymbol> Types(INamespaceOrTypeSymbol container) =>
      container.GetMembers().OfType<INamespaceOrTypeSymbol>().SelectMany(member => member is INamedTypeSymbol type ? Types(type).Prepend(type) : Types(member));
  }

  public abstract class TypeSymbol
  {
  }
}

namespace Microsoft.CodeAnalysis.CSharp.Symbols.Source
{
  public abstract class LocalSymbol
  {
  }
}

namespace Microsoft.CodeAnalysis.CSharp.Symbols.Metadata.PE
{
  public sealed class PEMethodSymbol
  {
    private readonly IMethodSymbol myMethod;

    internal PEMethodSymbol(IMethodSymbol method) => myMethod = method;

    public INamedTypeSymbol ContainingType => myMethod.ContainingType;
  }

  public sealed class PEAssemblySymbol
  {
    internal PEAssemblySymbol(AssemblyIdentity identity) => Identity = identity;

    public AssemblyIdentity Identity { get; }
  }
}

namespace Microsoft.CodeAnalysis.PooledObjects
{
  public sealed class ArrayBuilder<T> : List<T>
  {
    /// <summary>
    /// Each call allocates a new builder, without the pooling Roslyn's ArrayBuilder uses.
    /// </summary>
    public static ArrayBuilder<T> GetInstance() => new ArrayBuilder<T>();

    public ImmutableArray<T> ToImmutable() => this.ToImmutableArray();
  }
}

namespace Microsoft.CodeAnalysis.CodeGen
{
  public sealed class CompilationTestData
  {
  }
}
