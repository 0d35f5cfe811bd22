/*
 * Adapts the unmanaged symbol reader's documents, sequence points and scopes to the managed symbol
 * interfaces. Documents ask the SymManagedReader for their methods, and sequence points ask it for
 * their document, so these lookups all go through the one reader. Sequence point lines add the
 * owning method's CurrentLineOffset on every read, so they follow later edits without being
 * rebuilt.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.PathResolution;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols
{
  /// <summary>
  /// A document of the unmanaged symbol reader.
  /// </summary>
  public class SymManagedDocument : IManagedSymbolDocument
  {
    private readonly ISymUnmanagedDocument myDocument;
    private readonly SymManagedReader myReader;

    public SymManagedDocument(ISymUnmanagedDocument document, SymManagedReader reader)
    {
      myDocument = document;
      myReader = reader;
      // The URL is made once here from the name the symbols give, not on each read.
      Url = reader.PathResolutionManager.CreateSymbolUrl(document.GetName());
    }

    public ISymbolUrl Url { get; }

    public IReadOnlyList<IManagedSymbolMethod> GetMethods() => GetMethodsInternal();

    /// <summary>
    /// An empty checksum is reported as null, and so is a null one, since the pattern fails on
    /// null. Callers therefore see a single case for no checksum.
    /// </summary>
    public byte[] Checksum => myDocument.GetChecksum() is { Length: > 0 } checksum ? checksum : null;

    internal IReadOnlyList<SymManagedMethod> GetMethodsInternal() => myReader.GetMethodsForDocument(myDocument);

    public override string ToString() => Url.ToString();
  }

  /// <summary>
  /// A sequence point of a method, its lines moved by the edits made to the method's document since.
  /// </summary>
  public class SymManagedSequencePoint : ManagedSequencePoint
  {
    private const int HiddenLine = 0xFEEFEE;

    private readonly SymUnmanagedSequencePoint myPoint;
    private readonly SymManagedReader myReader;
    private readonly SymManagedMethod myMethod;

    public SymManagedSequencePoint(SymUnmanagedSequencePoint point, SymManagedReader reader, SymManagedMethod method)
    {
      myPoint = point;
      myReader = reader;
      myMethod = method;
    }

    public override int StartLine => IsHidden ? myPoint.StartLine : myPoint.StartLine + myMethod.CurrentLineOffset;
    public override int EndLine => IsHidden ? myPoint.EndLine : myPoint.EndLine + myMethod.CurrentLineOffset;
    public override int StartColumn => myPoint.StartColumn;
    public override int EndColumn => myPoint.EndColumn;
    public override int Offset => myPoint.Offset;
    /// <summary>
    /// Hiddenness is judged on the raw start line, before any offset is added.
    /// </summary>
    public override bool IsHidden => myPoint.StartLine == HiddenLine;
    public override IManagedSymbolDocument Document => myPoint.Document == null ? null : myReader.GetManagedDocument(myPoint.Document);
  }

  /// <summary>
  /// A scope of a method with its locals, constants and inner scopes.
  /// </summary>
  public class SymManagedScope : IManagedLocalScope
  {
    private readonly ISymUnmanagedScope myScope;
    private readonly SymManagedMethod myMethod;

    public SymManagedScope(ISymUnmanagedScope scope, SymManagedMethod method)
    {
      myScope = scope;
      myMethod = method;
    }

    public int StartOffset => myScope.GetStartOffset();
    public int EndOffset => myScope.GetEndOffset();

    /// <summary>
    /// Each read of Locals, Constants or Children asks the unmanaged scope again and builds a new
    /// list, so a caller that needs the result more than once should keep it.
    /// </summary>
    public IReadOnlyList<IManagedLocalVariable> Locals => myScope.GetLocals().Select(local => new Local(local.GetName(), local.GetSlot())).ToList();

    public IReadOnlyList<IManagedConstant> Constants => myScope.GetConstants().Select(constant => new Constant(constant.GetName(), constant.GetValue())).ToList();

    /// <summary>
    /// Child scopes carry the same method as this one.
    /// </summary>
    public IReadOnlyList<IManagedLocalScope> Children => myScope.GetChildren().Select(child => new SymManagedScope(child, myMethod)).ToList();

    private class Local : IManagedLocalVariable
    {
      public Local(string name, int slotIndex)
      {
        Name = name;
        SlotIndex = slotIndex;
      }

      public string Name { get; }
      public int SlotIndex { get; }
    }

    private class Constant : IManagedConstant
    {
      public Constant(string name, object value)
      {
        Name = name;
        Value = value;
      }

      public string Name { get; }
      public object Value { get; }
    }
  }
}
