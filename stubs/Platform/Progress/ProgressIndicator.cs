// Stand-in for the IDE platform's progress indicators (JetBrains.Application.Progress)
namespace JetBrains.Application.Progress
{
  public interface IProgressIndicator
  {
  }

  public class NullProgressIndicator : IProgressIndicator
  {
    public static IProgressIndicator Create() => new NullProgressIndicator();
  }
}
