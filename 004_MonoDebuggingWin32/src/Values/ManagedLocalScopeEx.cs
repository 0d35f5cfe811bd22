using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;

namespace Mono.Debugging.Win32.Values;

/// <summary>
/// A local variable the symbols name, with the index of its slot in the method's IL locals.
/// </summary>
public class ScopedLocalVariable
{
    public ScopedLocalVariable(string name, int ilIndex)
    {
        Name = name;
        IlIndex = ilIndex;
    }

    public string Name { get; }
    public int IlIndex { get; }
}

public static class ManagedLocalScopeEx
{
    /// <summary>
    /// The locals of the scope and of the scopes inside it that are in scope at the IL offset, outer ones first.
    /// </summary>
    public static IEnumerable<ScopedLocalVariable> GetLocalVariablesRecursiveForOffset(this IManagedLocalScope scope, int offset)
    {
        if (offset < scope.StartOffset || offset >= scope.EndOffset)
            return Enumerable.Empty<ScopedLocalVariable>();

        var locals = scope.Locals.Select(local => new ScopedLocalVariable(local.Name, local.SlotIndex));
        return locals.Concat(scope.Children.SelectMany(child => child.GetLocalVariablesRecursiveForOffset(offset)));
    }
}
