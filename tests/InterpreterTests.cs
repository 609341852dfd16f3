/*
 * Checks the bytecode interpreter end to end: each test assembles a program from Op values and
 * little-endian operands with Code, runs it through Run, and asserts on the object left as the
 * result. Flag tests go through Binary or Unary, which load constants, optionally mark the last
 * one with Op.Un, and hand the program to RunWithTag. RunWithTag runs it twice, the second time
 * with Op.Tag appended, so value and tag come back as one tuple. Expected values were worked out
 * by hand from the arithmetic and flag rules in the value classes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public class InterpreterTests
{
	/// <summary>
	/// Each opcode is its position in this list, starting with Ldc at 0, so reordering or inserting
	/// members changes every encoded program.
	/// </summary>
	public enum Op : byte
	{
		Ldc, MulI8, AddI32, MulI32, NandI32, NorI32, RemI32, DivI32, ShlI32, ShrI32, CmpI32, TruncI32,
		AddI64, RemI64, DivI64, ShlI64, ShrI64, NorI64, CmpI64, FromUnsigned,
		AddF64, MulF64, DivF64, CmpF64, NegF64, ToU64, FromU64, CheckU16, ConvU2,
		AddNative, CmpNative, ShlNative, Un, Tag, Locals, Ldloc, Stloc, Ldarg, Starg,
		Ldelem, Stelem, Ldfld, Stfld, Volatile, Isinst, Pin, Region, Leave, EndFinally
	}

	/// <summary>
	/// Run resolves tokens in the test assembly's module, so the MetadataToken of Count can be used
	/// directly by Ldfld and Stfld.
	/// </summary>
	public class Holder
	{
		public int Count;
	}

	// Ops are one byte, ints four and longs eight, little-endian.
	private static byte[] Code(params object[] parts)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		foreach (object part in parts)
		{
			// A null part matches none of the type patterns and writes nothing, which is how
			// Binary and Unary drop Op.Un when unsigned is false.
			switch (part)
			{
			case Op op:
				writer.Write((byte)op);
				break;
			case byte value:
				writer.Write(value);
				break;
			case byte[] code:
				writer.Write(code);
				break;
			case int value:
				writer.Write(value);
				break;
			case long value:
				writer.Write(value);
				break;
			}
		}
		return stream.ToArray();
	}

	private static object Run(byte[] code, params object[] args)
	{
		return new BytecodeInterpreter(code, typeof(InterpreterTests).Module).Run(args);
	}

	// The result of the code, and its tag from a second run.
	private static (object, object) RunWithTag(byte[] code)
	{
		return (Run(code), Run(Code(code, Op.Tag)));
	}

	// The right operand, or the only one, is marked unsigned when asked.
	private static (object, object) Binary(Op op, long left, long right, bool unsigned)
	{
		// Each Ldc operand is written as eight bytes, so the 32-bit ops only see the low half, for
		// example 0xFFFFFFFF acts as -1.
		return RunWithTag(Code(Op.Ldc, left, Op.Ldc, right, unsigned ? Code(Op.Un) : null, op));
	}

	private static (object, object) Unary(Op op, long value, bool unsigned)
	{
		return RunWithTag(Code(Op.Ldc, value, unsigned ? Code(Op.Un) : null, op));
	}

	[Theory]
	[InlineData(6L, 7L, 42L)]
	[InlineData(-3L, 5L, -15L)]
	public void RunsBytecodeFromTheConstructor(long left, long right, long expected)
	{
		Assert.Equal(expected, Run(Code(Op.Ldc, left, Op.Ldc, right, Op.MulI8)));
	}

	[Fact]
	public void IsinstChecksTheTypeOfAToken()
	{
		// String lives in the same module as object, so its type token resolves against
		// typeof(object).Module.
		byte[] code = Code(Op.Ldarg, 0, Op.Isinst, typeof(string).MetadataToken);
		Module module = typeof(object).Module;
		Assert.Equal(1, new BytecodeInterpreter(code, module).Run("text"));
		Assert.Equal(0, new BytecodeInterpreter(code, module).Run(5L));
		byte[] field = Code(Op.Ldarg, 0, Op.Isinst, typeof(string).GetField("Empty").MetadataToken);
		// A field token where a type is expected makes the run throw InvalidOperationException.
		Assert.Throws<InvalidOperationException>(() => new BytecodeInterpreter(field, module).Run("text"));
	}

	[Fact]
	public void LocalsLiveAtTheBottomOfTheStack()
	{
		// Two locals are reserved, given 5 and 7, reloaded and multiplied, giving 35.
		Assert.Equal(35L, Run(Code(Op.Locals, 2, Op.Ldc, 5L, Op.Stloc, 0, Op.Ldc, 7L, Op.Stloc, 1,
			Op.Ldloc, 0, Op.Ldloc, 1, Op.MulI8)));
		// -1 counts from the top, offset by one: of local 3, 4 and 5 it reads the 4.
		Assert.Equal(4L, Run(Code(Op.Locals, 1, Op.Ldc, 3L, Op.Stloc, 0, Op.Ldc, 4L, Op.Ldc, 5L, Op.Ldloc, -1)));
		// Leave trims the stack to the locals, so -1 then reads local 0 under the one new value.
		Assert.Equal(9L, Run(Code(Op.Locals, 1, Op.Ldc, 9L, Op.Stloc, 0, Op.Ldc, 1L, Op.Ldc, 2L,
			Op.Leave, 42, Op.Ldc, 10L, Op.Ldloc, -1)));
	}

	/// <summary>
	/// Worked case for NandI32: 0xF0 AND 0xFF is 0xF0, whose complement 0xFFFFFF0F is -241 with the
	/// sign flag 32.
	/// </summary>
	[Theory]
	[InlineData(Op.AddI32, 0x7FFFFFFFL, 1L, false, int.MinValue, 64)]
	[InlineData(Op.AddI32, 0xFFFFFFFFL, 1L, false, 0, 2)]
	[InlineData(Op.MulI32, 3L, 4L, false, 12, 0)]
	[InlineData(Op.MulI32, 3L, 4L, true, 12, 0)]
	[InlineData(Op.MulI32, 65536L, 65536L, false, 0, 64)]
	[InlineData(Op.MulI32, 65536L, 65536L, true, 0, 2)]
	[InlineData(Op.MulI32, -1L, -1L, false, 1, 0)]
	[InlineData(Op.NandI32, 0xF0L, 0xFFL, false, -241, 32)]
	[InlineData(Op.NandI32, -1L, -1L, false, 0, 4)]
	[InlineData(Op.NorI32, -1L, 0L, false, 0, 4)]
	[InlineData(Op.NorI32, 0L, 0L, false, -1, 32)]
	[InlineData(Op.RemI32, -7L, 2L, false, -1, 0)]
	[InlineData(Op.RemI32, -7L, 2L, true, 1, 0)]
	[InlineData(Op.DivI32, -1L, 2L, false, 0, 0)]
	[InlineData(Op.DivI32, -1L, 2L, true, int.MaxValue, 0)]
	[InlineData(Op.ShlI32, 1L, 33L, false, 2, 0)]
	[InlineData(Op.ShrI32, 0x80000000L, 4L, false, unchecked((int)0xF8000000), 0)]
	[InlineData(Op.ShrI32, 0x80000000L, 4L, true, 0x08000000, 0)]
	[InlineData(Op.CmpI32, -1L, 1L, false, 32, 0)]
	[InlineData(Op.CmpI32, -1L, 1L, true, 0, 0)]
	[InlineData(Op.CmpI32, 5L, 5L, false, 4, 0)]
	public void Int32OpsSetTheirFlags(Op op, long left, long right, bool unsigned, int value, int tag)
	{
		Assert.Equal((value, tag), Binary(op, left, right, unsigned));
	}

	[Fact]
	public void Int32TruncateKeepsTheLowBits()
	{
		Assert.Equal((5, 64), Unary(Op.TruncI32, 0x100000005L, false));
		Assert.Equal((7, 0), Unary(Op.TruncI32, 7L, false));
	}

	/// <summary>
	/// 0x4000000000000000 * 2 is 2^63, which wraps to long.MinValue with overflow 64, while
	/// 0x7FFFFFFF + 1 fits in 64 bits and sets no flag.
	/// </summary>
	[Theory]
	[InlineData(Op.MulI8, 0x4000000000000000L, 2L, false, long.MinValue, 64)]
	[InlineData(Op.MulI8, 0x100000000L, 0x100000000L, false, 0L, 64)]
	[InlineData(Op.MulI8, -1L, -1L, false, 1L, 0)]
	[InlineData(Op.MulI8, 0x100000000L, 0x100000000L, true, 0L, 2)]
	[InlineData(Op.AddI64, long.MaxValue, 1L, false, long.MinValue, 64)]
	[InlineData(Op.AddI64, 0x7FFFFFFFL, 1L, false, 0x80000000L, 0)]
	[InlineData(Op.AddI64, -1L, 1L, false, 0L, 2)]
	[InlineData(Op.RemI64, -7L, 2L, false, -1L, 0)]
	[InlineData(Op.RemI64, -7L, 2L, true, 1L, 0)]
	[InlineData(Op.DivI64, -1L, 2L, false, 0L, 0)]
	[InlineData(Op.DivI64, -1L, 2L, true, long.MaxValue, 0)]
	[InlineData(Op.ShlI64, 1L, 65L, false, 2L, 0)]
	[InlineData(Op.ShrI64, -8L, 1L, false, -4L, 0)]
	[InlineData(Op.ShrI64, -8L, 1L, true, 0x7FFFFFFFFFFFFFFCL, 0)]
	[InlineData(Op.NorI64, -1L, 0L, false, 0L, 4)]
	[InlineData(Op.NorI64, 0L, 0L, false, -1L, 32)]
	public void Int64OpsSetTheirFlags(Op op, long left, long right, bool unsigned, long value, int tag)
	{
		Assert.Equal((value, tag), Binary(op, left, right, unsigned));
	}

	[Theory]
	[InlineData(Op.CmpI64, -1L, 1L, false, 32)]
	[InlineData(Op.CmpI64, -1L, 1L, true, 0)]
	[InlineData(Op.CmpI64, 5L, 5L, false, 4)]
	public void Int64CompareGivesTheFlagWord(Op op, long left, long right, bool unsigned, int flags)
	{
		// Compare returns a fresh value with its tag unset, so the tag part is always 0 and the
		// flags are the value itself.
		Assert.Equal((flags, 0), Binary(op, left, right, unsigned));
	}

	[Fact]
	public void FromUnsignedZeroExtendsA32BitValue()
	{
		// The 32-bit add leaves -1 as a 32-bit value that zero-extends, so FromUnsigned yields
		// 4294967295; the plain 64-bit constant keeps all 64 bits set and stays -1.
		Assert.Equal(4294967295L, Run(Code(Op.Ldc, -1L, Op.Ldc, 0L, Op.AddI32, Op.FromUnsigned)));
		Assert.Equal(-1L, Run(Code(Op.Ldc, -1L, Op.FromUnsigned)));
	}

	[Theory]
	[InlineData(Op.DivI32)]
	[InlineData(Op.RemI32)]
	[InlineData(Op.DivI64)]
	[InlineData(Op.RemI64)]
	public void IntegerDivisionByZeroThrows(Op op)
	{
		// The first run inside RunWithTag already throws, so the tagged run is never reached.
		Assert.Throws<DivideByZeroException>(() => Binary(op, 1L, 0L, false));
	}

	[Fact]
	public void NativeOpsTakeThePathOfThePointerSize()
	{
		// The pointer-size check comes first because the expected values hold only on the 64-bit
		// path.
		Assert.Equal(8, IntPtr.Size);
		Assert.Equal((long.MinValue, 64), Binary(Op.AddNative, long.MaxValue, 1L, false));
		// On the 32-bit path both operands would truncate to 0 and compare equal as 4, so 32 shows
		// the 64-bit compare was used.
		Assert.Equal((32, 0), Binary(Op.CmpNative, 1L << 40, 1L << 41, false));
		Assert.Equal((1L << 40, 0), Binary(Op.ShlNative, 1L, 40L, false));
	}

	[Fact]
	public void DoubleOpsAndCompare()
	{
		Assert.Equal(3.0, Run(Code(Op.Ldc, 1L, Op.Ldc, 2L, Op.AddF64)));
		Assert.Equal(0.5, Run(Code(Op.Ldc, 1L, Op.Ldc, 2L, Op.DivF64)));
		Assert.Equal(-6.0, Run(Code(Op.Ldc, 2L, Op.Ldc, 3L, Op.MulF64, Op.NegF64)));
		// CmpF64 returns the same flag word as the integer compares: 4 equal, 32 less, 0 greater.
		Assert.Equal(4, Run(Code(Op.Ldc, 2L, Op.Ldc, 2L, Op.CmpF64)));
		Assert.Equal(32, Run(Code(Op.Ldc, 1L, Op.Ldc, 2L, Op.CmpF64)));
		Assert.Equal(0, Run(Code(Op.Ldc, 2L, Op.Ldc, 1L, Op.CmpF64)));
		// 0 / 0 is NaN, which compares as neither equal nor less.
		Assert.Equal(0, Run(Code(Op.Ldc, 0L, Op.Ldc, 0L, Op.DivF64, Op.Ldc, 0L, Op.CmpF64)));
	}

	[Fact]
	public void DoubleConversionsHonourTheUnsignedBit()
	{
		// 1e19 fits an unsigned 64-bit value but not a signed one.
		byte[] big = Code(Op.Ldc, 1000000000000000000L, Op.Ldc, 10L, Op.MulF64);
		// 1e18 * 10 gives the double 1e19, above long.MaxValue; with Un it converts to the
		// unsigned value without a flag, without Un it sets 64.
		Assert.Equal((unchecked((long)10000000000000000000UL), 0), RunWithTag(Code(big, Op.Un, Op.ToU64)));
		Assert.Equal(64, Run(Code(big, Op.ToU64, Op.Tag)));
		// With the unsigned mark, -1 reads as 2^64 - 1, which rounds to the double 2^64.
		Assert.Equal(1.8446744073709552E19, Unary(Op.FromU64, -1L, true).Item1);
		Assert.Equal(-1.0, Unary(Op.FromU64, -1L, false).Item1);
	}

	[Fact]
	public void SixteenBitValues()
	{
		// 70000 keeps its low 16 bits, 4464, and exceeds 32767, so 64 is set; 65535 is within
		// range only when marked unsigned.
		Assert.Equal((4464, 64), Unary(Op.CheckU16, 70000L, false));
		Assert.Equal((65535, 0), Unary(Op.CheckU16, 65535L, true));
		Assert.Equal((65535, 64), Unary(Op.CheckU16, 65535L, false));
		Assert.Equal(65535, Run(Code(Op.Ldc, -1L, Op.ConvU2)));
	}

	[Fact]
	public void ArgumentsElementsAndFields()
	{
		object[] args = { 3L };
		Assert.Equal(5L, Run(Code(Op.Ldc, 5L, Op.Starg, 0, Op.Ldarg, 0), args));
		// Starg writes back into the caller's array, so the argument itself now holds 5.
		Assert.Equal(5L, args[0]);

		int[] array = { 1, 2, 3 };
		Assert.Equal(2, Run(Code(Op.Ldarg, 0, Op.Ldc, 1L, Op.Ldelem), array));
		// The trailing Ldc 0L leaves a result on the stack, since an empty stack at the end
		// throws.
		Run(Code(Op.Ldarg, 0, Op.Ldc, 1L, Op.Ldc, 40L, Op.Stelem, Op.Ldc, 0L), array);
		Assert.Equal(40, array[1]);
		// 2^40 does not fit the int element, so storing it throws OverflowException.
		Assert.Throws<OverflowException>(() => Run(Code(Op.Ldarg, 0, Op.Ldc, 1L, Op.Ldc, 1L << 40, Op.Stelem), array));

		Holder holder = new Holder { Count = 6 };
		int token = typeof(Holder).GetField("Count").MetadataToken;
		Assert.Equal(6, Run(Code(Op.Ldarg, 0, Op.Ldfld, token), holder));
		// Adding 0 with AddI32 turns the constant 8 into a 32-bit value before it is stored into
		// the int field.
		Run(Code(Op.Ldarg, 0, Op.Volatile, Op.Ldc, 8L, Op.Ldc, 0L, Op.AddI32, Op.Stfld, token, Op.Ldc, 0L), holder);
		Assert.Equal(8, holder.Count);
		Assert.Equal(8, Run(Code(Op.Ldarg, 0, Op.Volatile, Op.Ldfld, token), holder));
		// A volatile value cannot be copied into a local.
		Assert.Throws<InvalidOperationException>(() => Run(Code(Op.Ldarg, 0, Op.Volatile, Op.Ldloc, 0), holder));
	}

	[Fact]
	public void LeaveRunsTheFinallyHandlersInnermostFirst()
	{
		// Each handler does local = local * 10 + its number, so the order shows in the digits.
		const int inner = 60, outer = 91, target = 122;
		// Region and handler operands are byte offsets: the code before Leave takes 55 bytes,
		// Leave adds 5, so the inner handler starts at 60, each 31-byte handler follows, and the
		// final Ldloc is at 122.
		byte[] code = Code(Op.Locals, 1, Op.Ldc, 0L, Op.Stloc, 0,
			Op.Region, target, 0, (byte)2, outer, 0,
			Op.Region, target, 19, (byte)2, inner, 0,
			Op.Leave, target,
			Op.Ldloc, 0, Op.Ldc, 10L, Op.MulI8, Op.Ldc, 2L, Op.AddI64, Op.Stloc, 0, Op.EndFinally,
			Op.Ldloc, 0, Op.Ldc, 10L, Op.MulI8, Op.Ldc, 1L, Op.AddI64, Op.Stloc, 0, Op.EndFinally,
			Op.Ldloc, 0);
		// The inner handler runs first, 0 * 10 + 2 = 2, then the outer one, 2 * 10 + 1 = 21.
		Assert.Equal(21L, Run(code));
	}

	[Fact]
	public void PinGivesTheAddressOfAPinnedArgument()
	{
		int[] array = { 1, 2 };
		// Pinning the array here fixes its address so the test can compare it with what Pin
		// returns.
		GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
		try
		{
			Assert.Equal(handle.AddrOfPinnedObject().ToInt64(), Run(Code(Op.Ldarg, 0, Op.Pin), array));
		}
		finally
		{
			handle.Free();
		}
		// An array of class references cannot be pinned, and the run throws ArgumentException.
		Assert.Throws<ArgumentException>(() => Run(Code(Op.Ldarg, 0, Op.Pin), (object)new Holder[1]));
	}

	[Fact]
	public void AnEmptyStackThrowsAtTheEnd()
	{
		Assert.Throws<ArgumentOutOfRangeException>(() => Run(new byte[0]));
	}
}
