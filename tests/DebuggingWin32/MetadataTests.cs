/*
 * Checks how the session's metadata storage handles a target module that has no file behind it.
 * The metadata it copies out of the debuggee must match the built DLL, and an import holder must
 * be buildable over it. Extension methods are tabled by name with their namespaces collected per
 * app domain, and the storage must forget the module once the debuggee is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util.Logging;
using Mono.Debugging.Win32.Utils;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class MetadataTests
  {
    private const string Source = @"namespace Ext
{
  public static class Doubling
  {
    public static int Twice(this int value) => value * 2;
    public static string Twice(this string value) => value + value;
    public static int Plain(int value) => value;
  }
}
namespace Other
{
  public abstract class Shape
  {
    public static int Area(int side) => side * side;
  }
}";

    /// <summary>
    /// The debuggee's module of the target loaded from its bytes, so that no file tells its metadata.
    /// </summary>
    private static ICorDebugModule ModuleInMemory(CorDebuggee debuggee)
    {
      // Loading from a byte array gives an assembly without a file location, so the module the
      // debuggee sees has no path to read metadata from.
      var method = Assembly.Load(File.ReadAllBytes(debuggee.Dll)).GetType("Ext.Doubling").GetMethod("Plain");
      // Entering Plain with the argument 1 puts a frame on the debuggee's thread, and that frame's
      // function leads to the in-memory module.
      return debuggee.Thread.Enter(method, 0, null, new object[] {1}, new object[0]).GetFunction().GetModule();
    }

    [Fact]
    public void AModuleWithoutAFileHasItsMetadataCopiedFromTheDebuggee()
    {
      using var debuggee = new CorDebuggee(Source, "MetadataInMemory");
      var module = ModuleInMemory(debuggee);
      Assert.Equal("<Unknown>", module.GetName());
      var metadata = debuggee.Session.MetadataStorage.GetModuleMetadata(module);
      using var peReader = new PEReader(File.OpenRead(debuggee.Dll));
      // The raw metadata block of the DLL on disk must equal the bytes taken from the debuggee,
      // and the result is marked as metadata only, not a full assembly image.
      Assert.Equal(peReader.GetMetadata().GetContent().ToArray(), metadata.Bytes);
      Assert.False(metadata.IsFullAssembly);
      Assert.Equal(module.GetMvid(), metadata.MetadataAssembly.Mvid);

      var holder = MetadataImportHolderUtil.CreateMetadataImportHolderSafe(debuggee.Lifetime, module, metadata, Logger.GetLogger(typeof(MetadataTests)));
      Assert.Equal(module.GetMvid(), holder.Mvid);
      // Exactly one type of the Ext namespace is expected among the holder's types.
      Assert.Equal("Ext.Doubling", holder.MetadataAssembly.GetTypes().Select(type => type.FullyQualifiedName).Single(name => name.StartsWith("Ext")));
    }

    [Fact]
    public void AModulesExtensionMethodsAreTabledByNameAndTheirNamespacesKeptPerAppDomain()
    {
      using var debuggee = new CorDebuggee(Source, "MetadataExtensions");
      var module = ModuleInMemory(debuggee);
      var storage = debuggee.Session.MetadataStorage;
      var table = storage.GetMethodTableForModule(module);
      // Both Twice overloads sit under one name; sorting by the type of the first parameter makes
      // the check independent of table order.
      Assert.Equal(new[] {"System.Int32", "System.String"},
        table.ExtensionMethods["Twice"].Select(method => method.Parameters[0].Type.FullyQualifiedName).OrderBy(name => name));
      // Plain in the same class and Area in another class have no this parameter, so their names
      // give empty sequences.
      Assert.Empty(table.ExtensionMethods["Plain"]);
      Assert.Empty(table.ExtensionMethods["Area"]);
      // Looking the table up through the assembly's first module returns the same object, not a
      // new one.
      Assert.Same(table, storage.GetMethodTableForModule(module.GetAssembly().EnumerateModules()[0]));
      // Other declares no extension methods, so only Ext is listed for the thread's app domain.
      Assert.Equal(new[] {"Ext"}, storage.GetExtensionMethodNamespacesForAppDomain(debuggee.Thread.GetAppDomain()));

      debuggee.Dispose();
      // After disposal the storage returns null for the module.
      Assert.Null(storage.GetMethodTableForModule(module));
    }
  }
}
