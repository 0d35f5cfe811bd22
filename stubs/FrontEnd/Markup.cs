// Stand-in for the text control's markup and the IDE host's markup models shared with the front end: highlighters with their attributes and tooltips, range markers, and one markup adapter per document opened in the front end (JetBrains.TextControl.*, JetBrains.ReSharper.Host.Features.Daemon)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.TextControl.DocumentMarkup
{
  public enum HighlighterTooltipKind
  {
    TextEditor,
    ErrorStripe
  }

  public enum AreaType
  {
    EXACT_RANGE,
    LINES_IN_RANGE
  }

  public class HighlighterAttributes
  {
    public static readonly HighlighterAttributes UNDEFINED = new HighlighterAttributes(null, null);

    public HighlighterAttributes(string backgroundColor, string darkBackgroundColor)
    {
      BackgroundColor = backgroundColor;
      DarkBackgroundColor = darkBackgroundColor;
    }

    public string BackgroundColor { get; }
    public string DarkBackgroundColor { get; }
  }

  public class ErrorStripeAttributes
  {
    public static readonly ErrorStripeAttributes Empty = new ErrorStripeAttributes();
  }

  public interface IGutterMarkType { }

  public interface IIntraTextAdornmentDataModel { }

  public interface IHighlighter
  {
    IDocument Document { get; }
    TextRange Range { get; }
    string AttributeId { get; }
    int Layer { get; }
    bool IsValid { get; }
    HighlighterAttributes Attributes { get; }
    string Key { get; }
    AreaType AreaType { get; }
    ErrorStripeAttributes ErrorStripeAttributes { get; }
    RichTextBlock TryGetTooltip(HighlighterTooltipKind where);
    object UserData { get; set; }
    IGutterMarkType GutterMarkType { get; }
    IIntraTextAdornmentDataModel IntraTextAdornmentDataModel { get; }
  }

  public interface IRangeable
  {
    TextRange Range { get; }
  }

  public interface IHighlightingAttributeRegistry
  {
    HighlighterAttributes GetAttributes(string attributeId);
  }

  /// <summary>
  /// The attributes of the highlighters registered with RegisterHighlighterAttribute in the given assemblies.
  /// </summary>
  [JetBrains.Application.ShellComponent]
  public class HighlightingAttributeRegistry : IHighlightingAttributeRegistry
  {
    private readonly JetBrains.Application.Catalogs.IPartCatalogSet myCatalogs;

    public HighlightingAttributeRegistry(JetBrains.Application.Catalogs.IPartCatalogSet catalogs) => myCatalogs = catalogs;

    public HighlighterAttributes GetAttributes(string attributeId) =>
      myCatalogs.Assemblies.SelectMany(assembly => assembly.GetTypes())
        .SelectMany(type => type.GetCustomAttributes(typeof(RegisterHighlighterAttribute), false).Cast<RegisterHighlighterAttribute>())
        .Where(attribute => attribute.Id == attributeId).Select(attribute => new HighlighterAttributes(attribute.BackgroundColor, attribute.DarkBackgroundColor))
        .FirstOrDefault() ?? HighlighterAttributes.UNDEFINED;
  }

  public static class RichTextBlockEx
  {
    /// <summary>
    /// The lines as HTML, bold parts in b tags, a line break between lines.
    /// </summary>
    public static string ToHtml(this RichTextBlock block) =>
      block == null ? null : string.Join("<br/>", block.Lines.Select(line => string.Concat(line.Parts.Select(part =>
        part.Style.FontStyle.HasFlag(System.Drawing.FontStyle.Bold) ? "<b>" + WebUtility.HtmlEncode(part.Text) + "</b>" : WebUtility.HtmlEncode(part.Text)))));
  }
}

namespace JetBrains.TextControl.Data
{
  public interface IRangeMarker
  {
    IDocument Document { get; }
    DocumentRange DocumentRange { get; }
  }

  /// <summary>
  /// A range of a document that moves with the edits before it and grows with those inside it.
  /// </summary>
  public class RangeMarker : IRangeMarker
  {
    private TextRange myRange;

    public RangeMarker(Lifetime lifetime, IDocument document, TextRange range)
    {
      Document = document;
      myRange = range;
      document.Changed.Advise(lifetime, change =>
      {
        var delta = change.NewText.Length - change.OldLength;
        if (change.StartOffset + change.OldLength <= myRange.StartOffset)
          myRange = myRange.Shift(delta);
        else if (change.StartOffset < myRange.EndOffset)
          myRange = myRange.ExtendRight(delta);
      });
    }

    public IDocument Document { get; }
    public DocumentRange DocumentRange => new DocumentRange(Document, myRange);
  }
}

namespace JetBrains.DocumentModel
{
  public readonly struct DocumentRange
  {
    public DocumentRange(IDocument document, TextRange textRange)
    {
      Document = document;
      TextRange = textRange;
    }

    public IDocument Document { get; }
    public TextRange TextRange { get; }
  }
}

namespace JetBrains.ReSharper.Host.Features.Daemon
{
  public interface IRiderMarkupModelAdapter
  {
    IDocument Document { get; }
    T GetExtension<T>(Key<T> key) where T : class;
    IHighlighter GetHighlighter(long id);
    long AddHighlighter(IHighlighter highlighter);
    void RemoveHighlighter(long id);
  }

  /// <summary>
  /// The markup of a document that the front end shows: its highlighters by id, and the extension models the front end asked for.
  /// </summary>
  public class RiderMarkupModelAdapter : IRiderMarkupModelAdapter
  {
    private readonly Dictionary<string, object> myExtensions = new Dictionary<string, object>();
    private readonly Dictionary<long, IHighlighter> myHighlighters = new Dictionary<long, IHighlighter>();
    private long myLastId;

    public RiderMarkupModelAdapter(IDocument document, params Type[] extensionTypes)
    {
      Document = document;
      foreach (var type in extensionTypes)
        myExtensions[type.FullName] = Activator.CreateInstance(type);
    }

    public IDocument Document { get; }

    public T GetExtension<T>(Key<T> key) where T : class => myExtensions.TryGetValue(typeof(T).FullName, out var extension) ? (T) extension : null;

    public IHighlighter GetHighlighter(long id)
    {
      lock (myHighlighters)
        return myHighlighters.TryGetValue(id, out var highlighter) ? highlighter : null;
    }

    public long AddHighlighter(IHighlighter highlighter)
    {
      lock (myHighlighters)
      {
        myHighlighters[++myLastId] = highlighter;
        return myLastId;
      }
    }

    public void RemoveHighlighter(long id)
    {
      lock (myHighlighters)
        myHighlighters.Remove(id);
    }

    public IList<IHighlighter> Highlighters
    {
      get
      {
        lock (myHighlighters)
          return myHighlighters.Values.ToList();
      }
    }
  }

  /// <summary>
  /// The markups of the documents opened in the front end, each until it is closed.
  /// </summary>
  [SolutionComponent]
  public class RiderMarkupHost
  {
    public RiderMarkupHost(Lifetime lifetime)
    {
      MarkupAdapters = new ListEvents<IRiderMarkupModelAdapter>(lifetime, "RiderMarkupHost.MarkupAdapters");
    }

    public ListEvents<IRiderMarkupModelAdapter> MarkupAdapters { get; }
  }
}
