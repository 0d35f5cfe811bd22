/*
 * Document highlighter that paints a coverage background over the text range tracked by a range
 * marker. Its range is read from the marker on each access, and its look comes from AttributeId
 * resolved through the attribute registry each time Attributes is read; without an AttributeId it
 * reports undefined attributes. It offers no tooltip, gutter mark, error stripe or adornment, and
 * always reports itself valid.
 */
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.Highlighting.Background
{
  internal class RiderCoverageBackgroundHighlighter : IHighlighter, IRangeable
  {
    private const string HighlighterKey = "RiderCoverageBackgroundHighlighter";

    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
    private readonly IRangeMarker myRangeMarker;

    public RiderCoverageBackgroundHighlighter(IHighlightingAttributeRegistry highlightingAttributeRegistry,
      IRangeMarker rangeMarker)
    {
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      myRangeMarker = rangeMarker;
    }

    public IDocument Document => myRangeMarker.Document;
    public TextRange Range => myRangeMarker.DocumentRange.TextRange;

    public string AttributeId { get; set; }
    public int Layer { get; set; }
    public bool IsValid => true;

    public HighlighterAttributes Attributes
    {
      get
      {
        // The lookup runs on every read, so a change to AttributeId takes effect the next time
        // attributes are queried.
        if (AttributeId != null) return myHighlightingAttributeRegistry.GetAttributes(AttributeId);
        return HighlighterAttributes.UNDEFINED;
      }
    }

    public string Key => HighlighterKey;
    public AreaType AreaType => AreaType.EXACT_RANGE;

    public ErrorStripeAttributes ErrorStripeAttributes => ErrorStripeAttributes.Empty;

    RichTextBlock IHighlighter.TryGetTooltip(HighlighterTooltipKind where)
    {
      return null;
    }

    [CanBeNull] public object UserData { get; set; }

    IGutterMarkType IHighlighter.GutterMarkType => null;

    public IIntraTextAdornmentDataModel IntraTextAdornmentDataModel => null;

    /// <summary>
    /// Lists range, attribute id and layer, the values that set what is painted and where.
    /// </summary>
    public override string ToString()
    {
      return $"[Range={Range}, AttributeId={AttributeId}, Layer={Layer}]";
    }
  }
}
