/*
 * Declares a data-context key named "UnityExtraArguments" under which a read-only list of strings
 * is stored and looked up.
 */
using System.Collections.Generic;
using JetBrains.Application.DataContext;

namespace JetBrains.dotCover.RiderPlugin.Backend.FrontendDataContext
{
  public class RiderDataConstants
  {
    public static readonly DataConstant<IReadOnlyList<string>> UnityExtraArguments =
      new DataConstant<IReadOnlyList<string>>("UnityExtraArguments");
  }
}
