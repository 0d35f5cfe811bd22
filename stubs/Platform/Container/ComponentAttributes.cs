// Stand-in for the IDE platform's component and zone attributes (JetBrains.Application, JetBrains.Application.BuildScript.Application.Zones)
using System;

namespace JetBrains.Application
{
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class ShellComponentAttribute : Attribute { }
}

namespace JetBrains.Application.BuildScript.Application.Zones
{
  [AttributeUsage(AttributeTargets.Class, Inherited = false)]
  public class ZoneMarkerAttribute : Attribute
  {
    public ZoneMarkerAttribute() { }

    public ZoneMarkerAttribute(Type zone) { }
  }

  public interface IZone { }

  public interface IRequire<TZone> where TZone : IZone { }
}

namespace JetBrains.Application.Components
{
  public readonly struct Optional<T> where T : class
  {
    public Optional(T value)
    {
      Value = value;
    }

    public T Value { get; }
  }
}

namespace JetBrains.Application.Parts
{
  /// <summary>
  /// Marks a class as a part that a container composes.
  /// </summary>
  public abstract class PartAttribute : Attribute { }

  public abstract class ComponentAttribute : PartAttribute { }
}
