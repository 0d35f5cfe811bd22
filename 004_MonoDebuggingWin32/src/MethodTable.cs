/*
 * Holds one module's extension methods, keyed by method name, with every overload of a name kept
 * in the list under that key.
 */
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace Mono.Debugging.Win32
{
  public class MethodTable
  {
    public OneToListMap<string, IMetadataMethod> ExtensionMethods { get; internal set; }

    public MethodTable()
    {
      ExtensionMethods = new OneToListMap<string, IMetadataMethod>();
    }
  }
}
