using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class BytecodeInterpreter
{
	private ValueStack valueStack;

	private ByteReader reader;

	private Type ResolveType(int token)
	{
		MemberInfo member = ResolveCachedMember(token);
		Type type = member as Type;
		if (type != null)
		{
			return type;
		}
		// Thrown when the token resolves to a member that is not a type.
		throw new InvalidOperationException();
	}

	private void ApplyBinary()
	{
		StackValue right = valueStack.Pop();
		StackValue left = valueStack.Pop();
		valueStack.Push(Int64Value.Multiply(left, right));
	}

	private void PushNextLong()
	{
		valueStack.Push(new Int64Value(reader.ReadInt64()));
	}

	private sealed class ArgumentConverter : IDisposable
	{
		private List<GCHandle> handles;

		public void Dispose()
		{
			foreach (GCHandle handle in handles)
			{
				handle.Free();
			}
			// Clearing the list keeps a second Dispose from freeing the same handles twice.
			handles.Clear();
		}

		public IntPtr Pin(object value)
		{
			// Pinned objects stay fixed until Dispose, so returned addresses are only valid until
			// then. GCHandle.Alloc throws for objects that are not blittable.
			GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
			handles.Add(handle);
			return handle.AddrOfPinnedObject();
		}
	}

	private sealed class ValueStack : IIndexStore
	{
		private int targetSize;

		private List<StackValue> items;

		public StackValue SetAt(int index, StackValue value)
		{
			if (index < 0)
			{
				// Negative indexes count from the top, offset by one. With 5 items, -1 maps to 3
				// and -2 maps to 2.
				index += items.Count - 1;
			}
			items[index] = value;
			return value;
		}

		public StackValue GetAt(int index)
		{
			if (index < 0)
			{
				index += items.Count - 1;
			}
			return items[index];
		}

		public StackValue Pop()
		{
			// An empty stack throws ArgumentOutOfRangeException here.
			int last = items.Count - 1;
			StackValue value = items[last];
			items.RemoveAt(last);
			return value;
		}

		public override void SetIndex(int size)
		{
			targetSize = size;
			// Reserves the slots below everything already pushed. Trim later cuts the stack back
			// to exactly this many.
			for (int i = 0; i < targetSize; i++)
			{
				items.Insert(0, null);
			}
		}

		public void Push(StackValue value)
		{
			// Values are stored as their wrapper, so a BoolOperand lands on the stack as an
			// Int32Value of 0 or 1.
			items.Add((StackValue)value.AsWrapper());
		}

		public StackValue Peek()
		{
			return items[items.Count - 1];
		}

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

		public override void SetValue(object value)
		{
			// Array.SetValue does no narrowing, so integral element types are converted first.
			// Convert throws OverflowException when the value is out of range, and other element
			// types pass through unchanged.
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

		public override Type GetRuntimeType()
		{
			return array.GetType().GetElementType();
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
			// The barrier after each read keeps later memory accesses from moving ahead of it.
			// Writes put the barrier before the store.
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
			// A ValueBox cannot be cloned.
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
	}

	private sealed partial class FieldAccess : MemberAccessor
	{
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
	}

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
	}

	private sealed partial class ConversionOps : NumberBase
	{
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
			// Equal sets 4 and less-than sets the other pattern. Greater-than and any comparison
			// with NaN leave the flags at 0.
			if (first == second)
			{
				flags |= 4;
			}
			else if (first < second)
			{
				flags |= 0x40787182;
			}
			return new Int32Value(flags);
		}

		public static StackValue Multiply(StackValue left, StackValue right)
		{
			return new ConversionOps(left.ToDouble() * right.ToDouble());
		}

		public static StackValue ConvertToUInt64(StackValue value)
		{
			double number = value.ToDouble();
			ulong result = (ulong)(long)number;
			int flags = 0;
			if ((value.GetTag() & 1) != 0)
			{
				// Bit 1 of the tag selects unsigned conversion. The range check runs first, so
				// flag 64 reports the overflow while a result is still produced.
				if (!(number > -1d && number < 1.8446744073709552E19))
				{
					flags |= 64;
				}
				// A double at or above 2^63 doesn't fit the long cast, so it is rebuilt from the
				// part above 2^63. For example, 1e19 becomes 776627963145224192 +
				// 9223372036854775808.
				if ((double)result >= 9.223372036854776E18)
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
			return (char)(ushort)doubleValue;
		}

		public override IntPtr ToIntPtr()
		{
			long value;
			if (IntPtr.Size == 4)
			{
				// On 32-bit the value is cut to int first, so the IntPtr constructor does not
				// reject a wider long.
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
			// Any nonzero value, including NaN, gives true.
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

		public override void SetValue(object value)
		{
			// Unboxing needs a boxed double; a boxed float or int throws InvalidCastException.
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

		public static StackValue FromUInt64(StackValue value)
		{
			ulong raw = value.ToUInt64();
			double number;
			// Without tag bit 1 the raw bits are read as signed. All-ones bits give -1.0 when
			// signed and 1.8446744073709552E19 when unsigned.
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
	}
}
