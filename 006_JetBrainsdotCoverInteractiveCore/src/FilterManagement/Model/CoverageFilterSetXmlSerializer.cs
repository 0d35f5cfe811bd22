/*
 * Converts a CoverageFilterSet to and from XML. Reading looks for IncludeFilters and
 * ExcludeFilters children of the given element and turns each Filter element under them into a
 * CoverageFilter. Writing walks both filter lists and sets the four mask attributes and IsEnabled
 * on one Filter element per filter. Both directions use the same attribute-name constants, so
 * renaming one stops XML written earlier from being read back.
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
  internal static class CoverageFilterSetXmlSerializer
  {
    private const string IncludeFiltersElementName = "IncludeFilters";
    private const string ExcludeFiltersElementName = "ExcludeFilters";
    private const string FilterElementName = "Filter";

    private const string ModuleMaskAttributeName = "ModuleMask";
    private const string ModuleVersionMaskAttributeName = "ModuleVersionMask";
    private const string ClassMaskAttributeName = "ClassMask";
    private const string FunctionMaskAttributeName = "FunctionMask";
    private const string IsEnabled = "IsEnabled";

    [NotNull]
    public static CoverageFilterSet ReadFromXml([NotNull] XmlElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");

      IEnumerable<CoverageFilter> includeFilters = ReadFilters(element, IncludeFiltersElementName);
      IEnumerable<CoverageFilter> excludeFilters = ReadFilters(element, ExcludeFiltersElementName);
      // When a section is missing it reads as an empty sequence, so an element with no filter
      // children gives a set with no include and no exclude filters.
      return new CoverageFilterSet(includeFilters, excludeFilters, null);
    }

    public static void WriteToXml([NotNull] CoverageFilterSet filters, [NotNull] XmlElement element)
    {
      if (filters == null)
        throw new ArgumentNullException("filters");
      if (element == null)
        throw new ArgumentNullException("element");

      WriteFilters(filters.IncludeFilters, element, IncludeFiltersElementName);
      WriteFilters(filters.ExcludeFilters, element, ExcludeFiltersElementName);
    }

    private static IEnumerable<CoverageFilter> ReadFilters(XmlElement element, string filtersElementName)
    {
      // SelectSingleNode treats the name as a relative XPath, so only the first direct child with
      // that name is read and any later section of the same name is ignored.
      XmlNode filterSetNode = element.SelectSingleNode(filtersElementName);
      if (filterSetNode == null)
        return EmptyList<CoverageFilter>.InstanceList;

      XmlNodeList filterList = filterSetNode.SelectNodes(FilterElementName);
      if (filterList == null)
        return EmptyList<CoverageFilter>.InstanceList;
      // A missing mask attribute reads as "*" and a missing IsEnabled reads as true, so <Filter
      // ClassMask="A.*"/> yields module *, version *, class A.*, function * and an enabled filter.
      // The LINQ query is lazy, so the elements are read when the sequence is enumerated.
      return filterList.OfType<XmlElement>().Select(filterElement => new CoverageFilter(
        filterElement.HasAttribute(ModuleMaskAttributeName) ? filterElement.GetAttribute(ModuleMaskAttributeName) : "*",
        filterElement.HasAttribute(ModuleVersionMaskAttributeName) ? filterElement.GetAttribute(ModuleVersionMaskAttributeName) : "*",
        filterElement.HasAttribute(ClassMaskAttributeName) ? filterElement.GetAttribute(ClassMaskAttributeName) : "*",
        filterElement.HasAttribute(FunctionMaskAttributeName) ? filterElement.GetAttribute(FunctionMaskAttributeName) : "*",
        !filterElement.HasAttribute(IsEnabled) || filterElement.GetAttribute<bool>(IsEnabled)));
    }

    private static void WriteFilters(IEnumerable<CoverageFilter> filters, XmlElement element, string filtersElementName)
    {
      XmlElement filterSet = element.CreateElement(filtersElementName);
      foreach (CoverageFilter filter in filters)
      {
        XmlElement filterElement = filterSet.CreateElement(FilterElementName);
        filterElement.SetAttribute(ModuleMaskAttributeName, filter.ModuleMask);
        filterElement.SetAttribute(ModuleVersionMaskAttributeName, filter.ModuleVersionMask);
        filterElement.SetAttribute(ClassMaskAttributeName, filter.ClassMask);
        filterElement.SetAttribute(FunctionMaskAttributeName, filter.FunctionMask);
        // Invariant culture keeps the text as True or False whatever the current culture is, so
        // ReadFilters can read IsEnabled back.
        filterElement.SetAttribute(IsEnabled, filter.IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
      }
    }
  }
}
