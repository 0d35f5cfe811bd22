/*
 * Maps 1-based PDB line and column positions to document offsets. GetDocumentLinesInfo records
 * each line's start offset and its end offset including the line break. ConvertToDocumentTextRange
 * uses that table to turn a PdbRange into a TextRange.
 */
using System;
using System.Collections.Generic;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
  internal static class PdbStatementRangesConverter
  {
    public static DocumentLineInfo[] GetDocumentLinesInfo(this IDocument document)
    {
      var documentLinesCount = document.GetLineCount();
      var documentLinesInfo = new List<DocumentLineInfo>((int) documentLinesCount);
      for (var documentLine = Int32<DocLine>.O; documentLine < documentLinesCount; documentLine++)
        documentLinesInfo.Add(new DocumentLineInfo(document.GetLineStartOffset(documentLine), document.GetLineEndOffsetWithLineBreak(documentLine)));

      return documentLinesInfo.ToArray();
    }

    public static TextRange ConvertToDocumentTextRange(this PdbRange pdbRange, DocumentLineInfo[] documentLinesInfo)
    {
      // A start or end line past the document's last line gives InvalidRange instead of an index
      // error.
      if (pdbRange.Line > documentLinesInfo.Length || pdbRange.EndLine > documentLinesInfo.Length)
        return TextRange.InvalidRange;

      var startLineInfo = documentLinesInfo[pdbRange.Line - 1];
      var endLineInfo = documentLinesInfo[pdbRange.EndLine - 1];

      // Columns are 1-based and are capped at the line's end including the break. For example, a
      // line starting at offset 10 with column 5 gives offset 14. A column beyond the line gives
      // the line's end offset.
      var startOffset = Math.Min(startLineInfo.StartOffset + pdbRange.Column - 1, startLineInfo.EndOffset);
      var endOffset = Math.Min(endLineInfo.StartOffset + pdbRange.EndColumn - 1, endLineInfo.EndOffset);

      return new TextRange(startOffset, endOffset);
    }
  }
}
