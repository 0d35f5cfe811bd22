/*
 * Bundles the inputs for interpreting one method body: a metadata loader, the method, its body and
 * optional extra assembly bytes. TypeExecutionData adds a receiver value. MethodExecutionData adds
 * a context method, identified by a debugger module and token, which is resolved on first access
 * and then cached.
 */
using Debugger.Common.MetadataAndPdb;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
    public class ExecutionDataBase
    {
        public MetadataLoader MetadataLoader { get; }
        public IMetadataMethod Method { get; }
        public IMethodBody MethodBody { get; }
        public byte[] AdditionalAssemblyToLoad { get; }

        public ExecutionDataBase([NotNull] MetadataLoader metadataLoader, [NotNull] IMetadataMethod method,
            [NotNull] IMethodBody methodBody, byte[] additionalAssemblyToLoad)
        {
            MetadataLoader = metadataLoader;
            Method = method;
            MethodBody = methodBody;
            AdditionalAssemblyToLoad = additionalAssemblyToLoad;
        }
    }

    public class TypeExecutionData<TValue> : ExecutionDataBase
    {
        /// <summary>
        /// Not checked for null; whatever the caller passes is stored as it is.
        /// </summary>
        public TValue ThisObject { get; }

        public TypeExecutionData([NotNull] MetadataLoader metadataLoader, [NotNull] IMetadataMethod method,
            [NotNull] IMethodBody methodBody, byte[] additionalAssemblyToLoad, TValue thisObject) : base(metadataLoader,
            method, methodBody, additionalAssemblyToLoad)
        {
            ThisObject = thisObject;
        }
    }

    public class MethodExecutionData : ExecutionDataBase
    {
        [CanBeNull] private IMetadataMethod myContextMethod;
        [CanBeNull] private IMethodBody myMethodBody;

        public MethodExecutionData([NotNull] MetadataLoader metadataLoader, [NotNull] IMetadataMethod method,
            [NotNull] IMethodBody methodBody, byte[] additionalAssemblyToLoad,
            [NotNull] DebuggerModuleMetadata contextMethodDebuggerModule, int contextMethodToken) : base(metadataLoader,
            method, methodBody, additionalAssemblyToLoad)
        {
            ContextMethodDebuggerModule = contextMethodDebuggerModule;
            ContextMethodToken = contextMethodToken;
        }

        [NotNull] public DebuggerModuleMetadata ContextMethodDebuggerModule { get; }
        public int ContextMethodToken { get; }

        /// <summary>
        /// If resolution throws, nothing is cached, so the next access tries again.
        /// </summary>
        [NotNull]
        public IMetadataMethod ContextMethod => myContextMethod ?? (myContextMethod = GetContextMethod());

        [NotNull]
        private IMetadataMethod GetContextMethod()
        {
            // The stored int token is cast to a MetadataToken and looked up in the context
            // module's metadata assembly.
            var methodSpecification =
                ContextMethodDebuggerModule.MetadataAssembly.Internals.GetMethodFromToken(
                    (MetadataToken) ContextMethodToken);
            // A token that does not resolve becomes an interpreter internal error that includes
            // the token value.
            if (methodSpecification is null)
            {
                throw InterpreterErrors.InternalError($"Failed to get metadata for context method with token {ContextMethodToken}");
            }

            return methodSpecification.Method;
        }
    }
}
