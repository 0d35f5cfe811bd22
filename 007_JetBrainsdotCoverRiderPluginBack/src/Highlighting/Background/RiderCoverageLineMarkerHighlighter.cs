/*
 * Holds one line's coverage marker for the markup model. Its range comes from a range marker, its
 * look from the attribute registry by id, and its tooltip from a callback that is called only when
 * the error stripe asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DocumentModel;
using JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background
{
  /// <summary>
  /// The coverage marker of a line: its statements' coverage details and the tooltip built from them, shown on the error stripe.
  /// </summary>
  internal class RiderCoverageLineMarkerHighlighter : IHighlighter, IRangeable
  {
    private const string HighlighterKey = "RiderCoverageLineMarkerHighlighter";

    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
    private readonly IRangeMarker myRangeMarker;
    private readonly Func<RichTextBlock> myTooltip;

    public RiderCoverageLineMarkerHighlighter(IHighlightingAttributeRegistry highlightingAttributeRegistry, IRangeMarker rangeMarker, string attributeId,
      IEnumerable<IStatementCoverageDetails> statementsCoverageDetails, Func<RichTextBlock> tooltip)
    {
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      myRangeMarker = rangeMarker;
      AttributeId = attributeId;
      // Copied to a list once, so the given sequence is enumerated only here.
      StatementsCoverageDetails = statementsCoverageDetails.ToList();
      myTooltip = tooltip;
    }

    public IList<IStatementCoverageDetails> StatementsCoverageDetails { get; }

    /// <summary>
    /// Document and range are read from the range marker on each access, so they follow the
    /// marker's current range.
    /// </summary>
    public IDocument Document => myRangeMarker.Document;
    public TextRange Range => myRangeMarker.DocumentRange.TextRange;
    public string AttributeId { get; }
    public int Layer { get; set; }
    /// <summary>
    /// Always valid; DocumentCoverageHighlighters removes it from the adapter when its snapshot
    /// lifetime ends.
    /// </summary>
    public bool IsValid => true;
    /// <summary>
    /// Looked up in the registry by id on each access.
    /// </summary>
    public HighlighterAttributes Attributes => myHighlightingAttributeRegistry.GetAttributes(AttributeId);
    public string Key => HighlighterKey;
    public AreaType AreaType => AreaType.LINES_IN_RANGE;
    public ErrorStripeAttributes ErrorStripeAttributes => ErrorStripeAttributes.Empty;

    /// <summary>
    /// The tooltip is built anew on each request, and only for the error stripe; every other kind
    /// gets null.
    /// </summary>
    public RichTextBlock TryGetTooltip(HighlighterTooltipKind where) => where == HighlighterTooltipKind.ErrorStripe ? myTooltip() : null;

    public object UserData { get; set; }
    /// <summary>
    /// No gutter mark and no in-text adornment.
    /// </summary>
    public IGutterMarkType GutterMarkType => null;
    public IIntraTextAdornmentDataModel IntraTextAdornmentDataModel => null;
  }
}
