/*
 * Compiles C# expressions typed in the debugger into small assemblies with Roslyn's expression
 * evaluator, either in the context of a stopped method frame or of a type's display string. Both
 * entry points pass a callback to DoCompileExpression. It builds a CSharpCompilation from the
 * frame's references and runs the callback. On errors it first drops ambiguous duplicate
 * assemblies, then widens once to every reference of the frame. GetCompilation adds an
 * IgnoresAccessChecksTo attribute for each referenced assembly, plus a reference to an intrinsics
 * assembly that is compiled once and cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.SymReader;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Collections.Synchronized;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeGen;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.ExpressionEvaluator;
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

using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.ManagedSymbols.PdbSymbols.Roslyn;

using SRM = System.Reflection.Metadata;

namespace Mono.Debugging.Evaluation.NewGen.Compilation
{
	/// <summary>
	/// Registered as a debugger session component; gets its logger, reference and namespace
	/// providers and lifetime through the constructor.
	/// </summary>
	[DebuggerSessionComponent(typeof(DebuggerType))]
	public class CSharpExpressionCompiler : IDebuggerExpressionCompiler
	{
		/// <summary>
		/// The latest language version that this Roslyn build supports.
		/// </summary>
		private static readonly CSharpParseOptions ourCSharpParseOptions = CSharpParseOptions.Default
			.WithLanguageVersion(Microsoft.CodeAnalysis.CSharp.LanguageVersion.Latest);
		
		/// <summary>
		/// Stub definitions of the debugger intrinsic methods, with dummy bodies, compiled once
		/// into a separate in-memory assembly that every expression compilation references so the
		/// evaluator can bind calls to these signatures.
		/// </summary>
		private static readonly SyntaxTree Intrinsics = ParseSyntaxTree(
			@"
			namespace Microsoft.VisualStudio.Debugger.Clr
			{
				public static class IntrinsicMethods
				{
					public static object GetObjectAtAddress(ulong address) { return null; }
					public static System.Exception GetException() { return null; }
					public static System.Exception GetStowedException() { return null; }
					public static object GetReturnValue(int index) { return null; }
					public static void CreateVariable(System.Type type, string name, System.Guid customTypeInfoPayloadTypeId, byte[] customTypeInfoPayload){}
					public static object GetObjectByAlias(string name) {return null;}
					public static ref T GetVariableAddress<T>(string name){throw null;}

					//TODO: investigate
					//		CreateVariable
					
					//TODO: investigate
					// GetVariableAddress

				}
			}");
		
		/// <summary>
		/// Source for the attribute type that GetCompilation applies once per referenced assembly;
		/// it is compiled into every expression compilation.
		/// </summary>
		private static readonly SyntaxTree IgnoresAccessChecks = ParseSyntaxTree(
			@"
			namespace System.Runtime.CompilerServices
			{
			    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
			    public class IgnoresAccessChecksToAttribute : Attribute
			    {
			        public IgnoresAccessChecksToAttribute(string assemblyName)
			        {
			            AssemblyName = assemblyName;
			        }
			
			        public string AssemblyName { get; }
			    }
			}");
		
		/// <summary>
		/// Passed to GetMissingAssemblyIdentitiesHelper as the identity to report when a failure
		/// points to the System.Linq library.
		/// </summary>
		public static readonly AssemblyIdentity LinqLibraryAssemblyIdentity =
			AssemblyIdentity.FromAssemblyReference(new AssemblyName("System.Linq"));
		
		private readonly ILogger myLogger;
		private readonly IRoslynReferencesProvider myReferencesProvider;
		private readonly IImportedNamespacesProvider myNamespacesProvider;
		private readonly Lifetime myLifetime;

		/// <summary>
		/// Null until the first GetCompilation call, then reused for the lifetime of this instance.
		/// </summary>
		[CanBeNull] private AssemblyMetadata myIntrinsicsAssembly;
		
		/// <summary>
		/// Release optimization; MetadataImportOptions.All makes non-public metadata members
		/// available to binding; a higher version of an assembly supersedes lower ones among the
		/// references.
		/// </summary>
		private static CSharpCompilationOptions ourCompilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
			.WithOptimizationLevel(OptimizationLevel.Release)
			.WithMetadataImportOptions(MetadataImportOptions.All)
			.WithReferencesSupersedeLowerVersions(true)
			.WithTopLevelBinderFlags((BinderFlags) 104891394)
			.WithAssemblyIdentityComparer(DesktopAssemblyIdentityComparer.Default);
		
		
		public CSharpExpressionCompiler(ILogger logger,
										IRoslynReferencesProvider referencesProvider,
										IImportedNamespacesProvider namespacesProvider,
										Lifetime lifetime)
		{
			myLogger = logger;
			myReferencesProvider = referencesProvider;
			myNamespacesProvider = namespacesProvider;
			myLifetime = lifetime;
		}
		
		/// <summary>
		/// Compilation is offered only for frames whose references provider reports references.
		/// </summary>
		public bool CanCompile(IStackFrame frame) => myReferencesProvider.HasReferences(frame);
		
		/// <summary>
		/// Finds the module by MVID, takes the known local signature token or reads it from the
		/// method body, and builds a method context at the frame's IL offset. User-created objects
		/// become variable aliases with an empty type-info Guid and no payload, and blank namespace
		/// imports are dropped.
		/// </summary>
		public ICompilationResult CompileExpression(IStackFrame frame, MethodInfoForCompilation methodInfo, string exp, IEvaluationOptions options)
			=> DoCompileExpression(frame, options, (compilation, diagnosticBag) =>
				{
					var moduleId = methodInfo.Module.MetadataAssembly.Mvid;
					var module = compilation.GetModule(moduleId);

					var localSigToken =
						methodInfo.LocalSigToken ?? GetLocalSigToken(module,
							methodInfo.MethodToken);

					var methodHandle = (MethodDefinitionHandle) MetadataTokens.Handle(methodInfo.MethodToken);
					var sourceMethod = compilation.GetSourceMethod(moduleId, methodHandle);

					EvaluationContext evaluationContext;

					var unmanagedReader = methodInfo.SymbolReader.TryGetUnmanagedReader<ISymUnmanagedReader>();

					// With a native symbol reader Roslyn reads scopes and imports itself;
					// otherwise the callback supplies debug info built from the managed symbol
					// method.
					if (unmanagedReader != null)
					{
						myLogger.Trace("Passing unmanaged reader to Roslyn");
						evaluationContext = EvaluationContext.CreateMethodContext(compilation,
							unmanagedReader,
							moduleId,
							methodInfo.MethodToken,
							methodInfo.MethodVersion,
							methodInfo.ILOffset,
							localSigToken);
					}
					else
					{
						myLogger.Trace("Unmanaged reader is null, passing simple symbols to Roslyn");
						evaluationContext = EvaluationContext.CreateMethodContext(compilation,
							moduleId,
							methodInfo.MethodToken,
							methodInfo.MethodVersion,
							methodInfo.ILOffset,
							localSigToken,
							provider =>
								CreateMethodDebugInfo(frame,
									options,
									provider,
									methodInfo.SymbolMethod,
									sourceMethod,
									methodInfo.ILOffset));
					}

					var aliases = new List<Alias>(methodInfo.UserObjects.Count);
					
					foreach (var createdObject in methodInfo.UserObjects)
					{
						aliases.Add(new Alias(DkmClrAliasKind.Variable, createdObject.Name, createdObject.FullName,
							createdObject.Type, Guid.Empty, null));
					}
					
					return CompileExpressionWithRetrying(exp,
						evaluationContext,
						additionalImports: options.NamespaceImports.Where(import => !string.IsNullOrWhiteSpace(import)).ToImmutableArray(),
						aliases: aliases.ToImmutableArray(),
						diagnosticBag,
						maxRetryingCount: 5);
				}
			);

		/// <summary>
		/// Wraps the evaluator call in a retry loop that catches only exceptions; diagnostics
		/// reported to the bag do not trigger a retry here.
		/// </summary>
		private CompileResult CompileExpressionWithRetrying(
			string exp,
			EvaluationContextBase evaluationContext,
			ImmutableArray<string> additionalImports,
			ImmutableArray<Alias> aliases,
			DiagnosticBag diagnosticBag,
			int maxRetryingCount)
		{
			var retryingCount = 0;
			while (true)
			{
				try
				{
					return evaluationContext.CompileExpression(exp,
						DkmEvaluationFlags.None,
						aliases,
						additionalImports,
						diagnosticBag,
						out ResultProperties resultProperties,
						null);
				}
				catch(Exception ex)
				{
					// The count is compared before it is incremented: with maxRetryingCount 5 the
					// first six failures compare 0 through 5 and loop again, while the seventh
					// compares 6 and rethrows, so seven attempts are made in all.
					if (maxRetryingCount < retryingCount++)
					{
						myLogger.Error(ex, "Failed to compile expression: " + exp);
						throw;
					}

					myLogger.Warn($"Failed to compile expression: {exp}, " +
								  $"Try to recompile. Retrying count = {retryingCount}, Max retrying count = {maxRetryingCount}");
				}
			}
		}

		/// <summary>
		/// Uses a type context rather than a method context, so no locals are in scope, and
		/// compiles with TreatAsExpression and no aliases.
		/// </summary>
		public ICompilationResult CompileDisplayString(IStackFrame frame, TypeInfoForCompilation typeInfoForCompilation, string exp,
			IEvaluationOptions options)
			=> DoCompileExpression(frame, options, (compilation, diagnosticBag) =>
				{
					var context = EvaluationContext.CreateTypeContext(compilation,
						typeInfoForCompilation.Module.MetadataAssembly.Mvid,
						typeInfoForCompilation.TypeToken);

					return context.CompileExpression(exp,
						DkmEvaluationFlags.TreatAsExpression,
						ImmutableArray<Alias>.Empty,
						diagnosticBag,
						resultProperties: out ResultProperties _,
						testData: null);
				}
			);
		
		/// <summary>
		/// Drives the compile-retry policy shared by both entry points. The first pass uses the
		/// reduced reference set; errors or exceptions then lead to at most one pass with every
		/// reference. Before that widening, an ambiguity error may repeatedly narrow the current
		/// list.
		/// </summary>
		private ICompilationResult DoCompileExpression(IStackFrame frame, IEvaluationOptions options, Func<CSharpCompilation, DiagnosticBag, CompileResult> compileResultProvider)
		{
			var isRetrying = false;

			var metadataReferencesForRoslyn = PrepareReferences(frame, options, false).ToIReadOnlyList();

			while (true)
			{
				try
				{
					var diagnosticBag = DiagnosticBag.GetInstance();

					var compilation = GetCompilation(metadataReferencesForRoslyn.Select(x => x.Reference));

					var result = compileResultProvider(compilation, diagnosticBag);

					if (diagnosticBag.HasAnyErrors())
					{
						var diagnostics = diagnosticBag.ToReadOnlyAndFree();
						var firstError = diagnostics.First(x => x.Severity == DiagnosticSeverity.Error);
						
						// Computed from the first error only; the identities it names are returned
						// with the failure, or an empty array when the helper yields none.
						var argumentList =
							EvaluationContext.GetMissingAssemblyIdentitiesHelper((Microsoft.CodeAnalysis.CSharp.ErrorCode) firstError.Code,
								firstError.Arguments, LinqLibraryAssemblyIdentity);

						// A fix returns true only when the list actually got shorter, so this loop
						// ends, and it does not use up the single widening to all references.
						if (TryFixAmbiguousReferences(frame, firstError, ref metadataReferencesForRoslyn))
						{
							continue;
						}
						
						// First error pass: widen to all references once; errors on a later pass
						// fall through to the failure result.
						if (!isRetrying)
						{
							isRetrying = true;
							metadataReferencesForRoslyn = PrepareReferences(frame, options, true).ToIReadOnlyList();
							
							continue;
						}

						myLogger.Trace("Compilation errors: {0}", string.Join(", ", diagnostics));

						return new FailedResult(firstError.GetMessage(),
												argumentList.IsDefault ? ImmutableArray<AssemblyIdentity>.Empty : argumentList);
					}

					return new SuccessResult(result.Assembly,
											 result.MethodName,
											 result.TypeName,
											 result.FormatSpecifiers ?? EmptyList<string>.Instance);
				}
				catch
				{
					// Exceptions get the same one-time widening; a second exception propagates.
					if (!isRetrying)
					{
						isRetrying = true;
						metadataReferencesForRoslyn = PrepareReferences(frame, options, true).ToIReadOnlyList();

						continue;
					}

					throw;
				}
			}
		}
		
		/// <summary>
		/// Handles the CS0433 ambiguity by removing conflicting assemblies from the reference list.
		/// The current assembly is always kept. If the current assembly is among the ambiguous
		/// ones, every other ambiguous assembly is dropped. Otherwise ambiguous assemblies survive
		/// only if they are static references: with ambiguous {A, B}, current C and static {A}, B
		/// is removed and A kept.
		/// </summary>
		private bool TryFixAmbiguousReferences(IStackFrame frame, [NotNull]Diagnostic diagnostic, [NotNull]ref IReadOnlyList<MetadataReferenceForRoslyn> references)
		{
			const string ambiguousCode = "CS0433";
			
			if (diagnostic.Id == ambiguousCode)
			{
				var ambiguousReferences = diagnostic.Arguments.OfType<PEAssemblySymbol>().Select(x => x.Identity).ToArray();
				
				if (ambiguousReferences.IsNullOrEmpty())
				{
					return false;
				}
				
				var staticIdentities = myReferencesProvider.GetStaticReferences(frame, out var currentReference).SelectNotNull(x => x.Identity).ToJetHashSet(AssemblyIdentityEqualityComparer.Instance);
				
				if (staticIdentities.IsNullOrEmpty())
				{
					return false;
				}

				var currentAssemblyIdentity = currentReference.Identity;

				var shouldNotFilterAllAmbiguous = !ambiguousReferences.Contains(currentAssemblyIdentity);
				
				// An assembly not named in the diagnostic is never removed; the third condition
				// only applies when the current assembly was not part of the conflict.
				var filteredReferences = references.Where(candidate =>
																	  candidate.Identity == currentAssemblyIdentity
																	  || !ambiguousReferences.Contains(candidate.Identity)
																	  || shouldNotFilterAllAmbiguous && staticIdentities.Contains(candidate.Identity))
													.ToArray();

				if (filteredReferences.Length != references.Count)
				{
					references = filteredReferences;
					
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Used when the frame did not supply a local signature token; it reads the method body
		/// from the module's metadata, which throws if the method has no body, and turns its local
		/// signature handle back into a token.
		/// </summary>
		private static int GetLocalSigToken(Microsoft.CodeAnalysis.CSharp.Symbols.ModuleSymbol module, int methodToken)
		{
			var moduleMetadata = module.GetMetadata();
			var methodBlock = moduleMetadata.Module.GetMethodBodyOrThrow((MethodDefinitionHandle) MetadataTokens.EntityHandle(methodToken));
			var localSignatureHandle = methodBlock.LocalSignature;
			return MetadataTokens.GetToken(moduleMetadata.MetadataReader, localSignatureHandle);
		}

		/// <summary>
		/// Builds the debug info Roslyn would otherwise read from a native PDB. It supplies
		/// hoisted-local scopes for state machines, import groups, local names from every scope and
		/// the IL span within which this context may be reused. The language-service imports and
		/// the symbol method's imports are merged into one file-level group.
		/// </summary>
		private MethodDebugInfo<TypeSymbol, LocalSymbol> CreateMethodDebugInfo(
			IStackFrame frame,
			IEvaluationOptions options,
			CSharpEESymbolProvider provider,
			[CanBeNull]IManagedSymbolMethod symbolMethod,
			PEMethodSymbol sourceMethod,
			int ilOffset,
			bool isVbMethod = false)
		{
			var hoistedLocalScopes = symbolMethod?.StateMachineHoistedLocalScopes?.Scopes?.WhereNotNull()
				.Select(scope => new HoistedLocalScopeRecord(scope.StartOffset, scope.Length)).ToImmutableArray() ??
									 ImmutableArray<HoistedLocalScopeRecord>.Empty;

			var scopes = ArrayBuilder<ISymUnmanagedScope>.GetInstance();
			var allScopes = ArrayBuilder<ISymUnmanagedScope>.GetInstance();

			var importGroupBuilder = ArrayBuilder<ImmutableArray<ImportRecord>>.GetInstance();
			
			// file level
			var importList = new List<ImportRecord>();

			var namespaces = myNamespacesProvider.GetImports(frame, options);
			
			importList.AddRange(namespaces.Select(ns => new ImportRecord(ImportTargetKind.Namespace, null, null, ns, null, null)).ToImmutableArray());

			if (symbolMethod != null)
			{
				var imports = symbolMethod.GetImports();
				
				importList.AddRange(imports.Select(import =>
				{
					// An import without a target namespace becomes an empty namespace string
					// instead of null.
					var targetNamespace = import.TargetNamespace ?? "";

					return new ImportRecord(ImportTargetKind.Namespace, import.Alias, null, targetNamespace, null, null);
				}).ToImmutableArray());
			}

			// Adds one empty group per enclosing namespace, innermost first, before the file-level
			// group: for a type in namespace A.B the result is [ [], [], fileImports ].
			for (var @namespace = sourceMethod.ContainingType.ContainingNamespace; @namespace != null; @namespace = @namespace.ContainingNamespace)
			{
				if (@namespace.IsGlobalNamespace)
				{
					break;
				}
				importGroupBuilder.Add(ImmutableArray<ImportRecord>.Empty);
			}

			importGroupBuilder.Add(importList.ToImmutableArray());

			if (symbolMethod != null)
			{
				PdbHelpers.GetAllScopes(new ManagedMethodAdapter(symbolMethod), scopes, allScopes, ilOffset, isVbMethod);
			}
			
			// Without a symbol method no scopes are collected, so the reuse span is computed from
			// no scopes at all.
			var reuseSpan = GetReuseSpan(scopes, ilOffset, isVbMethod);

			var localNames = allScopes.GetLocalNames();

			return new MethodDebugInfo<TypeSymbol, LocalSymbol>(hoistedLocalScopes,
				importGroupBuilder.ToImmutable(),
				ImmutableArray<ExternAliasRecord>.Empty,
				null,
				null,
				"",
				localNames,
				ImmutableArray<LocalSymbol>.Empty,
				reuseSpan);
		}

		/// <summary>
		/// Converts scopes to half-open IL spans; when ends are inclusive, 1 is added, so a scope
		/// 0x10..0x20 becomes [0x10, 0x21). The context can be reused only for offsets inside the
		/// span that CalculateReuseSpan derives.
		/// </summary>
		private static ILSpan GetReuseSpan(ArrayBuilder<ISymUnmanagedScope> scopes, int ilOffset, bool isEndInclusive) =>
			MethodContextReuseConstraints.CalculateReuseSpan(ilOffset, ILSpan.MaxValue, scopes.Select(scope => new ILSpan(
				(uint)scope.GetStartOffset(), (uint)(scope.GetEndOffset() + (isEndInclusive? 1 : 0)))));

		/// <summary>
		/// With all set, it returns every distinct non-empty reference of the frame. Otherwise it
		/// returns the static references plus the current assembly, plus any frame references
		/// matching the options' extra assembly infos. Without extra infos the second case is just
		/// static plus current.
		/// </summary>
		private IEnumerable<MetadataReferenceForRoslyn> PrepareReferences(IStackFrame frame, IEvaluationOptions options, bool all)
		{
			var metadataReferences = myReferencesProvider.GetReferences(frame)
				.Distinct(x => x.Identity)
				.Where(x => !x.IsEmpty);

			if (all)
			{
				return metadataReferences;
			}

			var staticReferences = myReferencesProvider.GetStaticReferences(frame, out var currentReference)
				.Union(currentReference);
			
			var extraAssemblyInfos = options.ExtraAssemblyInfos;
			
			if (extraAssemblyInfos.IsNullOrEmpty())
			{
				return staticReferences;
			}

			var identities = extraAssemblyInfos
				.Select(x => x.AssemblyNameInfo)
				.Select(x => new AssemblyIdentity(x.Name, x.Version, x.Culture, x.GetPublicKey()?.ToImmutableArray() ?? default(ImmutableArray<byte>), x.GetPublicKey()?.Length > 8, x.IsRetargetable))
				.ToJetHashSet(AssemblyIdentityEqualityComparer.Instance);

			return metadataReferences
				.Where(x => identities.Contains(x.Identity))
				.Union(staticReferences);
		}

		/// <summary>
		/// Builds the compilation the evaluator binds against, logging the references first when
		/// tracing is enabled.
		/// </summary>
		private CSharpCompilation GetCompilation(IEnumerable<PortableExecutableReference> metadataReferencesForRoslyn)
		{
			void LogReferences()
			{
				if (!myLogger.IsTraceEnabled())
				{
					return;
				}

				var stringBuilder = new StringBuilder("Roslyn references:\n");
				foreach (var reference in metadataReferencesForRoslyn)
				{
					stringBuilder.AppendLine("\t{0}", reference.Display);
				}

				stringBuilder.AppendLine();
				myLogger.Trace(stringBuilder.ToString());
			}
			LogReferences();

			var compilation = CSharpCompilation.Create(
				"___GeneratedEvaluationAssembly___RoslynExpressionCompiler",
				new[] {IgnoresAccessChecks},
				metadataReferencesForRoslyn,
				ourCompilationOptions);
			
			var sb = new StringBuilder("using System.Runtime.CompilerServices;\n");
				
			// The names are read before the intrinsics reference is added, so that assembly gets
			// no attribute of its own.
			foreach (var reference in compilation.ReferencedAssemblyNames.Select(x => x.Name))
			{
				sb.Append("[assembly: IgnoresAccessChecksTo(@\"");
				sb.Append(reference);
				sb.Append("\")]\n");
			}

			var assemblyMetadata = GetOrCreateIntrinsicsAssembly(metadataReferencesForRoslyn);
			
			var intrinsicsRuntimeAssemblyReference = assemblyMetadata.GetReference();

			compilation = compilation.AddReferences(intrinsicsRuntimeAssemblyReference);

			return compilation.AddSyntaxTrees(ParseSyntaxTree(sb.ToString()));
		}
		
		private static SyntaxTree ParseSyntaxTree(string text) => SyntaxFactory.ParseSyntaxTree(text, options: ourCSharpParseOptions);

		/// <summary>
		/// Compiled against the references of the first call only; later calls return the cached
		/// metadata whatever references they pass. A failed emit throws and leaves the cache empty,
		/// so the next call tries again.
		/// </summary>
		private AssemblyMetadata GetOrCreateIntrinsicsAssembly(IEnumerable<MetadataReference> references)
		{
			if (myIntrinsicsAssembly != null)
			{
				return myIntrinsicsAssembly;
			}

			var intrinsicsRuntimeAssemblyCompilation = CSharpCompilation.Create(
				"intrinsicsRuntimeAssembly",
				new[] {Intrinsics}, 
				references, 
				ourCompilationOptions);

			var memoryStream = new MemoryStream();

			var emitResult = intrinsicsRuntimeAssemblyCompilation.Emit(memoryStream);
			
			if (!emitResult.Success)
			{
				throw new Exception("Roslyn Intrinsics compilation error");
			}
			
			// The stream is rewound after Emit so the metadata is read from its start; disposal of
			// the resulting metadata is tied to myLifetime.
			memoryStream.Position = 0;

			return (myIntrinsicsAssembly = AssemblyMetadata.CreateFromStream(memoryStream).WithLifetime(myLifetime));
		}
	}
}
