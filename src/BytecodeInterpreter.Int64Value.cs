/*
 * Wraps a long as a stack value: instance members convert it with truncating or widening casts,
 * and static helpers read two StackValues through ToInt64 or ToUInt64 and return a new Int64Value.
 * Bit 1 of the second operand's tag selects unsigned handling in division, remainder, right shift,
 * multiplication and comparison. Add, Multiply and BitwiseNor write tag bits on their results: 64
 * for signed overflow, 2 for unsigned overflow, 4 for zero and 32 for a set top bit. Compare
 * returns 4 for equal and 32 for less in an Int32Value.
 */
using System;

public partial class BytecodeInterpreter
{
    private sealed partial class Int64Value : NumberBase
    {
        private long longValue;

        public Int64Value(long x)
        {
            this.longValue = x;
        }

        /// <summary>
        /// A zero divisor throws DivideByZeroException in either branch; unsigned, -1 % 10 reads as
        /// 18446744073709551615 % 10 = 5, while signed gives -1.
        /// </summary>
        public static StackValue Remainder(StackValue x, StackValue y)
        {
            if ((y.GetTag() & 1) != 0)
            {
                return new Int64Value((long)(x.ToUInt64() % y.ToUInt64()));
            }
            return new Int64Value(x.ToInt64() % y.ToInt64());
        }

        public static StackValue ShiftRight(StackValue x, StackValue y)
        {
            // Masking with 63 keeps the count in 0..63, so a count of 65 shifts by 1; unsigned
            // shifts fill with zeros, so -8 >> 1 gives 0x7FFFFFFFFFFFFFFC where signed gives -4.
            if ((y.GetTag() & 1) != 0)
            {
                return new Int64Value((long)(x.ToUInt64() >> (y.ToInt32() & 63)));
            }
            return new Int64Value(x.ToInt64() >> (y.ToInt32() & 63));
        }

        public override uint ToUInt32()
        {
            return (uint)this.longValue;
        }

        public override object GetValue()
        {
            return this.longValue;
        }

        public static StackValue Add(StackValue x, StackValue y)
        {
            ulong left = x.ToUInt64();
            ulong right = y.ToUInt64();
            ulong sum = left + right;
            Int64Value result = new Int64Value((long)sum);
            int tag = 0;
            // Signed overflow: both operands' top bits differ from the sum's, as in long.MaxValue
            // + 1.
            if (((left ^ sum) & (right ^ sum) & 0x8000000000000000UL) != 0)
            {
                tag |= 64;
            }
            // Carry out of bit 63: equal top bits carry when they are set, unequal ones when the
            // sum's top bit is clear; -1 + 1 gives 0 with only tag 2.
            if (((left ^ ((left ^ right) & (right ^ sum))) & 0x8000000000000000UL) != 0)
            {
                tag |= 2;
            }
            result.SetTag(tag);
            return result;
        }

        public override char ToChar()
        {
            return (char)this.longValue;
        }

        public override double ToDouble()
        {
            // A double holds 53 significant bits, so larger magnitudes may round.
            return this.longValue;
        }

        /// <summary>
        /// Division by zero throws DivideByZeroException; unsigned mode reads negatives as large
        /// values, so -2 / 2 gives long.MaxValue instead of -1.
        /// </summary>
        public static StackValue Divide(StackValue x, StackValue y)
        {
            if ((y.GetTag() & 1) != 0)
            {
                return new Int64Value((long)(x.ToUInt64() / y.ToUInt64()));
            }
            return new Int64Value(x.ToInt64() / y.ToInt64());
        }

        public override nuint ToNativeUInt()
        {
            // A 32-bit process keeps only the low 32 bits.
            if (UIntPtr.Size != 4)
            {
                return new UIntPtr((ulong)this.longValue);
            }
            return new UIntPtr((uint)this.longValue);
        }

        public override float ToSingle()
        {
            return this.longValue;
        }

        /// <summary>
        /// Reinterprets the 64 bits, so ulong.MaxValue becomes -1.
        /// </summary>
        public static StackValue FromUnsigned(StackValue x)
        {
            return new Int64Value((long)x.ToUInt64());
        }

        public static StackValue Multiply(StackValue x, StackValue y)
        {
            ulong left = x.ToUInt64();
            ulong right = y.ToUInt64();
            ulong product = left * right;
            Int64Value result = new Int64Value((long)product);
            // Math.BigMul returns the high 64 bits; a product fits only when they equal the sign
            // fill of the low half, which low >> 63 gives as 0 or -1.
            int tag = 0;
            // A signed product sets tag 64 when it does not fit a long, for example 2^32 * 2^32.
            if ((y.GetTag() & 1) == 0 && Math.BigMul((long)left, (long)right, out long low) != low >> 63)
            {
                tag |= 64;
            }
            // Unsigned mode builds the high 64 bits of the 128-bit product from 32-bit halves; for
            // 2^32 * 2^32 only leftHigh * rightHigh is nonzero, so high is 1 and tag 2 is set.
            if ((y.GetTag() & 1) != 0)
            {
                ulong leftLow = left & 0xFFFFFFFFUL;
                ulong leftHigh = left >> 32;
                ulong rightLow = right & 0xFFFFFFFFUL;
                ulong rightHigh = right >> 32;
                ulong middle = (leftHigh * rightLow) + ((leftLow * rightLow) >> 32);
                ulong carry = middle >> 32;
                middle = (middle & 0xFFFFFFFFUL) + (leftLow * rightHigh);
                ulong high = carry + (leftHigh * rightHigh) + (middle >> 32);
                if (high != 0)
                {
                    tag |= 2;
                }
            }
            result.SetTag(tag);
            return result;
        }

        public static StackValue ShiftLeft(StackValue x, StackValue y)
        {
            // Needs no unsigned branch, since a left shift yields the same bits either way.
            return new Int64Value(x.ToInt64() << (y.ToInt32() & 63));
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.longValue;
        }

        public override void SetValue(object x)
        {
            // Convert.ToInt64 throws for values that cannot convert or lie outside long, and
            // rounds fractional values to the nearest even integer.
            this.longValue = Convert.ToInt64(x);
        }

        public override long ToInt64()
        {
            return this.longValue;
        }

        public override int ToInt32()
        {
            return (int)this.longValue;
        }

        public override StackValue Clone()
        {
            // The copy carries the tag, so tag bits survive cloning.
            Int64Value x = new Int64Value(this.longValue);
            x.SetTag(this.GetTag());
            return x;
        }

        public static StackValue BitwiseNor(StackValue x, StackValue y)
        {
            // Equals ~(x | y): two zero operands give all ones, which sets tag 32.
            ulong value = ~x.ToUInt64() & ~y.ToUInt64();
            Int64Value z = new Int64Value((long)value);
            int tag = 0;
            if (value == 0)
            {
                tag |= 4;
            }
            else if ((value >> 63) != 0)
            {
                tag |= 32;
            }
            z.SetTag(tag);
            return z;
        }

        public override short ToInt16()
        {
            return (short)this.longValue;
        }

        public override bool ToBoolean()
        {
            return this.longValue != 0;
        }

        public static StackValue Compare(StackValue x, StackValue y)
        {
            int flags = 0;
            // Flags stay 0 when left is greater; -1 against 1 gives 0 unsigned, since -1 reads as
            // ulong.MaxValue, but 32 signed.
            if ((y.GetTag() & 1) != 0)
            {
                ulong left = x.ToUInt64();
                ulong right = y.ToUInt64();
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
                long left = x.ToInt64();
                long right = y.ToInt64();
                if (left == right)
                {
                    flags |= 4;
                }
                else if (left < right)
                {
                    flags |= 32;
                }
            }
            return new Int32Value(flags);
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.longValue;
        }

        public override nint ToIntPtr()
        {
            // new IntPtr(long) throws on a 32-bit process when the value does not fit, so the
            // value is cut to int first.
            if (IntPtr.Size != 4)
            {
                return new IntPtr(this.longValue);
            }
            return new IntPtr((int)this.longValue);
        }

        public override byte ToByte()
        {
            return (byte)this.longValue;
        }
    }
}
