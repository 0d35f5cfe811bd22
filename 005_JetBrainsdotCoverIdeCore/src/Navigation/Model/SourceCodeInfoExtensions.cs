/*
 * Converts a coverage SourceCodeInfo into a NavigationInfoContainer, choosing the most specific
 * target the record describes: a type, a property or event, a method, or a nested function inside
 * a method. Private classes implement the navigation interfaces as holders of the values the
 * converter picks out. One type holder is shared by the member holder built from it, and the
 * method holder is shared by the nested-function holder. The nested-function path is mapped
 * lazily, so a malformed path entry throws only when the path is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.Util.Navigation;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Dotnet.TargetFrameworkIds;

namespace JetBrains.dotCover.Ide.Core.Navigation.Model
{
    public static class SourceCodeInfoExtensions
    {
        public static NavigationInfoContainer ToNavigationInfoContainer(this SourceCodeInfo sourceCodeInfo)
        {
            // Nested type names are joined with '+' and prefixed by the namespace when there is
            // one. Example: namespace "A.B" with TypeNames ["Outer", "Inner"] gives
            // "A.B.Outer+Inner", and an empty namespace gives "Outer+Inner".
            string fullyQualifiedTypeName = StringUtil.IsNullOrEmpty(sourceCodeInfo.NamespaceName)
                ? StringUtil.Join(sourceCodeInfo.TypeNames, "+")
                : sourceCodeInfo.NamespaceName + "." + StringUtil.Join(sourceCodeInfo.TypeNames, "+");
            TypeNavigationInfo typeNavigationInfo = new TypeNavigationInfo(fullyQualifiedTypeName, sourceCodeInfo.AssemblyName, sourceCodeInfo.TargetFrameworkId);
            
            // A null or empty member name means the record stands for the type itself.
            if (string.IsNullOrEmpty(sourceCodeInfo.TypeMemberName))
                return new NavigationInfoContainer.Type(typeNavigationInfo);

            // A named member without a method signature is taken to be a property or event.
            if (string.IsNullOrEmpty(sourceCodeInfo.MethodSignature))
            {
                return new NavigationInfoContainer.PropertyOrEvent(new PropertyOrEventNavigationInfo(typeNavigationInfo, sourceCodeInfo.TypeMemberName, sourceCodeInfo.ExplicitlyImplementedInterfaceSignature));
            }

            MethodNavigationInfo methodNavigationInfo = new MethodNavigationInfo(
                typeNavigationInfo,
                sourceCodeInfo.TypeMemberName,
                sourceCodeInfo.ExplicitlyImplementedInterfaceSignature,
                sourceCodeInfo.MethodSignature);
            
            // A null path means a plain method. Any non-null path, even an empty one, leads to a
            // nested-function container.
            if (sourceCodeInfo.NestedFunctionsPath == null)
                return new NavigationInfoContainer.Method(methodNavigationInfo);

            // Select is deferred, so this lambda runs each time the sequence is enumerated and not
            // here. Any exception from it therefore reaches whoever consumes the path.
            var items = sourceCodeInfo.NestedFunctionsPath.Select<NestedFunctionInfo, INestedFunctionPathItem>(info =>
            {
                // A local function has a name and no index, while a lambda has an index and no
                // name. An entry with both set, or with neither, is rejected.
                if (!info.Index.HasValue && !string.IsNullOrEmpty(info.ShortName))
                    return new LocalFunctionPathItem(info.ShortName, info.Signature);
                if (info.Index.HasValue && string.IsNullOrEmpty(info.ShortName))
                    return new LambdaPathItem(info.Index.Value, info.Signature);
                throw new System.Exception("Invalid NestedFunctionInfo: " + info);
            });
            
            return new NavigationInfoContainer.NestedFunction(new NestedFunctionNavigationInfo(methodNavigationInfo, items));
        }

        private class TypeNavigationInfo : ITypeNavigationInfo
        {
            private readonly string myFullyQualifiedTypeName;
            private readonly string myAssemblyName;
            private readonly TargetFrameworkId myTargetFrameworkId;

            /// <summary>
            /// A null or empty framework id is stored as null, so TryGetPlatformID then reports no
            /// platform.
            /// </summary>
            public TypeNavigationInfo(string fullyQualifiedTypeName, string assemblyName, string targetFrameworkId)
            {
                myFullyQualifiedTypeName = fullyQualifiedTypeName;
                myAssemblyName = assemblyName;
                myTargetFrameworkId = string.IsNullOrEmpty(targetFrameworkId)
                    ? null
                    : TargetFrameworkId.Create(targetFrameworkId);
            }

            public string GetFullyQualifiedTypeName() => myFullyQualifiedTypeName;

            /// <summary>
            /// Hands out the stored name even when it is null or empty, but reports false in that
            /// case.
            /// </summary>
            public bool TryGetAssemblyName(out string assemblyName)
            {
                assemblyName = myAssemblyName;
                return !string.IsNullOrEmpty(myAssemblyName);
            }

            /// <summary>
            /// Never supplies assembly-name info: the out value is always null and the result is
            /// always false.
            /// </summary>
            public bool TryGetAssemblyNameInfo(out AssemblyNameInfo assemblyNameInfo)
            {
                assemblyNameInfo = null;
                return false;
            }

            public bool TryGetPlatformID(out TargetFrameworkId platformId)
            {
                platformId = myTargetFrameworkId;
                return myTargetFrameworkId != null;
            }
        }

        /// <summary>
        /// Shared base for the property/event and method holders; its protected constructor means
        /// only subclasses can create it.
        /// </summary>
        private class TypeMemberNavigationInfo : ITypeMemberNavigationInfo
        {
            private readonly ITypeNavigationInfo myDeclaringTypeNavigationInfo;
            private readonly string myShortTypeMemberName;
            private readonly string myExplicitlyImplementedInterfaceSignature;

            protected TypeMemberNavigationInfo(ITypeNavigationInfo declaringTypeNavigationInfo, string shortTypeMemberName, string explicitlyImplementedInterfaceSignature)
            {
                myDeclaringTypeNavigationInfo = declaringTypeNavigationInfo;
                myShortTypeMemberName = shortTypeMemberName;
                myExplicitlyImplementedInterfaceSignature = explicitlyImplementedInterfaceSignature;
            }

            public ITypeNavigationInfo GetDeclaringTypeNavigationInfo() => myDeclaringTypeNavigationInfo;

            public string GetShortTypeMemberName() => myShortTypeMemberName;

            /// <summary>
            /// Always reports success with the Full presenter, even when the stored interface
            /// signature is null or empty.
            /// </summary>
            public bool TryGetExplicitlyImplementedInterfaceSignature(
                out string signature,
                out SignaturePresenter signaturePresenter)
            {
                signature = myExplicitlyImplementedInterfaceSignature;
                signaturePresenter = SignaturePresenter.Full;
                return true;
            }
        }

        /// <summary>
        /// Adds no state of its own; the separate type exists so that it implements
        /// IPropertyOrEventNavigationInfo.
        /// </summary>
        private class PropertyOrEventNavigationInfo : TypeMemberNavigationInfo, IPropertyOrEventNavigationInfo
        {
            public PropertyOrEventNavigationInfo(
                ITypeNavigationInfo declaringTypeNavigationInfo,
                string shortTypeMemberName,
                string explicitlyImplementedInterfaceSignature)
                : base(declaringTypeNavigationInfo, shortTypeMemberName, explicitlyImplementedInterfaceSignature)
            {
            }
        }

        private class MethodNavigationInfo : TypeMemberNavigationInfo, IMethodNavigationInfo
        {
            private readonly string mySignature;

            public MethodNavigationInfo(
                ITypeNavigationInfo declaringTypeNavigationInfo,
                string shortTypeMemberName,
                string explicitlyImplementedInterfaceSignature,
                string signature)
                : base(declaringTypeNavigationInfo, shortTypeMemberName, explicitlyImplementedInterfaceSignature)
            {
                mySignature = signature;
            }

            /// <summary>
            /// Always true; the converter only builds this holder after checking that
            /// MethodSignature is non-empty.
            /// </summary>
            public bool TryGetMethodSignature(out string signature, out SignaturePresenter signaturePresenter)
            {
                signature = mySignature;
                signaturePresenter = SignaturePresenter.Full;
                return true;
            }
        }

        /// <summary>
        /// Holds no type info of its own; it pairs the parent method holder with the lazily mapped
        /// path sequence.
        /// </summary>
        private class NestedFunctionNavigationInfo : INestedFunctionNavigationInfo
        {
            private readonly IMethodNavigationInfo myParentMethodNavigationInfo;
            private readonly IEnumerable<INestedFunctionPathItem> myNestedFunctionsPath;

            public NestedFunctionNavigationInfo(
                IMethodNavigationInfo parentMethodNavigationInfo,
                IEnumerable<INestedFunctionPathItem> nestedFunctionsPath)
            {
                myParentMethodNavigationInfo = parentMethodNavigationInfo;
                myNestedFunctionsPath = nestedFunctionsPath;
            }

            public IMethodNavigationInfo GetParentMethodNavigationInfo() => myParentMethodNavigationInfo;

            public SignaturePresenter GetSignaturePresenter() => SignaturePresenter.Full;

            /// <summary>
            /// Returns the signature of the innermost nested function, which is the last path item.
            /// This enumerates the deferred path, so it can raise the converter's invalid-info
            /// exception.
            /// </summary>
            public string GetSignature() => myNestedFunctionsPath.Last().Signature;

            /// <summary>
            /// Always true; it hands back the same deferred sequence, which is evaluated again on
            /// every enumeration.
            /// </summary>
            public bool TryGetNestedFunctionsPath(out IEnumerable<INestedFunctionPathItem> nestedFunctionsPath)
            {
                nestedFunctionsPath = myNestedFunctionsPath;
                return true;
            }
        }
    }
}
