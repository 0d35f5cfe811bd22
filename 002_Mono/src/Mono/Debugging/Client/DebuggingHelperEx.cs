using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Client.CallStacks;

using System.Collections.Generic;

namespace Mono.Debugging.Client
{
  public static class DebuggingHelperEx
  {
    /// <summary>
    /// Resolves a metadata type, after generic substitution, to a type object in the debugged
    /// program.
    /// </summary>
    public static TValue GetTypeObject<TValue>(this IDebuggingHelper<TValue> debuggingHelper, IMetadataType metadataType,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution, IStackFrame stackFrame)
      where TValue : class
    {
      // Nested arrays are unwrapped first so that only the innermost element type is substituted
      // and resolved.
      if (metadataType is IMetadataArrayType arrayType)
      {
        IMetadataType elementType = arrayType;
        int rank = 0;
        // For example, int[][] unwraps to int with rank 2, and the loop below rebuilds it with two
        // MakeArrayType calls.
        while (elementType is IMetadataArrayType elType)
        { 
          elementType = elType.ElementType;
          rank++;
        }

        elementType = elementType.SubstituteGenericArguments(substitution);
        var elementTypeObject = debuggingHelper.GetTypeObject(stackFrame, elementType);
        var arrayObject = elementTypeObject;
        for (int i = 0; i < rank; i++)
          arrayObject = debuggingHelper.MakeArrayType(stackFrame, arrayObject);
        return arrayObject;
      }
      return debuggingHelper.GetTypeObject(stackFrame, metadataType.SubstituteGenericArguments(substitution));
    }
  }
}
