/*
 * Detects load failures caused by missing Visual Studio assemblies, which are reported with a
 * fixed message.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External;

public class VsComparabilityProcessor
{
  private static readonly List<string> vsCorrespondedAssemblies = new() {"envdte"};

  public static string ComparabilityProblemMessage =>
    "Unable to load Windows Forms Designer because one or more controls are using Visual Studio related assemblies";

  public static bool HasVsRelatedErrors(IEnumerable<Exception> exceptions)
  {
    // Only FileNotFoundException counts, and its message is lowercased so that "EnvDTE" matches
    // the lowercase list entry.
    foreach (var exception in exceptions)
      if (exception is FileNotFoundException)
        foreach (var vsCorrespondedAssembly in vsCorrespondedAssemblies)
          if (exception.Message.ToLower().Contains(vsCorrespondedAssembly))
            return true;
    return false;
  }
}
