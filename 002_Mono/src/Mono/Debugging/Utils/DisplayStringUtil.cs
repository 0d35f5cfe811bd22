using System.Text;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Utils
{
  public static class DisplayStringUtil
  {
    /// <summary>
    /// The character as a C# literal writes it, e.g. a new line as \n; a quote is escaped only inside the quote kind that delimits it.
    /// </summary>
    public static string EscapeChar(char c, bool inCharLiteral)
    {
      switch (c)
      {
        case '\0': return "\\0";
        case '\a': return "\\a";
        case '\b': return "\\b";
        case '\f': return "\\f";
        case '\n': return "\\n";
        case '\r': return "\\r";
        case '\t': return "\\t";
        case '\v': return "\\v";
        case '\\': return "\\\\";
        case '\'': return inCharLiteral ? "\\'" : "'";
        case '"': return inCharLiteral ? "\"" : "\\\"";
        default: return char.IsControl(c) ? $"\\u{(int) c:x4}" : c.ToString();
      }
    }

    public static string EscapeStringIfNeeded(this string value, IPresentationOptions options)
    {
      if (!options.EscapeStrings)
        return value;
      var builder = new StringBuilder(value.Length);
      foreach (var c in value)
        builder.Append(EscapeChar(c, false));
      return builder.ToString();
    }
  }
}
