// Stand-in for the native symbol reader behind the ISymUnmanaged* interfaces, which is Windows-only: a small reader of portable PDBs on System.Reflection.Metadata,
// with the members the debugger parts call; Edit and Continue PDB deltas are kept in order and answer for the methods they update
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using ComIStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace Microsoft.DiaSymReader.PortablePdb
{
  internal static class HResult
  {
    public const int S_OK = 0;
    public const int S_FALSE = 1;
    public const int E_NOTIMPL = unchecked((int) 0x80004001);
    public const int E_FAIL = unchecked((int) 0x80004005);

    /// <summary>
    /// Fills a buffer the caller sized, or tells the size it needs.
    /// </summary>
    public static int Fill<T>(IReadOnlyList<T> items, int bufferLength, out int count, T[] buffer)
    {
      count = items.Count;
      if (buffer == null || bufferLength == 0)
        return S_OK;
      count = Math.Min(bufferLength, items.Count);
      for (var i = 0; i < count; i++)
        buffer[i] = items[i];
      return S_OK;
    }

    public static int FillString(string text, int bufferLength, out int count, char[] buffer) => Fill((text + "\0").ToCharArray(), bufferLength, out count, buffer);
  }

  /// <summary>
  /// The symbols of a module read from its portable PDB, and the Edit and Continue deltas applied since.
  /// </summary>
  public class PortablePdbSymReader : ISymUnmanagedReader5, IDisposable
  {
    private readonly byte[] myPdb;
    private readonly MetadataReaderProvider myProvider;
    private readonly List<(MetadataReaderProvider Provider, MetadataReader Reader)> myDeltas = new List<(MetadataReaderProvider, MetadataReader)>();
    private readonly List<PortablePdbDocument> myDocuments;
    private GCHandle myPinned;

    public PortablePdbSymReader(Stream pdb)
    {
      using (var copy = new MemoryStream())
      {
        pdb.CopyTo(copy);
        myPdb = copy.ToArray();
      }
      myProvider = MetadataReaderProvider.FromPortablePdbImage(System.Collections.Immutable.ImmutableArray.Create(myPdb));
      Reader = myProvider.GetMetadataReader();
      myDocuments = Reader.Documents.Select(handle => new PortablePdbDocument(Reader, handle)).ToList();
    }

    internal MetadataReader Reader { get; }

    internal PortablePdbDocument GetDocument(MetadataReader reader, DocumentHandle handle)
    {
      var row = MetadataTokens.GetRowNumber(handle);
      if (reader == Reader || row <= myDocuments.Count)
        return myDocuments[row - 1];
      var document = new PortablePdbDocument(reader, handle);
      var known = myDocuments.FirstOrDefault(d => d.Name == document.Name);
      if (known != null)
        return known;
      myDocuments.Add(document);
      return document;
    }

    /// <summary>
    /// The reader and handle of a method's debug information: in the newest delta that updates it, else in the PDB.
    /// </summary>
    private (MetadataReader Reader, MethodDebugInformationHandle Handle) FindMethod(int methodToken)
    {
      var handle = MetadataTokens.MethodDefinitionHandle(methodToken & 0x00FFFFFF).ToDebugInformationHandle();
      for (var i = myDeltas.Count - 1; i >= 0; i--)
      {
        var delta = myDeltas[i].Reader;
        var relative = 0;
        foreach (var entry in delta.GetEditAndContinueMapEntries())
        {
          if (entry.Kind != HandleKind.MethodDebugInformation)
            continue;
          relative++;
          if (entry == (EntityHandle) handle)
            return (delta, MetadataTokens.MethodDebugInformationHandle(relative));
        }
      }
      return MetadataTokens.GetRowNumber(handle) <= Reader.MethodDebugInformation.Count ? (Reader, handle) : (null, default);
    }

    public int GetDocument(string url, Guid language, Guid languageVendor, Guid documentType, out ISymUnmanagedDocument document)
    {
      document = myDocuments.FirstOrDefault(d => string.Equals(d.Name, url, StringComparison.OrdinalIgnoreCase));
      return document == null ? HResult.S_FALSE : HResult.S_OK;
    }

    public int GetDocuments(int bufferLength, out int count, ISymUnmanagedDocument[] documents) => HResult.Fill<ISymUnmanagedDocument>(myDocuments, bufferLength, out count, documents);

    public int GetMethod(int methodToken, out ISymUnmanagedMethod method)
    {
      var (reader, handle) = FindMethod(methodToken);
      method = reader == null || reader.GetMethodDebugInformation(handle).SequencePointsBlob.IsNil && !HasScopes(reader, methodToken)
        ? null
        : new PortablePdbMethod(this, reader, handle, methodToken);
      return method == null ? HResult.E_FAIL : HResult.S_OK;
    }

    private static bool HasScopes(MetadataReader reader, int methodToken) =>
      reader.GetLocalScopes(MetadataTokens.MethodDefinitionHandle(methodToken & 0x00FFFFFF)).Any();

    /// <summary>
    /// The version argument is ignored, and the newest delta that updates the method answers. The
    /// library reader instead returns the method as it stood at the Edit and Continue version asked
    /// for.
    /// </summary>
    public int GetMethodByVersion(int methodToken, int version, out ISymUnmanagedMethod method) => GetMethod(methodToken, out method);

    public int GetMethodsInDocument(ISymUnmanagedDocument document, int bufferLength, out int count, ISymUnmanagedMethod[] methods)
    {
      var methodsInDocument = new List<ISymUnmanagedMethod>();
      foreach (var handle in Reader.MethodDebugInformation)
      {
        var token = MetadataTokens.GetToken(handle.ToDefinitionHandle());
        if (GetMethod(token, out var method) == HResult.S_OK && ((PortablePdbMethod) method).Documents.Contains(document))
          methodsInDocument.Add(method);
      }
      return HResult.Fill(methodsInDocument, bufferLength, out count, methods);
    }

    /// <summary>
    /// Takes an Edit and Continue PDB delta.
    /// </summary>
    public int UpdateSymbolStore(string fileName, ComIStream stream)
    {
      var bytes = new List<byte>();
      var buffer = new byte[4096];
      var read = Marshal.AllocHGlobal(sizeof(int));
      try
      {
        while (true)
        {
          stream.Read(buffer, buffer.Length, read);
          var count = Marshal.ReadInt32(read);
          if (count <= 0)
            break;
          bytes.AddRange(buffer.Take(count));
        }
      }
      finally
      {
        Marshal.FreeHGlobal(read);
      }
      var provider = MetadataReaderProvider.FromPortablePdbImage(System.Collections.Immutable.ImmutableArray.CreateRange(bytes));
      myDeltas.Add((provider, provider.GetMetadataReader()));
      return HResult.S_OK;
    }

    public unsafe int GetPortableDebugMetadata(out byte* metadata, out int size)
    {
      if (!myPinned.IsAllocated)
        myPinned = GCHandle.Alloc(myPdb, GCHandleType.Pinned);
      metadata = (byte*) myPinned.AddrOfPinnedObject();
      size = myPdb.Length;
      return HResult.S_OK;
    }

    public unsafe int GetPortableDebugMetadataByVersion(int version, out byte* metadata, out int size) => GetPortableDebugMetadata(out metadata, out size);

    public int GetSymAttribute(int methodToken, string name, int bufferLength, out int count, byte[] customDebugInformation)
    {
      count = 0;
      return HResult.S_FALSE;
    }

    public int GetSymAttributeByVersion(int methodToken, int version, string name, int bufferLength, out int count, byte[] customDebugInformation) =>
      GetSymAttribute(methodToken, name, bufferLength, out count, customDebugInformation);

    public int GetMethodVersion(ISymUnmanagedMethod method, out int version)
    {
      // This stub always reports version 1, however many deltas have updated the method. The
      // library reader raises a method's version with each Edit and Continue update that touches
      // it.
      version = 1;
      return HResult.S_OK;
    }

    public int GetUserEntryPoint(out int methodToken)
    {
      methodToken = MetadataTokens.GetToken(Reader.DebugMetadataHeader?.EntryPoint ?? default);
      return methodToken == 0 ? HResult.E_FAIL : HResult.S_OK;
    }

    public int GetVariables(int methodToken, int bufferLength, out int count, ISymUnmanagedVariable[] variables) => NotCalled(out count);
    public int GetGlobalVariables(int bufferLength, out int count, ISymUnmanagedVariable[] variables) => NotCalled(out count);
    public int GetMethodFromDocumentPosition(ISymUnmanagedDocument document, int line, int column, out ISymUnmanagedMethod method) => NotCalled(out method);
    public int GetNamespaces(int bufferLength, out int count, ISymUnmanagedNamespace[] namespaces) => NotCalled(out count);
    /// <summary>
    /// This stub always returns E_NOTIMPL, because it gets its symbols only through the
    /// constructor's stream. The library reader loads them here from the file name, search path or
    /// stream passed in.
    /// </summary>
    public int Initialize(object metadataImporter, string fileName, string searchPath, ComIStream stream) => HResult.E_NOTIMPL;
    public int ReplaceSymbolStore(string fileName, ComIStream stream) => HResult.E_NOTIMPL;
    public int GetSymbolStoreFileName(int bufferLength, out int count, char[] name) => NotCalled(out count);
    public int GetMethodsFromDocumentPosition(ISymUnmanagedDocument document, int line, int column, int bufferLength, out int count, ISymUnmanagedMethod[] methods) => NotCalled(out count);
    public int GetDocumentVersion(ISymUnmanagedDocument document, out int version, out bool isCurrent) { isCurrent = true; return NotCalled(out version); }
    public int GetMethodByVersionPreRemap(int methodToken, int version, out ISymUnmanagedMethod method) => GetMethod(methodToken, out method);
    public int GetSymAttributePreRemap(int methodToken, string name, int bufferLength, out int count, byte[] customDebugInformation) => GetSymAttribute(methodToken, name, bufferLength, out count, customDebugInformation);
    public int GetSymAttributeByVersionPreRemap(int methodToken, int version, string name, int bufferLength, out int count, byte[] customDebugInformation) => GetSymAttribute(methodToken, name, bufferLength, out count, customDebugInformation);
    /// <summary>
    /// Only the GUID is compared, and the stamp and age are ignored. The library reader also
    /// requires the stamp to match the PDB id.
    /// </summary>
    public int MatchesModule(Guid guid, uint stamp, int age, out bool result) { result = new BlobContentId(Reader.DebugMetadataHeader.Id).Guid == guid; return HResult.S_OK; }
    public unsafe int GetSourceServerData(out byte* data, out int size) { data = null; size = 0; return HResult.S_FALSE; }

    /// <summary>
    /// Members routed here do no work: they clear their out value and return E_NOTIMPL. The library
    /// reader answers them from the symbols.
    /// </summary>
    private static int NotCalled<T>(out T value)
    {
      value = default;
      return HResult.E_NOTIMPL;
    }

    public void Dispose()
    {
      if (myPinned.IsAllocated)
        myPinned.Free();
      myProvider.Dispose();
      foreach (var delta in myDeltas)
        delta.Provider.Dispose();
    }
  }

  internal class PortablePdbDocument : ISymUnmanagedDocument
  {
    private readonly MetadataReader myReader;
    private readonly Document myDocument;

    public PortablePdbDocument(MetadataReader reader, DocumentHandle handle)
    {
      myReader = reader;
      myDocument = reader.GetDocument(handle);
      Name = reader.GetString(myDocument.Name);
    }

    public string Name { get; }

    public int GetUrl(int bufferLength, out int count, char[] url) => HResult.FillString(Name, bufferLength, out count, url);

    public int GetDocumentType(ref Guid documentType)
    {
      documentType = new Guid("5A869D0B-6611-11D3-BD2A-0000F80849BD");
      return HResult.S_OK;
    }

    public int GetLanguage(ref Guid language)
    {
      language = myReader.GetGuid(myDocument.Language);
      return HResult.S_OK;
    }

    public int GetLanguageVendor(ref Guid vendor)
    {
      vendor = Guid.Empty;
      return HResult.S_OK;
    }

    public int GetChecksumAlgorithmId(ref Guid algorithm)
    {
      algorithm = myReader.GetGuid(myDocument.HashAlgorithm);
      return HResult.S_OK;
    }

    public int GetChecksum(int bufferLength, out int count, byte[] checksum) => HResult.Fill(myReader.GetBlobBytes(myDocument.Hash), bufferLength, out count, checksum);

    public int FindClosestLine(int line, out int closestLine)
    {
      closestLine = line;
      return HResult.E_NOTIMPL;
    }

    public int HasEmbeddedSource(out bool value)
    {
      // This stub always reports no embedded source, even when the PDB holds some. The library
      // reader answers from the document's embedded source debug information.
      value = false;
      return HResult.S_OK;
    }

    public int GetSourceLength(out int length)
    {
      length = 0;
      return HResult.S_OK;
    }

    public int GetSourceRange(int startLine, int startColumn, int endLine, int endColumn, int bufferLength, out int count, byte[] source)
    {
      count = 0;
      return HResult.E_NOTIMPL;
    }

    public override string ToString() => Name;
  }

  internal class PortablePdbMethod : ISymUnmanagedMethod, ISymUnmanagedAsyncMethod, ISymEncUnmanagedMethod
  {
    private static readonly Guid ourAsyncMethodSteppingInformation = new Guid("54FD2AC5-E925-401A-9C2A-F94F171072F8");

    private readonly PortablePdbSymReader mySymReader;
    private readonly MetadataReader myReader;
    private readonly int myToken;
    private readonly List<SequencePoint> mySequencePoints;
    private readonly MethodDefinitionHandle myKickoffMethod;

    public PortablePdbMethod(PortablePdbSymReader symReader, MetadataReader reader, MethodDebugInformationHandle handle, int token)
    {
      mySymReader = symReader;
      myReader = reader;
      myToken = token;
      var information = reader.GetMethodDebugInformation(handle);
      mySequencePoints = information.SequencePointsBlob.IsNil ? new List<SequencePoint>() : information.GetSequencePoints().ToList();
      myKickoffMethod = information.GetStateMachineKickoffMethod();
    }

    public IReadOnlyList<ISymUnmanagedDocument> Documents => mySequencePoints.Select(point => (ISymUnmanagedDocument) mySymReader.GetDocument(myReader, point.Document)).Distinct().ToList();

    public int GetToken(out int methodToken)
    {
      methodToken = myToken;
      return HResult.S_OK;
    }

    public int GetSequencePointCount(out int count)
    {
      count = mySequencePoints.Count;
      return HResult.S_OK;
    }

    public int GetSequencePoints(int bufferLength, out int count, int[] offsets, ISymUnmanagedDocument[] documents, int[] startLines, int[] startColumns, int[] endLines, int[] endColumns)
    {
      count = bufferLength == 0 ? mySequencePoints.Count : Math.Min(bufferLength, mySequencePoints.Count);
      for (var i = 0; i < count && bufferLength > 0; i++)
      {
        var point = mySequencePoints[i];
        if (offsets != null) offsets[i] = point.Offset;
        if (documents != null) documents[i] = mySymReader.GetDocument(myReader, point.Document);
        if (startLines != null) startLines[i] = point.StartLine;
        if (startColumns != null) startColumns[i] = point.StartColumn;
        if (endLines != null) endLines[i] = point.EndLine;
        if (endColumns != null) endColumns[i] = point.EndColumn;
      }
      return HResult.S_OK;
    }

    /// <summary>
    /// The method's local scopes, nested by their ranges, under a root that spans them all.
    /// </summary>
    public int GetRootScope(out ISymUnmanagedScope scope)
    {
      var scopes = myReader.GetLocalScopes(MetadataTokens.MethodDefinitionHandle(myToken & 0x00FFFFFF)).Select(handle => myReader.GetLocalScope(handle))
        .OrderBy(s => s.StartOffset).ThenByDescending(s => s.Length).ToList();
      var root = new PortablePdbScope(this, myReader, null, 0, scopes.Count == 0 ? 0 : scopes.Max(s => s.EndOffset), default);
      var open = new Stack<PortablePdbScope>();
      open.Push(root);
      foreach (var local in scopes)
      {
        while (open.Count > 1 && open.Peek().EndOffset < local.EndOffset)
          open.Pop();
        var child = new PortablePdbScope(this, myReader, open.Peek(), local.StartOffset, local.EndOffset, local);
        open.Peek().Children.Add(child);
        open.Push(child);
      }
      scope = root;
      return HResult.S_OK;
    }

    private BlobReader? AsyncInfo()
    {
      foreach (var handle in myReader.GetCustomDebugInformation(MetadataTokens.MethodDefinitionHandle(myToken & 0x00FFFFFF)))
      {
        var information = myReader.GetCustomDebugInformation(handle);
        if (myReader.GetGuid(information.Kind) == ourAsyncMethodSteppingInformation)
          return myReader.GetBlobReader(information.Value);
      }
      return null;
    }

    private (int CatchHandler, List<(int Yield, int Resume, int Method)> Steps) ReadAsyncInfo()
    {
      var reader = AsyncInfo().Value;
      var catchHandler = (int) reader.ReadUInt32() - 1;
      var steps = new List<(int, int, int)>();
      while (reader.RemainingBytes > 0)
        steps.Add(((int) reader.ReadUInt32(), (int) reader.ReadUInt32(), MetadataTokens.GetToken(MetadataTokens.MethodDefinitionHandle(reader.ReadCompressedInteger()))));
      return (catchHandler, steps);
    }

    public int IsAsyncMethod(out bool value)
    {
      value = AsyncInfo() != null;
      return HResult.S_OK;
    }

    public int GetKickoffMethod(out int kickoffMethodToken)
    {
      kickoffMethodToken = myKickoffMethod.IsNil ? 0 : MetadataTokens.GetToken(myKickoffMethod);
      return kickoffMethodToken == 0 ? HResult.E_FAIL : HResult.S_OK;
    }

    public int HasCatchHandlerILOffset(out bool value)
    {
      value = AsyncInfo() != null && ReadAsyncInfo().CatchHandler >= 0;
      return HResult.S_OK;
    }

    public int GetCatchHandlerILOffset(out int offset)
    {
      offset = ReadAsyncInfo().CatchHandler;
      return offset < 0 ? HResult.E_FAIL : HResult.S_OK;
    }

    public int GetAsyncStepInfoCount(out int count)
    {
      count = AsyncInfo() == null ? 0 : ReadAsyncInfo().Steps.Count;
      return HResult.S_OK;
    }

    public int GetAsyncStepInfo(int bufferLength, out int count, int[] yieldOffsets, int[] breakpointOffsets, int[] breakpointMethods)
    {
      var steps = ReadAsyncInfo().Steps;
      count = Math.Min(bufferLength, steps.Count);
      for (var i = 0; i < count; i++)
        (yieldOffsets[i], breakpointOffsets[i], breakpointMethods[i]) = steps[i];
      return HResult.S_OK;
    }

    public int GetDocumentsForMethodCount(out int count)
    {
      count = Documents.Count;
      return HResult.S_OK;
    }

    public int GetDocumentsForMethod(int bufferLength, out int count, ISymUnmanagedDocument[] documents) => HResult.Fill(Documents, bufferLength, out count, documents);

    public int GetFileNameFromOffset(int offset, int bufferLength, out int count, char[] name) => NotCalled(out count);
    public int GetLineFromOffset(int offset, out int startLine, out int startColumn, out int endLine, out int endColumn, out int sequencePointOffset)
    {
      (startColumn, endLine, endColumn, sequencePointOffset) = (0, 0, 0, 0);
      return NotCalled(out startLine);
    }
    public int GetSourceExtentInDocument(ISymUnmanagedDocument document, out int startLine, out int endLine)
    {
      endLine = 0;
      return NotCalled(out startLine);
    }

    public int GetScopeFromOffset(int offset, out ISymUnmanagedScope scope) => NotCalled(out scope);
    public int GetOffset(ISymUnmanagedDocument document, int line, int column, out int offset) => NotCalled(out offset);
    public int GetRanges(ISymUnmanagedDocument document, int line, int column, int bufferLength, out int count, int[] ranges) => NotCalled(out count);
    public int GetParameters(int bufferLength, out int count, ISymUnmanagedVariable[] parameters) => NotCalled(out count);
    public int GetNamespace(out ISymUnmanagedNamespace @namespace) => NotCalled(out @namespace);
    public int GetSourceStartEnd(ISymUnmanagedDocument[] documents, int[] lines, int[] columns, out bool defined) => NotCalled(out defined);

    private static int NotCalled<T>(out T value)
    {
      value = default;
      return HResult.E_NOTIMPL;
    }
  }

  internal class PortablePdbScope : ISymUnmanagedScope2
  {
    private readonly PortablePdbMethod myMethod;
    private readonly MetadataReader myReader;
    private readonly PortablePdbScope myParent;
    private readonly LocalScope myScope;
    private readonly bool myHasScope;

    public PortablePdbScope(PortablePdbMethod method, MetadataReader reader, PortablePdbScope parent, int startOffset, int endOffset, LocalScope scope)
    {
      myMethod = method;
      myReader = reader;
      myParent = parent;
      StartOffset = startOffset;
      EndOffset = endOffset;
      myScope = scope;
      myHasScope = parent != null;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public List<ISymUnmanagedScope> Children { get; } = new List<ISymUnmanagedScope>();

    private List<ISymUnmanagedVariable> Locals() => myHasScope
      ? myScope.GetLocalVariables().Select(handle => (ISymUnmanagedVariable) new PortablePdbVariable(myReader, myReader.GetLocalVariable(handle))).ToList()
      : new List<ISymUnmanagedVariable>();

    private List<ISymUnmanagedConstant> Constants() => myHasScope
      ? myScope.GetLocalConstants().Select(handle => (ISymUnmanagedConstant) new PortablePdbConstant(myReader, myReader.GetLocalConstant(handle))).ToList()
      : new List<ISymUnmanagedConstant>();

    public int GetMethod(out ISymUnmanagedMethod method)
    {
      method = myMethod;
      return HResult.S_OK;
    }

    public int GetParent(out ISymUnmanagedScope parent)
    {
      parent = myParent;
      return HResult.S_OK;
    }

    public int GetChildren(int bufferLength, out int count, ISymUnmanagedScope[] children) => HResult.Fill(Children, bufferLength, out count, children);

    public int GetStartOffset(out int offset)
    {
      offset = StartOffset;
      return HResult.S_OK;
    }

    public int GetEndOffset(out int offset)
    {
      offset = EndOffset;
      return HResult.S_OK;
    }

    public int GetLocalCount(out int count)
    {
      count = Locals().Count;
      return HResult.S_OK;
    }

    public int GetLocals(int bufferLength, out int count, ISymUnmanagedVariable[] locals) => HResult.Fill(Locals(), bufferLength, out count, locals);

    /// <summary>
    /// The namespace imports of the method's import scope and the scopes around it, each marked as a Windows PDB marks a using.
    /// </summary>
    public int GetNamespaces(int bufferLength, out int count, ISymUnmanagedNamespace[] namespaces)
    {
      var imports = new List<ISymUnmanagedNamespace>();
      var scope = myHasScope ? myScope : Children.Cast<PortablePdbScope>().FirstOrDefault()?.myScope;
      for (var handle = scope?.ImportScope ?? default; !handle.IsNil; handle = myReader.GetImportScope(handle).Parent)
        imports.AddRange(myReader.GetImportScope(handle).GetImports().Where(import => import.Kind == ImportDefinitionKind.ImportNamespace)
          .Select(import => new PortablePdbNamespace("U" + System.Text.Encoding.UTF8.GetString(myReader.GetBlobBytes(import.TargetNamespace)))));
      return HResult.Fill(imports, bufferLength, out count, namespaces);
    }

    public int GetConstantCount(out int count)
    {
      count = Constants().Count;
      return HResult.S_OK;
    }

    public int GetConstants(int bufferLength, out int count, ISymUnmanagedConstant[] constants) => HResult.Fill(Constants(), bufferLength, out count, constants);
  }

  internal class PortablePdbNamespace : ISymUnmanagedNamespace
  {
    private readonly string myName;

    public PortablePdbNamespace(string name)
    {
      myName = name;
    }

    public int GetName(int bufferLength, out int count, char[] name) => HResult.FillString(myName, bufferLength, out count, name);
    public int GetNamespaces(int bufferLength, out int count, ISymUnmanagedNamespace[] namespaces) { count = 0; return HResult.E_NOTIMPL; }
    public int GetVariables(int bufferLength, out int count, ISymUnmanagedVariable[] variables) { count = 0; return HResult.E_NOTIMPL; }
  }

  internal class PortablePdbVariable : ISymUnmanagedVariable
  {
    private readonly string myName;
    private readonly LocalVariable myVariable;

    public PortablePdbVariable(MetadataReader reader, LocalVariable variable)
    {
      myVariable = variable;
      myName = reader.GetString(variable.Name);
    }

    public int GetName(int bufferLength, out int count, char[] name) => HResult.FillString(myName, bufferLength, out count, name);

    public int GetAttributes(out int attributes)
    {
      attributes = (int) myVariable.Attributes;
      return HResult.S_OK;
    }

    public int GetAddressField1(out int value)
    {
      value = myVariable.Index;
      return HResult.S_OK;
    }

    public int GetSignature(int bufferLength, out int count, byte[] signature) => HResult.Fill(new byte[0], bufferLength, out count, signature);
    public int GetAddressKind(out int kind) { kind = (int) System.Diagnostics.SymbolStore.SymAddressKind.ILOffset; return HResult.S_OK; }
    public int GetAddressField2(out int value) { value = 0; return HResult.S_OK; }
    public int GetAddressField3(out int value) { value = 0; return HResult.S_OK; }
    public int GetStartOffset(out int offset) { offset = 0; return HResult.E_NOTIMPL; }
    public int GetEndOffset(out int offset) { offset = 0; return HResult.E_NOTIMPL; }
  }

  internal class PortablePdbConstant : ISymUnmanagedConstant
  {
    private readonly string myName;
    private readonly object myValue;
    private readonly byte[] mySignature;

    /// <summary>
    /// A constant's signature blob holds its type code and then its value.
    /// </summary>
    public PortablePdbConstant(MetadataReader reader, LocalConstant constant)
    {
      myName = reader.GetString(constant.Name);
      mySignature = reader.GetBlobBytes(constant.Signature);
      var blob = reader.GetBlobReader(constant.Signature);
      var typeCode = blob.ReadSignatureTypeCode();
      myValue = typeCode switch
      {
        SignatureTypeCode.Boolean => blob.ReadBoolean(),
        SignatureTypeCode.Char => blob.ReadChar(),
        SignatureTypeCode.SByte => blob.ReadSByte(),
        SignatureTypeCode.Byte => blob.ReadByte(),
        SignatureTypeCode.Int16 => blob.ReadInt16(),
        SignatureTypeCode.UInt16 => blob.ReadUInt16(),
        SignatureTypeCode.Int32 => blob.ReadInt32(),
        SignatureTypeCode.UInt32 => blob.ReadUInt32(),
        SignatureTypeCode.Int64 => blob.ReadInt64(),
        SignatureTypeCode.UInt64 => blob.ReadUInt64(),
        SignatureTypeCode.Single => blob.ReadSingle(),
        SignatureTypeCode.Double => blob.ReadDouble(),
        SignatureTypeCode.String => blob.RemainingBytes == 1 && blob.ReadByte() == 0xFF ? null : System.Text.Encoding.Unicode.GetString(reader.GetBlobBytes(constant.Signature), 1, blob.RemainingBytes),
        _ => null
      };
    }

    public int GetName(int bufferLength, out int count, char[] name) => HResult.FillString(myName, bufferLength, out count, name);

    public int GetValue(out object value)
    {
      value = myValue;
      return HResult.S_OK;
    }

    public int GetSignature(int bufferLength, out int count, byte[] signature) => HResult.Fill(mySignature, bufferLength, out count, signature);
  }
}
