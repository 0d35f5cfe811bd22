/*
 * Builds a metadata import holder for a debugger module, trying three sources in order. The first
 * is the module's live IMetaDataImport, tagged with the MVID from the given metadata or
 * Guid.Empty. The second is a holder built from the metadata bytes, and the last is the empty
 * holder.
 */
using System;
using Debugger.Common.MetadataAndPdb;
using Debugger.Common.SymReaders;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.DiaSymReader.PortablePdb;

namespace Mono.Debugging.Win32.Utils
{
  public static class MetadataImportHolderUtil
  {
    [NotNull]
    public static IMetadataImportHolder CreateMetadataImportHolderSafe([NotNull] Lifetime lifetime, [NotNull] ICorDebugModule module, [CanBeNull] DebuggerModuleMetadata metadata, [CanBeNull] ILogger logger)
    {
      try
      {
        var metaDataImport = module.GetMetadataInterface<IMetaDataImport>();
        return new MetadataImportHolder(lifetime, (IMetadataImport) metaDataImport, metadata?.MetadataAssembly?.Mvid ?? Guid.Empty);
      }
      catch (Exception ex)
      {
        // Failure here is only logged; the method carries on to the byte-based fallback.
        logger?.Warn(ex, ExceptionOrigin.OuterWorld, "Failed to get IMetadataImport from ICorDebugModule. Module name = " + module.GetName());
      }

      if (metadata != null)
      {
        return MetadataImportHolder.Create(lifetime, metadata.Bytes, metadata.IsFullAssembly);
      }

      logger?.Warn("Could not create module metadata interface");
      return MetadataImportHolder.Empty;
    }
  }
}
