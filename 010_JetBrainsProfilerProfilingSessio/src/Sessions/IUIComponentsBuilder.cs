/*
 * Produces the UIComponents set through a single Build call.
 */
namespace JetBrains.Profiler.ProfilingSessions.Sessions;

public interface IUIComponentsBuilder
{
  UIComponents Build();
}
