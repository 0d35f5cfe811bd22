// Stand-in for the IDE platform's documents: text ranges, documents with their lines and change events, the editor's caret and the document manager (JetBrains.DocumentModel, JetBrains.Util.TextRange)
using System;
using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.Util
{
  public readonly struct TextRange : IEquatable<TextRange>
  {
    public TextRange(int startOffset, int endOffset)
    {
      StartOffset = startOffset;
      EndOffset = endOffset;
    }

    public static readonly TextRange InvalidRange = new TextRange(-1, -1);

    public int StartOffset { get; }
    public int EndOffset { get; }
    public int Length => EndOffset - StartOffset;
    public bool IsValid => StartOffset >= 0 && EndOffset >= StartOffset;

    public TextRange Shift(int delta) => new TextRange(StartOffset + delta, EndOffset + delta);
    public TextRange ExtendRight(int delta) => new TextRange(StartOffset, EndOffset + delta);
    public TextRange ExtendLeft(int delta) => new TextRange(StartOffset - delta, EndOffset);

    public bool Equals(TextRange other) => StartOffset == other.StartOffset && EndOffset == other.EndOffset;
    public override bool Equals(object obj) => obj is TextRange other && Equals(other);
    public override int GetHashCode() => StartOffset * 397 ^ EndOffset;
    public override string ToString() => $"({StartOffset}-{EndOffset})";
  }
}

namespace JetBrains.Util.dataStructures.TypedIntrinsics
{
  /// <summary>
  /// An int that says what it counts.
  /// </summary>
  public readonly struct Int32<TUnit>
  {
    private readonly int myValue;

    public Int32(int value)
    {
      myValue = value;
    }

    public static readonly Int32<TUnit> O = new Int32<TUnit>(0);

    /// <summary>
    /// Only the two conversions, ++, &lt; and &gt; are defined here; the platform's
    /// Int32&lt;TUnit&gt; also has arithmetic and equality operators.
    /// </summary>
    public static explicit operator int(Int32<TUnit> value) => value.myValue;
    public static explicit operator Int32<TUnit>(int value) => new Int32<TUnit>(value);
    public static Int32<TUnit> operator ++(Int32<TUnit> value) => new Int32<TUnit>(value.myValue + 1);
    public static bool operator <(Int32<TUnit> a, Int32<TUnit> b) => a.myValue < b.myValue;
    public static bool operator >(Int32<TUnit> a, Int32<TUnit> b) => a.myValue > b.myValue;
    public override string ToString() => myValue.ToString();
  }
}

namespace JetBrains.DocumentModel
{
  public sealed class DocLine { }

  public interface IDocument
  {
    string GetText();
    int ModificationStamp { get; }
    Int32<DocLine> GetLineCount();
    int GetLineStartOffset(Int32<DocLine> line);
    int GetLineEndOffsetWithLineBreak(Int32<DocLine> line);
    ISignal<DocumentChange> Changed { get; }
  }

  public class DocumentChange
  {
    public DocumentChange(IDocument document, int startOffset, int oldLength, string newText)
    {
      Document = document;
      StartOffset = startOffset;
      OldLength = oldLength;
      NewText = newText;
    }

    public IDocument Document { get; }
    public int StartOffset { get; }
    public int OldLength { get; }
    public string NewText { get; }
  }

  /// <summary>
  /// A text document, with the project file it belongs to when it is part of the solution.
  /// </summary>
  public class Document : IDocument
  {
    private string myText;

    public Document(string text, IProjectFile projectFile = null)
    {
      myText = text;
      ProjectFile = projectFile;
    }

    public IProjectFile ProjectFile { get; }
    public int ModificationStamp { get; private set; }
    public ISignal<DocumentChange> Changed { get; } = new Signal<DocumentChange>("Document.Changed");

    public string GetText() => myText;

    public void ReplaceText(int startOffset, int length, string newText)
    {
      myText = myText.Substring(0, startOffset) + newText + myText.Substring(startOffset + length);
      ModificationStamp++;
      Changed.Fire(new DocumentChange(this, startOffset, length, newText));
    }

    public Int32<DocLine> GetLineCount() => new Int32<DocLine>(LineStarts().Count);

    public int GetLineStartOffset(Int32<DocLine> line) => LineStarts()[(int) line];

    public int GetLineEndOffsetWithLineBreak(Int32<DocLine> line)
    {
      var starts = LineStarts();
      return (int) line + 1 < starts.Count ? starts[(int) line + 1] : myText.Length;
    }

    private List<int> LineStarts()
    {
      var starts = new List<int> {0};
      for (var i = 0; i < myText.Length; i++)
      {
        if (myText[i] == '\n')
          starts.Add(i + 1);
      }
      return starts;
    }
  }

  public readonly struct DocumentOffset
  {
    public DocumentOffset(IDocument document, int offset)
    {
      Document = document;
      Offset = offset;
    }

    public IDocument Document { get; }
    public int Offset { get; }
  }
}

namespace JetBrains.DocumentModel.DataContext
{
  public class DocumentEditorContext
  {
    public DocumentEditorContext(DocumentOffset caretOffset)
    {
      CaretOffset = caretOffset;
    }

    public DocumentOffset CaretOffset { get; }
  }

  public static class DocumentModelDataConstants
  {
    public static readonly DataConstant<DocumentEditorContext> EDITOR_CONTEXT = new DataConstant<DocumentEditorContext>("EDITOR_CONTEXT");
  }
}

namespace JetBrains.DocumentModel.Gentle { internal static class NamespaceAnchor { } }

namespace JetBrains.DocumentManagers
{
  using JetBrains.DocumentModel;

  [SolutionComponent]
  public class DocumentManager
  {
    public IProjectFile TryGetProjectFile(IDocument document) => (document as Document)?.ProjectFile;
  }
}
