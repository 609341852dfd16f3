/*
 * Models interpreter stack values as objects that convert between numeric widths and hold
 * condition flags in a tag. Each value class stores or wraps one number and overrides the
 * StackValue conversions it supports. The static operations on Int32Value read both operands
 * through ToUInt32 or ToInt32, compute in 32 bits and return a new Int32Value whose tag holds
 * flags: 2 carry, 4 zero, 32 sign or less-than, 64 overflow. Bit 1 of the second operand's tag
 * picks unsigned over signed behaviour. The AddressValue dispatchers send an operation to
 * Int64Value or Int32Value according to the process pointer size.
 */
using System;

public partial class BytecodeInterpreter
{
    private sealed partial class LogicalOps : BytecodeInterpreter.NumberBase
    {
        /// <summary>
        /// Each member shown forwards to this wrapped value, so SetValue through the wrapper
        /// changes the inner object, which any other holder of it also sees.
        /// </summary>
        private BytecodeInterpreter.StackValue inner;
        public LogicalOps(BytecodeInterpreter.StackValue inner)
        {
            this.inner = inner;
        }
        public override object GetValue()
        {
            return inner.GetValue();
        }
        public override void SetValue(object value)
        {
            inner.SetValue(value);
        }
        public override short ToInt16()
        {
            return inner.ToInt16();
        }
        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }
    }

    private sealed partial class ConversionOperators : BytecodeInterpreter.StackValue
    {
        /// <summary>
        /// The one stored number; the To* overrides widen it with zero-extension or reinterpret its
        /// bits.
        /// </summary>
        private ushort uint16Value;
        public ConversionOperators(ushort value)
        {
            uint16Value = value;
        }
        public override void SetValue(object value)
        {
            // Convert.ToUInt16 throws OverflowException for values outside 0 to 65535, such as -1
            // or 70000, instead of wrapping.
            uint16Value = Convert.ToUInt16(value);
        }
        public override short ToInt16()
        {
            // Reinterprets the bits, so 65535 reads as -1 and 32768 as -32768.
            return (short)uint16Value;
        }
        public override ushort ToUInt16()
        {
            return uint16Value;
        }
        public override byte ToByte()
        {
            // Keeps the low byte only, so 0x1234 becomes 0x34.
            return (byte)uint16Value;
        }
        public override uint ToUInt32()
        {
            return uint16Value;
        }
        public override BytecodeInterpreter.NumberBase AsWrapper()
        {
            // Widens through ToInt32 with zero-extension, so 65535 becomes the Int32Value 65535
            // rather than -1.
            return new BytecodeInterpreter.Int32Value(ToInt32());
        }
        public override BytecodeInterpreter.StackValue Clone()
        {
            // The new object gets only the stored ushort; no tag is copied onto it.
            return new BytecodeInterpreter.ConversionOperators(uint16Value);
        }
        public static BytecodeInterpreter.StackValue Truncate(BytecodeInterpreter.StackValue value)
        {
            ulong raw = value.ToUInt64();
            int flags = 0;
            // Here bit 1 is read from the operand's own tag: unsigned sets overflow 64 above
            // 65535, signed above 32767. For example, raw 40000 sets 64 only in the signed case.
            if ((value.GetTag() & 1) != 0)
            {
                if (raw > ushort.MaxValue)
                {
                    flags |= 64;
                }
            }
            else if (raw > (ulong)short.MaxValue)
            {
                flags |= 64;
            }
            // The result is an Int32Value holding the low 16 bits zero-extended, so raw 70000
            // becomes 4464 with flag 64.
            value = new BytecodeInterpreter.Int32Value((ushort)raw);
            value.SetTag(flags);
            return value;
        }
        public override object GetValue()
        {
            return uint16Value;
        }
        public override sbyte ToSByte()
        {
            return (sbyte)uint16Value;
        }
        public override int ToInt32()
        {
            return uint16Value;
        }
    }

    /// <summary>
    /// Holds one int. Its static operations build a new Int32Value and never change their operands.
    /// </summary>
    private sealed class Int32Value : BytecodeInterpreter.NumberBase
    {
        private int int32Value;
        public static BytecodeInterpreter.StackValue Multiply(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            uint left = x.ToUInt32();
            uint right = y.ToUInt32();
            uint product = left * right;
            BytecodeInterpreter.Int32Value result = new BytecodeInterpreter.Int32Value((int)product);
            int flags = 0;
            // Bit 1 of y's tag marks an unsigned multiply, which sets carry 2 when the product needs
            // more than 32 bits. A signed one sets overflow 64 when the product does not fit an int.
            // For example, 65536 * 65536 sets 2 unsigned and 64 signed; signed -1 * -1 sets neither.
            if ((y.GetTag() & 1) != 0)
            {
                if (((ulong)left * right >> 32) != 0UL)
                {
                    flags |= 2;
                }
            }
            else
            {
                long widened = (long)(int)left * (int)right;
                if (widened != (int)product)
                {
                    flags |= 64;
                }
            }
            result.SetTag(flags);
            return result;
        }
        public static BytecodeInterpreter.StackValue Add(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            uint left = x.ToUInt32();
            uint right = y.ToUInt32();
            uint sum = left + right;
            BytecodeInterpreter.Int32Value result = new BytecodeInterpreter.Int32Value((int)sum);
            int flags = 0;
            // Signed overflow happens when both operands share a sign that the sum lacks. For
            // example, 0x7FFFFFFF + 1 gives 0x80000000 and sets 64.
            if (((left ^ sum) & (right ^ sum) & 0x80000000u) != 0u)
            {
                flags |= 64;
            }
            // Computes the carry out of bit 31: when the top bits of left and right match, carry
            // equals that bit; otherwise it equals the carry coming in, which left ^ right ^ sum
            // exposes. For example, 0xFFFFFFFF + 1 gives 0 and sets 2 but not 64.
            if (((left ^ ((left ^ right) & (right ^ sum))) & 0x80000000u) != 0u)
            {
                flags |= 2;
            }
            result.SetTag(flags);
            return result;
        }
        public static BytecodeInterpreter.StackValue BitwiseNand(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            // Equals ~(x & y). For example, all ones with all ones gives 0.
            uint value = ~x.ToUInt32() | ~y.ToUInt32();
            BytecodeInterpreter.Int32Value result = new BytecodeInterpreter.Int32Value((int)value);
            int flags = 0;
            // Zero sets 4, and only a nonzero result with bit 31 set sets 32, so at most one of
            // the two is set.
            if (value == 0u)
            {
                flags |= 4;
            }
            else if ((value >> 31) != 0u)
            {
                flags |= 32;
            }
            result.SetTag(flags);
            return result;
        }
        public static BytecodeInterpreter.StackValue Modulo(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            // Bit 1 of y's tag picks unsigned remainder. A zero divisor throws
            // DivideByZeroException on either path.
            if ((y.GetTag() & 1) != 0)
            {
                return new BytecodeInterpreter.Int32Value((int)(x.ToUInt32() % y.ToUInt32()));
            }
            return new BytecodeInterpreter.Int32Value(x.ToInt32() % y.ToInt32());
        }
        public override char ToChar()
        {
            return (char)int32Value;
        }
        public override uint ToUInt32()
        {
            return (uint)int32Value;
        }
        public override nuint ToNativeUInt()
        {
            return new UIntPtr((uint)int32Value);
        }
        public static BytecodeInterpreter.StackValue ShiftRight(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            if ((y.GetTag() & 1) != 0)
            {
                // Unsigned shifts in zeros and signed copies the sign bit, so -8 >> 1 gives
                // 0x7FFFFFFC unsigned and -4 signed. The count is taken mod 32, so 33 shifts by 1.
                return new BytecodeInterpreter.Int32Value((int)(x.ToUInt32() >> (y.ToInt32() & 31)));
            }
            return new BytecodeInterpreter.Int32Value(x.ToInt32() >> (y.ToInt32() & 31));
        }
        public override ushort ToUInt16()
        {
            return (ushort)int32Value;
        }
        public override bool ToBoolean()
        {
            return int32Value != 0;
        }
        public static BytecodeInterpreter.StackValue ShiftLeft(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            // Left shift yields the same bits for signed and unsigned operands, so no tag is read
            // and no flags are set.
            return new BytecodeInterpreter.Int32Value(x.ToInt32() << (y.ToInt32() & 31));
        }
        public override byte ToByte()
        {
            return (byte)int32Value;
        }
        public override sbyte ToSByte()
        {
            return (sbyte)int32Value;
        }
        public override float ToSingle()
        {
            // Values above 2^24 can round, so 16777217 becomes 16777216.
            return int32Value;
        }
        public override nint ToNativeInt()
        {
            return new IntPtr(int32Value);
        }
        public override object GetValue()
        {
            return int32Value;
        }
        public static BytecodeInterpreter.StackValue Divide(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            if ((y.GetTag() & 1) != 0)
            {
                return new BytecodeInterpreter.Int32Value((int)(x.ToUInt32() / y.ToUInt32()));
            }
            // A zero divisor throws DivideByZeroException, and int.MinValue / -1 throws
            // OverflowException.
            return new BytecodeInterpreter.Int32Value(x.ToInt32() / y.ToInt32());
        }
        public override BytecodeInterpreter.StackValue Clone()
        {
            BytecodeInterpreter.Int32Value copy = new BytecodeInterpreter.Int32Value(int32Value);
            // The tag is copied too, so a clone keeps its flags and unsigned marker.
            copy.SetTag(GetTag());
            return copy;
        }
        public static BytecodeInterpreter.StackValue BitwiseNor(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            // Equals ~(x | y), so the flag tests below match BitwiseNand's.
            uint value = ~x.ToUInt32() & ~y.ToUInt32();
            BytecodeInterpreter.Int32Value result = new BytecodeInterpreter.Int32Value((int)value);
            int flags = 0;
            if (value == 0u)
            {
                flags |= 4;
            }
            else if ((value >> 31) != 0u)
            {
                flags |= 32;
            }
            result.SetTag(flags);
            return result;
        }
        public override int ToInt32()
        {
            return int32Value;
        }
        public override void SetValue(object value)
        {
            int32Value = Convert.ToInt32(value);
        }
        public static BytecodeInterpreter.StackValue Truncate(BytecodeInterpreter.StackValue value)
        {
            ulong raw = value.ToUInt64();
            int flags = 0;
            // Any raw value above int.MaxValue sets 64, whatever the operand's tag says.
            if (raw > (ulong)int.MaxValue)
            {
                flags |= 64;
            }
            // Keeps the low 32 bits, so raw 0x80000000 becomes int.MinValue with flag 64.
            value = new BytecodeInterpreter.Int32Value((int)raw);
            value.SetTag(flags);
            return value;
        }
        public override long ToInt64()
        {
            return int32Value;
        }
        public static BytecodeInterpreter.StackValue Compare(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            int flags = 0;
            // The flags become the result's value, not its tag: 4 equal, 32 less, 0 greater. For
            // example, -1 against 1 gives 0 unsigned, since 0xFFFFFFFF is larger, and 32 signed.
            if ((y.GetTag() & 1) != 0)
            {
                uint left = x.ToUInt32();
                uint right = y.ToUInt32();
                if (left == right)
                {
                    flags |= 4;
                }
                else if (left < right)
                {
                    flags |= 32;
                }
            }
            else
            {
                int left = x.ToInt32();
                int right = y.ToInt32();
                if (left == right)
                {
                    flags |= 4;
                }
                else if (left < right)
                {
                    flags |= 32;
                }
            }
            return new BytecodeInterpreter.Int32Value(flags);
        }
        public override short ToInt16()
        {
            return (short)int32Value;
        }
        public override double ToDouble()
        {
            return int32Value;
        }
        public override Type GetRuntimeType()
        {
            return typeof(int);
        }
        public override ulong ToUInt64()
        {
            // Zero-extends, so -1 reads as 4294967295, while ToInt64 sign-extends it to -1.
            return (uint)int32Value;
        }
        public Int32Value(int x)
        {
            int32Value = x;
        }
    }

    private sealed partial class AddressValue : BytecodeInterpreter.NumberBase
    {
        private BytecodeInterpreter.StackValue inner;
        /// <summary>
        /// Holds IntPtr.Size, 4 or 8, captured at construction.
        /// </summary>
        private nint nativeSize;
        public AddressValue(BytecodeInterpreter.StackValue inner)
        {
            this.inner = inner;
            nativeSize = IntPtr.Size;
        }
        public override object GetValue()
        {
            return inner.GetValue();
        }
        public override void SetValue(object value)
        {
            inner.SetValue(value);
        }
        public override long ToInt64()
        {
            return inner.ToInt64();
        }
        public static BytecodeInterpreter.StackValue CompareDispatch(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            // Any pointer size other than 4 is routed to Int64Value.
            if (IntPtr.Size != 4)
            {
                return BytecodeInterpreter.Int64Value.Compare(x, y);
            }
            return BytecodeInterpreter.Int32Value.Compare(x, y);
        }
        public static BytecodeInterpreter.StackValue ShiftLeftDispatch(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            if (IntPtr.Size != 4)
            {
                return BytecodeInterpreter.Int64Value.ShiftLeft(x, y);
            }
            return BytecodeInterpreter.Int32Value.ShiftLeft(x, y);
        }
        public static BytecodeInterpreter.StackValue AddDispatch(BytecodeInterpreter.StackValue x, BytecodeInterpreter.StackValue y)
        {
            if (IntPtr.Size != 4)
            {
                return BytecodeInterpreter.Int64Value.Add(x, y);
            }
            return BytecodeInterpreter.Int32Value.Add(x, y);
        }
    }
}
