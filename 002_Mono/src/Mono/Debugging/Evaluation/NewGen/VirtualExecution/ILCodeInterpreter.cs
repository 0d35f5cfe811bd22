/*
 * Interprets the IL body of a generated method one instruction at a time, so that an expression
 * compiled to IL can be evaluated against a debuggee's state instead of being run there.
 * ExecuteMethod and ExecuteMethodInTypeContext each build a per-call interpreter, call Init and
 * then Execute. Init sizes the evaluation stack, counts the frame's locals and builds the generic
 * substitution. Execute runs the dispatch loop until Ret or the end of the body. Reads, writes,
 * calls, allocations and arithmetic are handed to IInterpreterContext and IClrArithmetic. The
 * evaluation stack holds IDebuggerStackValue wrappers that remember where each value came from, so
 * addresses, by-ref arguments and out parameters can be written back to their origin. The two
 * subclasses differ only in how arguments, locals and generic parameters are bound: to the stopped
 * frame, or to a single this value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Utils;
using MetadataUtil = Mono.Debugging.Utils.MetadataUtil;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
  /// <summary>
  /// Entry point that owns the context and arithmetic shared by every per-method interpreter it
  /// creates. Each call builds a fresh interpreter, so no evaluation state is kept between calls.
  /// </summary>
  public class ILCodeInterpreter<TValue> : IILCodeInterpreter<TValue>
    where TValue : class
  {
    /// <summary>
    /// Every read and write of debuggee values goes through this context; the nested interpreters
    /// copy this reference in their base constructor.
    /// </summary>
    private readonly IInterpreterContext<TValue> myInterpreterContext;
    private readonly MetadataLoader myMetadataLoader;
    /// <summary>
    /// Taken from the context once at construction and shared by all nested interpreters for unary,
    /// binary, conversion and comparison opcodes.
    /// </summary>
    private readonly IClrArithmetic myArithmetic;

    public ILCodeInterpreter(
      [NotNull] IInterpreterContext<TValue> interpreterContext,
      [NotNull] MetadataLoader metadataLoader)
    {
      // Both dependencies are marked NotNull but are stored without checks; a null context fails
      // one line later when ClrArithmetic is read.
      myInterpreterContext = interpreterContext;
      myMetadataLoader = metadataLoader;
      myArithmetic = interpreterContext.ClrArithmetic;
    }

    [CanBeNull]
    public TValue ExecuteMethod(
      [NotNull] IMetadataMethod metadataMethod,
      [NotNull] IMethodBody methodBody,
      [NotNull] IMetadataMethod contextMethod)
    {
      // Binds arguments and physical locals to the stopped frame described by contextMethod, while
      // the IL itself comes from metadataMethod and methodBody.
      var singleMethodInterpreter =
        new InterpreterInMethodContext(metadataMethod, methodBody, contextMethod, this);
      // Init must run before Execute: it allocates the stack, reads the frame's locals count and
      // builds the substitution that Execute relies on.
      singleMethodInterpreter.Init();
      var result = singleMethodInterpreter.Execute();
      // The result is saved under the generated method's declared return type, and a null result
      // from a void body is saved too; the type-context path below saves nothing.
      myInterpreterContext.SaveOrUpdateEvaluationResult(metadataMethod.ReturnValue.Type, result);
      return result;
    }

    [CanBeNull]
    public TValue ExecuteMethodInTypeContext(
      [NotNull] IMetadataMethod metadataMethod,
      [NotNull] IMethodBody methodBody,
      TValue thisValue)
    {
      // Evaluates the body with only thisValue available as argument 0; any access to locals or
      // other arguments throws an internal error.
      var singleMethodInterpreter = new InterpreterInTypeContext(metadataMethod, methodBody, this, thisValue);
      singleMethodInterpreter.Init();
      return singleMethodInterpreter.Execute();
    }

    /// <summary>
    /// Interpreter whose arguments and low-numbered locals are the real arguments and locals of the
    /// frame the debugger is stopped in.
    /// </summary>
    private class InterpreterInMethodContext : SingleMethodInterpreterBase
    {
      /// <summary>
      /// The frame's own method, consulted only to decide whether an argument slot is by-ref; it is
      /// never executed.
      /// </summary>
      [NotNull] private readonly IMetadataMethod myContextMethod;

      public InterpreterInMethodContext(
        [NotNull] IMetadataMethod metadataMethod,
        [NotNull] IMethodBody methodBody,
        [NotNull] IMetadataMethod contextMethod,
        [NotNull] ILCodeInterpreter<TValue> ilCodeInterpreter)
        : base(metadataMethod, methodBody, ilCodeInterpreter)
      {
        myContextMethod = contextMethod;
      }

      /// <summary>
      /// Maps type parameters by position: the generated method's declaring type takes the frame's
      /// type arguments and the generated method takes the frame's method arguments. For example, a
      /// frame with type arguments [int] and method arguments [string] yields the declaring type's
      /// first type parameter mapped to int and the method's first type parameter mapped to string.
      /// </summary>
      protected override Dictionary<IMetadataTypeParameter, IMetadataType> InitSubstitution(
        IMetadataType[] frameTypeArguments, IMetadataType[] frameMethodArguments,
        IMetadataMethod generatedMethod)
      {
        var substitution = new Dictionary<IMetadataTypeParameter, IMetadataType>();
        for (var argumentIndex = 0; argumentIndex < frameTypeArguments.Length; argumentIndex++)
        {
          // Indexing TypeParameters by the frame's count assumes the generated declaring type has
          // at least as many type parameters as the frame supplies; fewer would throw
          // IndexOutOfRangeException.
          var typeParameter = generatedMethod.DeclaringType.TypeParameters[argumentIndex];
          substitution[typeParameter] = frameTypeArguments[argumentIndex];
        }

        for (var argumentIndex = 0; argumentIndex < frameMethodArguments.Length; argumentIndex++)
        {
          var typeParameter = generatedMethod.TypeParameters[argumentIndex];
          substitution[typeParameter] = frameMethodArguments[argumentIndex];
        }

        return substitution;
      }

      /// <summary>
      /// The generated body repeats the frame's locals first, so only the slots past the frame's
      /// count need evaluator-side storage. With 3 frame locals and 5 generated ones this allocates
      /// 2; a generated count below the frame's would make the length negative and the allocation
      /// throw.
      /// </summary>
      protected override ExtraLocalValue[] CreateExtraLocals(int generatedLocalsCount,
        int originFrameLocalsCount)
      {
        return new ExtraLocalValue[generatedLocalsCount - originFrameLocalsCount];
      }

      /// <summary>
      /// Decides whether an argument slot holds a managed pointer rather than a value, which LdInd
      /// and PopValuesBeforeMethodCall treat differently.
      /// </summary>
      private static bool IsArgumentRefOrOut(IMetadataMethod metadataMethod, int argIndex)
      {
        // Static methods have no this slot, so argument index i is parameter i directly.
        if (metadataMethod.IsStatic)
        {
          if (argIndex >= metadataMethod.Parameters.Length)
            throw InterpreterErrors.InternalError(
              $"An attempt to access a non-existent argument {argIndex} of the method {metadataMethod}");

          return metadataMethod.Parameters[argIndex].Type is IMetadataReferenceType;
        }

        // For instance methods slot 0 is this, which is passed by reference exactly when the
        // declaring type is a value type.
        if (argIndex == 0)
        {
          return metadataMethod.DeclaringType.IsValueType();
        }

        // Instance slots run from 0 to Parameters.Length because of the extra this slot; with 2
        // parameters, index 2 is valid and maps to Parameters[1], while 3 throws.
        if (argIndex > metadataMethod.Parameters.Length)
          throw InterpreterErrors.InternalError(
            $"An attempt to access a non-existent argument {argIndex} of the method {metadataMethod}");

        return metadataMethod.Parameters[argIndex - 1].Type is IMetadataReferenceType;
      }

      /// <summary>
      /// A local is by-ref when its declared type in the generated body is a reference type
      /// wrapper, such as a ref local; the frame's index is checked first.
      /// </summary>
      private bool IsLocalVarByRef(int index)
      {
        CheckLocalVariableIndex(index);
        return myMethodBody.LocalVariables[index].Type is IMetadataReferenceType;
      }

      /// <summary>
      /// Only indexes below the frame's locals count are physical; higher indexes belong to extra
      /// locals and must never reach this check.
      /// </summary>
      private void CheckLocalVariableIndex(int index)
      {
        if (index >= OriginFrameLocalsCount)
          throw InterpreterErrors.InternalError(
            $"An attempt to access a non-existent local variable {index}");
      }

      /// <summary>
      /// Returns a live wrapper rather than a snapshot, so each read of Value asks the context
      /// again and writes through the wrapper reach the frame argument.
      /// </summary>
      protected override IDebuggerStackValue GetIndexedArg(int index)
      {
        return new ArgValue(index, IsArgumentRefOrOut(myContextMethod, index), myInterpreterContext);
      }

      /// <summary>
      /// Starg writes straight into the frame argument; no state-change assertion is made here,
      /// unlike stores into physical locals.
      /// </summary>
      protected override void SetIndexedArgument(int index, TValue value)
      {
        myInterpreterContext.SetArgument(index, value);
      }

      /// <summary>
      /// Like arguments, locals are wrapped live so later stores through the wrapper update the
      /// frame.
      /// </summary>
      protected override IDebuggerStackValue GetPhysicalLocalVar(int index)
      {
        return new LocalVarValue(index, IsLocalVarByRef(index), myInterpreterContext);
      }

      /// <summary>
      /// For a ref local receiving an address, the local is re-pointed at the origin of that
      /// address instead of having the address number written into it.
      /// </summary>
      protected override void SetPhysicalLocalVar(int index, IDebuggerStackValue value)
      {
        if (IsLocalVarByRef(index))
        {
          // UnwrapOriginValue strips every TargetAddressValue layer, so the context receives the
          // variable, field or element value the address was taken from.
          if (value is TargetAddressValue targetAddressValue)
          {
            myInterpreterContext.SetByRefLocalPointerToValue(index,
              UnwrapOriginValue(targetAddressValue).Value);
            return;
          }
        }

        // Plain store: for a TargetAddressValue that reaches here (a non-ref local), Value is the
        // computed debuggee address as a primitive.
        myInterpreterContext.SetLocal(index, value.Value);
      }
    }

    /// <summary>
    /// Interpreter for evaluating in the context of a type, where the only input is a this value;
    /// arguments past 0 and every physical local are rejected.
    /// </summary>
    private class InterpreterInTypeContext : SingleMethodInterpreterBase
    {
      /// <summary>
      /// The object the body runs against; argument 0 yields it wrapped in a SimpleValue, so it
      /// cannot be written back.
      /// </summary>
      private readonly TValue myThisValue;

      public InterpreterInTypeContext(
        [NotNull] IMetadataMethod metadataMethod,
        [NotNull] IMethodBody methodBody,
        [NotNull] ILCodeInterpreter<TValue> ilCodeInterpreter,
        TValue thisValue)
        : base(metadataMethod, methodBody, ilCodeInterpreter)
      {
        myThisValue = thisValue;
      }

      /// <summary>
      /// Builds the substitution from the runtime type of the this value rather than from a frame;
      /// the frame arguments passed in are ignored.
      /// </summary>
      protected override Dictionary<IMetadataTypeParameter, IMetadataType> InitSubstitution(
        IMetadataType[] frameTypeArguments, IMetadataType[] frameMethodArguments,
        IMetadataMethod generatedMethod)
      {
        var substitution = new Dictionary<IMetadataTypeParameter, IMetadataType>();
        var valueMetadataType = myInterpreterContext.GetValueMetadataType(myThisValue);
        var genericArguments = valueMetadataType.GetGenericArgumentsForType();
        // A non-generic runtime type gives null, and the empty map leaves all type parameters
        // unsubstituted.
        if (genericArguments == null)
          return substitution;

        var typeParameters = generatedMethod.DeclaringType.TypeParameters;
        // Positional match: the i-th generic argument of the this value's type maps to the i-th
        // type parameter of the generated method's declaring type.
        for (var argumentIndex = 0; argumentIndex < genericArguments.Length; argumentIndex++)
        {
          var typeParameter = typeParameters[argumentIndex];
          substitution[typeParameter] = genericArguments[argumentIndex];
        }

        return substitution;
      }

      /// <summary>
      /// With no physical frame, every local of the generated body gets evaluator-side storage.
      /// </summary>
      protected override ExtraLocalValue[] CreateExtraLocals(int generatedLocalsCount,
        int originFrameLocalsCount)
      {
        return new ExtraLocalValue[generatedLocalsCount];
      }

      /// <summary>
      /// Only slot 0 (this) exists in this mode; every other index is an internal error.
      /// </summary>
      protected override IDebuggerStackValue GetIndexedArg(int index)
      {
        if (index == 0)
          return new SimpleValue(myThisValue);

        throw InterpreterErrors.InternalError("Only 'this' argument is available in type context evaluation");
      }

      /// <summary>
      /// Arguments and physical locals are read-only or absent in this mode, so the remaining
      /// accessors always throw.
      /// </summary>
      protected override void SetIndexedArgument(int index, TValue value)
      {
        throw InterpreterErrors.InternalError("Arguments cannot be written inside type context evaluation");
      }

      protected override IDebuggerStackValue GetPhysicalLocalVar(int index)
      {
        throw InterpreterErrors.InternalError("Local variables cannot be read inside type context evaluation");
      }

      protected override void SetPhysicalLocalVar(int index, IDebuggerStackValue value)
      {
        throw InterpreterErrors.InternalError(
          "Local variables cannot be written inside type context evaluation");
      }
    }

    /// <summary>
    /// Holds the evaluation stack, instruction pointer, locals split and generic substitution for
    /// one execution of one body, and implements every opcode on top of four abstract accessors for
    /// arguments and physical locals.
    /// </summary>
    private abstract class SingleMethodInterpreterBase
    {
      private readonly IMetadataMethod myMetadataMethod;
      protected readonly IMethodBody myMethodBody;
      protected readonly IInterpreterContext<TValue> myInterpreterContext;
      /// <summary>
      /// Sized to the body's MaxStack in Init; pushes are not bounds-checked, so the IL must
      /// respect that bound.
      /// </summary>
      private IDebuggerStackValue[] myDebuggerStack;
      /// <summary>
      /// Index of the next free stack slot; 0 means empty, and the top value sits at sp - 1.
      /// </summary>
      private int sp;
      /// <summary>
      /// Index into instructions, not a byte offset; branch targets are translated to indexes by
      /// GetBranchTargetInstructionIndex.
      /// </summary>
      private int ip;
      private Instruction[] instructions;
      /// <summary>
      /// Locals with an index below this count live in the real frame, and those from it up to the
      /// generated count are extra locals.
      /// </summary>
      private int originFrameLocalsCount;
      private int generatedLocalsCount;
      /// <summary>
      /// Indexed by generated slot minus the frame's locals count; entries start null and are
      /// created on first load or store.
      /// </summary>
      private ExtraLocalValue[] extraLocals;
      /// <summary>
      /// Set by a constrained. prefix and consumed by the next call; CallMethod clears it on every
      /// path that reaches the call or the simplified call.
      /// </summary>
      private IMetadataType constrainedTo;
      private readonly IClrArithmetic myClrArithmetic;

      /// <summary>
      /// Frame-derived map applied to every type operand, field, method and return type before it
      /// is handed to the context.
      /// </summary>
      private Dictionary<IMetadataTypeParameter, IMetadataType> mySubstitution;

      protected
        abstract Dictionary<IMetadataTypeParameter, IMetadataType> InitSubstitution(
          IMetadataType[] frameTypeArguments, IMetadataType[] frameMethodArguments,
          IMetadataMethod generatedMethod);

      protected abstract ExtraLocalValue[] CreateExtraLocals(int generatedLocalsCount, int originFrameLocalsCount);

      /// <summary>
      /// Exposed so subclasses can bound-check physical local indexes against the same count
      /// LoadLocal and StoreLocal use.
      /// </summary>
      protected int OriginFrameLocalsCount => originFrameLocalsCount;

      protected abstract IDebuggerStackValue GetIndexedArg(int index);
      protected abstract void SetIndexedArgument(int index, TValue value);

      protected abstract IDebuggerStackValue GetPhysicalLocalVar(int index);
      protected abstract void SetPhysicalLocalVar(int index, IDebuggerStackValue value);

      public SingleMethodInterpreterBase(
        [NotNull] IMetadataMethod metadataMethod,
        [NotNull] IMethodBody methodBody,
        [NotNull] ILCodeInterpreter<TValue> ilCodeInterpreter)
      {
        myMetadataMethod = metadataMethod;
        myMethodBody = methodBody;
        // Borrows the outer interpreter's context and arithmetic, so all nested interpreters of
        // one ILCodeInterpreter share them.
        myInterpreterContext = ilCodeInterpreter.myInterpreterContext;
        myClrArithmetic = ilCodeInterpreter.myArithmetic;
      }


      /// <summary>
      /// Resets the stack and instruction pointer; must be called before Execute, and calling it
      /// again restarts the body from scratch.
      /// </summary>
      public void Init()
      {
        myDebuggerStack = new IDebuggerStackValue[myMethodBody.MaxStack];
        sp = 0;
        ip = 0;
        // Read before the extra locals are allocated, since their count is derived from it.
        originFrameLocalsCount = myInterpreterContext.GetLocalsCount();
        generatedLocalsCount = myMethodBody.LocalVariables.Length;
        instructions = myMethodBody.Instructions;
        extraLocals = CreateExtraLocals(generatedLocalsCount, originFrameLocalsCount);

        var frameTypeArguments = myInterpreterContext.GetFrameGenericTypeArguments();
        var frameMethodArguments = myInterpreterContext.GetFrameGenericMethodArguments();

        // Built last because both subclasses may consult the context or the generated method's
        // metadata while building it.
        mySubstitution = InitSubstitution(frameTypeArguments, frameMethodArguments, myMetadataMethod);
      }

      /// <summary>
      /// Returns the normalized value of the first Ret that finds a value on the stack, or null for
      /// an empty-stack Ret or when execution runs past the last instruction.
      /// </summary>
      [CanBeNull]
      public TValue Execute()
      {
        while (ip < instructions.Length)
        {
          // The pointer advances before dispatch, so branch cases simply overwrite ip and
          // everything else falls through to the next instruction; intrinsic hooks rely on ip
          // already pointing past the current call.
          var currentInstruction = instructions[ip++];
          switch (currentInstruction.Code.Value)
          {
            case OpcodeValue.Ldarg_0:
            case OpcodeValue.Ldarg_1:
            case OpcodeValue.Ldarg_2:
            case OpcodeValue.Ldarg_3:
            case OpcodeValue.Ldarg_S:
            case OpcodeValue.Ldarg:
              {
                // The short and fixed forms all carry their index through GetVariableIndexOperand,
                // so one path handles every variant.
                var argIndex = currentInstruction.GetVariableIndexOperand();
                var argValue = GetIndexedArg(argIndex);
                PushValue(argValue);
                break;
              }
            case OpcodeValue.Ldloc_0:
            case OpcodeValue.Ldloc_1:
            case OpcodeValue.Ldloc_2:
            case OpcodeValue.Ldloc_3:
            case OpcodeValue.Ldloc_S:
            case OpcodeValue.Ldloc:
              {
                var index = currentInstruction.GetVariableIndexOperand();
                // LoadLocal decides between a physical frame slot and an extra local based on the
                // index.
                var variableValue = LoadLocal(index);
                PushValue(variableValue);
                break;
              }
            case OpcodeValue.Stloc:
            case OpcodeValue.Stloc_S:
            case OpcodeValue.Stloc_2:
            case OpcodeValue.Stloc_0:
            case OpcodeValue.Stloc_3:
            case OpcodeValue.Stloc_1:
              {
                // Stack-to-local store; stores into physical slots assert that state changes are
                // allowed, while extra locals are private to the evaluator.
                var variableIndex = currentInstruction.GetVariableIndexOperand();
                var value = PopStackValue();
                StoreLocal(value, variableIndex);
                break;
              }
            case OpcodeValue.Ldarga_S:
            case OpcodeValue.Ldarga:
              {
                // Wraps the argument wrapper in an address, so later stores through it reach the
                // argument and LdInd gives back the wrapper itself.
                var index = currentInstruction.GetVariableIndexOperand();
                var argValue = GetIndexedArg(index);
                PushValueAddress(argValue);
                break;
              }
            case OpcodeValue.Starg_S:
            case OpcodeValue.Starg:
              {
                var index = currentInstruction.GetVariableIndexOperand();
                // Only the value is stored, so an address popped here is stored as its numeric
                // debuggee address.
                var value = PopValue();
                SetIndexedArgument(index, value);
                break;
              }
            case OpcodeValue.Ldloca:
            case OpcodeValue.Ldloca_S:
              {
                var index = currentInstruction.GetVariableIndexOperand();
                // Taking the address of a local wraps the same object LoadLocal returns; for an
                // extra local this is the slot object itself, which Initobj and by-ref calls
                // recognize.
                var value = LoadLocal(index);
                PushValueAddress(value);
                break;
              }
            case OpcodeValue.Ldnull:
              {
                // Untyped null; casts and Initobj create typed nulls separately.
                PushValue(myInterpreterContext.CreateNullReference());
                break;
              }
            case OpcodeValue.Ldc_I4_S:
            case OpcodeValue.Ldc_I4_2:
            case OpcodeValue.Ldc_I4_3:
            case OpcodeValue.Ldc_I4_M1:
            case OpcodeValue.Ldc_I4:
            case OpcodeValue.Ldc_I4_4:
            case OpcodeValue.Ldc_I4_1:
            case OpcodeValue.Ldc_I4_0:
            case OpcodeValue.Ldc_I4_8:
            case OpcodeValue.Ldc_I4_5:
            case OpcodeValue.Ldc_I4_7:
            case OpcodeValue.Ldc_I4_6:
              {
                // GetInt32Operand covers the short, long and implicit-constant forms such as
                // Ldc_I4_M1.
                var value = currentInstruction.GetInt32Operand();
                PushValue(myInterpreterContext.CreatePrimitiveValue(value));
                break;
              }
            case OpcodeValue.Ldc_I8:
              {
                var value = currentInstruction.GetInt64Operand();
                PushValue(myInterpreterContext.CreatePrimitiveValue(value));
                break;
              }
            case OpcodeValue.Ldc_R4:
              {
                var value = currentInstruction.GetSingleOperand();
                PushValue(myInterpreterContext.CreatePrimitiveValue(value));
                break;
              }
            case OpcodeValue.Ldc_R8:
              {
                var value = currentInstruction.GetDoubleOperand();
                PushValue(myInterpreterContext.CreatePrimitiveValue(value));
                break;
              }
            // Pushes the same wrapper object again, so both stack entries share one origin.
            case OpcodeValue.Dup:
              {
                DupValue();
                break;
              }
            case OpcodeValue.Pop:
              {
                PopValue();
                break;
              }
            case OpcodeValue.Jmp:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Callvirt:
              {
                var methodInstantiation = currentInstruction.GetMethodInstantiationOperand();
                CallVirtualMethod(methodInstantiation);
                break;
              }
            case OpcodeValue.Call:
              {
                var methodInstantiation = currentInstruction.GetMethodInstantiationOperand();
                var methodSpecification = methodInstantiation.MethodSpecification;
                // A pending ldtoken operand on top means the call consumes a metadata token:
                // either RuntimeHelpers.InitializeArray or one of the Get*FromHandle methods.
                if (TopStackValue() is LdtokenOperandValue)
                {
                  if (!TryArrayInitializeCall(methodInstantiation))
                  {
                    // InitializeArray pops its own operands, so the token is popped here only for
                    // the handle-conversion path.
                    var ldtokenOperandValue = (LdtokenOperandValue) PopStackValue();
                    CallLdToken(methodInstantiation, ldtokenOperandValue);
                  }
                }
                else if (methodSpecification.Method.IsConstructor())
                {
                  // A direct call to a constructor initializes a value in place: the object is
                  // built from the popped arguments, then the target address is popped and the
                  // result copied into its origin.
                  var newObject = NewObject(methodSpecification);

                  var thisValue = PopStackValue();
                  var copyTo = UnwrapOriginValue(thisValue).Value;
                  myInterpreterContext.CopyTo(newObject, copyTo);
                }
                else
                {
                  CallMethod(methodInstantiation);
                }

                break;
              }
            case OpcodeValue.Calli:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Ret:
              {
                // A void body leaves the stack empty, so a null here means no return value rather
                // than a null reference.
                var value = TryPopValue();
                if (value == null)
                  return null;

                var returnType = myMetadataMethod.Signature.ReturnType;
                // The popped value may be widened on the stack, for example an int for a bool, so
                // it is brought back to the generated method's declared return type with the frame
                // substitution.
                return myInterpreterContext.NormalizeReturnValue(returnType, mySubstitution, value);
              }
            case OpcodeValue.Br:
            case OpcodeValue.Br_S:
              // Unconditional jump; the target index replaces ip directly.
              ip = currentInstruction.GetBranchTargetInstructionIndex(instructions);
              break;
            case OpcodeValue.Brfalse_S:
            case OpcodeValue.Brfalse:
              {
                // Brfalse branches on zero or null, covering both numeric and reference conditions
                // through one context check.
                Branch1(currentInstruction, value => myInterpreterContext.IsZeroOrNull(value));
                break;
              }
            case OpcodeValue.Brtrue:
            case OpcodeValue.Brtrue_S:
              Branch1(currentInstruction, value => !myInterpreterContext.IsZeroOrNull(value));
              break;
            case OpcodeValue.Beq_S:
            case OpcodeValue.Beq:
            case OpcodeValue.Bne_Un_S:
            case OpcodeValue.Bne_Un:
              // Equality branches pass true, while the ordered branches below pass false; both
              // paths share Pop2PrimitivesForOp, where two references compare by address.
              Branch2(currentInstruction, true);
              break;
            case OpcodeValue.Ble_S:
            case OpcodeValue.Blt_Un_S:
            case OpcodeValue.Blt_Un:
            case OpcodeValue.Bgt_S:
            case OpcodeValue.Bgt:
            case OpcodeValue.Bge_S:
            case OpcodeValue.Ble_Un_S:
            case OpcodeValue.Ble_Un:
            case OpcodeValue.Bgt_Un_S:
            case OpcodeValue.Bge:
            case OpcodeValue.Bgt_Un:
            case OpcodeValue.Blt:
            case OpcodeValue.Bge_Un_S:
            case OpcodeValue.Bge_Un:
            case OpcodeValue.Blt_S:
            case OpcodeValue.Ble:
              Branch2(currentInstruction, false);
              break;
            case OpcodeValue.Ceq:
              // Ceq pushes 1 or 0 as an int primitive built from the comparison result.
              Compare2AndPushResult(currentInstruction.Code, true);
              break;
            case OpcodeValue.Cgt_Un:
            case OpcodeValue.Clt:
            case OpcodeValue.Clt_Un:
            case OpcodeValue.Cgt:
              Compare2AndPushResult(currentInstruction.Code, false);
              break;
            case OpcodeValue.Switch:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Ldind_U2:
            case OpcodeValue.Ldind_U1:
            case OpcodeValue.Ldind_I1:
            case OpcodeValue.Ldind_I2:
            case OpcodeValue.Ldind_R8:
            case OpcodeValue.Ldind_R4:
            case OpcodeValue.Ldind_I4:
            case OpcodeValue.Ldind_U4:
            case OpcodeValue.Ldind_I:
            case OpcodeValue.Ldind_I8:
              {
                // The opcode selects the element type to read, and native int is resolved to 4 or
                // 8 bytes by target bitness inside LdInd.
                var elementType = currentInstruction.Code.Value.ToConversionElementType();
                LdInd(elementType);
                break;
              }
            case OpcodeValue.Stind_I1:
            case OpcodeValue.Stind_I4:
            case OpcodeValue.Stind_I:
            case OpcodeValue.Stind_I2:
            case OpcodeValue.Stind_R4:
            case OpcodeValue.Stind_I8:
            case OpcodeValue.Stind_R8:
              {
                var elementType = currentInstruction.Code.Value.ToConversionElementType();
                StInd(elementType);
                break;
              }
            // Reference loads read a pointer-sized value and turn it into an object reference
            // through the context.
            case OpcodeValue.Ldind_Ref:
              LdIndRef();
              break;
            case OpcodeValue.Stind_Ref:
              StIndRef();
              break;
            case OpcodeValue.Neg:
            case OpcodeValue.Not:
              {
                var val = PopValue();
                // The operand's pointer flag is discarded here; unary ops work on the raw
                // primitive.
                var primitive = myInterpreterContext.AsPrimitive(val, out var _);
                try
                {
                  // The true argument selects signed evaluation for both Neg and Not.
                  var res = myClrArithmetic.EvaluateUnary(currentInstruction.Code, primitive, true);
                  var resValue = myInterpreterContext.CreatePrimitiveValue(res);
                  PushValue(resValue);
                }
                catch (ArithmeticException e)
                {
                  //C# evaluator might throw an exception (for ex, that converted value is out or range).
                  // In such case, we should handle it and use standard breakpoint resolution procedure
                  throw InterpreterErrors.ExpectedException(e);
                }

                break;
              }
            case OpcodeValue.Conv_R_Un:
            case OpcodeValue.Conv_Ovf_U8_Un:
            case OpcodeValue.Conv_R4:
            case OpcodeValue.Conv_R8:
            case OpcodeValue.Conv_I1:
            case OpcodeValue.Conv_I2:
            case OpcodeValue.Conv_U1:
            case OpcodeValue.Conv_U2:
            case OpcodeValue.Conv_I4:
            case OpcodeValue.Conv_U4:
            case OpcodeValue.Conv_I8:
            case OpcodeValue.Conv_U8:
            case OpcodeValue.Conv_I:
            case OpcodeValue.Conv_U:
            case OpcodeValue.Conv_Ovf_I1_Un:
            case OpcodeValue.Conv_Ovf_I1:
            case OpcodeValue.Conv_Ovf_U1_Un:
            case OpcodeValue.Conv_Ovf_U1:
            case OpcodeValue.Conv_Ovf_I2_Un:
            case OpcodeValue.Conv_Ovf_I2:
            case OpcodeValue.Conv_Ovf_U2_Un:
            case OpcodeValue.Conv_Ovf_U2:
            case OpcodeValue.Conv_Ovf_I4_Un:
            case OpcodeValue.Conv_Ovf_I4:
            case OpcodeValue.Conv_Ovf_U4_Un:
            case OpcodeValue.Conv_Ovf_U4:
            case OpcodeValue.Conv_Ovf_I8_Un:
            case OpcodeValue.Conv_Ovf_I8:
            case OpcodeValue.Conv_Ovf_U8:
            case OpcodeValue.Conv_Ovf_I_Un:
            case OpcodeValue.Conv_Ovf_I:
            case OpcodeValue.Conv_Ovf_U_Un:
            case OpcodeValue.Conv_Ovf_U:
              {
                var val = PopValue();
                var primitive = myInterpreterContext.AsPrimitive(val, out var _);
                var res = myClrArithmetic.Conv(currentInstruction.Code.ResolveNativeInt(myInterpreterContext
                  .TargetIs64Bit), primitive);
                var resValue = myInterpreterContext.CreatePrimitiveValue(res);
                PushValue(resValue);

                break;
              }
            // These opcodes evaluate with signed operands; the unsigned and _Un forms below pass
            // false.
            case OpcodeValue.Add:
            case OpcodeValue.Mul:
            case OpcodeValue.Xor:
            case OpcodeValue.Rem:
            case OpcodeValue.Or:
            case OpcodeValue.Shr:
            case OpcodeValue.Sub:
            case OpcodeValue.Shl:
            case OpcodeValue.And:
            case OpcodeValue.Div:
            case OpcodeValue.Add_Ovf:
            case OpcodeValue.Mul_Ovf:
            case OpcodeValue.Sub_Ovf:
              EvaluateBinary(currentInstruction, true);
              break;
            case OpcodeValue.Rem_Un:
            case OpcodeValue.Shr_Un:
            case OpcodeValue.Add_Ovf_Un:
            case OpcodeValue.Mul_Ovf_Un:
            case OpcodeValue.Sub_Ovf_Un:
            case OpcodeValue.Div_Un:
              EvaluateBinary(currentInstruction, false);
              break;
            case OpcodeValue.Cpobj:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Ldobj:
              {
                // Ldobj is handled as an indirect load of a value of the given type, so an address
                // wrapper yields its origin value without touching memory.
                var type = currentInstruction.GetMetadataTypeOperand();
                LdIndValueType(type);
                break;
              }
            case OpcodeValue.Ldstr:
              {
                var value = currentInstruction.GetStringOperand();
                PushValue(myInterpreterContext.CreateStringValue(value));
                break;
              }
            case OpcodeValue.Newobj:
              {
                // Newobj pops the constructor arguments in NewObject and pushes the created value,
                // which covers delegates built from a function pointer.
                var methodSpecification = currentInstruction.GetMethodSpecificationOperand();
                var newObject = NewObject(methodSpecification);
                PushValue(newObject);
                break;
              }
            case OpcodeValue.Castclass:
            case OpcodeValue.Isinst:
              {
                // The same helper serves both opcodes; only Castclass throws on a mismatch, while
                // Isinst pushes a typed null.
                var type = currentInstruction.GetMetadataTypeOperand();
                MakeCast(type, mySubstitution, currentInstruction.Code.Value == OpcodeValue.Castclass);
                break;
              }
            case OpcodeValue.Throw:
              throw InterpreterErrors.NotImplemented(currentInstruction);

            case OpcodeValue.Ldfld:
              {
                var field = currentInstruction.GetFieldSpecificationOperand();
                // The owner may be an object, an address of a struct, or a wrapper; unwrapping
                // reaches the variable that holds the owner.
                var possibleOwner = PopStackValue();

                var owner = UnwrapOriginValue(possibleOwner).Value;
                ThrowIfNullReference(owner);

                // A lazy field wrapper: the field is read when Value is taken, so a later Ldflda
                // or store through it sees current data.
                var value = new FieldValue(myInterpreterContext, field, mySubstitution, owner);
                PushValue(value);
                break;
              }
            case OpcodeValue.Ldflda:
              {
                var field = currentInstruction.GetFieldSpecificationOperand();
                var possibleOwner = PopStackValue();

                var owner = UnwrapOriginValue(possibleOwner).Value;
                ThrowIfNullReference(owner);
                var pointer = new FieldValue(myInterpreterContext, field, mySubstitution, owner);
                // The address of a field is the field wrapper inside an address, letting stores
                // and by-ref calls write the field back.
                PushValueAddress(pointer);
                break;
              }
            case OpcodeValue.Stfld:
              {
                AssertStateChangeAllowed();
                var field = currentInstruction.GetFieldSpecificationOperand();
                // Stack order is target then value, so the first item popped is the value.
                var (value, target) = Pop2();

                myInterpreterContext.SetFieldValue(field, mySubstitution, target, value);
                break;
              }
            case OpcodeValue.Ldsfld:
              {
                var field = currentInstruction.GetFieldSpecificationOperand();
                // A null owner marks the wrapper as static, which switches FieldValue to the
                // static accessors.
                var value = new FieldValue(myInterpreterContext, field, mySubstitution, null);
                PushValue(value);
                break;
              }
            case OpcodeValue.Ldsflda:
              {
                var field = currentInstruction.GetFieldSpecificationOperand();
                var pointer = new FieldValue(myInterpreterContext, field, mySubstitution, null);
                PushValueAddress(pointer);
                break;
              }
            case OpcodeValue.Stsfld:
              {
                AssertStateChangeAllowed();
                var field = currentInstruction.GetFieldSpecificationOperand();
                // Static stores need no owner and go straight through the context with the
                // substitution.
                var value = PopValue();
                myInterpreterContext.SetStaticFieldValue(field, mySubstitution, value);
                break;
              }
            case OpcodeValue.Stobj:
              {
                var type = currentInstruction.GetMetadataTypeOperand();
                StObj(type);
                break;
              }
            case OpcodeValue.Box:
              {
                // The type operand is passed unsubstituted together with the substitution, leaving
                // resolution to the context.
                var typeOperand = currentInstruction.GetMetadataTypeOperand();
                var value = PopValue();
                var box = myInterpreterContext.Box(value, typeOperand, mySubstitution);
                PushValue(box);
                break;
              }
            case OpcodeValue.Newarr:
              {
                var elementType = currentInstruction.GetMetadataTypeOperand();
                // Length is read as a 32-bit int through PopNativeInt.
                var length = PopNativeInt();
                var newArr = myInterpreterContext.NewSzArray(elementType, mySubstitution, length);
                PushValue(newArr);
                break;
              }
            case OpcodeValue.Ldlen:
              {
                var arr = PopValue();
                var length = myInterpreterContext.GetArrayLength(arr);
                // The length is pushed as a fresh primitive, not as a wrapper.
                PushValue(myInterpreterContext.CreatePrimitiveValue(length));
                break;
              }
            case OpcodeValue.Ldelem:
              {
                // This opcode is predicted to take an extra memory type validation into the account.
                // Although, it's safe to ignore it and to handle it like an "analog" of Ldelem_Ref
                var arrayElement = GetArrayElement();
                PushValue(arrayElement);
                break;
              }
            case OpcodeValue.Ldelema:
              {
                // The element is copied into a SimpleValue before its address is taken, so LdInd
                // on the result gives the element back.
                var arrayElement = GetArrayElement();
                PushValueAddress(new SimpleValue(arrayElement));
                break;
              }
            case OpcodeValue.Ldelem_I1:
            case OpcodeValue.Ldelem_I2:
            case OpcodeValue.Ldelem_I4:
            case OpcodeValue.Ldelem_I8:
            case OpcodeValue.Ldelem_R4:
            case OpcodeValue.Ldelem_R8:
            case OpcodeValue.Ldelem_U1:
            case OpcodeValue.Ldelem_U2:
            case OpcodeValue.Ldelem_U4:
            case OpcodeValue.Ldelem_I:
              {
                // Loaded elements are converted to the opcode's element type, for example a byte
                // element with Ldelem_I4 becomes an int.
                var resultElementType = currentInstruction.Code.Value.ToConversionElementType();
                var index = PopNativeInt();
                var array = PopValue();
                var originElement = myInterpreterContext.GetArrayElement(array, index);
                var element = ConvertPrimitive(originElement, resultElementType);
                PushValue(element);
                break;
              }
            case OpcodeValue.Ldelem_Ref:
              {
                // Stack order is array, index, so the index is popped first.
                var index = PopNativeInt();
                var array = PopValue();
                var arrayElement = myInterpreterContext.GetArrayElement(array, index);
                PushValue(arrayElement);
                break;
              }
            case OpcodeValue.Stelem_I1:
            case OpcodeValue.Stelem_I2:
            case OpcodeValue.Stelem_I4:
            case OpcodeValue.Stelem_I8:
            case OpcodeValue.Stelem_R4:
            case OpcodeValue.Stelem_R8:
            case OpcodeValue.Stelem_I:
              {
                // Stack order is array, index, value; the value is popped first and converted to
                // the opcode's element type before it is stored.
                AssertStateChangeAllowed();
                var resultElementType = currentInstruction.Code.Value.ToConversionElementType();
                var valueToStore = PopValue();
                var index = PopNativeInt();
                var array = PopValue();
                var convertedValue = ConvertPrimitive(valueToStore, resultElementType);
                myInterpreterContext.SetArrayElement(array, convertedValue, index);
                break;
              }
            case OpcodeValue.Stelem_Ref:
              {
                AssertStateChangeAllowed();
                // Reference and generic stores pass the value through without conversion.
                var valueToStore = PopValue();
                var index = PopNativeInt();
                var array = PopValue();
                myInterpreterContext.SetArrayElement(array, valueToStore, index);
                break;
              }
            case OpcodeValue.Stelem:
              {
                AssertStateChangeAllowed();
                var valueToStore = PopValue();
                var index = PopNativeInt();
                var array = PopValue();
                myInterpreterContext.SetArrayElement(array, valueToStore, index);
                break;
              }
            case OpcodeValue.Unbox:
            case OpcodeValue.Unbox_Any:
              {
                var typeToUnbox = currentInstruction.GetMetadataTypeOperand();
                // Substituting first lets the cast check and the error message use the concrete
                // type when the operand is a generic parameter.
                var substitutedTypeToUnbox = typeToUnbox.SubstituteGenericArguments(mySubstitution);
                var objectToUnbox = PopValue();
                ThrowIfNullReference(objectToUnbox);
                var unboxedValue = myInterpreterContext.Unbox(substitutedTypeToUnbox, mySubstitution, objectToUnbox);

                // The unboxed value must be an instance of the target type; otherwise an
                // InvalidCastException is raised as an expected debuggee-style exception.
                if (IsInstanceOf(unboxedValue, substitutedTypeToUnbox, out var valueMetadataType))
                {
                  // Unbox yields an address to a SimpleValue holding the unboxed copy, not a
                  // pointer into the box.
                  PushValue(new TargetAddressValue(new SimpleValue(unboxedValue), myInterpreterContext));
                }
                else
                {
                  throw new ExpectedInterpreterException(new InvalidCastException(
                    $"Unable to cast object of type '{valueMetadataType.FullName}' to type '{substitutedTypeToUnbox.FullName}'"));
                }

                if (currentInstruction.Code.Value == OpcodeValue.Unbox_Any)
                {
                  // Unbox_Any finishes with an indirect load, which pops that address wrapper and
                  // pushes the value itself.
                  LdIndValueType(substitutedTypeToUnbox);
                }

                break;
              }
            case OpcodeValue.Ldtoken:
              {
                var operand = currentInstruction.Operand;
                // The raw token operand is pushed unresolved; only a following call that knows how
                // to consume it can use it, since its Value throws.
                PushLdtokenOperandValue(operand);
                break;
              }
            case OpcodeValue.Refanyval:
            case OpcodeValue.Ckfinite:
            case OpcodeValue.Mkrefany:
            case OpcodeValue.Endfinally:
            case OpcodeValue.Leave:
            case OpcodeValue.Leave_S:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Arglist:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Ldftn:
              {
                var methodInstantiation = currentInstruction.GetMethodInstantiationOperand();
                // The method is recorded without resolution; NewObject later takes it as the
                // target of a delegate.
                PushValue(new FunctionPointerValue(methodInstantiation));
                break;
              }
            case OpcodeValue.Ldvirtftn:
              {
                var instance = PopValue();
                // Ldvirtftn resolves the virtual method against the instance's runtime type, with
                // any by-ref wrapper stripped.
                var metadataType = myInterpreterContext.GetValueMetadataType(instance).UnwrapFromReferenceType(out var _);
                var methodInstantiation = currentInstruction.GetMethodInstantiationOperand();
                methodInstantiation = LookupVirtualMethod(metadataType, methodInstantiation);
                PushValue(new FunctionPointerValue(methodInstantiation));
                break;
              }
            case OpcodeValue.Localloc:
            case OpcodeValue.Endfilter:
            case OpcodeValue.Tail:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            case OpcodeValue.Initobj:
              {
                // Initobj requires an address; the value behind it is zero-filled, or created when
                // it is an extra local that has never been assigned.
                var value = PopStackValue();
                if (value is TargetAddressValue)
                {
                  var underlyingValue = UnwrapOriginValue(value);
                  var metadataType = currentInstruction.GetMetadataTypeOperand();
                  // An unassigned extra local has no value to clear, so a fresh one is created: a
                  // value type gets an instance built without a constructor, and anything else
                  // gets a typed null.
                  if (underlyingValue is ExtraLocalValue ev && !ev.IsInitialized)
                  {
                    var substitutedType = metadataType.SubstituteGenericArguments(mySubstitution);
                    TValue newValue =
                      substitutedType.IsValueType() //for primitives
                        ? myInterpreterContext.NewObjectNoConstructor(metadataType, mySubstitution)
                        : myInterpreterContext.CreateNullReference(metadataType, mySubstitution);
                    ev.Value = newValue;
                  }
                  else
                  {
                    // For existing values the context clears the storage in place; what happens
                    // when that is not possible is left to TryFillZeros.
                    myInterpreterContext.TryFillZeros(underlyingValue.Value);
                  }
                }
                else
                {
                  throw InterpreterErrors.VerificationError(
                    "Instruction 'Initobj' can be called only on address operand");
                }

                break;
              }
            case OpcodeValue.Constrained:
              {
                var opcodeOperand = currentInstruction.GetMetadataTypeOperand();
                // The prefix only records its type; the call that follows reads and then clears
                // it.
                MarkConstrained(opcodeOperand);
                break;
              }
            case OpcodeValue.Sizeof:
              {
                var sizeOfType = currentInstruction.GetMetadataTypeOperand();
                // Reference types report pointer size directly, value types are measured by the
                // context.
                var size = SizeOf(sizeOfType);
                var resultValue = myInterpreterContext.CreatePrimitiveValue(size);
                PushValue(resultValue);
                break;
              }
            case OpcodeValue.Cpblk:
            case OpcodeValue.Initblk:
            case OpcodeValue.No:
            case OpcodeValue.Rethrow:
            case OpcodeValue.Refanytype:
            case OpcodeValue.Readonly:
            case OpcodeValue.Prefixref:
              throw InterpreterErrors.NotImplemented(currentInstruction);
            // Any opcode not listed here throws ArgumentOutOfRangeException, distinct from the
            // NotImplemented errors for known but unsupported ones.
            default:
              throw new ArgumentOutOfRangeException();
            // Nop and Break do nothing, and the Unaligned and Volatile_ prefixes are ignored
            // because every access goes through the context.
            case OpcodeValue.Nop:
              break;
            case OpcodeValue.Break:
              break;
            case OpcodeValue.Unaligned:
              break;
            case OpcodeValue.Volatile_:
              break;
          }
        }

        // Reached only when the body has no Ret on the executed path.
        return null;
      }

      /// <summary>
      /// Only class types after substitution are accepted; reference types give 8 on a 64-bit
      /// target and 4 otherwise, and other metadata kinds, such as arrays, raise a verification
      /// error.
      /// </summary>
      private uint SizeOf(IMetadataType metadataType)
      {
        metadataType = metadataType.SubstituteGenericArguments(mySubstitution);
        if (metadataType is IMetadataClassType classType)
        {
          if (!metadataType.IsValueType())
          {
            return myInterpreterContext.TargetIs64Bit ? (uint) 8 : 4;
          }

          return myInterpreterContext.SizeOf(classType, mySubstitution);
        }

        throw InterpreterErrors.VerificationError("Class type is expected as argument of 'SizeOf'");
      }

      /// <summary>
      /// Stack order is array, index, so the index comes off first.
      /// </summary>
      private TValue GetArrayElement()
      {
        var index = PopNativeInt();
        var array = PopValue();
        return myInterpreterContext.GetArrayElement(array, index);
      }

      /// <summary>
      /// Pops two operands, brings integral operands of different types to a common type, then
      /// evaluates with the opcode's signedness and pushes a new primitive.
      /// </summary>
      private void EvaluateBinary(Instruction instruction, bool signed)
      {
        // The first value popped is the right operand.
        var (right, left) = Pop2();

        object value1 = myInterpreterContext.AsPrimitive(left, out _);
        object value2 = myInterpreterContext.AsPrimitive(right, out _);

        var val1ElementType = MetadataEx.ToElementType(value1.GetType());
        var val2ElementType = MetadataEx.ToElementType(value2.GetType());

        // The smaller integral operand is converted to the larger one's type, and on equal sizes
        // the left takes the right's type. For example, long plus int converts the int to long,
        // while int plus uint, both 4 bytes, converts the left int to uint.
        if (val1ElementType.IsIntegral() && val2ElementType.IsIntegral() && val1ElementType != val2ElementType)
        {
          if (val1ElementType.Size() > val2ElementType.Size())
          {
            value2 = myClrArithmetic.Conv(value2, val1ElementType);
          }
          else
          {
            value1 = myClrArithmetic.Conv(value1, val2ElementType);
          }
        }

        try
        {
          // Division by zero and checked overflow surface as ArithmeticException and are rewrapped
          // as expected exceptions.
          object result = myClrArithmetic.EvaluateBinary(instruction.Code, value1, value2, signed);
          var resultValue = myInterpreterContext.CreatePrimitiveValue(result);
          PushValue(resultValue);
        }
        catch (ArithmeticException e)
        {
          //C# evaluator might throw an exception (for ex, that converted value is out or range).
          // In such case, we should handle it and use standard breakpoint resolution procedure
          throw InterpreterErrors.ExpectedException(e);
        }
      }

      /// <summary>
      /// A value matches when the target type is its base or one of its interfaces; failing that,
      /// the COM interfaces the context reports for the value are consulted.
      /// </summary>
      private bool IsInstanceOf(TValue value, IMetadataType asType, out IMetadataType valueMetadataType)
      {
        valueMetadataType = myInterpreterContext.GetValueMetadataType(value);
        if (asType.IsBaseOf(valueMetadataType) || asType.IsImplementedBy(valueMetadataType))
        {
          return true;
        }

        var comInterfaces = myInterpreterContext.GetComInterfaces(value);
        return comInterfaces.Contains(asType);
      }

      /// <summary>
      /// Pops one value and pushes the cast result: nulls always succeed as a typed null of the
      /// target, matching values are pushed back unchanged, and mismatches either throw or become a
      /// typed null.
      /// </summary>
      private void MakeCast(IMetadataType asType, Dictionary<IMetadataTypeParameter, IMetadataType> substitution,
        bool throwOnFail)
      {
        asType = asType.SubstituteGenericArguments(substitution);
        var value = PopValue();
        if (myInterpreterContext.IsNull(value))
        {
          var nullValue = myInterpreterContext.CreateNullReference(asType, mySubstitution);
          PushValue(nullValue);
        }
        else if (IsInstanceOf(value, asType, out var valueMetadataType))
        {
          PushValue(value);
        }
        else
        {
          if (throwOnFail)
          {
            // Castclass reports the value's runtime type and the substituted target type in the
            // same wording the CLR uses.
            throw new ExpectedInterpreterException(new InvalidCastException(
              $"Unable to cast object of type '{valueMetadataType.FullName}' to type '{asType.FullName}'"));
          }

          var nullValue = myInterpreterContext.CreateNullReference(asType, mySubstitution);
          PushValue(nullValue);
        }
      }

      /// <summary>
      /// Pops the constructor's arguments and returns the constructed value without pushing it;
      /// callers decide whether to push it or copy it into an address.
      /// </summary>
      private TValue NewObject(MethodSpecification methodSpecification)
      {
        var argsCount = methodSpecification.Method.Signature.ParamCount;
        // A two-parameter delegate constructor expects the target object and a function pointer;
        // the pair is popped as stack values because FunctionPointerValue has no readable Value.
        if (methodSpecification.OwnerType.IsDelegate() && argsCount == 2)
        {
          var argsAndFunctionPtr = PopStackValues(argsCount);
          // The second popped item, pushed last, must be a FunctionPointerValue from Ldftn or
          // Ldvirtftn; anything else is a verification error.
          if (argsAndFunctionPtr[1] is FunctionPointerValue methodPtrVal)
          {
            return myInterpreterContext.CreateDelegateValue(methodPtrVal.MethodInstantiation, mySubstitution,
              methodSpecification.OwnerType, argsAndFunctionPtr[0].Value);
          }

          throw InterpreterErrors.VerificationError(
            $"The second argument for delegate constructing must be function address loaded via {Opcodes.Ldftn} instruction");
        }

        // Constructors here take no method generic arguments, so only the owner and the frame
        // substitution are applied.
        var parameterTypes = GetSubstitutedParameterTypes(methodSpecification, Array.Empty<IMetadataType>());
        var args = PopValuesBeforeMethodCall(parameterTypes);
        var outParameters = args.Select(x => x.Item1);
        var typedArgs = args.Select(x => x.Item2).ToArray();

        var newObj = myInterpreterContext.NewObject(methodSpecification, mySubstitution, typedArgs);
        // By-ref constructor parameters may have changed, so their new values are written back to
        // the variables whose addresses were passed.
        ReAssignOutParametersIfNeeded(outParameters, typedArgs, parameterTypes);
        return newObj;
      }

      private void MarkConstrained(IMetadataType metadataType)
      {
        constrainedTo = metadataType;
      }

      /// <summary>
      /// Converts through the context to the requested element type and unboxes to T, so T must
      /// match the boxed type the context returns.
      /// </summary>
      [System.Diagnostics.Contracts.Pure]
      private T AsPrimitive<T>(TValue value, ElementType elementType)
      {
        return (T) myInterpreterContext.AsPrimitive(value, elementType);
      }

      /// <summary>
      /// Addresses are always read as 64-bit, independent of target bitness.
      /// </summary>
      [System.Diagnostics.Contracts.Pure]
      private long AsAddress(TValue value)
      {
        return (long) myInterpreterContext.AsPrimitive(value, ElementType.I8);
      }

      /// <summary>
      /// Converts each value in order; used for multi-dimensional array indexes.
      /// </summary>
      [System.Diagnostics.Contracts.Pure]
      private T[] AsPrimitives<T>(TValue[] values, ElementType elementType)
      {
        var typed = new T[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
          typed[i] = AsPrimitive<T>(values[i], elementType);
        }

        return typed;
      }

      /// <summary>
      /// Only null references throw; value types pass through even when they are zero.
      /// </summary>
      private void ThrowIfNullReference(TValue value)
      {
        if (myInterpreterContext.IsReferenceValue(value)
            && myInterpreterContext.IsNull(value))
        {
          throw InterpreterErrors.ExpectedException(new NullReferenceException());
        }
      }

      /// <summary>
      /// Turns a pending ldtoken operand into a reflection object for GetTypeFromHandle,
      /// GetFieldFromHandle or GetMethodFromHandle; the caller has already popped the token that
      /// was on top.
      /// </summary>
      private void CallLdToken(MethodInstantiation methodInstantiation, LdtokenOperandValue operandValue)
      {
        if (operandValue.Operand is IMetadataType typeToken)
        {
          switch (methodInstantiation.MethodSpecification.Method.Name)
          {
            case "GetTypeFromHandle":
            {
              // A type token with GetTypeFromHandle becomes the debuggee's Type object for the
              // substituted type.
              var type = myInterpreterContext.GetTypeObject(typeToken, mySubstitution);
              PushValue(type);
              return;
            }
            case "GetFieldFromHandle":
            {
              // For the two-argument overload the field token was pushed before the type token, so
              // after the type token is popped the field token must be on top.
              if(methodInstantiation.MethodSpecification.Method.Parameters.Length != 2)
                throw InterpreterErrors.VerificationError("Unexpected argument count for FieldInfo.GetFieldFromHandle");
              
                if (TopStackValue() is LdtokenOperandValue)
                {
                  var ldtokenOperandValue = (LdtokenOperandValue) PopStackValue();
                  if (ldtokenOperandValue.Operand is FieldSpecification field)
                  {
                    // The type token supplies the declaring type, which matters for fields of
                    // generic types.
                    var fieldInfo = myInterpreterContext.GetFieldInfo(field, typeToken, mySubstitution);
                    PushValue(fieldInfo);
                    return;
                  }

                  throw InterpreterErrors.VerificationError(
                    $"Unexpected LdTokenOperandValue type {ldtokenOperandValue.GetType()} for FieldInfo.GetFieldFromHandle");
                }

                throw InterpreterErrors.VerificationError(
                  "Unexpected stack value for FieldInfo.GetFieldFromHandle argument");
            }
            case "GetMethodFromHandle":
            {
              
              // Same shape as the field case: the two-argument overload expects the method token
              // below the type token.
              if(methodInstantiation.MethodSpecification.Method.Parameters.Length != 2)
                throw InterpreterErrors.VerificationError("Unexpected argument count for MethodBase.MethodBaseGetMethodFromHandle");
              
              if (TopStackValue() is LdtokenOperandValue)
              {
                var ldtokenOperandValue = (LdtokenOperandValue) PopStackValue();
                if (ldtokenOperandValue.Operand is MethodInstantiation methodOperand)
                {
                  var method = myInterpreterContext.GetMethodInfo(methodOperand, typeToken, mySubstitution);
                  PushValue(method);
                  return;
                }

                throw InterpreterErrors.VerificationError(
                  $"Unexpected LdTokenOperandValue type {ldtokenOperandValue.GetType()} for MethodBase.MethodBaseGetMethodFromHandle");
              }

              throw InterpreterErrors.VerificationError(
                "Unexpected stack value for MethodBase.MethodBaseGetMethodFromHandle argument");
            }
          }

          throw InterpreterErrors.NotImplemented(
            $"Unsupported call {methodInstantiation.MethodSpecification.Method} on ldtoken type operand");
        }
        else if (operandValue.Operand is MethodInstantiation methodOperand)
        {
          // A lone method token with the one-argument overload resolves with no declaring type.
          if (methodInstantiation.MethodSpecification.Method.Name == "GetMethodFromHandle")
          {
            var method = myInterpreterContext.GetMethodInfo(methodOperand, null, mySubstitution);
            PushValue(method);
            return;
          }
          
          throw InterpreterErrors.NotImplemented(
            $"Unsupported call {methodInstantiation.MethodSpecification.Method} on ldtoken method operand");
        }
        else if (operandValue.Operand is FieldSpecification fieldOperand)
        {
          // A lone field token is resolved the same way, again with no declaring type.
          if (methodInstantiation.MethodSpecification.Method.Name == "GetFieldFromHandle")
          {
            var fieldInfo = myInterpreterContext.GetFieldInfo(fieldOperand, null, mySubstitution);
            PushValue(fieldInfo);

            return;
          }
          
          throw InterpreterErrors.NotImplemented(
            $"Unsupported call {methodInstantiation.MethodSpecification.Method} on ldtoken method operand");
        }

        // Any other operand kind, such as a string, is unsupported.
        throw InterpreterErrors.NotImplemented(
          $"Handling Ldtoken operands of type {operandValue.Operand.GetType()} is not supported yet");
      }

      /// <summary>
      /// Virtual calls share the ordinary call path; only the dispatch step differs.
      /// </summary>
      private void CallVirtualMethod(MethodInstantiation originInstantiation)
      {
        CallMethod(originInstantiation, true);
      }

      /// <summary>
      /// Pops arguments, offers the call to the hooks, then pops the receiver, resolves virtual
      /// dispatch, boxes value-type receivers when needed, invokes through the context, writes back
      /// by-ref arguments and pushes any return value.
      /// </summary>
      private void CallMethod(MethodInstantiation methodInstantiation, bool virtualCall = false)
      {
        // Parameter types are substituted with the call's own generic arguments and then the frame
        // map, so by-ref detection sees concrete types.
        var parameterTypes = GetSubstitutedParameterTypes(methodInstantiation.MethodSpecification,
          methodInstantiation.GenericArguments);
        var args = PopValuesBeforeMethodCall(parameterTypes);
        var typedArgs = args.Select(x => x.Item2).ToArray();
        var outParameters = args.Select(x => x.Item1).ToArray();
        // Hooks run before the receiver is popped, so hooks for instance methods pop it
        // themselves; a hook returning false leaves the stack as it was before the hook ran.
        if (TryHookMethods(methodInstantiation, typedArgs, virtualCall))
          return;

        // Everything past this point runs code in the target, so it must be allowed before the
        // receiver is touched.
        myInterpreterContext.AssertTargetInvokeAllowed();
        TValue[] arguments;
        TValue unboxedThisValue = null;
        var isInstanceCall = methodInstantiation.MethodSpecification.Method.Signature.HasThis;
        if (isInstanceCall)
        {
          // The receiver sits below the arguments, so it is popped only after them.
          var owner = PopStackValue();
          var thisValue = UnwrapOriginValue(owner).Value;
          ThrowIfNullReference(thisValue);
          // A receiver that the stack holds widened (an int for a bool, say) takes the method's owner type.
          if (methodInstantiation.MethodSpecification.OwnerType.IsValueType())
            thisValue = myInterpreterContext.NormalizeReturnValue(methodInstantiation.MethodSpecification.OwnerType, mySubstitution, thisValue);
          // The context may answer some instance calls without invoking the target; it may also
          // hand back a new receiver value, which is then pushed in place of a return value.
          if (myInterpreterContext.TryPerformSimplifiedInstanceCall(methodInstantiation, thisValue, typedArgs,
                virtualCall, out var newThisValue))
          {
            if (newThisValue != null)
            {
              PushValue(newThisValue);

            }

            // The constrained prefix is consumed even when the simplified path answers the call.
            constrainedTo = null;
            return;
          }

          // Only an enum constraint is treated as a constrained reference; other constrained types
          // fall through to ordinary dispatch.
          var isByConstrainedReference = constrainedTo?.IsEnum() ?? false;

          //instance call
          if (virtualCall)
          {
            if (isByConstrainedReference)
            {
              // For an enum constraint, the method is resolved on the constrained type instead of
              // the receiver's runtime type.
              methodInstantiation = LookupVirtualMethod(constrainedTo, methodInstantiation);
            }
            else if (myInterpreterContext.GetValueMetadataType(thisValue) is IMetadataArrayType arrayType && arrayType.Rank == 1 &&
                     arrayType.LBounds.Length == 0 && methodInstantiation.MethodSpecification.OwnerType
                       .GetGenericArgumentsForType().Any())
            {
              // A single-dimension, zero-based array called through a generic interface has no
              // ordinary override to find, so the context picks the array's implementation.
              methodInstantiation = myInterpreterContext.LookupGenericInterfaceMethodOnArray(methodInstantiation);
            }
            else
            {
              var metadataType = myInterpreterContext.GetValueMetadataType(thisValue).UnwrapFromReferenceType(out var _);
              // The usual case: walk the receiver's runtime type, with any by-ref wrapper
              // stripped, to find the most derived override.
              methodInstantiation = LookupVirtualMethod(metadataType, methodInstantiation);
            }
          }

          // The check reads as (value-type owner and virtual method) or enum constraint; such
          // receivers are boxed so the call sees an object, and the unboxed original is kept for
          // copy-back.
          if (methodInstantiation.MethodSpecification.OwnerType.IsValueType() &&
              methodInstantiation.MethodSpecification.Method.IsVirtual || isByConstrainedReference)
          {
            unboxedThisValue = thisValue;
            thisValue = myInterpreterContext.BoxThis(thisValue, constrainedTo, mySubstitution);
          }

          // Instance calls receive the receiver at index 0, followed by the arguments in
          // declaration order.
          arguments = new TValue[typedArgs.Length + 1];
          arguments[0] = thisValue;
          Array.Copy(typedArgs, 0, arguments, 1, typedArgs.Length);
        }
        else
        {
          //static call
          if (virtualCall)
            throw InterpreterErrors.VerificationError("Virtual call cannot be done on static methods");
          // Static calls pass the arguments unchanged; a callvirt on a static method is rejected
          // above.
          arguments = typedArgs;
        }

        // Cleared before the call so a failing call cannot leak the prefix into a later one.
        constrainedTo = null;

        var returnValue = myInterpreterContext.CallMethod(methodInstantiation, mySubstitution, arguments);

        // Skipping the receiver keeps write-back aligned with the parameter types and the popped
        // stack values.
        var copyOutParameters = isInstanceCall ? arguments.Skip(1) : arguments;
        ReAssignOutParametersIfNeeded(outParameters, copyOutParameters, parameterTypes);

        // A boxed receiver may have been mutated by the call, so its contents are copied back into
        // the original value when the context supports copying.
        if (unboxedThisValue != null && myInterpreterContext.IsCopyToSupported())
        {
          myInterpreterContext.CopyTo(arguments[0], unboxedThisValue);
        }

        // A null return stands for void and pushes nothing; otherwise the value is normalized to
        // the method's declared return type.
        if (returnValue != null)
        {
          var normalizedReturnValue = myInterpreterContext.NormalizeReturnValue(
            methodInstantiation.MethodSpecification.Method.ReturnValue.Type, mySubstitution, returnValue);
          PushValue(normalizedReturnValue);
        }
      }

      /// <summary>
      /// After a call, pushes values of by-ref parameters back into the variables whose addresses
      /// were passed; the three sequences are matched by position and must have equal lengths.
      /// </summary>
      private void ReAssignOutParametersIfNeeded(
        IEnumerable<IDebuggerStackValue> debuggerStackValues,
        IEnumerable<TValue> parameterValues,
        IEnumerable<IMetadataType> parameterTypes)
      {
        var outParameters = debuggerStackValues.ToArray();

        var originalArgs = parameterValues.ToArray();

        var parameterTypesArray = parameterTypes.ToArray();

        // A length mismatch throws VerificationException before anything is written.
        var origCounter = outParameters.Length;
        if (originalArgs.Length != origCounter ||
            parameterTypesArray.Length != origCounter)
        {

          throw new System.Security.VerificationException(
            "Number of items in debuggerStackValues, parameterValues and parameterTypes aren't the same");
        }

        for (var index = 0; index < origCounter; index++)
        {
          var paramType = parameterTypesArray[index];
          var originalArg = originalArgs[index];
          var outParameter = outParameters[index];
          // Only parameters whose type is a reference type wrapper can have been changed by the
          // callee.
          if (paramType is IMetadataReferenceType)
          {
            // Whether the stack value was already a by-ref variable is passed on, and the context
            // decides from it and the argument whether a new value has to be assigned.
            var byRef = outParameter is IPossibleManagedPointer ptr && ptr.IsByRef;
            if (myInterpreterContext.TryReAssignParameterAfterMethodCall(originalArg, paramType, mySubstitution,
              byRef, out var newValue))
            {
              // The new value goes to the stack value's origin: local, argument, field, or
              // synthetic variable by name; an extra local takes no write here, and any other kind
              // throws.
              switch (outParameter)
              {
                case LocalVarValue local:
                  local.Value = newValue;
                  break;
                case ArgValue arg:
                  arg.Value = newValue;
                  break;
                case FieldValue field:
                  field.Value = newValue;
                  break;
                case SyntheticVariable synthetic:
                  myInterpreterContext.SetSyntheticVariable(synthetic.Name, newValue, synthetic.ClassType,
                    mySubstitution);
                  break;
                case ExtraLocalValue extraLocal:
                  break;
                default:
                  throw new ArgumentOutOfRangeException();
              }
            }
          }
        }
      }
      
      /// <summary>
      /// Resolves a method reference to the implementation on the given runtime type by walking up
      /// its base types until the referenced owner type is reached, preferring explicit interface
      /// implementations when the reference is on an interface.
      /// </summary>
      private MethodInstantiation LookupVirtualMethod(IMetadataType thisMetadataType,
        MethodInstantiation referenceInstantiation)
      {
        //walk from the runtime type up to the declaring type and remember every non-abstract candidate
        var candidateStack = new Stack<(IMetadataMethod, IMetadataType)>();
        // The referenced owner and signature are substituted first, so comparisons with candidates
        // use concrete types.
        var referenceOwningType = referenceInstantiation.MethodSpecification.OwnerType.SubstituteGenericArguments(mySubstitution);
        
        var referenceSignature =
          referenceInstantiation.MethodSpecification.Method.Signature.SubstituteGenericArguments(referenceOwningType);
        var referenceMethodName = referenceInstantiation.MethodSpecification.Method.Name;

        IMetadataType currentCandidateBase = thisMetadataType;
        
        while (currentCandidateBase != null)
        {
          var currentCandidateBaseTypeInfo =
            MetadataUtil.GetTypeInfoForMetadataType(currentCandidateBase);
          if (currentCandidateBaseTypeInfo == null)
            throw InterpreterErrors.VerificationError(
              $"No type info to perform virtual method resolve ({currentCandidateBase})");
          
          var methods = currentCandidateBaseTypeInfo.GetMethods();
          var substitutionOwner = currentCandidateBase.GetSubstitutionOwner();
          
          // For interface references, any method in the current type that lists the exact
          // interface method among its ImplementedMethods, on the same substituted interface, wins
          // immediately.
          if (referenceOwningType.IsInterface())
          {
            foreach (var method in methods)
            {
              foreach (var interfaceMethod in method.ImplementedMethods)
              {
                var implementedInterface = interfaceMethod.OwnerType.SubstituteGenericArguments(substitutionOwner);
                if (interfaceMethod.Method.Equals(referenceInstantiation.MethodSpecification.Method) && implementedInterface.IsEqualTo(referenceOwningType))
                {
                  return ResolveMethod(currentCandidateBase, method);
                }
              }
            }
          }
          
          // Otherwise the first method with the same name and an equal signature after
          // substituting the current type's arguments is the candidate at this level.
          var candidateMethod = methods.FirstOrDefault(method =>
          {
            return referenceMethodName == method.Name &&
                   referenceSignature.Equals(method.Signature.SubstituteGenericArguments(substitutionOwner));
          });
          
          // Abstract methods have no body to call, so they are not remembered.
          if (candidateMethod != null && !candidateMethod.IsAbstract)
          {
            candidateStack.Push((candidateMethod, currentCandidateBase));
          }
        
          // The walk stops at the referenced owner; if it is never met, it ends when GetBaseType
          // returns null.
          if (currentCandidateBase.IsEqualTo(referenceOwningType))
          {
            //reached the declaring type
            break;
          }
        
          currentCandidateBase = currentCandidateBase.GetBaseType();
        }
        
        IMetadataType resultMetadataType = null;
        IMetadataMethod resultMetadataMethod = null;
        
        //let's pick the most derived method implementation that is virtual
        while (candidateStack.Count > 0)
        {
          // Candidates come off the stack from the base-most upward, and the result keeps
          // advancing until a more derived candidate starts a new slot or is non-virtual, which
          // hides rather than overrides. For example, with A.M virtual, B overriding it and C
          // declaring a new virtual M, a reference to A.M on a C receiver resolves to B.M.
          var (possibleMethod, possibleType) = candidateStack.Pop();
          if (resultMetadataMethod != null && (possibleMethod.IsNewSlot || !possibleMethod.IsVirtual))
            break;

          resultMetadataMethod = possibleMethod;
          resultMetadataType = possibleType;
        }

        // With no non-abstract candidate in the chain, the failure is raised as an expected
        // MissingMethodException.
        if (resultMetadataMethod == null)
        {
          throw new ExpectedInterpreterException(new MissingMethodException($"Method {referenceInstantiation.MethodSpecification.Method} could not be resolved on type {thisMetadataType}"));
        }

        return ResolveMethod(resultMetadataType, resultMetadataMethod);
        // Class types other than COM objects become the owner of the resolved specification; other
        // types produce a specification without an owner. Vararg parameters and generic arguments
        // of the reference are kept.
        MethodInstantiation ResolveMethod(IMetadataType metadataType, IMetadataMethod metadataMethod)
        {
          MethodSpecification methodSpecification;
          if (metadataType is IMetadataClassType classType && !classType.IsComObject())
          {
            methodSpecification = new MethodSpecification(metadataMethod, classType,
              referenceInstantiation.MethodSpecification.VarargParameters);
          }
          else
          {
            methodSpecification = new MethodSpecification(metadataMethod,
              referenceInstantiation.MethodSpecification.VarargParameters);
          }
        
          return new MethodInstantiation(methodSpecification, referenceInstantiation.GenericArguments);
        }
      }
      
      /// <summary>
      /// Offers the call to the array, Nullable and intrinsic hooks in that order; the first one
      /// that handles it wins, and its results are already on the stack.
      /// </summary>
      private bool TryHookMethods(MethodInstantiation methodInstantiation, TValue[] args, bool virtualCall = false)
      {
        if (TryHookArrayMethods(methodInstantiation, args, virtualCall))
          return true;

        if (TryHookNullableMethods(methodInstantiation, args, virtualCall))
          return true;

        if (TryHookIntrinsics(methodInstantiation, args, virtualCall))
          return true;

        return false;
      }

      /// <summary>
      /// Handles the debugger intrinsic methods by their names; unknown intrinsic names return
      /// false so the call proceeds as an ordinary call.
      /// </summary>
      private bool TryHookIntrinsics(MethodInstantiation methodInstantiation, TValue[] args, bool virtualCall)
      {
        var methodSpecification = methodInstantiation.MethodSpecification;
        if (methodSpecification.OwnerType.FullName == "Microsoft.VisualStudio.Debugger.Clr.IntrinsicMethods")
        {
          switch (methodSpecification.Method.Name)
          {
            case "GetObjectByAlias":
              if (args.Length != 1)
                throw InterpreterErrors.InternalError("Unexpected argument count for intrinsic " +
                                                      methodSpecification.Method.Name);

              //For >2016 visual studio usages we should handle $exception properly
              var valueAsString = myInterpreterContext.AsString(args[0]);
              var userObject = myInterpreterContext.GetUserObject(valueAsString);
              var objectByAlias = userObject ?? myInterpreterContext.GetSyntheticVariable(valueAsString).value;
              PushValue(objectByAlias);
              break;
            case "GetObjectAtAddress":
              if (args.Length != 1)
                throw InterpreterErrors.InternalError("Unexpected argument count for intrinsic " +
                                                      methodSpecification.Method.Name);

              // The address argument is read as an unsigned 64-bit value and passed on as long.
              var address = (ulong) myInterpreterContext.AsPrimitive(args[0], ElementType.U8);
              var referenceFromAddress = myInterpreterContext.GetReferenceFromAddress((long) address);
              PushValue(referenceFromAddress);
              break;
            case "CreateVariable":
              {
                if (args.Length != 4)
                  throw InterpreterErrors.InternalError("Unexpected argument count for intrinsic " +
                                                        methodSpecification.Method.Name);

                // ip already points past this call, so ip - 8 is the seventh instruction before
                // it; that instruction must be an ldtoken, and its operand is taken as the new
                // variable's type.
                if (ip - 8 < 0 || instructions[ip - 8].Code != Opcodes.Ldtoken)
                  throw InterpreterErrors.InternalError("Unexpected  intrinsic " + methodSpecification.Method.Name +
                                                        " call");

                // The name is the second argument; the remaining arguments are not read here.
                var name = myInterpreterContext.AsString(args[1]);
                var type = (IMetadataType) instructions[ip - 8].Operand;

                // Only the variable is created; nothing is pushed, matching a method with no
                // return value.
                myInterpreterContext.CreateSyntheticVariable(name, type, mySubstitution);
                break;
              }
            case "GetVariableAddress":
              {
                if (args.Length != 1)
                  throw InterpreterErrors.InternalError("Unexpected argument count for intrinsic " +
                                                        methodSpecification.Method.Name);
                var name = myInterpreterContext.AsString(args[0]);
                var synthetic = myInterpreterContext.GetSyntheticVariable(name);
                // Pushing an address of a SyntheticVariable lets StValue and by-ref write-back
                // update the variable by name.
                PushValueAddress(new SyntheticVariable(synthetic.value, name, synthetic.metadataType));
                break;
              }
            default:
              return false;
          }

          return true;
        }

        return false;
      }

      /// <summary>
      /// Answers Nullable members of the core library by reading the struct's fields directly
      /// instead of invoking the target.
      /// </summary>
      private bool TryHookNullableMethods(MethodInstantiation methodInstantiation, TValue[] args, bool virtualCall)
      {
        var owner = methodInstantiation.MethodSpecification.OwnerType;
        // Both spellings are tried because the hasValue field is named differently between
        // runtimes.
        IMetadataField FindHasValueField() => owner.Type.GetFields().FirstOrDefault(field =>
          field.Name == "hasValue" || field.Name == "has_value");
        if (MetadataUtil.IsRuntimeCoreLibType(owner) && owner.IsNullable())
        {
          switch (methodInstantiation.MethodSpecification.Method.Name)
          {
            // get_HasValue pops the receiver, strips any address wrapper, and pushes the stored
            // flag; a missing field leaves the call to the normal path.
            case "get_HasValue":
            {
              var hasValueField = FindHasValueField();
              if (hasValueField == null)
              {
                return false;
              }

              var ownerValue = UnwrapOriginValue(PopStackValue()).Value;
              var hasValue = myInterpreterContext.GetFieldValue(
                new FieldSpecification(hasValueField, owner), mySubstitution,
                ownerValue);
              PushValue(hasValue);
              return true;
            }

            // GetValueOrDefault pushes the stored value; the one-argument overload pushes its
            // argument instead when the flag is false.
            case "GetValueOrDefault":
            {
              var valueField = owner.Type.GetFields().FirstOrDefault(field =>
                field.Name == "value");
              if (valueField == null)
              {
                return false;
              }

              var ownerValue = UnwrapOriginValue(PopStackValue()).Value;
              var fieldValue = myInterpreterContext.GetFieldValue(
                new FieldSpecification(valueField, owner), mySubstitution,
                ownerValue);
              var hasValueField = FindHasValueField();
              if (args.Length == 1 && hasValueField != null && !AsPrimitive<bool>(myInterpreterContext.GetFieldValue(
                    new FieldSpecification(hasValueField, owner), mySubstitution, ownerValue), ElementType.Boolean))
                fieldValue = args[0];
              PushValue(fieldValue);
              return true;
            }

            // get_Value is never answered by this hook, so it always reaches the normal call path.
            case "get_Value":
              return false;
          }
        }

        return false;
      }

      /// <summary>
      /// Handles the runtime-provided Get and Set accessors of multi-dimensional arrays by indexing
      /// through the context; any other array method throws NotImplemented.
      /// </summary>
      private bool TryHookArrayMethods(MethodInstantiation methodInstantiation, TValue[] args, bool virtualCall)
      {
        if (methodInstantiation.MethodSpecification.Method is IMetadataArrayMethod arrayMethod)
        {
          switch (arrayMethod.Name)
          {
            case "Get":
            {
              // The array is popped after the arguments because it was pushed as the receiver
              // below them.
              var array = PopStackValue();
              // Array accessor parameters are the indexes; for Set the stored value is the last
              // of them.
              var indexes = AsPrimitives<int>(args, ElementType.I4);
              var result = myInterpreterContext.GetArrayElement(array.Value, indexes);
              PushValue(result);
              return true;
            }
            case "Set":
            {
              // Set takes the stored value from the last argument and indexes with all the others,
              // so Set(1, 2, v) writes v at [1, 2].
              var valueToStore = args[args.Length - 1];
              var array = PopStackValue();
              var indexes = AsPrimitives<int>(args.Take(args.Length - 1).ToArray(), ElementType.I4);
              myInterpreterContext.SetArrayElement(array.Value, valueToStore, indexes);
              return true;
            }
          }

          throw InterpreterErrors.NotImplemented(
            $"Calling of array method {arrayMethod.Name} is not supported");
        }

        return false;
      }

      /// <summary>
      /// Handles RuntimeHelpers.InitializeArray when its second operand is an ldtoken field token,
      /// forwarding a debuggee field handle to the real method.
      /// </summary>
      private bool TryArrayInitializeCall(MethodInstantiation methodInstantiation)
      {
        var methodSpecification = methodInstantiation.MethodSpecification;
        if (methodSpecification.Method.Name != "InitializeArray" ||
            methodSpecification.OwnerType.FullName != "System.Runtime.CompilerServices.RuntimeHelpers")
          return false;

        /*
           ldtoken <PrivateImplementationDetails>/'<RawData>C98BAA9F51557B5C9B2C2C64EB499E7B09FEBD4FF7C21A729491BD220BBDB26E' 
           call void [System.Runtime]System.Runtime.CompilerServices.RuntimeHelpers::InitializeArray(class [System.Runtime]System.Array, valuetype [System.Runtime]System.RuntimeFieldHandle)
         */
        var topValue = TopStackValue();
        // Anything other than a field token on top is rejected with a plain exception rather than
        // a verification error.
        if (!(topValue is LdtokenOperandValue ldtokenOperandValue &&
              ldtokenOperandValue.Operand is FieldSpecification fieldSpecification))
        {
          throw new Exception("Unexpected parameters for InitializeArray method");
        }

        // The field handle is obtained from the context before anything is popped.
        var fieldHandle = myInterpreterContext.GetFieldInfoHandle(fieldSpecification, null, mySubstitution, true);

        // The token is popped only to discard it; the handle above replaces it in the call.
        var runtimeHandle = PopStackValue();
        var arrayValue = PopStackValue();
        myInterpreterContext.CallMethod(methodInstantiation, mySubstitution, arrayValue.Value, fieldHandle);

        return true;
      }

      /// <summary>
      /// Loads a local: slots below the frame's count come from the frame, and the slots up to the
      /// generated count are lazily created extra locals. For example, with 3 frame locals and 5
      /// generated ones, slot 3 is extraLocals[0], slot 4 is extraLocals[1], and slot 5 is a
      /// verification error.
      /// </summary>
      private IDebuggerStackValue LoadLocal(int variableIndex)
      {
        if (variableIndex < OriginFrameLocalsCount)
        {
          return GetPhysicalLocalVar(variableIndex);
        }

        if (variableIndex < generatedLocalsCount)
        {
          var extraLocalIndex = variableIndex - OriginFrameLocalsCount;
          var extraLocal = extraLocals[extraLocalIndex];
          // A fresh extra local starts uninitialized; Initobj and by-ref calls look for that
          // state, and reading its Value before it is assigned throws.
          if (extraLocal == null)
            extraLocal = extraLocals[extraLocalIndex] = new ExtraLocalValue();

          return extraLocal;
        }

        throw InterpreterErrors.VerificationError(
          $"Attempt to load from non-existent slot {variableIndex}");
      }

      /// <summary>
      /// Stores into a local slot, using the same split between physical and extra slots as
      /// LoadLocal.
      /// </summary>
      private void StoreLocal(IDebuggerStackValue value, int variableIndex)
      {
        if (variableIndex < OriginFrameLocalsCount)
        {
          // Physical locals are debuggee state, so writing them must be permitted first.
          AssertStateChangeAllowed();
          SetPhysicalLocalVar(variableIndex, value);
          return;
        }

        if (variableIndex < generatedLocalsCount)
        {
          var extraLocalIndex = variableIndex - OriginFrameLocalsCount;
          var extraLocal = extraLocals[extraLocalIndex];
          if (extraLocal != null)
          {
            // The existing slot object is reused, so addresses taken on it earlier keep seeing the
            // new value.
            extraLocal.Value = value.Value;
            return;
          }

          extraLocals[extraLocalIndex] = new ExtraLocalValue(value.Value);
          return;
        }

        throw InterpreterErrors.VerificationError(
          $"Attempt to store into non-existent slot {variableIndex}");
      }

      /// <summary>
      /// Lets Ret tell an empty stack (void) apart from a stored null.
      /// </summary>
      private TValue TryPopValue()
      {
        if (sp == 0)
          return null;

        return PopValue();
      }

      /// <summary>
      /// Fills from the end, so index 0 holds the earliest-pushed value, matching parameter order.
      /// </summary>
      private IDebuggerStackValue[] PopStackValues(int count)
      {
        var result = new IDebuggerStackValue[count];
        for (var i = count - 1; i >= 0; i--)
        {
          result[i] = PopStackValue();
        }

        return result;
      }

      /// <summary>
      /// The first substitution applies the specification's owner and method generic arguments, and
      /// the second applies the frame map.
      /// </summary>
      private IMetadataType[] GetSubstitutedParameterTypes(MethodSpecification methodSpecification,
        IMetadataType[] methodGenericParameters)
      {
        return methodSpecification.Method.Parameters.Select(x =>
            x.Type.SubstituteGenericArguments(methodSpecification, methodGenericParameters)
              .SubstituteGenericArguments(mySubstitution))
          .ToArray();
      }

      /// <summary>
      /// Pops one stack value per parameter, last parameter first, pairing the original stack value
      /// (kept for write-back) with the value to pass.
      /// </summary>
      private (IDebuggerStackValue, TValue)[] PopValuesBeforeMethodCall(IMetadataType[] parameters)
      {
        var values = new (IDebuggerStackValue, TValue)[parameters.Length];
        for (var i = parameters.Length - 1; i >= 0; i--)
        {
          var stackValue = PopStackValue();
          var parameterType = parameters[i];
          // Parameters that are not reference types pass the value as-is.
          if (!parameterType.IsReferenceType())
          {
            values[i] = (stackValue, stackValue.Value);
            continue;
          }

          switch (stackValue)
          {
            // A variable that already holds a managed pointer passes its current value as the
            // reference.
            case IPossibleManagedPointer {IsByRef: true}:
              values[i] = (stackValue, stackValue.Value);
              continue;
            case TargetAddressValue targetAddress:
              switch (targetAddress.OriginValue)
              {
                case LocalVarValue _:
                case ArgValue _:
                case FieldValue _:
                case SyntheticVariable _:
                  // An address of a local, argument, field or synthetic variable becomes a managed
                  // reference that the context prepares from the origin's current value; the
                  // origin is kept for write-back.
                  var preparedRef =
                    myInterpreterContext.PrepareManagedReferenceArgBeforeCall(targetAddress.OriginValue.Value,
                      parameterType, mySubstitution);
                  values[i] = (targetAddress.OriginValue, preparedRef);
                  continue;
                case ExtraLocalValue _:
                  // An address of an extra local gets a new default value of the referenced type,
                  // created through the context.
                  var metadataType = ((IMetadataReferenceType) parameterType).Type;
                  var newDefaultObject = myInterpreterContext.CreateDefaultValue(metadataType, mySubstitution);
                  values[i] = (targetAddress.OriginValue, newDefaultObject);
                  continue;
                default:
                  throw new ArgumentOutOfRangeException();
              }
            default:
              throw new ArgumentOutOfRangeException();
          }
        }

        return values;
      }

      private TValue[] PopValues(int count)
      {
        var result = new TValue[count];
        for (var i = count - 1; i >= 0; i--)
        {
          result[i] = PopValue();
        }

        return result;
      }

      /// <summary>
      /// No bounds check; overflow past MaxStack throws from the array access.
      /// </summary>
      private void PushValue(IDebuggerStackValue value)
      {
        myDebuggerStack[sp++] = value;
      }

      /// <summary>
      /// Raw values are wrapped so every stack entry shares the IDebuggerStackValue shape.
      /// </summary>
      private void PushValue(TValue value)
      {
        PushValue(new SimpleValue(value));
      }

      /// <summary>
      /// Every address on the stack is a TargetAddressValue around its origin; its numeric address
      /// is computed only when Value is read.
      /// </summary>
      private void PushValueAddress(IDebuggerStackValue value)
      {
        myDebuggerStack[sp++] = new TargetAddressValue(value, myInterpreterContext);
      }

      /// <summary>
      /// Tokens stay as raw operands until a call consumes them.
      /// </summary>
      private void PushLdtokenOperandValue(object operand)
      {
        myDebuggerStack[sp++] = new LdtokenOperandValue(operand);
      }

      /// <summary>
      /// Converts through IClrArithmetic to the target element type, with native int resolved to 4
      /// or 8 bytes by target bitness.
      /// </summary>
      private TValue ConvertPrimitive(TValue value, ElementType toType)
      {
        var primitive = myInterpreterContext.AsPrimitive(value, out var _);
        toType = toType.ResolveNativeInt(myInterpreterContext.TargetIs64Bit);
        var converted = myClrArithmetic.Conv(primitive, toType);
        return myInterpreterContext.CreatePrimitiveValue(converted);
      }

      /// <summary>
      /// Native ints such as array indexes and lengths are read as 32-bit int.
      /// </summary>
      private int PopNativeInt()
      {
        return PopInt32();
      }

      private int PopInt32()
      {
        return PopPrimitive<int>(ElementType.I4);
      }

      /// <exception cref="ExpectedInterpreterException">Primitive value is null reference or invalid ranges</exception>
      private T PopPrimitive<T>(ElementType elementType)
        where T : struct
      {
        var value = PopValue();
        return AsPrimitive<T>(value, elementType);
      }

      /// <summary>
      /// Reading Value evaluates the wrapper at this moment, so addresses become numbers and field
      /// wrappers read the field.
      /// </summary>
      private TValue PopValue()
      {
        return PopStackValue().Value;
      }

      /// <summary>
      /// An empty stack is reported through Assertion.Fail before the array is read.
      /// </summary>
      private IDebuggerStackValue PopStackValue()
      {
        if (sp == 0)
        {
          Assertion.Fail("Can't pop value: stack is empty");
        }

        return myDebuggerStack[--sp];
      }

      /// <summary>
      /// Peeks without popping so Call can check for a pending token first; returns null on an
      /// empty stack.
      /// </summary>
      [CanBeNull]
      private IDebuggerStackValue TopStackValue()
      {
        if (sp == 0)
        {
          return null;
        }

        return myDebuggerStack[sp - 1];
      }


      /// <summary>
      /// The first element is the value that was on top; callers name it as the right operand or
      /// the stored value.
      /// </summary>
      private (TValue, TValue) Pop2()
      {
        var (value1, value2) = PopStackValues2();

        return (value1.Value, value2.Value);
      }

      private (IDebuggerStackValue, IDebuggerStackValue) PopStackValues2()
      {
        var value1 = PopStackValue();
        var value2 = PopStackValue();

        return (value1, value2);
      }

      private long PopAddress()
      {
        return PopPrimitive<long>(ElementType.I8);
      }

      /// <summary>
      /// No bounds check; duplicating with an empty stack reads index -1.
      /// </summary>
      private void DupValue()
      {
        myDebuggerStack[sp] = myDebuggerStack[sp - 1];
        sp++;
      }

      /// <summary>
      /// Pops the condition and jumps only when it holds; otherwise execution continues with the
      /// next instruction.
      /// </summary>
      private void Branch1(Instruction instruction, Func<TValue, bool> condition)
      {
        var value = PopValue();
        if (condition(value))
        {
          ip = instruction.GetBranchTargetInstructionIndex(instructions);
        }
      }

      /// <summary>
      /// Pops two operands for a comparison and returns them as (right, left) in the same order
      /// Pop2 uses.
      /// </summary>
      private (object, object) Pop2PrimitivesForOp(Opcode opcode, bool referencesAllowed)
      {
        var (right, left) = Pop2();
        var leftIsReference = myInterpreterContext.IsReferenceValue(left);
        var rightIsReference = myInterpreterContext.IsReferenceValue(right);

        object value1, value2;
        // Two references compare by their debuggee addresses, so equality means identity.
        if (leftIsReference && rightIsReference)
        {
          value1 = myInterpreterContext.GetReferenceAddress(left);
          value2 = myInterpreterContext.GetReferenceAddress(right);
        }
        else
        {
          // Mixing a reference and a non-reference is a verification error.
          if (leftIsReference ^ rightIsReference)
          {
            throw InterpreterErrors.VerificationError($"Instruction '{opcode}' cannot be applied to a reference and non-reference");
          }

          value1 = myInterpreterContext.AsPrimitive(left, out var leftIsPointer);
          value2 = myInterpreterContext.AsPrimitive(right, out var rightIsPointer);
          // If either side is a pointer address, both are widened to int64, so the address and the
          // other value compare at one width.
          if (leftIsPointer || rightIsPointer)
          {
            value1 = myClrArithmetic.Conv(value1, ElementType.I8);
            value2 = myClrArithmetic.Conv(value2, ElementType.I8);
          }
        }

        // Returned swapped back to (right, left) so Branch2 and Compare2 can destructure as they
        // do.
        return (value2, value1);
      }

      /// <summary>
      /// Uses IClrArithmetic to decide the branch for the specific opcode, covering signed,
      /// unsigned and unordered forms.
      /// </summary>
      private void Branch2(Instruction instruction, bool referencesAllowed)
      {
        var (right, left) = Pop2PrimitivesForOp(instruction.Code, referencesAllowed);

        bool shouldBranch = myClrArithmetic.ShouldBranch(instruction.Code, left, right);

        if (shouldBranch)
        {
          ip = instruction.GetBranchTargetInstructionIndex(instructions);
        }
      }

      /// <summary>
      /// Pushes the comparison result as an int primitive.
      /// </summary>
      private void Compare2AndPushResult(Opcode opcode, bool referencesAllowed)
      {
        var compareResult = Compare2(opcode, referencesAllowed);
        PushValue(myInterpreterContext.CreatePrimitiveValue(compareResult));
      }

      private int Compare2(Opcode opcode, bool referencesAllowed)
      {
        var (right, left) = Pop2PrimitivesForOp(opcode, referencesAllowed);

        return myClrArithmetic.Compare(opcode, left, right);
      }

      /// <summary>
      /// Dereferences the top of the stack: an address wrapper yields its origin, a by-ref value is
      /// dereferenced through the context, and anything else is treated as a raw address and read
      /// with the given reader.
      /// </summary>
      private void LdInd(Func<long, TValue> readValueFromMemory)
      {
        var maybeTargetAddressValue = PopStackValue();
        if (maybeTargetAddressValue is TargetAddressValue targetAddressValue)
        {
          // The origin wrapper itself is pushed, so a later store through it still reaches the
          // original variable or field.
          PushValue(targetAddressValue.OriginValue);
          return;
        }

        var stackValue = UnwrapOriginValue(maybeTargetAddressValue);
        if (IsByRefValue(stackValue))
        {
          var dereferencedValue = myInterpreterContext.DereferenceByRef(stackValue.Value);
          PushValue(dereferencedValue);
          return;
        }

        // A raw address is read as a 64-bit integer before being passed to the reader.
        var address = AsPrimitive<long>(stackValue.Value, ElementType.I8);
        var loadedValue = readValueFromMemory(address);
        PushValue(loadedValue);
      }

      private void LdInd(ElementType elementType)
      {
        // Typed loads read the opcode's element type from memory, with native int resolved by
        // bitness.
        LdInd(address => myInterpreterContext.CopyValueFromMemory(address,
          elementType.ResolveNativeInt(myInterpreterContext.TargetIs64Bit)));
      }

      private void LdIndRef()
      {
        // Reference loads turn the pointer-sized value at the address into an object reference.
        LdInd(address => myInterpreterContext.GetReferenceFromAddress(address));
      }

      private void LdIndValueType(IMetadataType requiredMetadataType)
      {
        // Value-type loads copy a whole value of the given type from memory, using the
        // substitution for generic types.
        LdInd(address =>
          myInterpreterContext.CopyValueFromMemory(address, requiredMetadataType, mySubstitution));
      }

      private void StIndRef()
      {
        // Reference stores write the object's reference into memory at the address.
        StValue((address, value) => myInterpreterContext.WriteReferenceAddressToMemory(address, value));
      }

      private void StInd(ElementType elementType)
      {
        StValue((address, value) =>
        {
          myInterpreterContext.CopyValueToMemory(address, value,
            elementType.ResolveNativeInt(myInterpreterContext.TargetIs64Bit));
        });
      }

      private void StObj(IMetadataType metadataType)
      {
        StValue((address, value) =>
        {
          myInterpreterContext.CopyValueToMemory(address, value, metadataType, mySubstitution);
        });
      }

      /// <summary>
      /// Stack order is address then value; the value is unwrapped to its origin first. Variable
      /// wrappers and synthetic variables are written directly, and only other addresses fall back
      /// to raw memory.
      /// </summary>
      private void StValue(Action<long, TValue> storeByAddress)
      {
        var value = UnwrapOriginValue(PopStackValue());
        var address = PopStackValue();

        // An argument or local wrapper in the address position is one loaded by ldarg or ldloc as
        // a managed pointer, so the store updates it directly.
        if (address is ArgValue arg)
        {
          arg.Value = value.Value;
          return;
        }

        if (address is LocalVarValue local)
        {
          local.Value = value.Value;
          return;
        }

        // A synthetic variable's address is written back by name through the context.
        if (address is TargetAddressValue {OriginValue: SyntheticVariable syntheticVariable})
        {
          myInterpreterContext.SetSyntheticVariable(syntheticVariable.Name, value.Value, syntheticVariable.ClassType,
            mySubstitution);
          return;
        }

        // Any other address is read as a 64-bit value, which for a TargetAddressValue is the
        // origin's debuggee address.
        var rawAddress = AsAddress(address.Value);

        storeByAddress(rawAddress, value.Value);
      }

      /// <summary>
      /// Strips nested address wrappers recursively, so an address of an address still reaches the
      /// innermost variable.
      /// </summary>
      protected static IDebuggerStackValue UnwrapOriginValue(IDebuggerStackValue stackValue)
      {
        if (stackValue is TargetAddressValue targetAddressValue)
        {
          return UnwrapOriginValue(targetAddressValue.OriginValue);
        }

        return stackValue;
      }

      /// <summary>
      /// A value is by-ref if the context says so or if its wrapper is a variable marked by-ref.
      /// </summary>
      private bool IsByRefValue(IDebuggerStackValue value)
      {
        return myInterpreterContext.IsByRef(value.Value) ||
               value is IPossibleManagedPointer { IsByRef: true };
      }

      /// <summary>
      /// Gates every write to debuggee state: stores into physical locals, fields, static fields
      /// and array elements.
      /// </summary>
      private void AssertStateChangeAllowed()
      {
        myInterpreterContext.AssertTargetInvokeAllowed();
      }
    }

    /// <summary>
    /// Immutable stack entry for a computed value with no origin to write back to.
    /// </summary>
    public class SimpleValue : IDebuggerStackValue
    {
      public SimpleValue(TValue value)
      {
        Value = value;
      }

      public TValue Value { get; }
    }

    /// <summary>
    /// Address of another stack value; the origin is kept so loads and stores can act on it without
    /// touching raw memory.
    /// </summary>
    public class TargetAddressValue : IDebuggerStackValue
    {
      private readonly IInterpreterContext<TValue> myContext;

      public IDebuggerStackValue OriginValue { get; }

      public TargetAddressValue(IDebuggerStackValue originValue, IInterpreterContext<TValue> context)
      {
        OriginValue = originValue;
        myContext = context;
      }

      public TValue Value
      {
        get
        {
          // The address is asked of the context on each read, so it reflects the origin's current
          // value.
          var addressInDebuggee = myContext.GetValueAddress(OriginValue.Value);
          return myContext.CreatePrimitiveValue(addressInDebuggee);
        }
      }
    }

    /// <summary>
    /// Evaluator-side storage for a generated local beyond the frame's; null in myValue means never
    /// assigned.
    /// </summary>
    public class ExtraLocalValue : IDebuggerStackValue
    {
      [CanBeNull] private TValue myValue;

      public ExtraLocalValue()
      {
      }

      public ExtraLocalValue(TValue value)
      {
        Value = value;
      }

      /// <summary>
      /// Initobj and PopValuesBeforeMethodCall check this to decide whether a fresh value has to be
      /// created.
      /// </summary>
      public bool IsInitialized => myValue != null;

      [NotNull]
      public TValue Value
      {
        [NotNull]
        get
        {
          var valueSnapshot = myValue;

          if (valueSnapshot == null)
          {
            throw InterpreterErrors.InternalError(
              "An attempt to get value of unitialized synthetic local variable");
          }

          return valueSnapshot;
        }
        // Null may be stored, which returns the local to the uninitialized state.
        [CanBeNull] set => myValue = value;
      }
    }

    /// <summary>
    /// Holds an ldtoken operand until a call consumes it; reading Value always throws because raw
    /// runtime handles are not materialized.
    /// </summary>
    public class LdtokenOperandValue : IDebuggerStackValue
    {
      public object Operand { get; }

      public LdtokenOperandValue(object operand)
      {
        Operand = operand;
      }

      public TValue Value
      {
        get { throw InterpreterErrors.InternalError("Creating of raw RuntimeHandle objects is not supported"); }
      }
    }

    /// <summary>
    /// Holds the method loaded by Ldftn or Ldvirtftn for delegate construction; its Value always
    /// throws.
    /// </summary>
    public class FunctionPointerValue : IDebuggerStackValue
    {
      public MethodInstantiation MethodInstantiation { get; }

      public FunctionPointerValue(MethodInstantiation methodInstantiation)
      {
        MethodInstantiation = methodInstantiation;
      }

      /// <exception cref="NotSupportedYetException">Loading method pointer without Delegate.Create method can't be expressed in managed code</exception>
      public TValue Value
      {
        get { throw new NotSupportedYetException("Raw method pointers are not supported"); }
      }
    }

    /// <summary>
    /// Live view of a frame argument: reads and writes go through the context by index each time,
    /// with no cached value.
    /// </summary>
    public class ArgValue : IDebuggerStackValue, IPossibleManagedPointer
    {
      private readonly int myIndex;
      private readonly IInterpreterContext<TValue> myInterpreterContext;

      public ArgValue(int index, bool isByRef, IInterpreterContext<TValue> interpreterContext)
      {
        IsByRef = isByRef;
        myIndex = index;
        myInterpreterContext = interpreterContext;
      }

      /// <summary>
      /// Set from the method signature when the wrapper is created; it controls dereferencing and
      /// by-ref argument passing.
      /// </summary>
      public bool IsByRef { get; }

      public TValue Value
      {
        get { return myInterpreterContext.GetArgument(myIndex); }
        set { myInterpreterContext.SetArgument(myIndex, value); }
      }
    }

    /// <summary>
    /// Live view of a physical frame local, read and written through the context by index.
    /// </summary>
    public class LocalVarValue : IDebuggerStackValue, IPossibleManagedPointer
    {
      private readonly int myIndex;
      private readonly IInterpreterContext<TValue> myInterpreterContext;

      public LocalVarValue(int index, bool isByRef, IInterpreterContext<TValue> interpreterContext)
      {
        IsByRef = isByRef;
        myIndex = index;
        myInterpreterContext = interpreterContext;
      }

      public bool IsByRef { get; }

      public TValue Value
      {
        get { return myInterpreterContext.GetLocal(myIndex); }
        set { myInterpreterContext.SetLocal(myIndex, value); }
      }
    }

    /// <summary>
    /// Snapshot of a synthetic variable taken when its address was requested; writes go through the
    /// context by Name, and this Value stays unchanged.
    /// </summary>
    private class SyntheticVariable : IDebuggerStackValue
    {
      public SyntheticVariable(TValue value, string name, IMetadataType classType)
      {
        Value = value;
        Name = name;
        ClassType = classType;
      }

      /// <summary>
      /// The key the context uses to find the variable when it is written back.
      /// </summary>
      public string Name { get; }

      public TValue Value { get; }

      /// <summary>
      /// The variable's declared type, passed back with writes so the context can convert the new
      /// value.
      /// </summary>
      public IMetadataType ClassType { get; }
    }

    /// <summary>
    /// Lazy view of an instance or static field: every read and write goes to the debuggee through
    /// the context.
    /// </summary>
    private class FieldValue : IDebuggerStackValue
    {
      private readonly IInterpreterContext<TValue> myInterpreterContext;
      private readonly FieldSpecification myFieldSpecification;

      private readonly IDictionary<IMetadataTypeParameter, IMetadataType> mySubstitution;

      [CanBeNull]
      private readonly TValue myOwner;

      public FieldValue(IInterpreterContext<TValue> interpreterContext, FieldSpecification fieldSpecification,
        IDictionary<IMetadataTypeParameter, IMetadataType> substitution,
        [CanBeNull] TValue owner)
      {
        myInterpreterContext = interpreterContext;
        myFieldSpecification = fieldSpecification;
        mySubstitution = substitution;
        myOwner = owner;
      }

      /// <summary>
      /// A null owner marks a static field; Ldsfld and Ldsflda create wrappers without one, and
      /// Ldfld and Ldflda reject null references before creating theirs.
      /// </summary>
      private bool IsStatic => myOwner is null;

      public TValue Value
      {
        get
        {
          return IsStatic
            ? myInterpreterContext.GetStaticFieldValue(myFieldSpecification, mySubstitution)
            : myInterpreterContext.GetFieldValue(myFieldSpecification, mySubstitution, myOwner);
        }
        set
        {
          if (IsStatic)
          {
            myInterpreterContext.SetStaticFieldValue(myFieldSpecification, mySubstitution, value);
            return;
          }

          myInterpreterContext.SetFieldValue(myFieldSpecification, mySubstitution, myOwner, value);
        }
      }
    }

    /// <summary>
    /// Marks wrappers whose variable may itself hold a managed pointer, as ref parameters and ref
    /// locals do.
    /// </summary>
    public interface IPossibleManagedPointer
    {
      bool IsByRef { get; }
    }

    /// <summary>
    /// Common shape of every evaluation stack entry; Value gives the current debuggee value, and
    /// some kinds throw when it is read.
    /// </summary>
    public interface IDebuggerStackValue
    {
      TValue Value { get; }
    }
  }
}
