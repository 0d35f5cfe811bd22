/*
 * Classifies a frame or a type as external code, user code or unsure. Subclasses supply the
 * just-my-code test and the assembly lookup. Anything that passes the test is handed, by its
 * assembly, to the custom providers in descending priority order, and the first answer other than
 * Unsure wins. Exceptions from the subclass hooks and from individual providers are logged and
 * never propagate to the caller.
 */
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Mono.Debugging.Client
{
  /// <summary>
  /// Checks whether a certain frame is located in a <em>non-external code</em> (GetFrameInfo) or a <em>non-external type</em> (GetTypeInfo).
  /// </summary>
  /// <typeparam name="TFrame">The type of frame on which the information retrieval is performed.</typeparam>
  /// <typeparam name="TType">The type on which the information retrieval is performed.</typeparam>
  public abstract class ExternalCodeInfoProvider<TFrame, TType> where TFrame: class where TType: class
  {
    private readonly ILogger myLogger;
    private readonly ICustomExternalCodeInfoProvider[] myProviders;

    protected ExternalCodeInfoProvider(IEnumerable<ICustomExternalCodeInfoProvider> providers, ILogger logger)
    {
      myLogger = logger;
      // Sorted once here, so providers with higher Priority are asked first. Ties keep the order
      // they were given in, because OrderByDescending is a stable sort.
      myProviders = providers.OrderByDescending(x => x.Priority).ToArray();
    }

    protected abstract bool IsJustMyCode(TFrame frame);

    [CanBeNull]
    protected abstract AssemblyNameInfo GetAssemblyInfo(TFrame frame);

    protected abstract bool IsJustMyCode(TType type);

    [CanBeNull]
    protected abstract AssemblyNameInfo GetAssemblyInfo(TType type);

    public ExternalCodeInfo GetFrameInfo([CanBeNull] TFrame frame)
    {
      try
      {
        // A missing frame gives Unsure, whereas GetTypeInfo treats a missing type as external.
        if (frame == null)
          return ExternalCodeInfo.Unsure;

        // Failing the just-my-code test is decisive. Providers are consulted only for code that
        // passes it and has assembly information.
        if (!IsJustMyCode(frame))
          return ExternalCodeInfo.ExternalCode;

        var assemblyInfo = GetAssemblyInfo(frame);
        if (assemblyInfo == null)
          return ExternalCodeInfo.Unsure;
        return GetExternalCodeInfoUsingAssembly(assemblyInfo);
      }
      catch (Exception ex)
      {
        myLogger.Error(ex);
        return ExternalCodeInfo.Unsure;
      }
    }

    public ExternalCodeInfo GetTypeInfo([CanBeNull] TType type)
    {
      try
      {
        // We assume that null type is external
        if (type == null)
          return ExternalCodeInfo.ExternalCode;
	  
        if (!IsJustMyCode(type))
          return ExternalCodeInfo.ExternalCode;
	  
        var assemblyInfo = GetAssemblyInfo(type);
        if (assemblyInfo == null)
          return ExternalCodeInfo.Unsure;
        return GetExternalCodeInfoUsingAssembly(assemblyInfo);
      }
      catch (Exception ex)
      {
        myLogger.Error(ex);
        return ExternalCodeInfo.Unsure;
      }
    }
    private ExternalCodeInfo GetExternalCodeInfoUsingAssembly([NotNull] AssemblyNameInfo assemblyNameInfo)
    {
      foreach (var provider in myProviders)
      {
        try
        {
          var result = provider.GetExternalCodeInfo(assemblyNameInfo);
          // Unsure means the provider has no opinion, so the next one is tried. A provider that
          // throws is logged and skipped the same way.
          if (result != ExternalCodeInfo.Unsure)
            return result;
        }
        catch (Exception ex)
        {
          myLogger.Error(ex, $"Failed to get ExternalCodeInfo from: {provider.GetType()}");
        }
      }

      // Also the result when the provider list is empty.
      return ExternalCodeInfo.Unsure;
    }
  }
}
