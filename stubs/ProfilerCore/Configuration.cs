// Stand-in for the profiler core's profile configuration and run options (JetBrains.Profiler.Configuration, JetBrains.Profiler.ApplicationOptions)
using System.Collections.Generic;
using System.Xml;
using JetBrains.Profiler.Configuration.Argument;

namespace JetBrains.Profiler.Configuration
{
  /// <summary>
  /// What to profile and how: given as XML, or as an argument with core options whose XML is written
  /// from them (the root's Kind attribute names the application kind).
  /// </summary>
  public class ProfileConfiguration
  {
    private readonly string myXml;

    public ProfileConfiguration(string xml)
    {
      myXml = xml;
    }

    public ProfileConfiguration()
    {
    }

    public IArgument Argument { get; set; }

    public object CoreOptions { get; set; }

    public string ToXmlString()
    {
      if (myXml != null)
        return myXml;
      var document = new XmlDocument();
      var root = document.AppendChild(document.CreateElement("Run")) as XmlElement;
      root.SetAttribute("Kind", Argument?.Kind ?? "Obsolete");
      foreach (var part in new[] {Argument, CoreOptions})
      {
        if (part != null)
          root.AppendChild(document.ImportNode(XmlWriterUtil.ToXmlElement(part), true));
      }
      return root.OuterXml;
    }

    public XmlDocument ToXmlDocument()
    {
      var document = new XmlDocument();
      document.LoadXml(ToXmlString());
      return document;
    }
  }

  public static class XmlWriterUtil
  {
    /// <summary>
    /// An element named after the object's type, with an attribute for each public property that has a value, and a child for each item of an array property.
    /// </summary>
    public static XmlElement ToXmlElement(object value)
    {
      var document = new XmlDocument();
      var element = document.CreateElement(value.GetType().Name);
      foreach (var property in value.GetType().GetProperties())
      {
        var propertyValue = property.GetValue(value);
        if (propertyValue is System.Array items)
        {
          var list = element.AppendChild(document.CreateElement(property.Name));
          foreach (var item in items)
            list.AppendChild(document.ImportNode(ToXmlElement(item), true));
        }
        else if (propertyValue != null && property.Name != nameof(IArgument.Kind))
          element.SetAttribute(property.Name, System.Convert.ToString(propertyValue, System.Globalization.CultureInfo.InvariantCulture));
      }
      return element;
    }
  }
}

namespace JetBrains.Profiler
{
  public class ApplicationOption
  {
    public ApplicationOption(string name, string value)
    {
      Name = name;
      Value = value;
    }

    public string Name { get; }
    public string Value { get; }
  }

  public class ApplicationOptions
  {
    public ApplicationOptions(ApplicationOption display, params ApplicationOption[] discriminants)
    {
      Display = display;
      Discriminants = discriminants;
    }

    public ApplicationOption Display { get; }
    public IEnumerable<ApplicationOption> Discriminants { get; }
  }
}

namespace JetBrains.Profiler.Configuration.Argument
{
  public interface IArgument
  {
    /// <summary>
    /// The application kind this argument runs.
    /// </summary>
    string Kind { get; }
  }

  public static class ArgumentEx
  {
    public static string ToXmlString(this IArgument argument) => XmlWriterUtil.ToXmlElement(argument).OuterXml;
  }
}
