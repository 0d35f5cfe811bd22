/*
 * Startup error that adds an ElevationRequired flag to DebuggerException. Every constructor
 * defaults the flag to false unless the caller sets it.
 */
using System;

namespace Mono.Debugging.Client
{
  /// <summary>
  /// Error that frontend explicitly throws while starting session
  /// </summary>
  public class DebuggerStartupException : DebuggerException
  {
    public bool ElevationRequired { get; }

    public DebuggerStartupException(string message, bool elevationRequired = false) : base(message)
    {
      ElevationRequired = elevationRequired;
    }

    /// <summary>
    /// Reuses the inner exception's message as its own, so inner must not be null or the chained
    /// call throws before the base constructor runs.
    /// </summary>
    public DebuggerStartupException(Exception inner, bool elevationRequired = false) : this(inner.Message, inner, elevationRequired)
    {
    }

    public DebuggerStartupException(string message, Exception inner, bool elevationRequired = false) : base(message, inner)
    {
      ElevationRequired = elevationRequired;
    }
  }
}
