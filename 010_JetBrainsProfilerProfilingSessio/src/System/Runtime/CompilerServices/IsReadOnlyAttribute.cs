/*
 * Defines an internal IsReadOnlyAttribute in its standard namespace, marked with the
 * EmbeddedAttribute declared in this assembly.
 */
using System;

#pragma warning disable JB010013 // The same attribute class is useless within one target, please remove it.
#pragma warning disable JB010014 // The same attribute class is useless for all assemblies within one target, please remove it.
#pragma warning disable JB010016 // Useless attribute Microsoft.CodeAnalysis.EmbeddedAttribute - the annotated code is located in the current assembly.
#pragma warning disable JB010008 // Useless attribute 'System.ComponentModel.EditorBrowsableAttribute' - the annotated code is internal to the current assembly.
namespace System.Runtime.CompilerServices
#pragma warning restore JB010008
#pragma warning restore JB010016
#pragma warning restore JB010014
#pragma warning restore JB010013
{
  /// <summary>
  /// Applies once per class, struct, field, property, parameter or return value and is not
  /// inherited.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field |
                  AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue,
    AllowMultiple = false,
    Inherited = false)]
  [global::Microsoft.CodeAnalysis.Embedded]
  internal sealed class IsReadOnlyAttribute : Attribute
  {
  }
}
