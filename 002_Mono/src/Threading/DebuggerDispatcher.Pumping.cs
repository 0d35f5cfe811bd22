namespace Threading
{
  public partial class DebuggerDispatcher
  {
    /// <summary>
    /// The dispatcher pumps while its lifetime lives.
    /// </summary>
    private bool ShouldStopPumping() => !myLifetime.IsAlive;
  }
}
