/*
 * Checks how debuggee values and their children are presented, using classes and enums compiled
 * from Source. Source has plain, flags and ulong enums, a hierarchy with hidden, overridden,
 * private, static and DebuggerBrowsable members, and type proxies that work, have no members or
 * throw. It also has a property that throws. ValueOf wraps a Value as a named value reference and
 * turns it into a presentable value, and Show does the same for a host object wrapped into the
 * debuggee's domain. Each test stops in Holder.Stop under its own assembly name.
 */
using System;
using System.Linq;
using Autofac;
using JetBrains.Lifetimes;
using Mono.Debugger.Soft;
using Mono.Debugging;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using MetadataLite.Services;
using Xunit;

namespace Tests.DebuggingSoft
{
  public class ValuesTests
  {
    /// <summary>
    /// Access 5 is Read|Exec, and 3 matches ReadWrite exactly. 9 is Read plus a bit with no name.
    /// Parts 4 is only part of BC, so no name covers it. Wide 0x8000000000000001 sets both Low and
    /// the top bit, High.
    /// </summary>
    private const string Source = @"using System;
using System.Diagnostics;
namespace Target
{
  public enum Color { Red = 1, Green = 2 }
  [Flags] public enum Access { Read = 1, Write = 2, Exec = 4, ReadWrite = 3 }
  [Flags] public enum Parts { A = 1, BC = 6 }
  [Flags] public enum Wide : ulong { Low = 1, High = 0x8000000000000000 }

  public class Plain { }
  public class Named { public override string ToString() => ""named""; }

  public class Base
  {
    public int Shared = 1;
    public virtual int Size => 1;
    public string Label => ""base"";
  }

  public class Derived : Base
  {
    public int Shared = 2;
    private int mySecret = 7;
    public override int Size => 2;
    public new string Label => ""derived"";
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] public int Hidden = 3;
    [DebuggerBrowsable(DebuggerBrowsableState.Collapsed)] private int myFolded = 9;
    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)] public int[] Items => new[] { 10, 20 };
    public static int Instances = 4;
  }

  [DebuggerTypeProxy(typeof(BagView))]
  public class Bag
  {
    public int[] Content = { 5, 6 };
  }

  [DebuggerTypeProxy(typeof(NoView))]
  public class Odd
  {
    public int Plain = 1;
  }

  public class NoView { }

  public class Faulty
  {
    public int Bad => throw new InvalidOperationException();
    public int Good = 1;
  }

  [DebuggerTypeProxy(typeof(BrokenView))]
  public class Broken
  {
    public int Plain = 1;
  }

  public class BrokenView
  {
    public BrokenView(Broken broken) { throw new InvalidOperationException(); }
  }

  public class BagView
  {
    private readonly Bag myBag;
    public BagView(Bag bag) { myBag = bag; }
    public int Count => myBag.Content.Length;
  }

  public class Holder
  {
    public void Stop() { }
  }
}
";

    private static Debuggee Start(string name)
    {
      var debuggee = new Debuggee(Source, name);
      return debuggee.Stop("Target.Holder", "Stop", Activator.CreateInstance(debuggee.Assembly.GetType("Target.Holder")), new object[0]);
    }

    private static IValue<Value> ValueOf(Debuggee debuggee, Value value, string name = "value")
    {
      var services = debuggee.Session.Components.Resolve<IValueServicesFacade<Value>>();
      return new SimpleValueReference<Value>(value, debuggee.Frame, services.RoleFactory, name).ToValue(services);
    }

    /// <summary>
    /// A type may be given to wrap the host value as that type, as is needed for null, nullables
    /// and pointers.
    /// </summary>
    private static string Show(Debuggee debuggee, object host, Type type = null, IPresentationOptions options = null) =>
      ValueOf(debuggee, debuggee.Domain.Wrap(host, type)).GetValuePresentation(options ?? PresentationOptions.Default).ToString();

    /// <summary>
    /// Builds a host enum value of the target assembly's type from a number, to be wrapped by Show.
    /// </summary>
    private object Enum(Debuggee debuggee, string type, object value) => System.Enum.ToObject(debuggee.Assembly.GetType(type), value);

    [Fact]
    public unsafe void ValuesArePresentedByTheirKind()
    {
      using var debuggee = Start("Presented");
      // With hexadecimal display an integer shows its decimal and hex forms, so 255 gives "255
      // 0xFF".
      var hex = PresentationOptions.Default.WithOverridden(options => options.IntegerDisplayFormat = DebuggerOptions.IntegerDisplayFormat.Hexadecimal);
      // Strings are cut to 5 characters, so "abcdefgh" gives "abcde…".
      var shortStrings = PresentationOptions.Default.WithOverridden(options => options.EllipsizedLength = 5);

      Assert.Equal(("255", "255 0xFF", "true"), (Show(debuggee, 255), Show(debuggee, 255, options: hex), Show(debuggee, true)));
      // The float 0.1 shows with 9 significant digits and the double with 17. A char shows its
      // code and the quoted character.
      Assert.Equal(("0.100000001", "0.10000000000000001", "65 'A'"), (Show(debuggee, 0.1f), Show(debuggee, 0.1), Show(debuggee, 'A')));
      // Enum values are named where a flag or value matches. Bits with no name stay numeric, as in
      // "Read | 8".
      Assert.Equal(("Green", "Read | Exec", "ReadWrite", "Read | 8"), (Show(debuggee, Enum(debuggee, "Target.Color", 2)), Show(debuggee, Enum(debuggee, "Target.Access", 5)),
        Show(debuggee, Enum(debuggee, "Target.Access", 3)), Show(debuggee, Enum(debuggee, "Target.Access", 9))));
      Assert.Equal(("4", "Low | High"), (Show(debuggee, Enum(debuggee, "Target.Parts", 4)), Show(debuggee, Enum(debuggee, "Target.Wide", 0x8000000000000001))));
      var cut = ValueOf(debuggee, debuggee.Domain.CreateString("abcdefgh")).GetValuePresentation(shortStrings);
      Assert.Equal("abcde…", cut.ToString());
      // Only these two flags are masked out of the result, and both must be set.
      Assert.Equal(ValueFlags.EllipsizedValue | ValueFlags.IsDefaultTypePresentation, cut.Flags & (ValueFlags.EllipsizedValue | ValueFlags.IsDefaultTypePresentation));
      // A pointer to address 255 shows as a hex value padded to 8 digits.
      Assert.Equal("0x000000ff", Show(debuggee, System.Reflection.Pointer.Box((void*) 255, typeof(int*)), typeof(int*)));
      Assert.Equal(("5", "null", "null"), (Show(debuggee, 5, typeof(int?)), Show(debuggee, null, typeof(int?)), Show(debuggee, null, typeof(string))));
      Assert.Equal("void", ValueOf(debuggee, debuggee.Domain.VoidValue).GetValuePresentation(PresentationOptions.Default).ToString());
      // Named overrides ToString and shows "named". Plain does not, so it shows its type name.
      Assert.Equal(("named", "Target.Plain"), (Show(debuggee, Activator.CreateInstance(debuggee.Assembly.GetType("Target.Named"))),
        Show(debuggee, Activator.CreateInstance(debuggee.Assembly.GetType("Target.Plain")))));
    }

    [Fact]
    public void PinnedMembersAreShownAsASummaryUntilUnpinned()
    {
      using var debuggee = Start("Pinned");
      var derived = Activator.CreateInstance(debuggee.Assembly.GetType("Target.Derived"));
      var value = ValueOf(debuggee, debuggee.Domain.Wrap(derived));
      var pins = debuggee.Session.Components.Resolve<PrioritizedMembersManager>();
      using var pin = new LifetimeDefinition();
      // Both pins are tied to the pin lifetime. One is a public override and the other a private
      // field of Derived.
      pins.AddPrioritizedMember(pin.Lifetime, TagUtil.TagFromTypeFqn("Target.Derived"), "Size");
      pins.AddPrioritizedMember(pin.Lifetime, TagUtil.TagFromTypeFqn("Target.Derived"), "mySecret");

      // While pinned, the value shows a summary of its pinned members instead of its type name.
      Assert.Equal("{mySecret: 7  Size: 2}", value.GetValuePresentation(PresentationOptions.Default).ToString());
      // Ending the lifetime removes the pins, and the presentation falls back to the type name.
      pin.Terminate();
      Assert.Equal("Target.Derived", value.GetValuePresentation(PresentationOptions.Default).ToString());
    }

    /// <summary>
    /// Flattens children into text. A value becomes name=value, and a group becomes its name with
    /// its children in brackets, built by recursion. Any other child uses ToString.
    /// </summary>
    private static string[] Names(IValueEntity entity, IPresentationOptions options) => entity.GetChildren(options).Select(child => child switch
    {
      IValue value => value.GetKeyPresentation(options).KeyName + "=" + value.GetValuePresentation(options),
      SimpleEntityGroup group => group.Name + "[" + string.Join(", ", Names(group, options)) + "]",
      _ => child.ToString()
    }).ToArray();

    [Fact]
    public void ChildrenFollowTheOverrideHideBrowsableAndVisibilityRules()
    {
      using var debuggee = Start("Children");
      var derived = ValueOf(debuggee, debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Target.Derived"))));
      var options = PresentationOptions.Default;

      // With the defaults, the RootHidden Items are shown inline as [0] and [1], and Hidden is
      // left out. Base members hidden by new get a "(Base)" suffix, while the overridden Size
      // appears once with 2. Private and static members go into their own groups.
      Assert.Equal(new[]
      {
        "[0]=10", "[1]=20", "Label=derived", "Label (Base)=base", "Shared=2", "Shared (Base)=1", "Size=2", "Non-public members[myFolded=9, mySecret=7]",
        "Static members[Instances=4]"
      }, Names(derived, options));
      // Without flattening, Base appears as a single "base" child instead of suffixed members.
      // With non-public members off, mySecret is gone but myFolded, which carries a
      // DebuggerBrowsable attribute, stays.
      Assert.Equal(new[] {"base=Target.Base", "[0]=10", "[1]=20", "Label=derived", "Shared=2", "Size=2", "Non-public members[myFolded=9]", "Static members[Instances=4]"},
        Names(derived, options.WithOverridden(o =>
        {
          o.FlattenHierarchy = false;
          o.NonPublicMembers = false;
        })));

      var bag = ValueOf(debuggee, debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Target.Bag"))));
      // Bag's proxy supplies Count=2, and the original field is kept under Raw View.
      Assert.Equal(new[] {"Count=2", "Raw View[Content=int[]]"}, Names(bag, options));
      var odd = ValueOf(debuggee, debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Target.Odd"))));
      // NoView has no members, so only the raw view remains.
      Assert.Equal(new[] {"Raw View[Plain=1]"}, Names(odd, options));
    }

    [Fact]
    public void AMemberThatThrowsShowsItsErrorAndTheOtherChildrenStay()
    {
      using var debuggee = Start("Throwing");
      var options = PresentationOptions.Default;
      var faulty = ValueOf(debuggee, debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Target.Faulty"))));
      // The first child is the throwing Bad property.
      var bad = ((IValue) faulty.GetChildren(options).First()).GetValuePresentation(options);

      // Its presentation is an error whose text contains the exception type.
      Assert.Equal((ValueResultKind.Error, true), (bad.ResultKind, bad.ToString().Contains("System.InvalidOperationException")));
      // Skipping Bad, the remaining child still shows Good=1.
      Assert.Equal(new[] {"Good=1"}, Names(faulty, options).Skip(1));
      var broken = ValueOf(debuggee, debuggee.Domain.Wrap(Activator.CreateInstance(debuggee.Assembly.GetType("Target.Broken"))));
      // BrokenView's constructor throws, so no proxy members appear and only the raw view is
      // shown.
      Assert.Equal(new[] {"Raw View[Plain=1]"}, Names(broken, options));
    }
  }
}
