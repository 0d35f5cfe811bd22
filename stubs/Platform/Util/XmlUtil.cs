// Stand-in for the IDE platform's XML helpers and text conversion through XML (JetBrains.Util)
using System;
using System.ComponentModel;
using System.Xml;

namespace JetBrains.Util
{
  public static class XmlElementEx
  {
    /// <summary>
    /// Creates a child element with the name and appends it.
    /// </summary>
    public static XmlElement CreateElement(this XmlElement parent, string name) =>
      (XmlElement) parent.AppendChild(parent.OwnerDocument.CreateElement(name));

    public static T GetAttribute<T>(this XmlElement element, string name) =>
      (T) TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.GetAttribute(name));
  }

  public static class TypeConverterUtil
  {
    public static T FromStringThruXml<T>(string xml, Func<XmlElement, T> read)
    {
      var document = new XmlDocument();
      document.LoadXml(xml);
      return read(document.DocumentElement);
    }

    public static string ToStringThruXml(Action<XmlElement> write, string rootName)
    {
      var document = new XmlDocument();
      var root = (XmlElement) document.AppendChild(document.CreateElement(rootName));
      write(root);
      return root.OuterXml;
    }
  }
}
