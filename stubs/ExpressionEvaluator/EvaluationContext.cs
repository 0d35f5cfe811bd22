// Stand-in for the C# expression evaluator: compiles an expression with the compiler's public API into a static method over a paused frame's arguments and locals.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeGen;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Symbols;
using Microsoft.CodeAnalysis.CSharp.Symbols.Metadata.PE;
using Microsoft.CodeAnalysis.CSharp.Symbols.Source;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Debugging;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.ExpressionEvaluator;
using Microsoft.CodeAnalysis.PooledObjects;
using Microsoft.DiaSymReader;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Symbols;

namespace Microsoft.VisualStudio.Debugger.Clr
{
  public enum DkmClrAliasKind
  {
    Variable,
  }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation
{
  [Flags]
  public enum DkmEvaluationFlags
  {
    None = 0,
    TreatAsExpression = 1,
  }
}

namespace Microsoft.CodeAnalysis.ExpressionEvaluator
{
  /// <summary>
  /// Only expression compilation is declared here; Roslyn's base class also declares compiling
  /// assignments and the get-locals query.
  /// </summary>
  public abstract class EvaluationContextBase
  {
    public abstract CompileResult CompileExpression(string expr, DkmEvaluationFlags compilationFlags, ImmutableArray<Alias> aliases, ImmutableArray<string> additionalImports,
      DiagnosticBag diagnostics, out ResultProperties resultProperties, CompilationTestData testData);

    public CompileResult CompileExpression(string expr, DkmEvaluationFlags compilationFlags, ImmutableArray<Alias> aliases, DiagnosticBag diagnostics,
      out ResultProperties resultProperties, CompilationTestData testData) =>
      CompileExpression(expr, compilationFlags, aliases, ImmutableArray<string>.Empty, diagnostics, out resultProperties, testData);
  }

  public sealed record CompileResult(byte[] Assembly, string TypeName, string MethodName, IReadOnlyList<string> FormatSpecifiers);

  public struct ResultProperties
  {
  }

  public sealed class Alias
  {
    /// <summary>
    /// Kind, full name and custom type info are ignored and only name and type are kept, whereas
    /// Roslyn's Alias exposes all six.
    /// </summary>
    public Alias(DkmClrAliasKind kind, string name, string fullName, string type, Guid customTypeInfoId, ReadOnlyCollection<byte> customTypeInfo)
    {
      Name = name;
      Type = type;
    }

    internal string Name { get; }
    internal string Type { get; }
  }

  public static class AssemblyIdentityEqualityComparer
  {
    public static readonly IEqualityComparer<AssemblyIdentity> Instance = EqualityComparer<AssemblyIdentity>.Default;
  }
}

namespace Microsoft.CodeAnalysis.CSharp.ExpressionEvaluator
{
  public static class CompilationExtensions
  {
    public static ModuleSymbol GetModule(this CSharpCompilation compilation, Guid moduleVersionId) =>
      new ModuleSymbol(compilation.References.Select(compilation.GetAssemblyOrModuleSymbol).OfType<IAssemblySymbol>().SelectMany(assembly => assembly.Modules)
        .First(module => module.GetMetadata()?.GetModuleVersionId() == moduleVersionId));

    public static PEMethodSymbol GetSourceMethod(this CSharpCompilation compilation, Guid moduleVersionId, MethodDefinitionHandle handle) =>
      new PEMethodSymbol((IMethodSymbol) compilation.GetModule(moduleVersionId).GetMember(MetadataTokens.GetToken(handle)));
  }

  public sealed class CSharpEESymbolProvider : ISignatureTypeProvider<ITypeSymbol, object>
  {
    private readonly CSharpCompilation myCompilation;
    private readonly ModuleSymbol myModule;
    private readonly INamedTypeSymbol myType;
    private readonly IMethodSymbol myMethod;
    private bool myByRef;

    internal CSharpEESymbolProvider(CSharpCompilation compilation, ModuleSymbol module, INamedTypeSymbol type, IMethodSymbol method)
    {
      myCompilation = compilation;
      myModule = module;
      myType = type;
      myMethod = method;
    }

    internal List<(ITypeSymbol Type, bool ByRef)> DecodeLocals(int localSignatureToken)
    {
      var locals = new List<(ITypeSymbol, bool)>();
      if ((localSignatureToken & 0xFFFFFF) == 0)
        return locals;
      var reader = myModule.GetMetadata().GetMetadataReader();
      var blob = reader.GetBlobReader(reader.GetStandaloneSignature((StandaloneSignatureHandle) MetadataTokens.EntityHandle(localSignatureToken)).Signature);
      blob.ReadSignatureHeader();
      var decoder = new SignatureDecoder<ITypeSymbol, object>(this, reader, null);
      for (var count = blob.ReadCompressedInteger(); count > 0; count--)
      {
        myByRef = false;
        var type = decoder.DecodeType(ref blob);
        locals.Add((type, myByRef));
      }
      return locals;
    }

    internal ITypeSymbol FindType(TypeName name) =>
      name.IsArray ? FindType(name.GetElementType()) is { } element ? myCompilation.CreateArrayTypeSymbol(element, name.IsSZArray ? 1 : name.GetArrayRank()) : null
      : name.IsConstructedGenericType ? GetGenericInstantiation(FindType(name.GetGenericTypeDefinition()), name.GetGenericArguments().Select(FindType).ToImmutableArray())
      : name.IsSimple ? FindType(name.FullName, name.AssemblyName?.Name) : null;

    private ITypeSymbol FindType(string metadataName, string assemblyName)
    {
      var types = myCompilation.GetTypesByMetadataName(metadataName);
      return types.FirstOrDefault(type => type.ContainingAssembly.Name == assemblyName) ?? types.FirstOrDefault();
    }

    internal static ImmutableArray<ITypeParameterSymbol> AllTypeParameters(INamedTypeSymbol type) =>
      type == null ? ImmutableArray<ITypeParameterSymbol>.Empty : AllTypeParameters(type.ContainingType).AddRange(type.TypeParameters);

    private static INamedTypeSymbol Construct(INamedTypeSymbol type, ImmutableArray<ITypeSymbol> arguments)
    {
      var outer = arguments.Length - type.TypeParameters.Length;
      if (outer > 0)
        type = Construct(type.ContainingType, arguments.Take(outer).ToImmutableArray()).GetTypeMembers().First(member => member.MetadataName == type.MetadataName);
      return type.TypeParameters.Length == 0 ? type : type.Construct(arguments.Skip(outer).ToArray());
    }

    public ITypeSymbol GetPrimitiveType(PrimitiveTypeCode typeCode) => myCompilation.GetSpecialType(Enum.Parse<SpecialType>("System_" + typeCode));

    public ITypeSymbol GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => (ITypeSymbol) myModule.GetMember(MetadataTokens.GetToken(handle));

    public ITypeSymbol GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
    {
      var reference = reader.GetTypeReference(handle);
      var name = reader.GetString(reference.Name);
      var scope = reference.ResolutionScope;
      if (scope.Kind == HandleKind.TypeReference)
        return (GetTypeFromReference(reader, (TypeReferenceHandle) scope, rawTypeKind) as INamedTypeSymbol)?.GetTypeMembers().FirstOrDefault(type => type.MetadataName == name);
      var ns = reader.GetString(reference.Namespace);
      return FindType(ns.Length == 0 ? name : ns + "." + name, scope.Kind == HandleKind.AssemblyReference ? reader.GetString(reader.GetAssemblyReference((AssemblyReferenceHandle) scope).Name) : null);
    }

    public ITypeSymbol GetTypeFromSpecification(MetadataReader reader, object genericContext, TypeSpecificationHandle handle, byte rawTypeKind) =>
      reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);

    public ITypeSymbol GetSZArrayType(ITypeSymbol elementType) => elementType == null ? null : myCompilation.CreateArrayTypeSymbol(elementType);

    public ITypeSymbol GetArrayType(ITypeSymbol elementType, ArrayShape shape) => elementType == null ? null : myCompilation.CreateArrayTypeSymbol(elementType, shape.Rank);

    public ITypeSymbol GetByReferenceType(ITypeSymbol elementType)
    {
      myByRef = true;
      return elementType;
    }

    public ITypeSymbol GetPointerType(ITypeSymbol elementType) => elementType == null ? null : myCompilation.CreatePointerTypeSymbol(elementType);

    public ITypeSymbol GetGenericInstantiation(ITypeSymbol genericType, ImmutableArray<ITypeSymbol> typeArguments) =>
      genericType is INamedTypeSymbol type && !typeArguments.Contains(null) ? Construct(type, typeArguments) : null;

    public ITypeSymbol GetGenericTypeParameter(object genericContext, int index) => AllTypeParameters(myType)[index];

    public ITypeSymbol GetGenericMethodParameter(object genericContext, int index) => myMethod.TypeParameters[index];

    /// <summary>
    /// Function pointer signatures decode as System.IntPtr here, whereas Roslyn's metadata decoding
    /// gives function pointer types.
    /// </summary>
    public ITypeSymbol GetFunctionPointerType(MethodSignature<ITypeSymbol> signature) => myCompilation.GetSpecialType(SpecialType.System_IntPtr);

    /// <summary>
    /// Custom modifiers are dropped here, and pinned markers just below, so decoded local types
    /// carry neither, unlike Roslyn's local signature decoding.
    /// </summary>
    public ITypeSymbol GetModifiedType(ITypeSymbol modifier, ITypeSymbol unmodifiedType, bool isRequired) => unmodifiedType;

    public ITypeSymbol GetPinnedType(ITypeSymbol elementType) => elementType;
  }

  public sealed class EvaluationContext : EvaluationContextBase
  {
    private const string GeneratedTypeName = "__ExpressionEvaluator";
    private const string GeneratedMethodName = "__Evaluate";

    private readonly CSharpCompilation myCompilation;
    private readonly CSharpEESymbolProvider myProvider;
    private readonly INamedTypeSymbol myType;
    private readonly IMethodSymbol myMethod;
    private readonly ImmutableArray<ImportRecord> myImports;
    private readonly bool myHasThis;
    private readonly List<string> myParameters;
    private readonly List<string> myLocals;

    private EvaluationContext(CSharpCompilation compilation, CSharpEESymbolProvider provider, INamedTypeSymbol type, IMethodSymbol method,
      ImmutableArray<ImportRecord> imports, List<(ITypeSymbol Type, bool ByRef)> locals, ImmutableArray<string> localNames)
    {
      myCompilation = compilation.WithOptions(compilation.Options.WithOptimizationLevel(OptimizationLevel.Debug).WithAllowUnsafe(true));
      myProvider = provider;
      myType = type;
      myMethod = method;
      myImports = imports;
      myHasThis = method == null || !method.IsStatic;
      var names = new HashSet<string>();
      string Identifier(string name, string fallback) => name != null && SyntaxFacts.IsValidIdentifier(name) && names.Add(name) ? "@" + name : fallback;
      myParameters = (myHasThis ? new[] {$"{(type.IsValueType ? "ref " : "")}{Name(type)} @this"} : Array.Empty<string>())
        .Concat((method?.Parameters ?? ImmutableArray<IParameterSymbol>.Empty).Select((parameter, i) =>
          $"{(parameter.RefKind == RefKind.None ? "" : "ref ")}{Name(parameter.Type)} {Identifier(parameter.Name, "__arg" + i)}")).ToList();
      myLocals = locals.Select((local, i) => (Type: Name(local.Type), Name: Identifier(i < localNames.Length ? localNames[i] : null, "__local" + i), local.ByRef))
        .Select(local => local.ByRef
          ? $"ref {local.Type} {local.Name} = ref global::System.Runtime.CompilerServices.Unsafe.NullRef<{local.Type}>();"
          : $"{local.Type} {local.Name} = default;").ToList();
    }

    public static EvaluationContext CreateTypeContext(CSharpCompilation compilation, Guid moduleVersionId, int typeToken)
    {
      var module = compilation.GetModule(moduleVersionId);
      var type = (INamedTypeSymbol) module.GetMember(typeToken);
      return new EvaluationContext(compilation, new CSharpEESymbolProvider(compilation, module, type, null), type, null, ImmutableArray<ImportRecord>.Empty,
        new List<(ITypeSymbol, bool)>(), ImmutableArray<string>.Empty);
    }

    /// <summary>
    /// methodVersion and ilOffset are ignored and the debug info's reuse span is not kept, so every
    /// local in the signature is declared whatever the offset; Roslyn uses the offset to choose
    /// in-scope locals and the span that governs context reuse.
    /// </summary>
    public static EvaluationContext CreateMethodContext(CSharpCompilation compilation, Guid moduleVersionId, int methodToken, int methodVersion, int ilOffset,
      int localSignatureToken, Func<CSharpEESymbolProvider, MethodDebugInfo<TypeSymbol, LocalSymbol>> getMethodDebugInfo)
    {
      var module = compilation.GetModule(moduleVersionId);
      var method = (IMethodSymbol) module.GetMember(methodToken);
      var provider = new CSharpEESymbolProvider(compilation, module, method.ContainingType, method);
      var debugInfo = getMethodDebugInfo(provider);
      return new EvaluationContext(compilation, provider, method.ContainingType, method, debugInfo.ImportRecordGroups.SelectMany(group => group).ToImmutableArray(),
        provider.DecodeLocals(localSignatureToken), debugInfo.LocalVariableNames);
    }

    /// <summary>
    /// Only root-scope namespace entries whose names start with U become imports, with that first
    /// character stripped; other entries give no import, while Roslyn's reader also turns aliases
    /// and other import kinds into records.
    /// </summary>
    public static EvaluationContext CreateMethodContext(CSharpCompilation compilation, ISymUnmanagedReader symReader, Guid moduleVersionId, int methodToken,
      int methodVersion, int ilOffset, int localSignatureToken)
    {
      var allScopes = ArrayBuilder<ISymUnmanagedScope>.GetInstance();
      var containingScopes = ArrayBuilder<ISymUnmanagedScope>.GetInstance();
      var imports = ImmutableArray<ImportRecord>.Empty;
      if (symReader.GetMethodByVersion(methodToken, methodVersion) is { } method)
      {
        PdbHelpers.GetAllScopes(method, allScopes, containingScopes, ilOffset, false);
        imports = method.GetRootScope().GetNamespaces().Select(ns => ns.GetName()).Where(name => name.StartsWith("U"))
          .Select(name => new ImportRecord(ImportTargetKind.Namespace, null, null, name.Substring(1), null, null)).ToImmutableArray();
      }
      return CreateMethodContext(compilation, moduleVersionId, methodToken, methodVersion, ilOffset, localSignatureToken, _ =>
        new MethodDebugInfo<TypeSymbol, LocalSymbol>(default, ImmutableArray.Create(imports), default, null, null, "",
          containingScopes.GetLocalNames(), default, ILSpan.MaxValue));
    }

    /// <summary>
    /// Only these two codes yield identities here and any other gives a default array, while
    /// Roslyn's helper also recognizes further missing-type and missing-member codes.
    /// </summary>
    public static ImmutableArray<AssemblyIdentity> GetMissingAssemblyIdentitiesHelper(ErrorCode code, IReadOnlyList<object> arguments, AssemblyIdentity linqLibrary) => code switch
    {
      ErrorCode.ERR_NoTypeDef => arguments.OfType<AssemblyIdentity>().ToImmutableArray(),
      ErrorCode.ERR_QueryNoProviderStandard => ImmutableArray.Create(linqLibrary),
      _ => default,
    };

    /// <summary>
    /// compilationFlags and testData are ignored and resultProperties is always left default,
    /// whereas Roslyn fills in the result's flags and category and records test data when asked.
    /// </summary>
    public override CompileResult CompileExpression(string expr, DkmEvaluationFlags compilationFlags, ImmutableArray<Alias> aliases, ImmutableArray<string> additionalImports,
      DiagnosticBag diagnostics, out ResultProperties resultProperties, CompilationTestData testData)
    {
      resultProperties = default;
      string AliasValue(string name)
      {
        var type = aliases.FirstOrDefault(alias => alias.Name == name)?.Type is { } typeName && TypeName.TryParse(typeName, out var parsed) ? Name(myProvider.FindType(parsed))
          : name == "$exception" ? "global::System.Exception" : "object";
        return $"(({type})global::Microsoft.VisualStudio.Debugger.Clr.IntrinsicMethods.GetObjectByAlias(\"{name}\"))";
      }

      var tokens = SyntaxFactory.ParseTokens(expr).ToList();
      var text = new StringBuilder();
      for (var i = 0; i < tokens.Count; i++)
      {
        if (tokens[i].IsKind(SyntaxKind.BadToken) && tokens[i].Text == "$" && i + 1 < tokens.Count && tokens[i + 1].SpanStart == tokens[i].Span.End &&
            (tokens[i + 1].IsKind(SyntaxKind.IdentifierToken) || tokens[i + 1].IsKind(SyntaxKind.NumericLiteralToken)))
          text.Append(tokens[i].LeadingTrivia.ToFullString()).Append(AliasValue("$" + tokens[++i].Text)).Append(tokens[i].TrailingTrivia.ToFullString());
        else
          text.Append(tokens[i].ToFullString());
      }

      var source = text.ToString();
      var head = SyntaxFactory.ParseExpression(source, consumeFullText: false);
      var tail = source.Substring(head.FullSpan.End);
      var formatSpecifiers = tail.TrimStart().StartsWith(",") ? tail.Split(',').Skip(1).Select(specifier => specifier.Trim()).ToList() : null;
      var expression = formatSpecifiers == null ? SyntaxFactory.ParseExpression(source) : head;
      diagnostics.AddRange(expression.GetDiagnostics());
      if (diagnostics.HasAnyErrors())
        return null;
      if (myHasThis)
        expression = expression.ReplaceNodes(expression.DescendantNodesAndSelf().OfType<ThisExpressionSyntax>(), (node, _) => SyntaxFactory.ParseExpression("@this").WithTriviaFrom(node));

      var usings = myImports.Concat(additionalImports.Select(import => new ImportRecord(ImportTargetKind.Namespace, null, null, import, null, null)))
        .Where(import => NamespaceExists(import.TargetString))
        .Select(import => import.Alias == null ? $"using global::{import.TargetString};" : $"using {import.Alias} = global::{import.TargetString};").ToList();
      var tree = Generate(expression.ToFullString(), "object", usings);
      var model = myCompilation.AddSyntaxTrees(tree).GetSemanticModel(tree);
      var body = Body(tree);
      var unresolved = model.GetDiagnostics(body.Span).Where(diagnostic => diagnostic.Id is "CS0103" or "CS0120")
        .Select(diagnostic => tree.GetRoot().FindNode(diagnostic.Location.SourceSpan, getInnermostNodeForTie: true)).OfType<SimpleNameSyntax>()
        .Where(name => !(name.Parent is MemberAccessExpressionSyntax access && access.Name == name));
      var rewritten = body.ReplaceNodes(unresolved, (node, _) => Resolve(node, aliases, AliasValue) is { } replacement ? SyntaxFactory.ParseExpression(replacement).WithTriviaFrom(node) : node);
      var type = model.GetSpeculativeTypeInfo(body.SpanStart, rewritten, SpeculativeBindingOption.BindAsExpression).Type;

      tree = Generate(rewritten.ToFullString(), Name(type), usings);
      var compilation = myCompilation.AddSyntaxTrees(tree);
      model = compilation.GetSemanticModel(tree);
      body = Body(tree);
      var flow = model.AnalyzeDataFlow(body);
      var captured = flow.Succeeded ? flow.Captured.Except(flow.VariablesDeclared, SymbolEqualityComparer.Default).ToList() : new List<ISymbol>();
      if (captured.Count > 0)
      {
        tree = Generate(body.ReplaceNodes(body.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>().Where(name => captured.Contains(model.GetSymbolInfo(name).Symbol, SymbolEqualityComparer.Default)),
          (node, _) => SyntaxFactory.IdentifierName("__copy_" + node.Identifier.ValueText).WithTriviaFrom(node)).ToFullString(), Name(type), usings,
          string.Concat(captured.Select(symbol => $"var __copy_{symbol.Name} = @{symbol.Name}; ")));
        compilation = myCompilation.AddSyntaxTrees(tree);
      }
      using var image = new MemoryStream();
      using var pdb = new MemoryStream();
      var result = compilation.Emit(image, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
      diagnostics.AddRange(result.Diagnostics);
      if (!result.Success)
        return null;
      var typeParameters = CSharpEESymbolProvider.AllTypeParameters(myType).Length;
      return new CompileResult(KeepFrameLocals(image.ToArray(), pdb, Body(tree).Parent.GetLocation().GetLineSpan().StartLinePosition.Line + 1),
        (Namespace == null ? "" : Namespace + ".") + GeneratedTypeName + (typeParameters == 0 ? "" : "`" + typeParameters), GeneratedMethodName, formatSpecifiers);
    }

    private string Namespace => myType.ContainingNamespace.IsGlobalNamespace ? null : myType.ContainingNamespace.ToDisplayString();

    private string Resolve(SimpleNameSyntax name, ImmutableArray<Alias> aliases, Func<string, string> aliasValue)
    {
      for (var type = myType; type != null; type = type.ContainingType)
      for (var owner = type; owner != null; owner = owner.BaseType)
      {
        var member = owner.GetMembers(name.Identifier.ValueText).FirstOrDefault(candidate => candidate.IsStatic || candidate is ITypeSymbol || myHasThis && SymbolEqualityComparer.Default.Equals(type, myType));
        if (member != null)
          return (member.IsStatic || member is ITypeSymbol ? Name(type) : "@this") + "." + name;
      }
      return aliases.Any(alias => alias.Name == name.Identifier.ValueText) ? aliasValue(name.Identifier.ValueText) : null;
    }

    /// <summary>
    /// The method over the frame: the frame's locals come first, and the expression's own variables (a lambda's closure, the copies of the
    /// frame's variables that lambdas capture) live in a block after them.
    /// </summary>
    private SyntaxTree Generate(string expression, string returnType, List<string> usings, string copies = "")
    {
      var typeParameters = CSharpEESymbolProvider.AllTypeParameters(myType);
      var methodTypeParameters = myMethod?.TypeParameters ?? ImmutableArray<ITypeParameterSymbol>.Empty;
      return SyntaxFactory.ParseSyntaxTree($@"{string.Join("\n", usings)}
{(Namespace == null ? "" : $"namespace {Namespace};")}
unsafe class {GeneratedTypeName}{TypeParameterList(typeParameters)}{Constraints(typeParameters)}
{{
  static {returnType} {GeneratedMethodName}{TypeParameterList(methodTypeParameters)}({string.Join(", ", myParameters)}){Constraints(methodTypeParameters)}
  {{
    {string.Join("\n    ", myLocals)}
    {{ {copies}{(returnType == "void" ? "" : "return ")}{expression}; }}
  }}
}}", (CSharpParseOptions) myCompilation.SyntaxTrees.FirstOrDefault()?.Options);
    }

    private static ExpressionSyntax Body(SyntaxTree tree) => Body(tree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>().Single().Body);

    private static ExpressionSyntax Body(BlockSyntax block) => block.Statements.Last() switch
    {
      BlockSyntax inner => Body(inner),
      ReturnStatementSyntax statement => statement.Expression,
      var statement => ((ExpressionStatementSyntax) statement).Expression,
    };

    private byte[] KeepFrameLocals(byte[] image, Stream pdb, int line)
    {
      if (myLocals.Count == 0)
        return image;
      using var reader = new PEReader(ImmutableArray.Create(image));
      var metadata = reader.GetMetadataReader();
      var method = metadata.MethodDefinitions.Single(handle => metadata.GetString(metadata.GetMethodDefinition(handle).Name) == GeneratedMethodName);
      pdb.Position = 0;
      using var symbols = MetadataReaderProvider.FromPortablePdbStream(pdb);
      var points = symbols.GetMetadataReader().GetMethodDebugInformation(method).GetSequencePoints().ToList();
      var rva = metadata.GetMethodDefinition(method).RelativeVirtualAddress;
      var section = reader.PEHeaders.SectionHeaders.First(header => rva >= header.VirtualAddress && rva < header.VirtualAddress + header.VirtualSize);
      var start = rva - section.VirtualAddress + section.PointerToRawData;
      var code = start + (image[start + 1] >> 4) * 4;
      for (var i = 0; i + 1 < points.Count; i++)
        if (!points[i].IsHidden && points[i].StartLine >= line - myLocals.Count && points[i].StartLine < line)
          Array.Fill(image, (byte) 0, code + points[i].Offset, points[i + 1].Offset - points[i].Offset);
      return image;
    }

    private bool NamespaceExists(string name) => !string.IsNullOrEmpty(name) &&
      name.Split('.').Aggregate(myCompilation.GlobalNamespace, (ns, part) => ns?.GetNamespaceMembers().FirstOrDefault(member => member.Name == part)) != null;

    private static string Name(ITypeSymbol type)
    {
      var text = type?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
      return text == null || type.TypeKind == TypeKind.Error || SyntaxFactory.ParseTypeName(text).ContainsDiagnostics ? "object" : text;
    }

    private static string TypeParameterList(ImmutableArray<ITypeParameterSymbol> parameters) => parameters.IsEmpty ? "" : $"<{string.Join(", ", parameters.Select(parameter => parameter.Name))}>";

    private static string Constraints(ImmutableArray<ITypeParameterSymbol> parameters) => string.Concat(parameters.Select(parameter =>
    {
      var constraints = new List<string>();
      if (parameter.HasReferenceTypeConstraint)
        constraints.Add("class");
      if (parameter.HasUnmanagedTypeConstraint)
        constraints.Add("unmanaged");
      else if (parameter.HasValueTypeConstraint)
        constraints.Add("struct");
      if (parameter.HasNotNullConstraint)
        constraints.Add("notnull");
      constraints.AddRange(parameter.ConstraintTypes.Select(Name));
      if (parameter.HasConstructorConstraint && !parameter.HasValueTypeConstraint)
        constraints.Add("new()");
      return constraints.Count == 0 ? "" : $" where {parameter.Name} : {string.Join(", ", constraints)}";
    }));
  }
}
