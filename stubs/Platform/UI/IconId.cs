// Stand-in for the IDE platform's icon identifiers (JetBrains.UI.Icons.IconId)
namespace JetBrains.UI.Icons
{
  public class IconId
  {
    public IconId(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public override string ToString() => Name;
  }
}
