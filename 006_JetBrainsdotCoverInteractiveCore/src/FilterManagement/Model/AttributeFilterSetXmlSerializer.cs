/*
 * Reads and writes the exclude filters of an attribute filter set as XML under a given element.
 * Reading takes the first ExcludeFilters child and builds one filter from each Filter element in
 * it. Writing creates that child and one Filter element per filter, holding its class mask and its
 * enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Util;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
  /// <summary>
  /// Converts an attribute filter set to and from XML with an ExcludeFilters child element holding
  /// Filter elements.
  /// </summary>
  internal static class AttributeFilterSetXmlSerializer
  {
    private const string ExcludeFiltersElementName = "ExcludeFilters";
    private const string FilterElementName = "Filter";

    private const string ClassMaskAttributeName = "ClassMask";
    private const string IsEnabled = "IsEnabled";

    [NotNull]
    public static AttributeFilterSet ReadFromXml([NotNull] XmlElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");

      // A missing or empty ExcludeFilters child yields a set with no filters rather than an error.
      return new AttributeFilterSet(ReadFilters(element, ExcludeFiltersElementName));
    }

    public static void WriteToXml([NotNull] AttributeFilterSet filters, [NotNull] XmlElement element)
    {
      if (filters == null)
        throw new ArgumentNullException("filters");
      if (element == null)
        throw new ArgumentNullException("element");

      WriteFilters(filters.ExcludeFilters, element, ExcludeFiltersElementName);
    }

    private static IEnumerable<AttributeFilter> ReadFilters(XmlElement element, string filtersElementName)
    {
      XmlNode filterSetNode = element.SelectSingleNode(filtersElementName);
      if (filterSetNode == null)
        return EmptyList<AttributeFilter>.InstanceList;

      // A plain name in SelectNodes matches only direct Filter children, and OfType drops any
      // nodes that are not elements.
      XmlNodeList filterList = filterSetNode.SelectNodes(FilterElementName);
      if (filterList == null)
        return EmptyList<AttributeFilter>.InstanceList;
      // An absent class mask reads as "*", and a filter counts as enabled unless IsEnabled is
      // present and false.
      return filterList.OfType<XmlElement>().Select(filterElement => new AttributeFilter(
        filterElement.HasAttribute(ClassMaskAttributeName) ? filterElement.GetAttribute(ClassMaskAttributeName) : "*",
        !filterElement.HasAttribute(IsEnabled) || filterElement.GetAttribute<bool>(IsEnabled)));
    }

    private static void WriteFilters(IEnumerable<AttributeFilter> filters, XmlElement element, string filtersElementName)
    {
      // The ExcludeFilters element is written even for an empty set, which reads back as no
      // filters.
      XmlElement filterSet = element.CreateElement(filtersElementName);
      foreach (AttributeFilter filter in filters)
      {
        XmlElement filterElement = filterSet.CreateElement(FilterElementName);
        filterElement.SetAttribute(ClassMaskAttributeName, filter.ClassMask);
        // Invariant culture writes True or False regardless of the current culture.
        filterElement.SetAttribute(IsEnabled, filter.IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
      }
    }
  }
}
