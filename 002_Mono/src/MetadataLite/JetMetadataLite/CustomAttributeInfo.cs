/*
 * Turns custom attributes read from metadata into runtime `Attribute` objects, for four known
 * types: DebuggerTypeProxy, DebuggerDisplay, CompilerGenerated and DebuggerBrowsable.
 * `TryParseKnownAttribute` takes the declaring type of the attribute's constructor and looks its
 * full name up in `ourConverters`. It then hands the attribute to the matching converter. A
 * converter that throws on malformed metadata is caught, logged as a warning and turned into null.
 * `GetKnownAttributes` applies this to every custom attribute of an entity and keeps only the
 * non-null results, so unknown or broken attributes are dropped quietly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using System.IO;
using JetBrains;
using MetadataLite.API;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace MetadataLite.JetMetadataLite
{
  public static class CustomAttributeInfo
  {
    private static readonly ILogger Log = Logger.GetLogger(typeof(CustomAttributeInfo));
    
    /// <summary>
    /// Each implementation builds one runtime attribute from its metadata form and may throw on
    /// unexpected data. Callers go through `TryParseKnownAttribute`, which turns such throws into
    /// null.
    /// </summary>
    private interface IMetadataToRuntimeAttributeConverter
    {
      Attribute Convert(IMetadataCustomAttributeLite attribute);
    }
    
    private class DebuggerTypeProxyConverter : IMetadataToRuntimeAttributeConverter
    {
      #region IMetadataToRuntimeAttributeConverter implementation  

      public Attribute Convert(IMetadataCustomAttributeLite attribute)
      {
        // The proxy type is mandatory, so an attribute with no constructor arguments is rejected;
        // the throw ends up as a null result.
        if (attribute.ConstructorArguments.Count == 0)
          throw new InvalidOperationException("DebuggerTypeProxyAttribute constructed without parameters in metadata");
        var constructorParameter = attribute.ConstructorArguments[0].Value;
        DebuggerTypeProxyAttribute proxyAttribute = null;
        // Both branches use the string constructor: a string argument is passed through unchanged,
        // and a type argument passes its assembly-qualified name. A null argument matches neither
        // type pattern and reaches the default branch.
        switch (constructorParameter)
        {
          case string s:
            proxyAttribute = new DebuggerTypeProxyAttribute(s);
            break;
          case IMetadataTypeLite typeLite:
            // https://github.com/dotnet/coreclr/blob/master/src/debug/ee/debugger.cpp#L3133
            // assuming that assemblyName will allways be provided by this thing
            proxyAttribute = new DebuggerTypeProxyAttribute(typeLite.AssemblyQualifiedName);
            break;
          default:
            throw new InvalidOperationException(StringEx.FormatEx("Unexpected constructor argument {0} in metadata", constructorParameter));
        }

        // Only Target and TargetTypeName are applied. Target is set only when the value is a
        // metadata type, which is wrapped in `MetadataLiteTypeWrapper`; TargetTypeName is set only
        // when the value is a string. Other property names and mismatched value kinds are ignored.
        foreach (var propertyInitialization in attribute.InitializedProperties)
        {
          var propertyName = propertyInitialization.Property.Name;
          switch (propertyName)
          {
            case "Target":
              if (!(propertyInitialization.Value.Value is IMetadataTypeLite target))
                continue;
              proxyAttribute.Target = new MetadataLiteTypeWrapper(target);
              break;
            case "TargetTypeName" when (propertyInitialization.Value.Value is string targetTypeName):
              proxyAttribute.TargetTypeName = targetTypeName;
              break;
          }
        }

        return proxyAttribute;
      }

      #endregion
    }

    private class DebuggerDisplayConverter : IMetadataToRuntimeAttributeConverter
    {
      #region IMetadataToRuntimeAttributeConverter implementation

      public Attribute Convert(IMetadataCustomAttributeLite attribute)
      {
        if (attribute.ConstructorArguments.Count == 0)
          throw new InvalidOperationException("DebuggerDisplayAttribute constructed without parameters in metadata");
        var constructorParameter = attribute.ConstructorArguments[0].Value;
        // A null display value is accepted and passed on; any non-string value is rejected.
        if (constructorParameter != null && !(constructorParameter is string))
        {
          throw new InvalidOperationException(StringEx.FormatEx("Unexpected constructor argument {0} for DebuggerDisplayAttribute in metadata", constructorParameter));
        }
        var displayAttribute = new DebuggerDisplayAttribute((string)constructorParameter);
        foreach (var propertyInitialization in attribute.InitializedProperties)
        {
          var propertyName = propertyInitialization.Property.Name;
          switch (propertyName)
          {
            case "Name":
              if (!(propertyInitialization.Value.Value is string name))
                continue;
              displayAttribute.Name = name;
              break;
            case "Type":
              // https://github.com/dotnet/coreclr/blob/372a87154af43100ee683857c3814021d1388964/src/analysis/vscode/extension.ts#L113-L120
              // Useless - it's a hint string for VSCODE providers
              if (!(propertyInitialization.Value.Value is string type))
                continue;
              displayAttribute.Type = type;
              break;
            case "Target":
              if (!(propertyInitialization.Value.Value is IMetadataTypeLite newTarget))
                continue;

              displayAttribute.Target = new MetadataLiteTypeWrapper(newTarget);
              break;
            case "TargetTypeName" when (propertyInitialization.Value.Value is string newTargetName):
              displayAttribute.TargetTypeName = newTargetName;
              break;
          }
        }

        return displayAttribute;
      }

      #endregion
    }

    private class CompilerGeneratedConverter : IMetadataToRuntimeAttributeConverter
    {
      #region IMetadataToRuntimeAttributeConverter implementation

      /// <summary>
      /// Any constructor arguments or named properties in the metadata are ignored, since the
      /// attribute carries no data.
      /// </summary>
      public Attribute Convert(IMetadataCustomAttributeLite attribute)
      {
        return new System.Runtime.CompilerServices.CompilerGeneratedAttribute();
      }

      #endregion
    }

    private class DebuggerBrowsableConverter : IMetadataToRuntimeAttributeConverter
    {
      #region IMetadataToRuntimeAttributeConverter implementation

      public Attribute Convert(IMetadataCustomAttributeLite attribute)
      {
        if (attribute.ConstructorArguments.Count == 0)
          throw new InvalidOperationException("DebuggerBrowsableAttribute constructed without parameters in metadata");
        var constructorParameter = attribute.ConstructorArguments[0].Value;
        // Only a boxed Int32 is accepted, and it is cast to the enum without a range check; for
        // example, 3 becomes `DebuggerBrowsableState.RootHidden`. Any other value, null included,
        // throws and becomes a null result in the caller.
        if (constructorParameter is Int32 state)
        {
          return new DebuggerBrowsableAttribute((DebuggerBrowsableState)state);
        }

        throw new InvalidDataException(StringEx.FormatEx("Unexpected constructor argument {0} for DebuggerBrowsableAttribute in metadata", constructorParameter));
      }

      #endregion
    }

    /// <summary>
    /// Keys are the runtime types' `FullName`s, compared with an exact string match against the
    /// metadata declaring type's `FullName`. A metadata name in any other format finds no
    /// converter.
    /// </summary>
    private static readonly IDictionary<String, IMetadataToRuntimeAttributeConverter> ourConverters = new Dictionary<String, IMetadataToRuntimeAttributeConverter>
    {
      [typeof(DebuggerTypeProxyAttribute).FullName] = new DebuggerTypeProxyConverter(),
      [typeof(DebuggerDisplayAttribute).FullName] = new DebuggerDisplayConverter(),
      [typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute).FullName] = new CompilerGeneratedConverter(),
      [typeof(DebuggerBrowsableAttribute).FullName] = new DebuggerBrowsableConverter()
    };

    [CanBeNull]
    public static Attribute TryParseKnownAttribute([NotNull] this IMetadataCustomAttributeLite attribute)
    {
      // When there is no resolved constructor or declaring type, the attribute is treated as
      // unknown and null is returned.
      var attributeType = attribute.UsedConstructor?.DeclaringType;
      if (attributeType == null)
        return null;
      if (!ourConverters.TryGetValue(attributeType.FullName, out var converter))
        return null;
      // Conversion failures are contained here, so one malformed attribute never aborts
      // `GetKnownAttributes`.
      try
      {
        return converter.Convert(attribute);
      }
      catch (Exception e)
      {
        Log.Warn(e, ExceptionOrigin.OuterWorld, $"Failed to convert attribute of type {attributeType.FullName}");
        return null;
      }
    }

    /// <summary>
    /// Builds a new list on each call, in the entity's attribute order; it is empty when no
    /// attribute is recognised.
    /// </summary>
    public static IReadOnlyList<Attribute> GetKnownAttributes([NotNull] this IMetadataEntityLite metadataEntity)
    {
      var result = new List<Attribute>();
      foreach (var metadataCustomAttributeLite in metadataEntity.CustomAttributes)
      {
        // The `is {}` pattern skips the nulls returned for unknown or failed attributes.
        if(metadataCustomAttributeLite.TryParseKnownAttribute() is {} attribute)
          result.Add(attribute);
      }

      return result;
    }

  }
}
