/*
 * Wraps an unmanaged DiaSymReader method so the debugger can query its documents, sequence points,
 * scopes, imports, async stepping data and state-machine hoisted local scopes, each fetched on
 * first use and then cached. Hoisted scopes come from Windows PDB custom debug info or from
 * Portable PDB metadata, chosen by the reader's debug info type. For Portable PDB, Edit and
 * Continue deltas are first mapped to a delta-relative method handle. MethodCoords derives a
 * source span from the non-hidden sequence points, and the reader uses that span to shift
 * CurrentLineOffset after edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.Utils;
using Microsoft.CodeAnalysis.Debugging;
using Microsoft.DiaSymReader;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Debug.Pdb.PdbDefinition;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols
{
  /// <summary>
  /// The reader creates one wrapper per lookup, passing in the line offset it has recorded for the
  /// token; the lazily filled fields below cache per wrapper.
  /// </summary>
  public class SymManagedMethod : IManagedSymbolMethod
  {
    private readonly ISymUnmanagedMethod myMethod;
    private IReadOnlyList<IManagedSymbolDocument> myDocuments;
    public SymManagedReader Reader { get; }
    private IManagedSequencePoint[] mySequencePoints;
    private IManagedLocalScope myRootScope;
    private AsyncMethodSteppingInformationData myStepInfo;
    /// <summary>
    /// A separate flag is needed because null is a valid cached result, for a method that is not
    /// async or has no step info.
    /// </summary>
    private bool myHasFetchedStepInfo;
    private StateMachineHoistedLocalScopesData myHoistedLocalScopes;
    /// <summary>
    /// Same pattern as the step-info flag: null can be a stored answer, so a null field alone
    /// cannot mean "not fetched".
    /// </summary>
    private bool myHasFetchedHoistedLocalScopes;
    private readonly Lazy<uint?> myLazyKickoffMethod;
    private MethodCoords myCoords = MethodCoords.Empty;

    public MethodCoords Coords
    {
      get
      {
        // Empty (all -1) doubles as "not computed", so a method with no non-hidden sequence points
        // recomputes on every access, because Create returns Empty again.
        if (!myCoords.IsEmpty)
        {
          return myCoords;
        }

        return myCoords = MethodCoords.Create(this);
      }
    }

    public uint Token { get; }

    public uint? KickoffMethod => myLazyKickoffMethod.Value;
    
    public int CurrentLineOffset { get; internal set; }

    public SymManagedMethod(ISymUnmanagedMethod method, SymManagedReader reader, int lineOffset)
    {
      myMethod = method;
      Reader = reader;
      // The token is read once here and reused as the cache key for documents and line offsets.
      Token = (uint) myMethod.GetToken();
      // The Lazy is thread-safe, so the kickoff lookup runs once even when several threads read
      // KickoffMethod at the same time.
      myLazyKickoffMethod = new Lazy<uint?>(GetKickoffMethod, true);
      CurrentLineOffset = lineOffset;
    }

    /// <summary>
    /// This cache is per wrapper; the reader also caches documents per token, so a new wrapper for
    /// the same method reuses the reader's list.
    /// </summary>
    public IReadOnlyList<IManagedSymbolDocument> Documents => myDocuments ?? GetOrFetchDocuments();

    /// <summary>
    /// The points are converted to an array once; each wrapper gets the reader and this method so
    /// it can resolve documents and line offsets.
    /// </summary>
    public IReadOnlyList<IManagedSequencePoint> SequencePoints =>
      mySequencePoints ?? (mySequencePoints = myMethod.GetSequencePoints().Select<SymUnmanagedSequencePoint, IManagedSequencePoint>(x => CreateSequencePointWrapper(x)).ToArray());

    /// <summary>
    /// The root scope is cached, but GetImports asks the unmanaged method for its root scope again
    /// on each call.
    /// </summary>
    public IManagedLocalScope RootScope => myRootScope ?? (myRootScope = new SymManagedScope(myMethod.GetRootScope(), this));

    /// <summary>
    /// The namespaces the root scope uses; a Windows PDB marks a using with a leading 'U'.
    /// </summary>
    public IReadOnlyList<IManagedImport> GetImports() => myMethod.GetRootScope().GetNamespaces()
      .Select(ns => ns.GetName()).Select(name => new NamespaceImport(name.StartsWith("U") ? name.Substring(1) : name)).ToList();

    /// <summary>
    /// Only the namespace is known here, so the type token is default and the type string and alias
    /// are null.
    /// </summary>
    private class NamespaceImport : IManagedImport
    {
      public NamespaceImport(string targetNamespace)
      {
        TargetNamespace = targetNamespace;
      }

      public MetadataToken TargetTypeToken => default;
      public string TargetTypeString => null;
      public string TargetNamespace { get; }
      public string Alias => null;
    }

    public StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes
    {
      get
      {
        if (myHasFetchedHoistedLocalScopes)
        {
          return myHoistedLocalScopes;
        }

        // The flag is set before the fetch, so the fetch runs at most once and later calls return
        // whatever was stored, null included.
        myHasFetchedHoistedLocalScopes = true;
        return myHoistedLocalScopes = Reader.Logger.Catch(GetHoistedLocalScopes);
      }
    }

    public AsyncMethodSteppingInformationData AsyncMethodSteppingInformation
    {
      get
      {
        if (myHasFetchedStepInfo)
        {
          return myStepInfo;
        }

        // Setting the flag first means a non-async method returns null on later calls without
        // another AsAsyncMethod query.
        myHasFetchedStepInfo = true;
        var asyncMethod = myMethod.AsAsyncMethod();
        if (asyncMethod == null)
        {
          return null;
        }

        int asyncSetCount = GetAsyncStepInfoCount(asyncMethod);
        return myStepInfo = asyncSetCount != 0 ? GetAsyncStepInfo(asyncMethod, asyncSetCount) : null;
      }
    }

    private static int GetAsyncStepInfoCount(ISymUnmanagedAsyncMethod asyncMethod)
    {
      // A failing HRESULT becomes an exception here, so the property throws instead of caching a
      // count.
      var result = asyncMethod.GetAsyncStepInfoCount(out var count);
      InteropUtilities.ThrowExceptionForHR(result);
      return count;
    }

    private static AsyncMethodSteppingInformationData GetAsyncStepInfo(ISymUnmanagedAsyncMethod asyncMethod, int count)
    {
      var yields = new int[count];
      var resumes = new int[count];
      var moveNexts = new int[count];

      // The three arrays are parallel and are sized from the earlier count call; index i of each
      // describes the same await point.
      var result = asyncMethod.GetAsyncStepInfo(count, out count, yields, resumes, moveNexts);
      InteropUtilities.ThrowExceptionForHR(result);

      var catchHandlerOffset = asyncMethod.GetCatchHandlerILOffset();
      // The MoveNext entries are method tokens, so they are wrapped as MetadataToken for callers.
      var tokens = moveNexts.Select(x => new MetadataToken((uint) x));
      return new AsyncMethodSteppingInformationData(catchHandlerOffset, yields, resumes, tokens.ToArray());
    }

    private StateMachineHoistedLocalScopesData GetHoistedLocalScopes()
    {
      // Hoisted scopes need the version 5 interface; without it the error is logged and null is
      // cached.
      var unmanagedReader = Reader.TryGetUnmanagedReader<ISymUnmanagedReader5>();
      if (unmanagedReader == null)
      {
        Reader.Logger.Error("Could not get sym unmanaged reader");
        return null;
      }

      // A CodeView debug directory means a Windows PDB; every other type is read as Portable PDB
      // metadata.
      return Reader.Type == JetBrains.Metadata.Utils.PE.Directories.DebugInfoType.CodeView
        ? GetHoistedLocalScopesForWindowsPdb(unmanagedReader, Token)
        : GetHoistedLocalScopesForPortablePdb(unmanagedReader, Token);
    }
    
    private static unsafe StateMachineHoistedLocalScopesData GetHoistedLocalScopesForPortablePdb(ISymUnmanagedReader5 unmanagedReader, uint token)
    {
      const int S_OK = 0;

      // Only S_OK goes on to parse the metadata; any other result that does not throw gives null.
      int hr = unmanagedReader.GetPortableDebugMetadata(out var metadata, out var size);
      InteropUtilities.ThrowExceptionForHR(hr);
      if (hr != S_OK)
      {
        return null;
      }

      // The reader reads the native block in place through the pointer and size, which is why the
      // method is unsafe.
      var metadataReader = new MetadataReader(metadata, size);
      try
      {
        var methodHandle = GetDeltaRelativeMethodDefinitionHandle(metadataReader, (int) token);
        var hoistedLocalScopes = ReadMethodCustomDebugInformation(metadataReader, methodHandle);
        return new StateMachineHoistedLocalScopesData(hoistedLocalScopes);
      }
      catch (BadImageFormatException)
      {
        return null;
      }
    }

    private static StateMachineHoistedLocalScope[] ReadMethodCustomDebugInformation(MetadataReader reader, MethodDefinitionHandle methodHandle)
    {
      // A method without this entry gives an empty array, so the caller still builds a data object
      // rather than returning null.
      if (!TryGetCustomDebugInformation(reader, methodHandle, PortableCustomDebugInfoKinds.StateMachineHoistedLocalScopes, out var customDebugInfo))
      {
        return EmptyArray<StateMachineHoistedLocalScope>.Instance;
      }

      var blobReader = reader.GetBlobReader(customDebugInfo.Value);
      return DecodeHoistedLocalScopes(blobReader);
    }

    /// <summary>
    /// The blob is a run of (start, length) pairs of 4-byte ints. The do-while reads one pair before
    /// checking, so an empty blob throws on the first read.
    /// </summary>
    private static StateMachineHoistedLocalScope[] DecodeHoistedLocalScopes(BlobReader reader)
    {
      // Example: a 16-byte blob holds two pairs and yields two scopes, such as (0, 10) and (12,
      // 4).
      var list = new List<StateMachineHoistedLocalScope>();
      do
      {
        var startOffset = reader.ReadInt32();
        var length = reader.ReadInt32();
        list.Add(new StateMachineHoistedLocalScope(startOffset, length));
      } while (reader.RemainingBytes > 0);

      return list.ToArray();
    }

    /// <summary>
    /// Every custom debug info row of the handle is scanned; the single row of the requested kind
    /// is returned, and a second row of that kind is rejected.
    /// </summary>
    private static bool TryGetCustomDebugInformation(MetadataReader reader, EntityHandle handle, Guid kind, out System.Reflection.Metadata.CustomDebugInformation customDebugInfo)
    {
      bool result = false;
      customDebugInfo = default;
      foreach (var cdiHandle in reader.GetCustomDebugInformation(handle))
      {
        var debugInfo = reader.GetCustomDebugInformation(cdiHandle);
        var currentKind = reader.GetGuid(debugInfo.Kind);
        if (currentKind != kind)
        {
          continue;
        }

        if (result)
        {
          // more than one item of the given kind
          throw new BadImageFormatException();
        }

        customDebugInfo = debugInfo;
        result = true;
      }

      return result;
    }

    private static MethodDefinitionHandle GetDeltaRelativeMethodDefinitionHandle(MetadataReader reader, int methodToken)
    {
      // The token's row id becomes a MethodDefinition handle directly; this is only right for
      // metadata that has no EnC map.
      var methodHandle = (MethodDefinitionHandle) MetadataTokens.EntityHandle(methodToken);
      // Only delta metadata has EncMap rows.
      if (reader.GetTableRowCount(TableIndex.EncMap) == 0)
      {
        // The delta map is empty so the method must be regular one and not previously changed by an edit session.
        return methodHandle;
      }

      var methodDebugInfoHandle = methodHandle.ToDebugInformationHandle();

      // The map doesn't contain be sorted by the original handle.
      // So we need to count MethodDebugInformation records all the time to get the right relative RID
      int lastRelativeMethodDebugInfoHandleRid = 1;
      foreach (var handle in reader.GetEditAndContinueMapEntries())
      {
        // We only need to care about MethodDebugInformation records.
        if (handle.Kind != HandleKind.MethodDebugInformation)
        {
          continue;
        }

        if (handle == methodDebugInfoHandle)
        {
          // The row id of DelegateMethodDefinition index equals to the index of MethodDebugInformation record
          return MetadataTokens.MethodDefinitionHandle(lastRelativeMethodDebugInfoHandleRid);
        }
        lastRelativeMethodDebugInfoHandleRid++;
      }

      // A token missing from the map throws, and the portable path turns that into null.
      throw new BadImageFormatException();
    }

    private static StateMachineHoistedLocalScopesData GetHoistedLocalScopesForWindowsPdb(ISymUnmanagedReader3 unmanagedReader, uint token)
    {
      // Get the custom debug info for StateMachineHoistedLocalScopes from the symbol reader.
      var customDebugInfo = unmanagedReader.GetCustomDebugInfo((int) token, methodVersion: 1);
      // A method with no custom debug info blob gets null data, not an empty scope list.
      if (customDebugInfo.IsNullOrEmpty())
      {
        return null;
      }

      using (var ms = new MemoryStream(customDebugInfo))
      {
        // Create an instance of IBinaryReader from the byte array
        var reader = new StreamBinaryReader(ms);

        // Read the custom debug info and extract the hoisted local scopes.
        var customDebugData = new WindowsPdbCustomDebugDataReader().ReadForMethod(reader);
        // ReadForMethod may return null, and then the result is null.
        return customDebugData?.StateMachineHoistedLocalScopes;
      }
    }

    private uint? GetKickoffMethod()
    {
      // A non-async method gives null, and the Lazy caches that.
      return (uint?) myMethod.AsAsyncMethod()?.GetKickoffMethod();
    }
    
    /// <summary>
    /// Offsets add up across successive edit sessions, unlike the setter, which replaces the value.
    /// </summary>
    public void IncreaseOffset(int offset)
    {
      CurrentLineOffset += offset;
    }

    public override string ToString()
    {
      // Formatting reads Coords, which may enumerate sequence points the first time.
      return $"{ManagedSymbolsUtil.GetPresentation(this)}, Coords: {Coords}";
    }

    private IReadOnlyList<IManagedSymbolDocument> GetOrFetchDocuments()
    {
      return myDocuments = Reader.GetDocumentsForMethod(Token);
    }
    
    private SymManagedSequencePoint CreateSequencePointWrapper(SymUnmanagedSequencePoint sequencePoint)
    {
      return new SymManagedSequencePoint(sequencePoint, Reader, this);
    }
  }

  /// <summary>Contains start, end row and column of method. Calculated from sequence point locations.</summary>
  public struct MethodCoords : IEquatable<MethodCoords>
  {
    /// <summary>
    /// All -1 serves as the "no span" marker; IsEmpty compares against it field by field.
    /// </summary>
    public static readonly MethodCoords Empty = new MethodCoords(-1, -1, -1, -1);
    public int StartLine { get; }
    public int EndLine { get; }
    public int StartColumn { get; }
    public int EndColumn { get; }
    public bool IsEmpty => Equals(Empty);

    private MethodCoords(int startLine, int endLine, int startColumn, int endColumn)
    {
      StartLine = startLine;
      EndLine = endLine;
      StartColumn = startColumn;
      EndColumn = endColumn;
    }

    public bool Contains(MethodCoords other)
    {
      if (StartLine > other.StartLine || EndLine < other.EndLine)
      {
        return false;
      }

      if (StartLine == other.StartLine && StartColumn > other.StartColumn)
      {
        return false;
      }

      if (EndLine == other.EndLine && EndColumn < other.EndColumn)
      {
        return false;
      }

      return true;
    }
    
    public static MethodCoords Create([NotNull] IManagedSymbolMethod method)
    {
      // Start bounds begin at MaxValue and end bounds at -1, so the first point replaces all four.
      int startLine = int.MaxValue;
      int endLine = -1;
      int startColumn = int.MaxValue;
      int endColumn = -1;

      IManagedSequencePoint[] points = method.GetNonHiddenSequencePoints().ToArray();
      if (points.IsEmpty())
      {
        return Empty;
      }

      // Each bound is a separate min or max, so StartColumn is the smallest column over all
      // points, not the column on StartLine. Example: (5,9)-(5,20) and (6,2)-(8,3) give
      // (5,2)-(8,20).
      foreach (var point in points)
      {
        if (startLine > point.StartLine)
        {
          startLine = point.StartLine;
        }

        if (endLine < point.EndLine)
        {
          endLine = point.EndLine;
        }

        if (startColumn > point.StartColumn)
        {
          startColumn = point.StartColumn;
        }

        if (endColumn < point.EndColumn)
        {
          endColumn = point.EndColumn;
        }
      }

      return new MethodCoords(startLine, endLine, startColumn, endColumn);
    }
    
    public bool Equals(MethodCoords other)
    {
      return StartLine == other.StartLine && EndLine == other.EndLine && StartColumn == other.StartColumn && EndColumn == other.EndColumn;
    }

    public override bool Equals(object obj)
    {
      if (obj is MethodCoords other)
      {
        return Equals(other);
      }

      return false;
    }

    public override int GetHashCode()
    {
      // Unchecked lets the multiplications wrap instead of throwing in a checked build.
      unchecked
      {
        var hashCode = StartLine;
        hashCode = (hashCode * 397) ^ EndLine;
        hashCode = (hashCode * 397) ^ StartColumn;
        hashCode = (hashCode * 397) ^ EndColumn;
        return hashCode;
      }
    }

    public override string ToString()
    {
      return $"({StartLine}, {StartColumn}) - ({EndLine}, {EndColumn})";
    }
  }
}
