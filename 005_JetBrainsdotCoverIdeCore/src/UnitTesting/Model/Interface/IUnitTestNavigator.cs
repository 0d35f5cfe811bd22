/*
 * Tries to navigate to a unit test element and reports asynchronously whether it succeeded.
 */
using System.Threading.Tasks;
using JetBrains.ReSharper.UnitTestFramework;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface
{
  public interface IUnitTestNavigator
  {
    Task<bool> TryNavigateTo(IUnitTestElement test);
  }
}
