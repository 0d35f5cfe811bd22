// Stand-ins for the expression evaluator's method debug information: imports, local names by slot, scopes and the IL span a method context stays valid in.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Debugging;
using Microsoft.CodeAnalysis.PooledObjects;
using Microsoft.DiaSymReader;

namespace Microsoft.CodeAnalysis.Debugging
{
  public enum ImportTargetKind
  {
    Namespace,
  }

  public sealed record ImportRecord(ImportTargetKind TargetKind, string Alias, ITypeSymbol TargetType, string TargetString, IAssemblySymbol TargetAssembly, string TargetAssemblyAlias);

  public readonly record struct HoistedLocalScopeRecord(int StartOffset, int Length);

  public readonly struct ExternAliasRecord
  {
  }
}

namespace Microsoft.CodeAnalysis.ExpressionEvaluator
{
  public readonly record struct ILSpan(uint Start, uint End)
  {
    public static readonly ILSpan MaxValue = new ILSpan(uint.MinValue, uint.MaxValue);
  }

  public static class MethodContextReuseConstraints
  {
    public static ILSpan CalculateReuseSpan(int ilOffset, ILSpan initialSpan, IEnumerable<ILSpan> scopes)
    {
      var offset = (uint) ilOffset;
      var span = initialSpan;
      foreach (var scope in scopes)
      {
        if (scope.Start <= offset && offset < scope.End)
          span = new ILSpan(Math.Max(span.Start, scope.Start), Math.Min(span.End, scope.End));
        else if (scope.End <= offset)
          span = span with {Start = Math.Max(span.Start, scope.End)};
        else
          span = span with {End = Math.Min(span.End, scope.Start)};
      }
      return span;
    }
  }

  public sealed class MethodDebugInfo<TTypeSymbol, TLocalSymbol>
  {
    /// <summary>
    /// Only the import groups and local names are kept; hoisted scopes, extern aliases, dynamic and
    /// tuple maps, default namespace, constants and reuse span are dropped, while Roslyn's
    /// MethodDebugInfo exposes them all.
    /// </summary>
    public MethodDebugInfo(ImmutableArray<HoistedLocalScopeRecord> hoistedLocalScopeRecords, ImmutableArray<ImmutableArray<ImportRecord>> importRecordGroups,
      ImmutableArray<ExternAliasRecord> externAliasRecords, ImmutableDictionary<int, ImmutableArray<bool>> dynamicLocalMap,
      ImmutableDictionary<int, ImmutableArray<string>> tupleLocalMap, string defaultNamespaceName, ImmutableArray<string> localVariableNames,
      ImmutableArray<TLocalSymbol> localConstants, ILSpan reuseSpan)
    {
      ImportRecordGroups = importRecordGroups;
      LocalVariableNames = localVariableNames;
    }

    internal ImmutableArray<ImmutableArray<ImportRecord>> ImportRecordGroups { get; }
    internal ImmutableArray<string> LocalVariableNames { get; }
  }
}

namespace Microsoft.VisualStudio.Debugger.Symbols
{
  public static class PdbHelpers
  {
    public static void GetAllScopes(ISymUnmanagedMethod method, ArrayBuilder<ISymUnmanagedScope> allScopes, ArrayBuilder<ISymUnmanagedScope> containingScopes,
      int ilOffset, bool isScopeEndInclusive)
    {
      void Visit(ISymUnmanagedScope scope)
      {
        allScopes.Add(scope);
        if (scope.GetStartOffset() <= ilOffset && (isScopeEndInclusive ? ilOffset <= scope.GetEndOffset() : ilOffset < scope.GetEndOffset()))
          containingScopes.Add(scope);
        foreach (var child in scope.GetChildren())
          Visit(child);
      }

      Visit(method.GetRootScope());
    }

    public static ImmutableArray<string> GetLocalNames(this ArrayBuilder<ISymUnmanagedScope> scopes)
    {
      var locals = scopes.SelectMany(scope => scope.GetLocals()).ToList();
      var names = new string[locals.Count == 0 ? 0 : locals.Max(local => local.GetSlot()) + 1];
      foreach (var local in locals)
        names[local.GetSlot()] = local.GetName();
      return names.ToImmutableArray();
    }
  }
}
