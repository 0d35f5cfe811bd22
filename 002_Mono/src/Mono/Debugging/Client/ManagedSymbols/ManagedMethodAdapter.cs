/*
 * Lets the DiaSymReader symbol interfaces walk a method's local scopes using IManagedSymbolMethod
 * data. The method hands out its root scope, each ScopeAdapter hands out its children, offsets and
 * locals, and each VariableAdapter gives a name and slot index. Every call answers with an
 * HRESULT, either S_OK or E_NOTIMPL. Array answers go through Fill, which reports the full count
 * and copies what fits, and adapters are made anew on each call, holding only the wrapped symbol
 * object.
 */
using System;
using System.Diagnostics.SymbolStore;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using Microsoft.DiaSymReader;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols.Roslyn
{
  /// <summary>
  /// A method of the managed symbols seen through the unmanaged symbol interfaces, for the compiler's scope walk: its scopes with
  /// their offsets, children and locals (name and slot); what the walk does not ask answers E_NOTIMPL.
  /// </summary>
  public class ManagedMethodAdapter : ISymUnmanagedMethod
  {
    private const int S_OK = 0;
    private const int E_NOTIMPL = unchecked((int) 0x80004001);

    private readonly IManagedSymbolMethod myMethod;

    public ManagedMethodAdapter(IManagedSymbolMethod method)
    {
      myMethod = method;
    }

    public int GetRootScope(out ISymUnmanagedScope scope)
    {
      // A new ScopeAdapter on each call, holding this method so that GetMethod can hand it back.
      scope = new ScopeAdapter(myMethod.RootScope, this);
      return S_OK;
    }

    public int GetToken(out int methodToken)
    {
      // The token is cast to the int the interface expects.
      methodToken = (int) myMethod.Token;
      return S_OK;
    }

    private static int Fill<T>(T[] items, int bufferLength, out int count, T[] buffer)
    {
      // Count is always the full number of items, so a caller can pass a null buffer first to
      // learn the size, then call again with a buffer. With 3 items and bufferLength 2, count is 3
      // and 2 items are copied.
      count = items.Length;
      if (buffer != null)
        Array.Copy(items, buffer, Math.Min(bufferLength, items.Length));
      return S_OK;
    }

    private static int NotImplemented<T>(out T value)
    {
      // The out value is the type's default, such as null, 0 or false, alongside E_NOTIMPL.
      value = default;
      return E_NOTIMPL;
    }

    public int GetSequencePointCount(out int count) => NotImplemented(out count);
    public int GetScopeFromOffset(int offset, out ISymUnmanagedScope scope) => NotImplemented(out scope);
    public int GetOffset(ISymUnmanagedDocument document, int line, int column, out int offset) => NotImplemented(out offset);
    public int GetRanges(ISymUnmanagedDocument document, int line, int column, int bufferLength, out int count, int[] ranges) => NotImplemented(out count);
    public int GetParameters(int bufferLength, out int count, ISymUnmanagedVariable[] parameters) => NotImplemented(out count);
    public int GetNamespace(out ISymUnmanagedNamespace @namespace) => NotImplemented(out @namespace);
    public int GetSourceStartEnd(ISymUnmanagedDocument[] documents, int[] lines, int[] columns, out bool defined) => NotImplemented(out defined);
    public int GetSequencePoints(int bufferLength, out int count, int[] offsets, ISymUnmanagedDocument[] documents, int[] startLines, int[] startColumns, int[] endLines, int[] endColumns) =>
      NotImplemented(out count);

    private class ScopeAdapter : ISymUnmanagedScope
    {
      private readonly IManagedLocalScope myScope;
      private readonly ManagedMethodAdapter myMethod;

      public ScopeAdapter(IManagedLocalScope scope, ManagedMethodAdapter method)
      {
        myScope = scope;
        myMethod = method;
      }

      public int GetMethod(out ISymUnmanagedMethod method)
      {
        method = myMethod;
        return S_OK;
      }

      /// <summary>
      /// Wraps every child scope in a new adapter on each call, even when the caller only asks for
      /// the count.
      /// </summary>
      public int GetChildren(int bufferLength, out int count, ISymUnmanagedScope[] children) =>
        Fill(myScope.Children.Select(child => (ISymUnmanagedScope) new ScopeAdapter(child, myMethod)).ToArray(), bufferLength, out count, children);

      public int GetStartOffset(out int offset)
      {
        offset = myScope.StartOffset;
        return S_OK;
      }

      public int GetEndOffset(out int offset)
      {
        offset = myScope.EndOffset;
        return S_OK;
      }

      public int GetLocalCount(out int count)
      {
        count = myScope.Locals.Count;
        return S_OK;
      }

      public int GetLocals(int bufferLength, out int count, ISymUnmanagedVariable[] locals) =>
        Fill(myScope.Locals.Select(local => (ISymUnmanagedVariable) new VariableAdapter(local)).ToArray(), bufferLength, out count, locals);

      /// <summary>
      /// With no parent available, a walk has to go down from the root scope.
      /// </summary>
      public int GetParent(out ISymUnmanagedScope parent) => NotImplemented(out parent);
      /// <summary>
      /// A scope reports no namespaces: count 0 and nothing copied.
      /// </summary>
      public int GetNamespaces(int bufferLength, out int count, ISymUnmanagedNamespace[] namespaces) => Fill(new ISymUnmanagedNamespace[0], bufferLength, out count, namespaces);
    }

    private class VariableAdapter : ISymUnmanagedVariable
    {
      private readonly IManagedLocalVariable myLocal;

      public VariableAdapter(IManagedLocalVariable local)
      {
        myLocal = local;
      }

      /// <summary>
      /// Appends a terminating NUL, so the count includes it: a local named "i" reports 2
      /// characters.
      /// </summary>
      public int GetName(int bufferLength, out int count, char[] name) => Fill((myLocal.Name + "\0").ToCharArray(), bufferLength, out count, name);

      public int GetAddressField1(out int value)
      {
        // The local's slot index goes in the first address field.
        value = myLocal.SlotIndex;
        return S_OK;
      }

      public int GetAddressKind(out int kind)
      {
        // The kind reported is ILOffset for every local.
        kind = (int) SymAddressKind.ILOffset;
        return S_OK;
      }

      public int GetAttributes(out int attributes) => NotImplemented(out attributes);
      public int GetSignature(int bufferLength, out int count, byte[] signature) => NotImplemented(out count);
      public int GetAddressField2(out int value) => NotImplemented(out value);
      public int GetAddressField3(out int value) => NotImplemented(out value);
      public int GetStartOffset(out int offset) => NotImplemented(out offset);
      public int GetEndOffset(out int offset) => NotImplemented(out offset);
    }
  }
}
