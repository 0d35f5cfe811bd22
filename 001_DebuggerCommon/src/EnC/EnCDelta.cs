using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Debugger.Common.EnC
{
  /// <summary>
  /// A line of a document before an edit and the line it became.
  /// </summary>
  public readonly struct LineChange
  {
    public LineChange(int oldLine, int newLine)
    {
      OldLine = oldLine;
      NewLine = newLine;
    }

    public int OldLine { get; }
    public int NewLine { get; }
  }

  /// <summary>
  /// The lines of one document that moved in an edit.
  /// </summary>
  public class LineEdit
  {
    public LineEdit([NotNull] string path, [NotNull] IReadOnlyList<LineChange> lineChanges)
    {
      Path = path;
      LineChanges = lineChanges;
    }

    public string Path { get; }
    public IReadOnlyList<LineChange> LineChanges { get; }
  }

  /// <summary>
  /// The symbols of an Edit and Continue generation: a portable PDB delta and the methods it updates.
  /// </summary>
  public class PdbDelta
  {
    public PdbDelta([NotNull] byte[] pdb, [NotNull] IReadOnlyList<int> updateMethods)
    {
      Pdb = pdb;
      UpdateMethods = updateMethods;
    }

    public byte[] Pdb { get; }
    public IReadOnlyList<int> UpdateMethods { get; }
  }

  /// <summary>
  /// What one Edit and Continue step changed: the lines that moved and the symbols of the new generation.
  /// </summary>
  public class EnCDelta
  {
    public EnCDelta([NotNull] IReadOnlyList<LineEdit> lineEdits, [NotNull] PdbDelta pdbDelta)
    {
      LineEdits = lineEdits;
      PdbDelta = pdbDelta;
    }

    public IReadOnlyList<LineEdit> LineEdits { get; }
    public PdbDelta PdbDelta { get; }
  }

  /// <summary>
  /// Maps a line before an edit to the line it is at now.
  /// </summary>
  public class LineChangesManager
  {
    private readonly Dictionary<int, int> myNewLines;

    private LineChangesManager(Dictionary<int, int> newLines) => myNewLines = newLines;

    public static LineChangesManager Create([NotNull] IEnumerable<LineChange> lineChanges) =>
      new LineChangesManager(lineChanges.GroupBy(change => change.OldLine).ToDictionary(group => group.Key, group => group.Last().NewLine));

    public bool TryGetNewLine(int oldLine, out int newLine) => myNewLines.TryGetValue(oldLine, out newLine);
  }
}
