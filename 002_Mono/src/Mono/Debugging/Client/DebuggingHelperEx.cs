/*
 * Resolves a metadata type to the debuggee's type object for a given stack frame, after
 * substituting generic arguments from the supplied map.
 */
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Client.CallStacks;

using System.Collections.Generic;

namespace Mono.Debugging.Client
{
  public static class DebuggingHelperEx
  {
    public static TValue GetTypeObject<TValue>(this IDebuggingHelper<TValue> debuggingHelper, IMetadataType metadataType,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution, IStackFrame stackFrame)
      where TValue : class
    {
      // Arrays are not substituted as a whole. The element type is peeled out, substituted and
      // resolved, and then the array layers are put back through MakeArrayType.
      if (metadataType is IMetadataArrayType arrayType)
      {
        IMetadataType elementType = arrayType;
        var ranks = new List<int>();
        // For example, int[][] unwraps to int with ranks 1 and 1, and int[,] to int with rank 2; the
        // loop below rebuilds them from the innermost array out.
        while (elementType is IMetadataArrayType innerArrayType)
        { 
          elementType = innerArrayType.ElementType;
          ranks.Add(innerArrayType.Rank);
        }

        // Only the innermost non-array element gets the substitution. For example, T[] with T
        // mapped to string resolves string first and then wraps it in one rank-1 layer.
        elementType = elementType.SubstituteGenericArguments(substitution);
        var arrayObject = debuggingHelper.GetTypeObject(stackFrame, elementType);
        for (int i = ranks.Count - 1; i >= 0; i--)
          arrayObject = debuggingHelper.MakeArrayType(stackFrame, arrayObject, ranks[i]);
        return arrayObject;
      }
      return debuggingHelper.GetTypeObject(stackFrame, metadataType.SubstituteGenericArguments(substitution));
    }
  }
}
