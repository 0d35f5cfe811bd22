/*
 * Compiles the sample assembly "Bags" and views its types through the lite metadata model. The
 * first test checks which debugger attributes are read from metadata. The second pins members
 * through PrioritizedMembersManager under type and frame tags, each pin tied to a lifetime.
 */
using System.Diagnostics;
using System.Linq;
using Autofac;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Client;
using Tests.DebuggerCommon;
using Xunit;

namespace Tests.Debugging
{
  public class MetadataLiteTests
  {
    private const string Source = @"using System.Diagnostics;
namespace Target
{
  [DebuggerDisplay(""Count = {Count}"", Name = ""{Key}"", Target = typeof(Bag))]
  [DebuggerTypeProxy(typeof(BagView))]
  public class Bag
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] public int Hidden;
    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)] public int[] Items { get; set; }
    public int Count => 0;
    public void Fill<T>(T item) { }
  }

  public class BagView
  {
    public BagView(Bag bag) { }
  }

  public class Pair<T> { }
}
";

    /// <summary>
    /// Compiled once for the class and shared by every test in it.
    /// </summary>
    private static readonly IMetadataAssembly ourAssembly = MetadataLoader.LoadFrom(FileSystemPath.Parse(Target.Compile(Source, "Bags")));

    private static IMetadataTypeLite Type(string name) => JetMetadataToLite.ToLite(ourAssembly.Internals.GetTypeFromQualifiedName(name, false));

    [Fact]
    public void TheKnownDebuggerAttributesAreReadFromTheTargetsMetadata()
    {
      var bag = Type("Target.Bag");
      var attributes = bag.GetKnownAttributes();

      var display = attributes.OfType<DebuggerDisplayAttribute>().Single();
      // TargetTypeName is assembly-qualified, so only the part before the first comma is compared.
      Assert.Equal(("Count = {Count}", "{Key}", "Target.Bag"), (display.Value, display.Name, display.TargetTypeName.Split(',')[0]));
      var proxy = attributes.OfType<DebuggerTypeProxyAttribute>().Single();
      Assert.StartsWith("Target.BagView, Bags, Version=0.0.0.0", proxy.ProxyTypeName);

      Assert.Equal(DebuggerBrowsableState.Never, bag.GetFields().Single(field => field.Name == "Hidden").GetDebuggerBrowsableState());
      Assert.Equal(DebuggerBrowsableState.RootHidden, bag.GetProperties().Single(property => property.Name == "Items").GetDebuggerBrowsableState());
      // A member without DebuggerBrowsable gives null rather than a default state.
      Assert.Null(bag.GetProperties().Single(property => property.Name == "Count").GetDebuggerBrowsableState());
      // The auto-property's generated backing field carries CompilerGeneratedAttribute among its
      // known attributes.
      Assert.True(bag.GetFields().Single(field => field.Name == "<Items>k__BackingField").GetKnownAttributes().OfType<System.Runtime.CompilerServices.CompilerGeneratedAttribute>().Any());
    }

    [Fact]
    public void MembersPinnedUnderATypesTagHoldForEveryInstantiationUntilTheirLifetimeEnds()
    {
      using var lifetime = new LifetimeDefinition();
      // The manager comes from a container that DebuggerShell disposes when the test's lifetime
      // ends.
      var manager = DebuggerShell.Create(lifetime.Lifetime).Resolve<PrioritizedMembersManager>();
      var pair = Type("Target.Pair`1");
      var pairOfBags = pair.MakeGenericType(new[] {Type("Target.Bag")});
      var fill = Type("Target.Bag").GetMethods().Single(method => method.Name == "Fill");

      var pin = new LifetimeDefinition();
      // The type pin lives only as long as pin. The parameter pin lasts as long as the test.
      manager.AddPrioritizedMember(pin.Lifetime, pair.GetTag(), "First");
      manager.AddPrioritizedMember(lifetime.Lifetime, fill.GetTag(), "item");

      // The instantiation Pair<Bag> has the same tag as the definition Pair`1, which is why the
      // pin also holds for Pair<Bag>.
      Assert.Equal(("Type#Target.Pair`1", "Frame#Target.Bag.Fill"), (pairOfBags.GetTag(), fill.GetTag()));
      Assert.True(manager.IsMemberPinned(pairOfBags, "First"));
      Assert.True(manager.IsLocalPinned(fill, "item") && manager.FrameHasPinnedItems(fill));
      // Ending the pin's lifetime removes the pin.
      pin.Terminate();
      Assert.False(manager.IsMemberPinned(pairOfBags, "First"));
    }
  }
}
