using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32.Utils
{
  /// <summary>
  /// The two views of the debuggee's types and methods: the runtime's (ICorDebugType, ICorDebugClass, ICorDebugFunction) and the
  /// metadata of their modules.
  /// </summary>
  public static class CorMetadataUtil
  {
    private static readonly string[] ourPrimitiveNames =
    {
      null, "System.Void", "System.Boolean", "System.Char", "System.SByte", "System.Byte", "System.Int16", "System.UInt16", "System.Int32", "System.UInt32",
      "System.Int64", "System.UInt64", "System.Single", "System.Double", "System.String"
    };

    [NotNull]
    public static IMetadataType GetMetadataType([NotNull] ICorDebugType type, [NotNull] CorDebuggerSession session)
    {
      HResultsEx.AssertSucceeded(type.GetType(out var elementType), "ICorDebugType.GetType");
      switch (elementType)
      {
        case CorElementType.ELEMENT_TYPE_SZARRAY:
        case CorElementType.ELEMENT_TYPE_ARRAY:
          HResultsEx.AssertSucceeded(type.GetRank(out var rank), "ICorDebugType.GetRank");
          return GetMetadataType(type.TypeParameters(true)[0], session).MakeArrayType((int) rank);
        case CorElementType.ELEMENT_TYPE_PTR:
          return GetMetadataType(type.TypeParameters(true)[0], session).MakePointerType();
        case CorElementType.ELEMENT_TYPE_BYREF:
          return GetMetadataType(type.TypeParameters(true)[0], session).MakeReferenceType();
      }

      var corClass = type.GetClass();
      if (corClass != null)
        return GetMetadataType(corClass, session, type.TypeParameters(false));
      var name = GetPrimitiveTypeName(elementType);
      return (name == null ? null : TypeNamesUtil.ParseTypeName(name)) ?? throw new EvaluatorException($"The debuggee's type of element type {elementType} has no class");
    }

    /// <summary>
    /// The class's type, instantiated with the type arguments where there are any, over its own generic parameters otherwise.
    /// </summary>
    [NotNull]
    public static IMetadataType GetMetadataType([NotNull] ICorDebugClass corClass, [NotNull] CorDebuggerSession session, [CanBeNull] ICorDebugType[] typeArguments = null)
    {
      HResultsEx.AssertSucceeded(corClass.GetModule(out var module), "ICorDebugClass.GetModule");
      HResultsEx.AssertSucceeded(corClass.GetToken(out var token), "ICorDebugClass.GetToken");
      var metadata = session.GetMetadataForModule(module) ?? throw new EvaluatorException($"No metadata for module {module.GetName()}");
      var typeInfo = metadata.GetTypeInfoFromToken(new MetadataToken(token)) ?? throw new EvaluatorException($"No type 0x{token:X8} in module {module.GetName()}");
      var classType = typeInfo.ToClassType();
      if (typeArguments == null || typeArguments.Length == 0)
        return classType;
      var substitution = typeInfo.TypeParameters.Zip(typeArguments, (parameter, argument) => (parameter, GetMetadataType(argument, session)))
        .ToDictionary(pair => pair.parameter, pair => pair.Item2);
      return classType.SubstituteGenericArguments(substitution);
    }

    /// <summary>
    /// The method of the function as its module's metadata gives it, on its declaring type; null without the module's metadata.
    /// </summary>
    [CanBeNull]
    public static MethodSpecification GetMethodInfo([NotNull] ICorDebugFunction function, [NotNull] CorDebuggerSession session)
    {
      var metadata = session.GetMetadataForModule(function.GetModule());
      return metadata?.GetMethodFromToken(new MetadataToken(function.GetToken()));
    }

    public static bool IsCtorCall([NotNull] ICorDebugFunction function, [NotNull] CorDebuggerSession session) =>
      GetMethodInfo(function, session)?.Method.IsConstructor() ?? false;

    public static MetadataToken GetMetadataToken([NotNull] ICorDebugModule module)
    {
      HResultsEx.AssertSucceeded(module.GetToken(out var token), "ICorDebugModule.GetToken");
      return new MetadataToken(token);
    }

    /// <summary>
    /// Whether a value of the element type refers to its target by address: a by-ref or a pointer.
    /// </summary>
    public static bool IsPointerLike(CorElementType elementType) =>
      elementType == CorElementType.ELEMENT_TYPE_BYREF || elementType == CorElementType.ELEMENT_TYPE_PTR;

    [CanBeNull]
    public static string GetPrimitiveTypeName(CorElementType elementType) => elementType switch
    {
      _ when (int) elementType < ourPrimitiveNames.Length => ourPrimitiveNames[(int) elementType],
      CorElementType.ELEMENT_TYPE_I => "System.IntPtr",
      CorElementType.ELEMENT_TYPE_U => "System.UIntPtr",
      CorElementType.ELEMENT_TYPE_OBJECT => "System.Object",
      _ => null
    };

    /// <summary>
    /// The class of the type: its own, or, for a primitive, array or pointer that the runtime gives no class, the one of its name
    /// (System.Array for arrays) among the app domain's modules.
    /// </summary>
    [NotNull]
    public static ICorDebugClass GetCorTypeClass([NotNull] ICorDebugType type, [NotNull] CorDebuggerSession session, [NotNull] ICorDebugAppDomain appDomain)
    {
      var corClass = type.GetClass();
      if (corClass != null)
        return corClass;
      HResultsEx.AssertSucceeded(type.GetType(out var elementType), "ICorDebugType.GetType");
      var name = elementType is CorElementType.ELEMENT_TYPE_SZARRAY or CorElementType.ELEMENT_TYPE_ARRAY ? "System.Array" : GetPrimitiveTypeName(elementType);
      return (name == null ? null : FindClass(name, null, session, appDomain)) ?? throw new EvaluatorException($"The debuggee's type of element type {elementType} has no class");
    }

    [NotNull]
    public static ICorDebugModule GetCorTypeModule([NotNull] ICorDebugType type, [NotNull] CorDebuggerSession session, [NotNull] ICorDebugAppDomain appDomain)
    {
      HResultsEx.AssertSucceeded(GetCorTypeClass(type, session, appDomain).GetModule(out var module), "ICorDebugClass.GetModule");
      return module;
    }

    /// <summary>
    /// The debuggee's type of a metadata type in the context's app domain, its generic parameters taken from the given arguments.
    /// A class that no loaded module defines is reported to onMissingType, which may load it, and is looked for once more.
    /// </summary>
    [NotNull]
    public static ICorDebugType ConstructCorType([NotNull] IMetadataType metadataType, [NotNull] ICorDebugType[] typeArguments, [NotNull] ICorDebugType[] methodArguments,
      [NotNull] CorEvaluationContext context, [CanBeNull] Action<IMetadataType> onMissingType = null)
    {
      switch (metadataType)
      {
        case IMetadataGenericParameterType genericParameter:
          var arguments = genericParameter.Parameter.IsMethod ? methodArguments : typeArguments;
          var index = genericParameter.Parameter.Index;
          return index < arguments.Length ? arguments[index] : throw new EvaluatorException($"No argument for the generic parameter {genericParameter.FullName}");
        case IMetadataArrayType array:
          var arrayKind = array.Rank == 1 ? CorElementType.ELEMENT_TYPE_SZARRAY : CorElementType.ELEMENT_TYPE_ARRAY;
          return GetArrayOrPointerType(context.AppDomain, arrayKind, (uint) array.Rank, ConstructCorType(array.ElementType, typeArguments, methodArguments, context, onMissingType));
        case IMetadataPointerType pointer:
          return GetArrayOrPointerType(context.AppDomain, CorElementType.ELEMENT_TYPE_PTR, 0, ConstructCorType(pointer.Type, typeArguments, methodArguments, context, onMissingType));
        case IMetadataReferenceType reference:
          return GetArrayOrPointerType(context.AppDomain, CorElementType.ELEMENT_TYPE_BYREF, 0, ConstructCorType(reference.Type, typeArguments, methodArguments, context, onMissingType));
        case IMetadataClassType classType:
          var corClass = FindClass(classType.FullyQualifiedName, classType.Type.Assembly, context.Session, context.AppDomain);
          if (corClass == null && onMissingType != null)
          {
            onMissingType(metadataType);
            corClass = FindClass(classType.FullyQualifiedName, classType.Type.Assembly, context.Session, context.AppDomain);
          }

          if (corClass == null)
            throw new EvaluatorException($"The debuggee has no type {classType.FullName}");
          var corArguments = classType.Arguments.Select(argument => ConstructCorType(argument, typeArguments, methodArguments, context, onMissingType)).ToArray();
          var elementType = classType.IsValueType() ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS;
          HResultsEx.AssertSucceeded(corClass.GetParameterizedType(elementType, corArguments, out var corType), $"ICorDebugClass.GetParameterizedType({classType.FullName})");
          return corType;
        default:
          throw new EvaluatorException($"Cannot make the debuggee's type of {metadataType.FullName}");
      }
    }

    /// <summary>
    /// The debuggee's type of a metadata type that has no unsubstituted generic parameters.
    /// </summary>
    [NotNull]
    public static ICorDebugType ConstructCorType([NotNull] IMetadataType metadataType, [NotNull] CorEvaluationContext context) =>
      ConstructCorType(metadataType, new ICorDebugType[0], new ICorDebugType[0], context);

    private static ICorDebugType GetArrayOrPointerType(ICorDebugAppDomain appDomain, CorElementType elementType, uint rank, ICorDebugType typeArgument)
    {
      var appDomain2 = appDomain.QIStrong<ICorDebugAppDomain2>();
      HResultsEx.AssertSucceeded(appDomain2.GetArrayOrPointerType(elementType, rank, typeArgument, out var type), $"ICorDebugAppDomain2.GetArrayOrPointerType({elementType})");
      return type;
    }

    /// <summary>
    /// The class of the name in the module of the given assembly (matched by MVID), or, where an assembly of its name is loaded (one that
    /// forwards its types), in any module of the app domain that defines it.
    /// </summary>
    [CanBeNull]
    private static ICorDebugClass FindClass(string fullyQualifiedName, [CanBeNull] IMetadataAssembly assembly, CorDebuggerSession session, ICorDebugAppDomain appDomain)
    {
      var modules = appDomain.EnumerateAssemblies().SelectMany(corAssembly => corAssembly.EnumerateModules()).ToList();
      if (assembly != null)
        modules = modules.Where(module => module.GetMvid() == assembly.Mvid).DefaultIfEmpty()
          .Concat(modules.Any(module => System.IO.Path.GetFileNameWithoutExtension(module.GetName()) == assembly.AssemblyName?.Name) ? modules : new List<ICorDebugModule>())
          .Where(module => module != null).ToList();
      foreach (var module in modules)
      {
        var type = session.GetMetadataForModule(module)?.GetTypeFromQualifiedName(fullyQualifiedName, false);
        if (type is IMetadataClassType classType && classType.Type.Assembly != null && classType.Type.Assembly.Mvid == module.GetMvid())
        {
          HResultsEx.AssertSucceeded(module.GetClassFromToken(classType.Token.Value, out var corClass), $"ICorDebugModule.GetClassFromToken({fullyQualifiedName})");
          return corClass;
        }
      }

      return null;
    }
  }
}
