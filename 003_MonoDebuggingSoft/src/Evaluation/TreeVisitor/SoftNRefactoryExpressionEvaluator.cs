/*
 * Adapts the shared NRefactory-based expression evaluator to the soft debugger by fixing its
 * context, type and value parameters to SoftEvaluationContext, TypeMirror and Value.
 */
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.TreeVisitor;
using Mono.Debugging.Evaluation.TypeResolution;

namespace Mono.Debugging.Soft.Evaluation.TreeVisitor;

[DebuggerSessionComponent(typeof(SoftDebuggerType))]
public class SoftNRefactoryExpressionEvaluator : NRefactoryExpressionEvaluator<SoftEvaluationContext, TypeMirror, Value>
{
  /// <summary>
  /// Adds no behaviour; every dependency is forwarded unchanged to the base evaluator.
  /// </summary>
  public SoftNRefactoryExpressionEvaluator(ILogger logger, IObjectValueAdaptor<SoftEvaluationContext, TypeMirror, Value> adapter, IEvaluatorTypeResolver<SoftEvaluationContext> typeResolver, IValueServicesFacade<Value> facade, IImportedNamespacesProvider importedNamespacesProvider) : base(logger, adapter, typeResolver, facade, importedNamespacesProvider)
  {
  }
}
