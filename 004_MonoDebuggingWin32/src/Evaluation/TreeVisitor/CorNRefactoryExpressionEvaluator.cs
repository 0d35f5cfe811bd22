/*
 * Binds the generic NRefactory expression evaluator to the Cor debugger by fixing its context,
 * type and value parameters to CorEvaluationContext, ICorDebugType and ICorValue, and registers it
 * as a session component for CorDebuggerType. It adds no behaviour of its own: the constructor
 * only passes the logger, object adaptor, type resolver, value services facade and imported
 * namespaces provider on to the base class.
 */
using JetBrains.Debugger.CorApi;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.TreeVisitor;
using Mono.Debugging.Evaluation.TypeResolution;
using Mono.Debugging.Win32.CallStacks;

namespace Mono.Debugging.Win32.Evaluation.TreeVisitor
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorNRefactoryExpressionEvaluator : NRefactoryExpressionEvaluator<CorEvaluationContext, ICorDebugType, ICorValue>
  {
    public CorNRefactoryExpressionEvaluator(ILogger logger,
                                            CorObjectAdaptor adapter,
                                            IEvaluatorTypeResolver<CorEvaluationContext> typeResolver,
                                            IValueServicesFacade<ICorValue> facade,
                                            IImportedNamespacesProvider importedNamespacesProvider)
      : base(logger, adapter, typeResolver, facade, importedNamespacesProvider)
    {
    }
  }
}
