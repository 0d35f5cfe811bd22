// Stand-in for the symbol reader package's metadata import interface (Microsoft.DiaSymReader.PortablePdb.IMetadataImport); in-process modules have no such COM object, so nothing implements it
namespace Microsoft.DiaSymReader.PortablePdb
{
  public interface IMetadataImport
  {
  }
}
