// Stand-in for the IDE platform's rich text and the text control's highlighter registrations (JetBrains.UI.RichText, JetBrains.TextControl.DocumentMarkup)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace JetBrains.UI.RichText
{
  public class TextStyle
  {
    public static readonly TextStyle Default = new TextStyle();

    public FontStyle FontStyle { get; set; }
  }

  /// <summary>
  /// Text made of parts, each with its style.
  /// </summary>
  public class RichText
  {
    private readonly List<(string Text, TextStyle Style)> myParts = new List<(string, TextStyle)>();

    public RichText()
    {
    }

    public RichText(string text, TextStyle style = null)
    {
      Append(text, style);
    }

    public bool IsEmpty => myParts.All(part => part.Text.Length == 0);

    public string Text => string.Concat(myParts.Select(part => part.Text));

    public IEnumerable<(string Text, TextStyle Style)> Parts => myParts;

    public RichText Append(string text, TextStyle style = null)
    {
      myParts.Add((text, style ?? TextStyle.Default));
      return this;
    }

    public RichText Append(RichText text)
    {
      myParts.AddRange(text.myParts);
      return this;
    }

    public override string ToString() => Text;
  }

  public class RichTextBlock
  {
    public List<RichText> Lines { get; } = new List<RichText>();

    public void Add(string text) => Lines.Add(new RichText(text));

    public void Add(RichText text) => Lines.Add(text);

    public string Text => string.Join("\n", Lines.Select(line => line.Text));

    public override string ToString() => Text;
  }
}

namespace JetBrains.TextControl.DocumentMarkup
{
  public enum EffectType
  {
    TEXT,
    RIGHT_SCROLL_MARKER
  }

  public enum HighlighterGroupPriority
  {
    NORMAL,
    HIGH
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
  public class RegisterHighlighterGroupAttribute : Attribute
  {
    public RegisterHighlighterGroupAttribute(string id, string displayName, HighlighterGroupPriority priority)
    {
      Id = id;
      DisplayName = displayName;
      Priority = priority;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public HighlighterGroupPriority Priority { get; }
    public Type RiderNamesProviderType { get; set; }
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
  public class RegisterHighlighterAttribute : Attribute
  {
    public RegisterHighlighterAttribute(string id)
    {
      Id = id;
    }

    public string Id { get; }
    public string GroupId { get; set; }
    public EffectType EffectType { get; set; }
    public string BackgroundColor { get; set; }
    public string DarkBackgroundColor { get; set; }
    public bool TransmitUpdates { get; set; }
  }

  /// <summary>
  /// Names highlighters by their ids less the group's prefix.
  /// </summary>
  public class PrefixBasedSettingsNamesProvider
  {
    private readonly string myPrefix;

    public PrefixBasedSettingsNamesProvider(string prefix, string externalPrefix)
    {
      myPrefix = prefix;
      ExternalPrefix = externalPrefix;
    }

    protected string ExternalPrefix { get; }

    public virtual string GetPresentableName(string attributeId) =>
      (attributeId.StartsWith(myPrefix) ? attributeId.Substring(myPrefix.Length) : attributeId).Trim();

    public virtual string GetExternalName(string attributeId) => ExternalPrefix + "." + GetPresentableName(attributeId);
  }

  public static class RiderDefaultHighlighterNamesProvider
  {
    /// <summary>
    /// "Code Marker (Covered by Tests)" gives "CODE-MARKER-COVERED-BY-TESTS": letters and digits upper-cased, every other run of characters one dash.
    /// </summary>
    public static string ToUpperCaseDashSeparatedString(string name)
    {
      var result = new StringBuilder();
      foreach (var c in name)
      {
        if (char.IsLetterOrDigit(c))
          result.Append(char.ToUpperInvariant(c));
        else if (result.Length > 0 && result[result.Length - 1] != '-')
          result.Append('-');
      }
      return result.ToString().TrimEnd('-');
    }
  }
}
