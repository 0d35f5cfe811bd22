/*
 * Defines the options and building blocks that turn a debuggee value into the text shown for it.
 * Presentation options bundle the fetch limits with the display switches, and WithOverridden
 * derives a changed set without touching the one it starts from. The text is a list of
 * ValuePresentationPart runs, each tagged with a kind for colouring, usually collected through
 * PresentationBuilder. The finished list is then frozen into a SimplePresentation together with
 * the value flags, result kind, type and an optional primitive value. ToString on parts and
 * presentations yields only the text, so the kinds affect colouring but never the characters
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;
using MetadataLite.API;

namespace Mono.Debugging.Client.Values.Render
{
  /// <summary>
  /// How values are read from the debuggee.
  /// </summary>
  public interface IValueFetchOptions
  {
    bool AllowTargetInvoke { get; }
    int EvaluationTimeout { get; }
    bool StopOnBreakpoints { get; }
  }

  /// <summary>
  /// How values are shown.
  /// </summary>
  public interface IPresentationOptions : IValueFetchOptions
  {
    bool AllowStringConversionForObjects { get; }
    bool AllowPinToTop { get; }
    bool EllipsizeStrings { get; }
    int EllipsizedLength { get; }
    bool EvaluateDebuggerTypeProxy { get; }
    bool FlattenHierarchy { get; }
    bool GroupPrivateMembers { get; }
    bool NonPublicMembers { get; }
    bool StaticMembers { get; }
    bool WrapObjectPresentationWithBraces { get; }
    bool EscapeStrings { get; }
    Mono.Debugging.DebuggerOptions.IntegerDisplayFormat IntegerDisplayFormat { get; }
    IPresentationOptions WithOverridden(Action<PresentationOptions> change);
  }

  public class PresentationOptions : IPresentationOptions
  {
    /// <summary>
    /// Each read builds a fresh instance, so a caller that casts the result back to
    /// PresentationOptions and mutates it cannot change the defaults other callers get.
    /// </summary>
    public static IPresentationOptions Default => new PresentationOptions();

    public bool AllowTargetInvoke { get; set; } = true;
    public int EvaluationTimeout { get; set; } = 5000;
    public bool StopOnBreakpoints { get; set; }
    public bool AllowStringConversionForObjects { get; set; } = true;
    public bool AllowPinToTop { get; set; } = true;
    public bool EllipsizeStrings { get; set; } = true;
    public int EllipsizedLength { get; set; } = 100;
    public bool EvaluateDebuggerTypeProxy { get; set; } = true;
    public bool FlattenHierarchy { get; set; } = true;
    public bool GroupPrivateMembers { get; set; } = true;
    public bool NonPublicMembers { get; set; } = true;
    public bool StaticMembers { get; set; } = true;
    /// <summary>
    /// Left false by default, like StopOnBreakpoints, while most other switches start true.
    /// </summary>
    public bool WrapObjectPresentationWithBraces { get; set; }
    public bool EscapeStrings { get; set; } = true;
    /// <summary>
    /// Not initialised, so it holds the enum's zero value.
    /// </summary>
    public Mono.Debugging.DebuggerOptions.IntegerDisplayFormat IntegerDisplayFormat { get; set; }

    /// <summary>
    /// Every property is a bool, int or enum, so the shallow MemberwiseClone shares no state with
    /// the source. For example, Default.WithOverridden(o =&gt; o.EllipsizedLength = 20) returns a
    /// copy holding 20 while the source keeps 100. A null change throws only after the clone is
    /// made.
    /// </summary>
    public IPresentationOptions WithOverridden(Action<PresentationOptions> change)
    {
      var copy = (PresentationOptions) MemberwiseClone();
      change(copy);
      return copy;
    }
  }

  /// <summary>
  /// Each member is a distinct power of two, so members combine with | and test with &amp; without
  /// overlapping.
  /// </summary>
  [Flags]
  public enum ValueFlags
  {
    None = 0,
    IsNull = 1,
    NoChildren = 2,
    IsPrimitive = 4,
    IsEnum = 8,
    IsPointer = 16,
    IsVoid = 32,
    CanEdit = 64,
    EllipsizedValue = 128,
    IsDefaultTypePresentation = 256,
    IsReadOnly = 512
  }

  public static class ValueFlagsEx
  {
    /// <summary>
    /// True only when every bit of flag is set, not just some of them. For example, (IsNull |
    /// NoChildren).HasFlagFast(IsNull | IsEnum) gives 3 &amp; 9 = 1, which is not 9, so the result
    /// is false. Passing None always gives true.
    /// </summary>
    public static bool HasFlagFast(this ValueFlags flags, ValueFlags flag) => (flags & flag) == flag;
  }

  public enum ValueResultKind
  {
    Success,
    Error
  }

  public enum StringPresentationKind
  {
    Default,
    Keyword,
    Numerical,
    String,
    SpecialSymbol,
    Comment
  }

  /// <summary>
  /// One run of text in a shown value, with the kind that colours it.
  /// </summary>
  public readonly struct ValuePresentationPart
  {
    public ValuePresentationPart(string text, StringPresentationKind kind)
    {
      Text = text;
      Kind = kind;
    }

    public string Text { get; }
    public StringPresentationKind Kind { get; }

    /// <summary>
    /// Tagged SpecialSymbol rather than Default, so a space is coloured like punctuation.
    /// </summary>
    public static ValuePresentationPart Space => SpecialSymbol(" ");
    public static ValuePresentationPart Default(string text) => new ValuePresentationPart(text, StringPresentationKind.Default);
    public static ValuePresentationPart Keyword(string text) => new ValuePresentationPart(text, StringPresentationKind.Keyword);
    public static ValuePresentationPart Numerical(string text) => new ValuePresentationPart(text, StringPresentationKind.Numerical);
    public static ValuePresentationPart String(string text) => new ValuePresentationPart(text, StringPresentationKind.String);
    public static ValuePresentationPart SpecialSymbol(string text) => new ValuePresentationPart(text, StringPresentationKind.SpecialSymbol);
    public static ValuePresentationPart Comment(string text) => new ValuePresentationPart(text, StringPresentationKind.Comment);

    public override string ToString() => Text;
  }

  /// <summary>
  /// Collects parts in order; every adding method returns the same builder so calls can be chained.
  /// </summary>
  public class PresentationBuilder
  {
    private readonly List<ValuePresentationPart> myParts = new List<ValuePresentationPart>();

    public static PresentationBuilder New() => new PresentationBuilder();

    /// <summary>
    /// Recomputed on each read by summing text lengths; for example, parts "{", "abc" and "}" give
    /// 5.
    /// </summary>
    public int FullLength => myParts.Sum(part => part.Text.Length);

    /// <summary>
    /// Calling it with no arguments appends nothing.
    /// </summary>
    public PresentationBuilder Add(params ValuePresentationPart[] parts)
    {
      myParts.AddRange(parts);
      return this;
    }

    public PresentationBuilder OpenBrace() => SpecialSymbol("{");
    public PresentationBuilder ClosedBrace() => SpecialSymbol("}");
    public PresentationBuilder SpecialSymbol(string text) => Add(ValuePresentationPart.SpecialSymbol(text));
    public PresentationBuilder Comment(string text) => Add(ValuePresentationPart.Comment(text));

    /// <summary>
    /// Puts the separator only between texts, never before the first or after the last. For
    /// example, texts "a", "b" and "c" with a comma separator append five parts: a , b , c. An
    /// empty texts array appends nothing.
    /// </summary>
    public PresentationBuilder Join(ValuePresentationPart separator, StringPresentationKind kind, params string[] texts)
    {
      for (var i = 0; i < texts.Length; i++)
      {
        if (i > 0)
          Add(separator);
        Add(new ValuePresentationPart(texts[i], kind));
      }
      return this;
    }

    /// <summary>
    /// Copies the current parts, so later additions to the builder do not change a result already
    /// taken.
    /// </summary>
    public ImmutableArray<ValuePresentationPart> Result() => myParts.ToImmutableArray();
  }

  public static class PresentationPartUtil
  {
    /// <summary>
    /// Returns either three parts or one, ready to pass to Add's params.
    /// </summary>
    public static ValuePresentationPart[] WrapWithBraces(ValuePresentationPart part, bool wrap) =>
      wrap ? new[] {ValuePresentationPart.SpecialSymbol("{"), part, ValuePresentationPart.SpecialSymbol("}")} : new[] {part};
  }

  public interface IValuePresentation
  {
    IReadOnlyList<ValuePresentationPart> Value { get; }
    ValueFlags Flags { get; }
    ValueResultKind ResultKind { get; }
    [CanBeNull] IMetadataTypeLite Type { get; }
    [CanBeNull] object PrimitiveValue { get; }
  }

  public class SimplePresentation : IValuePresentation
  {
    /// <summary>
    /// Private, so instances come only from the Create and CreateSuccess factories.
    /// </summary>
    private SimplePresentation(IReadOnlyList<ValuePresentationPart> value, ValueResultKind resultKind, ValueFlags flags, IMetadataTypeLite type, object primitiveValue)
    {
      Value = value;
      ResultKind = resultKind;
      Flags = flags;
      Type = type;
      PrimitiveValue = primitiveValue;
    }

    public IReadOnlyList<ValuePresentationPart> Value { get; }
    public ValueFlags Flags { get; }
    public ValueResultKind ResultKind { get; }
    public IMetadataTypeLite Type { get; }
    public object PrimitiveValue { get; }

    /// <summary>
    /// The only factory that accepts a result kind, so it is the way to build an Error
    /// presentation.
    /// </summary>
    public static IValuePresentation Create(IReadOnlyList<ValuePresentationPart> value, ValueResultKind resultKind, ValueFlags flags, IMetadataTypeLite type, object primitiveValue = null) =>
      new SimplePresentation(value, resultKind, flags, type, primitiveValue);

    public static IValuePresentation CreateSuccess(ValuePresentationPart value, ValueFlags flags, IMetadataTypeLite type, object primitiveValue = null) =>
      CreateSuccess(new[] {value}, flags, type, primitiveValue);

    /// <summary>
    /// Takes the builder's parts at the moment of the call; parts added afterwards are not
    /// included.
    /// </summary>
    public static IValuePresentation CreateSuccess(PresentationBuilder value, ValueFlags flags, IMetadataTypeLite type, object primitiveValue = null) =>
      CreateSuccess(value.Result(), flags, type, primitiveValue);

    public static IValuePresentation CreateSuccess(IReadOnlyList<ValuePresentationPart> value, ValueFlags flags, IMetadataTypeLite type, object primitiveValue = null) =>
      new SimplePresentation(value, ValueResultKind.Success, flags, type, primitiveValue);

    /// <summary>
    /// Joins the part texts with no separators and drops their kinds.
    /// </summary>
    public override string ToString() => string.Concat(Value.Select(part => part.Text));
  }

  public class KeyPresentation
  {
    public KeyPresentation(string keyName)
    {
      KeyName = keyName;
    }

    public string KeyName { get; }
  }
}
