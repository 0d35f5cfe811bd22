using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;

namespace Debugger.Common.MetadataAndPdb
{
  /// <summary>
  /// Bridge to the compiler's assembly metadata: a manifest module with the other modules read as it names them, and the
  /// assembly's identity. The compiler keeps that constructor and the identity to itself, so they are made here from its public API.
  /// </summary>
  public sealed class AssemblyMetadata : IDisposable
  {
    private readonly Microsoft.CodeAnalysis.AssemblyMetadata myMetadata;
    private readonly ModuleMetadata myManifestModule;

    public AssemblyMetadata(ModuleMetadata manifestModule, Func<string, ModuleMetadata> moduleFactory)
    {
      myManifestModule = manifestModule;
      var modules = new List<ModuleMetadata> {manifestModule};
      foreach (var moduleName in manifestModule.GetModuleNames())
        modules.Add(moduleFactory(moduleName));
      myMetadata = Microsoft.CodeAnalysis.AssemblyMetadata.Create(modules);
    }

    public AssemblyInfo GetAssembly()
    {
      var reader = myManifestModule.GetMetadataReader();
      var definition = reader.GetAssemblyDefinition();
      var publicKey = reader.GetBlobContent(definition.PublicKey);
      return new AssemblyInfo(new AssemblyIdentity(reader.GetString(definition.Name), definition.Version,
        definition.Culture.IsNil ? null : reader.GetString(definition.Culture), publicKey, hasPublicKey: !publicKey.IsEmpty));
    }

    public PortableExecutableReference GetReference(DocumentationProvider documentation, ImmutableArray<string> aliases, bool embedInteropTypes, string filePath, string display) =>
      myMetadata.GetReference(documentation, aliases, embedInteropTypes, filePath, display);

    public void Dispose() => myMetadata.Dispose();

    public class AssemblyInfo
    {
      public AssemblyInfo(AssemblyIdentity identity) => Identity = identity;
      public AssemblyIdentity Identity { get; }
    }
  }
}
