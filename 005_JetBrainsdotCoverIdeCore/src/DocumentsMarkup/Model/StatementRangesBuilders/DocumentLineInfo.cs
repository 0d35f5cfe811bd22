/*
 * Holds the start and end character offsets of one document line, fixed once constructed.
 */
namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.StatementRangesBuilders
{
	public class DocumentLineInfo
	{
		public int StartOffset { get; private set; }
		public int EndOffset { get; private set; }

		public DocumentLineInfo(int startOffset, int endOffset)
		{
			StartOffset = startOffset;
			EndOffset = endOffset;
		}
	}
}
