using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug.Pdb.PdbDefinition;
using JetBrains.Metadata.Access;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols
{
  public enum SymbolsType
  {
    Pdb,
    PdbPortable
  }

  /// <summary>
  /// The symbols of a module: its documents and the methods by token.
  /// </summary>
  public interface IManagedSymbolReader
  {
    SymbolsType SymbolsType { get; }
    [CanBeNull] IManagedSymbolMethod GetMethod(uint token);
    [CanBeNull] IManagedSymbolDocument GetDocument([NotNull] ISymbolUrl url);
    [CanBeNull] IManagedSymbolDocument GetDocument([NotNull] IUserDebugPath userPath);
    IReadOnlyList<IManagedSymbolDocument> GetDocuments();
    IPathResolutionManager PathResolutionManager { get; }
    [CanBeNull] T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader;
    bool TryUpdateReader([NotNull] EnCDelta enCDelta);
  }

  /// <summary>
  /// The place of a source file as the symbols name it.
  /// </summary>
  public interface IManagedSymbolUrl
  {
  }

  public interface IManagedSymbolDocument
  {
    ISymbolUrl Url { get; }
    IReadOnlyList<IManagedSymbolMethod> GetMethods();
    [CanBeNull] byte[] Checksum { get; }
  }

  public interface IManagedSymbolMethod
  {
    uint Token { get; }
    IReadOnlyList<IManagedSymbolDocument> Documents { get; }
    IReadOnlyList<IManagedSequencePoint> SequencePoints { get; }
    IManagedLocalScope RootScope { get; }
    [CanBeNull] StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes { get; }
    [CanBeNull] AsyncMethodSteppingInformationData AsyncMethodSteppingInformation { get; }
    uint? KickoffMethod { get; }
    IReadOnlyList<IManagedImport> GetImports();
  }

  public interface IManagedSequencePoint
  {
    int StartLine { get; }
    int EndLine { get; }
    int StartColumn { get; }
    int EndColumn { get; }
    int Offset { get; }
    bool IsHidden { get; }
    IManagedSymbolDocument Document { get; }
  }

  /// <summary>
  /// A sequence point whose place a subclass gives.
  /// </summary>
  public abstract class ManagedSequencePoint : IManagedSequencePoint
  {
    public abstract int StartLine { get; }
    public abstract int EndLine { get; }
    public abstract int StartColumn { get; }
    public abstract int EndColumn { get; }
    public abstract int Offset { get; }
    public abstract bool IsHidden { get; }
    public abstract IManagedSymbolDocument Document { get; }

    public override string ToString() => IsHidden ? $"IL_{Offset:X4}: hidden" : $"IL_{Offset:X4}: ({StartLine}, {StartColumn}) - ({EndLine}, {EndColumn})";
  }

  public interface IManagedLocalVariable
  {
    string Name { get; }
    int SlotIndex { get; }
  }

  public interface IManagedConstant
  {
    string Name { get; }
    object Value { get; }
  }

  /// <summary>
  /// A lexical scope of a method: its IL range, locals, constants and the scopes inside it.
  /// </summary>
  public interface IManagedLocalScope
  {
    int StartOffset { get; }
    int EndOffset { get; }
    IReadOnlyList<IManagedLocalVariable> Locals { get; }
    IReadOnlyList<IManagedConstant> Constants { get; }
    IReadOnlyList<IManagedLocalScope> Children { get; }
  }

  /// <summary>
  /// A using or alias of a scope: the type it names, by token or by name, or the namespace it names.
  /// </summary>
  public interface IManagedImport
  {
    MetadataToken TargetTypeToken { get; }
    [CanBeNull] string TargetTypeString { get; }
    [CanBeNull] string TargetNamespace { get; }
    [CanBeNull] string Alias { get; }
  }

  public static class ManagedSymbolsUtil
  {
    public static IEnumerable<IManagedSequencePoint> GetNonHiddenSequencePoints(this IManagedSymbolMethod method) =>
      method.SequencePoints.Where(point => !point.IsHidden);

    public static string GetPresentation(IManagedSymbolMethod method) => $"Method 0x{method.Token:X8}";

    /// <summary>
    /// The end line, or the start line where the end line is missing or before it.
    /// </summary>
    public static int EndLineOrStartLineIfInvalid(this IManagedSequencePoint point) => point.EndLine > 0 && point.EndLine >= point.StartLine ? point.EndLine : point.StartLine;

    /// <summary>
    /// The end column, or the end of the line where the end column is missing.
    /// </summary>
    public static int EndColumnOrMaxValue(this IManagedSequencePoint point) => point.EndColumn > 0 ? point.EndColumn : int.MaxValue;
  }
}
