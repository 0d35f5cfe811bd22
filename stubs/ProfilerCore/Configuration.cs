// Stand-in for the profiler core's profile configuration and run options (JetBrains.Profiler.Configuration, JetBrains.Profiler.ApplicationOptions)
using System.Collections.Generic;
using System.Xml;

namespace JetBrains.Profiler.Configuration
{
  public class ProfileConfiguration
  {
    private readonly string myXml;

    public ProfileConfiguration(string xml)
    {
      myXml = xml;
    }

    public XmlDocument ToXmlDocument()
    {
      var document = new XmlDocument();
      document.LoadXml(myXml);
      return document;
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
  }
}
