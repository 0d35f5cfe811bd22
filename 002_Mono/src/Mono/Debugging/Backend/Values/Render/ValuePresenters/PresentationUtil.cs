/*
 * Holds text helpers shared by presenters: formatting of primitive values, and shortening of
 * strings as the presentation options require. The two shortening helpers return the text together
 * with a flag saying whether it was cut, which callers turn into EllipsizedValue.
 */
using System;
using System.Runtime.CompilerServices;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;

namespace Mono.Debugging.Backend.Values.Render.ValuePresenters
{
  public static class PresentationUtil
  {
    public static char EllipsisSign = '…';

    public static string PrimitiveToString(object o, IPresentationOptions options)
    {
      switch (o)
      {
        case bool b: return b ? "true" : "false";
        // A char shows its code and its escaped form, e.g. 'A' gives "65 'A'".
        case char c: return $"{(ushort) c} '{DisplayStringUtil.EscapeChar(c, true)}'";
        // The G9 and G17 formats give round-trip precision, and the invariant culture keeps '.' as
        // the decimal separator.
        case float f: return f.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
        case double d: return d.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
        // Native-sized integers are shown in unpadded hex, e.g. 255 gives "0xff".
        case IntPtr ip: return "0x" + ip.ToInt64().ToString("x");
        case UIntPtr up: return "0x" + up.ToUInt64().ToString("x");
        case sbyte _:
        case byte _:
        case short _:
        case ushort _:
        case int _:
        case uint _:
        case long _:
        case ulong _:
          switch (options.IntegerDisplayFormat)
          {
            case DebuggerOptions.IntegerDisplayFormat.Decimal:
              return FormattableString.Invariant($"{o}");
            case DebuggerOptions.IntegerDisplayFormat.Hexadecimal:
              // Shows both forms, e.g. 255 gives "255 0xFF", and an int -1 gives "-1 0xFFFFFFFF".
              return FormattableString.Invariant($"{o} 0x{o:X}");
          }
          return FormattableString.Invariant($"{o}");
        // Any type not listed above throws, so callers must pass only these primitives.
        default: throw new InvalidOperationException($"Unsupported primitive value {o}");
      }
    }

    public static (string, bool) GetStringValue(this IStringValueRole stringValueRole, IPresentationOptions options, bool addEllipsis = true)
    {
      string str;
      var truncated = false;
      // A string is cut only when its length is strictly greater than the limit. With a limit of
      // 5, "abcdefg" gives "abcde…" and true, while "abcde" stays whole. Only the needed prefix is
      // fetched from the role.
      if (options.EllipsizeStrings && stringValueRole.Length > options.EllipsizedLength)
      {
        truncated = true;
        var substring = stringValueRole.GetSubstring(0, options.EllipsizedLength);
        if (addEllipsis)
        {
          str = $"{substring}{EllipsisSign}";
        }
        else
        {
          str = substring;
        }
      }
      else
      {
        str = stringValueRole.GetString();
      }

      return (str, truncated);
    }

    /// <summary>
    /// Applies the same rule as GetStringValue to a string that is already local.
    /// </summary>
    public static (string, bool) TruncateIfNeeded(string value, IPresentationOptions options, bool addEllipsis = true)
    {
      if (options.EllipsizeStrings && value.Length > options.EllipsizedLength)
      {
        if (addEllipsis)
        {
          return ($"{value.Substring(0, options.EllipsizedLength)}{EllipsisSign}", true);
        }
        else
        {
          return (value.Substring(0, options.EllipsizedLength), true);
        }
      }
      else
      {
        return (value, false);
      }
    }
  }
}
