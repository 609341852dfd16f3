/*
 * Runs a byte array of opcodes against a Module and returns the last value left on the stack. Run
 * reads one opcode byte at a time and calls the matching entry of the handler table; each handler
 * reads its own inline operands from the same reader and works on the shared ValueStack. Operands
 * are StackValue objects, and pushing turns locations such as array elements, fields and arguments
 * into value snapshots through AsWrapper. The bottom of the stack holds locals reserved by opcode
 * 34, while protected regions registered on CallStack steer Leave and EndFinally by moving the
 * stream position. Metadata tokens resolve through the module once and are cached, and objects
 * pinned during a run are released when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class BytecodeInterpreter
{
	/// <summary>
	/// Shared by every handler; its bottom targetSize slots are locals reserved by opcode 34, and
	/// everything above them is the evaluation stack.
	/// </summary>
	private ValueStack valueStack;

	/// <summary>
	/// Holds both opcodes and inline operands; a jump works by setting its stream Position to a
	/// byte offset in the code.
	/// </summary>
	private ByteReader reader;

	private Module module;

	/// <summary>
	/// Filled by ResolveCachedMember, so each token goes through Module.ResolveMember once per
	/// interpreter.
	/// </summary>
	private Dictionary<int, MemberInfo> members = new Dictionary<int, MemberInfo>();

	/// <summary>
	/// Regions registered by opcode 46; Leave and EndFinally pick the next handler to run from its
	/// top entry.
	/// </summary>
	private CallStack callStack;

	/// <summary>
	/// Each entry takes no arguments and reads its inline operands itself, so an instruction's byte
	/// layout is set by its handler. Opcode 46 reads two Int32 values, a byte and two more Int32
	/// values in that order, because C# evaluates arguments left to right.
	/// </summary>
	private CachedEntry[] handlers;

	/// <summary>
	/// Set by Run; opcodes 37 and 38 read and write its elements by index, so stores land in the
	/// array passed to Run.
	/// </summary>
	private object[] arguments;

	/// <summary>
	/// Created by each Run and disposed when it ends; opcode 45 pins through it.
	/// </summary>
	private ArgumentConverter converter;

	// Where the current leave goes on once its finally handlers have run.
	private int leaveTarget;

	/// <summary>
	/// The table position is the opcode: 0 pushes an inline Int64 and 1 multiplies; 2 to 11 use
	/// Int32Value, 12 to 19 Int64Value, 20 to 26 ConversionOps, 27 and 28 ConversionOperators, 29
	/// to 31 AddressValue; 32 sets tag bit 1 on the top value and 33 pushes a popped value's tag;
	/// 34 to 38 handle locals and arguments; 39 to 45 handle elements, fields, ValueBox, type tests
	/// and pinning; 46 to 48 handle regions. A byte above 48 throws IndexOutOfRangeException in
	/// Run.
	/// </summary>
	public BytecodeInterpreter(byte[] code, Module module)
	{
		reader = new ByteReader(code);
		valueStack = new ValueStack();
		callStack = new CallStack();
		this.module = module;
		// Indexed by opcode.
		handlers = new CachedEntry[]
		{
			PushNextLong,
			MultiplyInt64,
			() => ApplyBinary(Int32Value.Add),
			() => ApplyBinary(Int32Value.Multiply),
			() => ApplyBinary(Int32Value.BitwiseNand),
			() => ApplyBinary(Int32Value.BitwiseNor),
			() => ApplyBinary(Int32Value.Modulo),
			() => ApplyBinary(Int32Value.Divide),
			() => ApplyBinary(Int32Value.ShiftLeft),
			() => ApplyBinary(Int32Value.ShiftRight),
			() => ApplyBinary(Int32Value.Compare),
			() => ApplyUnary(Int32Value.Truncate),
			() => ApplyBinary(Int64Value.Add),
			() => ApplyBinary(Int64Value.Remainder),
			() => ApplyBinary(Int64Value.Divide),
			() => ApplyBinary(Int64Value.ShiftLeft),
			() => ApplyBinary(Int64Value.ShiftRight),
			() => ApplyBinary(Int64Value.BitwiseNor),
			() => ApplyBinary(Int64Value.Compare),
			() => ApplyUnary(Int64Value.FromUnsigned),
			() => ApplyBinary(ConversionOps.Add),
			() => ApplyBinary(ConversionOps.Multiply),
			() => ApplyBinary(ConversionOps.Divide),
			() => ApplyBinary(ConversionOps.Compare),
			() => ApplyUnary(ConversionOps.Negate),
			() => ApplyUnary(ConversionOps.ConvertToUInt64),
			() => ApplyUnary(ConversionOps.FromUInt64),
			() => ApplyUnary(ConversionOperators.Truncate),
			() => valueStack.Push(new ConversionOperators(valueStack.Pop().ToUInt16())),
			() => ApplyBinary(AddressValue.AddDispatch),
			() => ApplyBinary(AddressValue.CompareDispatch),
			() => ApplyBinary(AddressValue.ShiftLeftDispatch),
			// Marks the top as the unsigned right operand of the next op.
			() => valueStack.Peek().SetTag(valueStack.Peek().GetTag() | 1),
			() => valueStack.Push(new Int32Value(valueStack.Pop().GetTag())),
			() => valueStack.SetIndex(reader.ReadInt32()),
			() => valueStack.Push(valueStack.GetAt(reader.ReadInt32()).Clone()),
			() => valueStack.SetAt(reader.ReadInt32(), valueStack.Pop()),
			() => valueStack.Push(new ArrayElementSlot(arguments, reader.ReadInt32())),
			() => new ArrayElementSlot(arguments, reader.ReadInt32()).SetValue(valueStack.Pop().GetValue()),
			LoadElement,
			StoreElement,
			LoadField,
			StoreField,
			() => valueStack.Push(new ValueBox(valueStack.Pop())),
			() => valueStack.Push(new BoolOperand(ResolveType(reader.ReadInt32()).IsInstanceOfType(valueStack.Pop().GetValue()))),
			() => valueStack.Push(new AddressValue(new Int64Value(converter.Pin(valueStack.Pop().GetValue()).ToInt64()))),
			() => callStack.Register(reader.ReadInt32(), reader.ReadInt32(), reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32()),
			Leave,
			EndFinally
		};
	}

	/// <summary>
	/// Position is not reset, so a later call on the same instance starts at the end and runs no
	/// opcodes. An empty stack at the end makes the final Pop throw ArgumentOutOfRangeException.
	/// </summary>
	public object Run(params object[] args)
	{
		arguments = args;
		// Pinned arguments are released when the run ends, however it ends.
		using (converter = new ArgumentConverter())
		{
			while (reader.BaseStream.Position < reader.BaseStream.Length)
			{
				// Handlers may move Position, and the loop reads the next opcode from wherever it
				// now is; a jump to the code's length ends the run.
				handlers[reader.ReadByte()]();
			}
		}
		// Read after the converter is disposed, so an address pinned by opcode 45 is no longer
		// pinned at this point.
		return valueStack.Pop().GetValue();
	}

	/// <summary>
	/// The right operand is the top of the stack: pushing 7 then 2 calls operation(7, 2). The
	/// result goes through Push and so through AsWrapper.
	/// </summary>
	private void ApplyBinary(Func<StackValue, StackValue, StackValue> operation)
	{
		StackValue right = valueStack.Pop();
		StackValue left = valueStack.Pop();
		valueStack.Push(operation(left, right));
	}

	private void ApplyUnary(Func<StackValue, StackValue> operation)
	{
		valueStack.Push(operation(valueStack.Pop()));
	}

	/// <summary>
	/// The array sits below the index. Push turns the slot into a snapshot for primitive element
	/// types, or into a LogicalOps that reads through the slot.
	/// </summary>
	private void LoadElement()
	{
		int index = valueStack.Pop().ToInt32();
		Array array = (Array)valueStack.Pop().GetValue();
		valueStack.Push(new ArrayElementSlot(array, index));
	}

	/// <summary>
	/// Operands from the bottom are array, index, value. Integral element types convert with
	/// Convert, so storing 300 into a byte[] throws OverflowException rather than wrapping.
	/// </summary>
	private void StoreElement()
	{
		object value = valueStack.Pop().GetValue();
		int index = valueStack.Pop().ToInt32();
		Array array = (Array)valueStack.Pop().GetValue();
		new ArrayElementSlot(array, index).SetValue(value);
	}

	/// <summary>
	/// The field token follows the opcode as an Int32. An owner operand is popped even for a static
	/// field, where reflection ignores the instance.
	/// </summary>
	private void LoadField()
	{
		FieldInfo field = (FieldInfo)ResolveCachedMember(reader.ReadInt32());
		valueStack.Push(new FieldAccess(field, valueStack.Pop()));
	}

	/// <summary>
	/// Pops the value before the owner, so the owner must have been pushed first.
	/// </summary>
	private void StoreField()
	{
		FieldInfo field = (FieldInfo)ResolveCachedMember(reader.ReadInt32());
		object value = valueStack.Pop().GetValue();
		new FieldAccess(field, valueStack.Pop()).SetValue(value);
	}

	/// <summary>
	/// The target is a byte offset. Trim drops the evaluation stack down to the locals, and the
	/// target goes to callStack.SetIndex before GoToNextHandler reads the top region.
	/// </summary>
	private void Leave()
	{
		// A leave inside a finally overwrites this, so the latest target is the one reached when
		// no region is left.
		leaveTarget = reader.ReadInt32();
		valueStack.Trim();
		callStack.SetIndex(leaveTarget);
		GoToNextHandler();
	}

	/// <summary>
	/// Ends one handler by popping its region, then continues with the next region or, once none is
	/// left, with the saved leave target.
	/// </summary>
	private void EndFinally()
	{
		callStack.Pop();
		GoToNextHandler();
	}

	private void GoToNextHandler()
	{
		// The innermost region left is on top; once none is left, the leave reaches its target.
		if (callStack.Depth() > 0)
		{
			// Jumps to the first offset of the first record added to the top region; a region with
			// no records makes this indexer throw.
			reader.BaseStream.Position = callStack.Peek().GetItems()[0].GetFirst();
		}
		else
		{
			reader.BaseStream.Position = leaveTarget;
		}
	}

	/// <summary>
	/// If ResolveMember throws for a token, the exception propagates and nothing is cached for that
	/// token.
	/// </summary>
	private MemberInfo ResolveCachedMember(int token)
	{
		MemberInfo member;
		if (!members.TryGetValue(token, out member))
		{
			member = module.ResolveMember(token);
			members[token] = member;
		}
		return member;
	}

	/// <summary>
	/// Used by opcode 44; a token that names a field or method throws InvalidOperationException.
	/// </summary>
	private Type ResolveType(int token)
	{
		MemberInfo member = ResolveCachedMember(token);
		Type type = member as Type;
		if (type != null)
		{
			return type;
		}
		throw new InvalidOperationException();
	}

	/// <summary>
	/// Same operand order as ApplyBinary.
	/// </summary>
	private void MultiplyInt64()
	{
		StackValue right = valueStack.Pop();
		StackValue left = valueStack.Pop();
		valueStack.Push(Int64Value.Multiply(left, right));
	}

	/// <summary>
	/// The operand is the next 8 bytes, read little-endian.
	/// </summary>
	private void PushNextLong()
	{
		valueStack.Push(new Int64Value(reader.ReadInt64()));
	}

	/// <summary>
	/// Keeps one GCHandle per Pin call for a single run; Dispose frees them all, so every address
	/// handed out is invalid after the run.
	/// </summary>
	private sealed class ArgumentConverter : IDisposable
	{
		private List<GCHandle> handles = new List<GCHandle>();

		public void Dispose()
		{
			foreach (GCHandle handle in handles)
			{
				handle.Free();
			}
			handles.Clear();
		}

		public IntPtr Pin(object value)
		{
			// A pinned handle throws ArgumentException for objects with non-blittable content;
			// pinning the same object twice adds two handles, and both are freed.
			GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
			handles.Add(handle);
			return handle.AddrOfPinnedObject();
		}
	}

	/// <summary>
	/// Index 0 of the list is the bottom of the stack.
	/// </summary>
	private sealed class ValueStack : IIndexStore
	{
		private int targetSize;

		private List<StackValue> items = new List<StackValue>();

		/// <summary>
		/// A negative index counts from Count - 1: with five items, -1 selects index 3 and -2
		/// selects index 2. Unlike Push, the value is stored without AsWrapper.
		/// </summary>
		public StackValue SetAt(int index, StackValue value)
		{
			if (index < 0)
			{
				index += items.Count - 1;
			}
			items[index] = value;
			return value;
		}

		public StackValue GetAt(int index)
		{
			// Same mapping as SetAt.
			if (index < 0)
			{
				index += items.Count - 1;
			}
			return items[index];
		}

		/// <summary>
		/// On an empty stack the list indexer throws ArgumentOutOfRangeException.
		/// </summary>
		public StackValue Pop()
		{
			int last = items.Count - 1;
			StackValue value = items[last];
			items.RemoveAt(last);
			return value;
		}

		/// <summary>
		/// Inserts size null slots under whatever is already there. Loading a slot that was never
		/// set fails when opcode 35 calls Clone on null.
		/// </summary>
		public override void SetIndex(int size)
		{
			targetSize = size;
			for (int i = 0; i < targetSize; i++)
			{
				items.Insert(0, null);
			}
		}

		/// <summary>
		/// AsWrapper turns locations and BoolOperand into value objects, while NumberBase values go
		/// in as they are; opcode 32 therefore changes the tag of that object itself. A value
		/// loaded from a local is a clone, so the local's own tag stays.
		/// </summary>
		public void Push(StackValue value)
		{
			items.Add(value.AsWrapper());
		}

		public StackValue Peek()
		{
			return items[items.Count - 1];
		}

		/// <summary>
		/// Removes from position targetSize upward and keeps the locals: with 3 locals and 5 items
		/// it removes 2.
		/// </summary>
		public void Trim()
		{
			while (items.Count > targetSize)
			{
				items.RemoveAt(targetSize);
			}
		}

		public override int GetIndex()
		{
			return items.Count;
		}
	}

	/// <summary>
	/// Produced by opcode 44; it never stays on the stack, because Push replaces it with Int32Value
	/// 1 or 0.
	/// </summary>
	private sealed class BoolOperand : StackValue
	{
		private bool flag;

		public override NumberBase AsWrapper()
		{
			return new Int32Value(ToInt32());
		}

		public override int ToInt32()
		{
			return flag ? 1 : 0;
		}

		public override object GetValue()
		{
			return flag;
		}

		public override void SetValue(object value)
		{
			flag = Convert.ToBoolean(value);
		}

		public override StackValue Clone()
		{
			return new BoolOperand(flag);
		}

		public BoolOperand(bool value)
		{
			flag = value;
		}
	}

	private sealed partial class ArrayElementSlot : MemberAccessor
	{
		private int index;

		private Array array;

		public override object GetValue()
		{
			return array.GetValue(index);
		}

		public override StackValue Clone()
		{
			return new ArrayElementSlot(array, index);
		}

		/// <summary>
		/// For object[], such as the argument array, the type code is Object and the value is
		/// stored as given. Convert rounds half to even, so storing 2.5 into an int[] stores 2.
		/// </summary>
		public override void SetValue(object value)
		{
			switch (Type.GetTypeCode(GetRuntimeType()))
			{
			case TypeCode.Char:
				value = Convert.ToChar(value);
				break;
			case TypeCode.SByte:
				value = Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = Convert.ToByte(value);
				break;
			case TypeCode.Int16:
				value = Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = Convert.ToUInt64(value);
				break;
			}
			array.SetValue(value, index);
		}

		/// <summary>
		/// The declared element type of the array, not the type of the value it holds.
		/// </summary>
		public override Type GetRuntimeType()
		{
			return array.GetType().GetElementType();
		}

		public ArrayElementSlot(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}
	}

	private sealed class ValueBox : NumberBase
	{
		private StackValue inner;

		public override Type GetRuntimeType()
		{
			return inner.GetRuntimeType();
		}

		public override short ToInt16()
		{
			short value = inner.ToInt16();
			Thread.MemoryBarrier();
			return value;
		}

		public override ushort ToUInt16()
		{
			ushort value = inner.ToUInt16();
			Thread.MemoryBarrier();
			return value;
		}

		public override double ToDouble()
		{
			double value = inner.ToDouble();
			Thread.MemoryBarrier();
			return value;
		}

		public override StackValue Clone()
		{
			throw new InvalidOperationException();
		}

		public override int ToInt32()
		{
			int value = inner.ToInt32();
			Thread.MemoryBarrier();
			return value;
		}

		public override bool IsNullValue()
		{
			return inner.IsNullValue();
		}

		public override ulong ToUInt64()
		{
			ulong value = inner.ToUInt64();
			Thread.MemoryBarrier();
			return value;
		}

		public override long ToInt64()
		{
			long value = inner.ToInt64();
			Thread.MemoryBarrier();
			return value;
		}

		public override byte ToByte()
		{
			byte value = inner.ToByte();
			Thread.MemoryBarrier();
			return value;
		}

		public override float ToSingle()
		{
			float value = inner.ToSingle();
			Thread.MemoryBarrier();
			return value;
		}

		public override object GetValue()
		{
			object value = inner.GetValue();
			Thread.MemoryBarrier();
			return value;
		}

		public override uint ToUInt32()
		{
			uint value = inner.ToUInt32();
			Thread.MemoryBarrier();
			return value;
		}

		public override object GetFieldValue(FieldInfo field)
		{
			object value = inner.GetFieldValue(field);
			Thread.MemoryBarrier();
			return value;
		}

		public override void SetValue(object value)
		{
			Thread.MemoryBarrier();
			inner.SetValue(value);
		}

		public override sbyte ToSByte()
		{
			sbyte value = inner.ToSByte();
			Thread.MemoryBarrier();
			return value;
		}

		public override bool ToBoolean()
		{
			bool value = inner.ToBoolean();
			Thread.MemoryBarrier();
			return value;
		}

		public override void SetFieldValue(FieldInfo field, object value)
		{
			Thread.MemoryBarrier();
			inner.SetFieldValue(field, value);
		}

		public ValueBox(StackValue inner)
		{
			this.inner = inner;
		}
	}

	private sealed partial class FieldAccess : MemberAccessor
	{
		/// <summary>
		/// The owner stays a StackValue, so the field is read from owner.GetValue() at each access,
		/// not when the FieldAccess is made.
		/// </summary>
		private StackValue owner;

		private FieldInfo field;

		public override StackValue Clone()
		{
			return new FieldAccess(field, owner);
		}

		public override Type GetRuntimeType()
		{
			return field.FieldType;
		}

		public override object GetValue()
		{
			return owner.GetFieldValue(field);
		}

		public override void SetValue(object value)
		{
			owner.SetFieldValue(field, value);
		}

		public FieldAccess(FieldInfo field, StackValue owner)
		{
			this.field = field;
			this.owner = owner;
		}
	}

	/// <summary>
	/// Stored in an Entry; GoToNextHandler uses first as a jump offset.
	/// </summary>
	private sealed class EdgeRecord
	{
		private int first;

		private int second;

		private byte flags;

		public int GetFirst()
		{
			return first;
		}

		public int GetSecond()
		{
			return second;
		}

		public byte GetFlags()
		{
			return flags;
		}

		public EdgeRecord(int first, int second, byte flags)
		{
			this.first = first;
			this.second = second;
			this.flags = flags;
		}
	}

	private sealed partial class ConversionOps : NumberBase
	{
		/// <summary>
		/// Arithmetic builds new objects, so operands are never changed.
		/// </summary>
		private double doubleValue;

		public static StackValue Negate(StackValue value)
		{
			return new ConversionOps(-value.ToDouble());
		}

		public static StackValue Compare(StackValue left, StackValue right)
		{
			double first = left.ToDouble();
			double second = right.ToDouble();
			int flags = 0;
			// Equal sets 4 and less-than sets 32, as Int64Value.Compare does. Greater-than and any
			// comparison with NaN leave the flags at 0.
			if (first == second)
			{
				flags |= 4;
			}
			else if (first < second)
			{
				flags |= 32;
			}
			return new Int32Value(flags);
		}

		public static StackValue Multiply(StackValue left, StackValue right)
		{
			return new ConversionOps(left.ToDouble() * right.ToDouble());
		}

		/// <summary>
		/// Bit 1 of the operand's tag selects the unsigned range (-1, 2^64); otherwise the signed
		/// range is checked. A value outside it sets 64 in the result's tag, so 1e20 unsigned-free
		/// gives tag 64, and NaN fails both tests.
		/// </summary>
		public static StackValue ConvertToUInt64(StackValue value)
		{
			double number = value.ToDouble();
			ulong result = (ulong)(long)number;
			int flags = 0;
			if ((value.GetTag() & 1) != 0)
			{
				if (!(number > -1d && number < 1.8446744073709552E19))
				{
					flags |= 64;
				}
				// In the unsigned case, a result at or above 2^63 is rebuilt from the part above
				// 2^63, converted through long, plus 2^63.
				if (result >= 9.223372036854776E18)
				{
					result = (ulong)(long)(number - 9.223372036854776E18) + 9223372036854775808UL;
				}
			}
			else if (!(number > -9.223372036854778E18 && number < 9.223372036854776E18))
			{
				flags |= 64;
			}
			StackValue converted = new Int64Value((long)result);
			converted.SetTag(flags);
			return converted;
		}

		public override float ToSingle()
		{
			return (float)doubleValue;
		}

		public override char ToChar()
		{
			return (char)doubleValue;
		}

		/// <summary>
		/// Truncates toward zero, going through int in a 32-bit process and through long otherwise.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			long value;
			if (IntPtr.Size == 4)
			{
				value = (int)doubleValue;
			}
			else
			{
				value = (long)doubleValue;
			}
			return new IntPtr(value);
		}

		public override UIntPtr ToNativeUInt()
		{
			ulong value;
			if (IntPtr.Size == 4)
			{
				value = (uint)doubleValue;
			}
			else
			{
				value = (ulong)doubleValue;
			}
			return new UIntPtr(value);
		}

		public override bool ToBoolean()
		{
			return Convert.ToBoolean(doubleValue);
		}

		public static StackValue Add(StackValue left, StackValue right)
		{
			return new ConversionOps(left.ToDouble() + right.ToDouble());
		}

		public override Type GetRuntimeType()
		{
			return typeof(double);
		}

		public override object GetValue()
		{
			return doubleValue;
		}

		public static StackValue Divide(StackValue left, StackValue right)
		{
			return new ConversionOps(left.ToDouble() / right.ToDouble());
		}

		public override long ToInt64()
		{
			return (long)doubleValue;
		}

		/// <summary>
		/// Unboxes, so only a boxed double is accepted; a boxed int throws InvalidCastException.
		/// </summary>
		public override void SetValue(object value)
		{
			doubleValue = (double)value;
		}

		public override double ToDouble()
		{
			return doubleValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)doubleValue;
		}

		public override int ToInt32()
		{
			return (int)doubleValue;
		}

		/// <summary>
		/// Tag bit 1 decides how the 64 bits are read: all bits set gives -1.0 without it and about
		/// 1.8446744073709552E19 with it.
		/// </summary>
		public static StackValue FromUInt64(StackValue value)
		{
			ulong raw = value.ToUInt64();
			double number;
			if ((value.GetTag() & 1) == 0)
			{
				number = (long)raw;
			}
			else
			{
				number = raw;
			}
			return new ConversionOps(number);
		}

		public override short ToInt16()
		{
			return (short)doubleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)doubleValue;
		}

		public ConversionOps(double value)
		{
			doubleValue = value;
		}
	}

	/// <summary>
	/// Base of every operand: a value or a location, plus an int tag. Bit 1 marks an unsigned
	/// operand (opcode 32), and 64 records a failed range check from ConvertToUInt64.
	/// </summary>
	private abstract class StackValue
	{
		private int tag;

		public int GetTag()
		{
			return tag;
		}

		public void SetTag(int value)
		{
			tag = value;
		}

		public abstract NumberBase AsWrapper();

		public abstract object GetValue();

		public abstract void SetValue(object value);

		/// <summary>
		/// Shallow copy; the types holding an array or an owner override this, and their copies
		/// share the same array or owner.
		/// </summary>
		public virtual StackValue Clone()
		{
			return (StackValue)MemberwiseClone();
		}

		/// <summary>
		/// Throws NullReferenceException when GetValue returns null.
		/// </summary>
		public virtual Type GetRuntimeType()
		{
			return GetValue().GetType();
		}

		public virtual bool IsNullValue()
		{
			return GetValue() == null;
		}

		public virtual object GetFieldValue(FieldInfo field)
		{
			return field.GetValue(GetValue());
		}

		public virtual void SetFieldValue(FieldInfo field, object value)
		{
			field.SetValue(GetValue(), value);
		}

		/// <summary>
		/// Convert.ToInt64 rounds doubles half to even, so 2.5 gives 2, and throws
		/// OverflowException when the value is out of range.
		/// </summary>
		public virtual long ToInt64()
		{
			return Convert.ToInt64(GetValue());
		}

		public virtual double ToDouble()
		{
			return Convert.ToDouble(GetValue());
		}

		// The narrower conversions keep only the low bits of ToInt64, as the value types do.
		public virtual bool ToBoolean()
		{
			return ToInt64() != 0;
		}

		public virtual char ToChar()
		{
			return (char)ToInt64();
		}

		public virtual sbyte ToSByte()
		{
			return (sbyte)ToInt64();
		}

		public virtual byte ToByte()
		{
			return (byte)ToInt64();
		}

		public virtual short ToInt16()
		{
			return (short)ToInt64();
		}

		public virtual ushort ToUInt16()
		{
			return (ushort)ToInt64();
		}

		public virtual int ToInt32()
		{
			return (int)ToInt64();
		}

		public virtual uint ToUInt32()
		{
			return (uint)ToInt64();
		}

		/// <summary>
		/// A negative long wraps: -1 gives 18446744073709551615.
		/// </summary>
		public virtual ulong ToUInt64()
		{
			return (ulong)ToInt64();
		}

		public virtual float ToSingle()
		{
			return (float)ToDouble();
		}

		public virtual nint ToNativeInt()
		{
			return (nint)ToInt64();
		}

		public virtual nint ToIntPtr()
		{
			return (nint)ToInt64();
		}

		public virtual nuint ToNativeUInt()
		{
			return (nuint)ToUInt64();
		}
	}

	/// <summary>
	/// AsWrapper returns the same object, so these values are pushed without a copy.
	/// </summary>
	private abstract class NumberBase : StackValue
	{
		public override NumberBase AsWrapper()
		{
			return this;
		}
	}

	/// <summary>
	/// A location (an array element or a field). Pushing it loads its current value.
	/// </summary>
	private abstract class MemberAccessor : StackValue
	{
		/// <summary>
		/// Reads the location twice, once for its type and once for the value. A uint element of
		/// 4000000000 becomes Int32Value -294967296 through the int cast in ToInt32, and true
		/// becomes 1.
		/// </summary>
		public override NumberBase AsWrapper()
		{
			switch (Type.GetTypeCode(GetValue()?.GetType()))
			{
			case TypeCode.Boolean:
			case TypeCode.Char:
			case TypeCode.SByte:
			case TypeCode.Byte:
			case TypeCode.Int16:
			case TypeCode.UInt16:
			case TypeCode.Int32:
			case TypeCode.UInt32:
				return new Int32Value(ToInt32());
			case TypeCode.Int64:
			case TypeCode.UInt64:
				return new Int64Value(ToInt64());
			case TypeCode.Single:
			case TypeCode.Double:
				return new ConversionOps(ToDouble());
			}
			// Arrays, objects and null stay behind the location and are read through it.
			return new LogicalOps(this);
		}
	}

	/// <summary>
	/// ValueStack implements GetIndex as its item count and SetIndex as reserving locals.
	/// </summary>
	private abstract class IIndexStore
	{
		public abstract int GetIndex();

		public abstract void SetIndex(int index);
	}

	/// <summary>
	/// A handler region of CallStack, from start to end, with its handlers in the order added.
	/// </summary>
	private sealed class Entry
	{
		private int end;

		private int start;

		private List<EdgeRecord> items = new List<EdgeRecord>();

		/// <summary>
		/// Takes end before start.
		/// </summary>
		public Entry(int end, int start)
		{
			this.end = end;
			this.start = start;
		}

		public int GetEnd()
		{
			return end;
		}

		public int GetStart()
		{
			return start;
		}

		public int CompareTo(Entry other)
		{
			// By end, then start, so of the regions that share an end the innermost comes last
			// and is popped first.
			int order = end.CompareTo(other.end);
			return order != 0 ? order : start.CompareTo(other.start);
		}

		/// <summary>
		/// Kind is passed first here but stored as the record's last field, flags.
		/// </summary>
		public void AddItem(byte kind, int first, int second)
		{
			items.Add(new EdgeRecord(first, second, kind));
		}

		public List<EdgeRecord> GetItems()
		{
			return items;
		}
	}

	/// <summary>
	/// BinaryReader reads multi-byte operands little-endian; the stream starts at 0, so jump
	/// offsets are offsets into the code array.
	/// </summary>
	private sealed class ByteReader : BinaryReader
	{
		public ByteReader(byte[] code) : base(new MemoryStream(code))
		{
		}
	}
}
