/*
 * Declares an internal, memberless marker attribute in the Microsoft.CodeAnalysis namespace that
 * other declarations in this assembly apply, including IsReadOnlyAttribute.
 */
using System;

#pragma warning disable JB010013 // The same attribute class is useless within one target, please remove it.
#pragma warning disable JB010014 // The same attribute class is useless for all assemblies within one target, please remove it.
namespace Microsoft.CodeAnalysis
#pragma warning restore JB010013
#pragma warning restore JB010014
{
  /// <summary>
  /// Allowed once per target and not inherited; it covers types, members, interfaces and delegates
  /// but not parameters or return values.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum |
                  AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property |
                  AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface |
                  AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
  internal sealed class EmbeddedAttribute : System.Attribute
  {
  }
}
