/*
 * Stores a 128-bit value as two longs, built from two numbers, from bytes or from a Guid. It
 * offers value equality, 32-digit hex text and an ordering that treats high as signed and low as
 * unsigned.
 */
using System;

namespace RALLAVIO.Common
{
	[Serializable]
	public class Integer128
	{
		protected long high;
		protected long low;

		public Integer128()
		{
			high = 0;
			low = 0;
		}

		public Integer128 (long high, long low)
		{
			this.high = high;
			this.low = low;
		}

		public Integer128(byte [] data)
		{
			ParseByteArray(data);
		}

		public Integer128(Guid guid)
		{
			ParseByteArray(guid.ToByteArray());
		}

		protected void ParseByteArray(byte [] data)
		{
			// Both halves are reset first, because the loop only ORs bytes in.
			this.high = 0;
			this.low = 0;

			// Bytes are read little-endian: data[0] is the lowest byte of low and data[8] the
			// lowest byte of high, so {0x01, 0x02} gives low 0x0201 and high 0. With fewer than 16
			// bytes, the upper bytes stay zero.
			for(int i=0; i<data.Length; i++)
			{
				if (i < 8)
				{
					low |= (((long) data[i]) << (8*i));
				}
				else
				{
					high |= (((long) data[i]) << (8*(i-8)));
				}
			}
		}

		public long High
		{
			set { high = value; }
			get { return high; }
		}

		public long Low 
		{
			set { low = value; }
			get { return low; }
		}

		// relational operator should be explicitly overloaded by hand
		// the compiler will not generate them for us corresponding to '<'
		// and '>'
		public static bool operator ==(Integer128 i1, Integer128 i2)
		{
			return (i1.high == i2.high && i1.low == i2.low);
		}

		public static bool operator !=(Integer128 i1, Integer128 i2)
		{
			return (i1.high != i2.high || (i1.low != i2.low));
		}

		public override int GetHashCode()
		{
			// Joins the two decimal texts and hashes the result, so equal values give equal
			// hashes.
			string s = this.high.ToString() + this.low.ToString();
			return s.GetHashCode();
		}


		public override bool Equals(object obj)
		{
			Integer128 i128 = (Integer128) obj;
			return (this.high == i128.high && this.low == i128.low);
		}

		public override string ToString()
		{
			// Each half is printed as 16 hex digits, high first, giving 32 characters. Negative
			// halves appear in two's complement.
			return String.Format("{0, 16:x16}{1, 16:x16}", this.high, this.low);
		}

		public static bool operator <(Integer128 i1, Integer128 i2)
		{
			// High decides with a signed comparison. Only on a tie is low compared as unsigned, so
			// (0, -1) counts as greater than (0, 1), because -1 as ulong is the largest value.
			int diff = i1.high.CompareTo(i2.high);

			if (diff == 0)
			{
				return (ulong)i1.low < (ulong)i2.low;
			}
			else
			{
				return diff < 0;
			}
		}

		public static bool operator <=(Integer128 i1, Integer128 i2)
		{
			int diff = i1.high.CompareTo(i2.high);

			if (diff == 0)
			{
				return (ulong)i1.low <= (ulong)i2.low;
			}
			else
			{
				return diff < 0;
			}
		}


		public static bool operator >(Integer128 i1, Integer128 i2)
		{
			int diff = i1.high.CompareTo(i2.high);

			if (diff == 0)
			{
				return (ulong)i1.low > (ulong)i2.low;
			}
			else
			{
				return diff > 0;
			}
		}

		public static bool operator >=(Integer128 i1, Integer128 i2)
		{
			int diff = i1.high.CompareTo(i2.high);

			if (diff == 0)
			{
				return (ulong)i1.low >= (ulong)i2.low;
			}
			else
			{
				return diff > 0;
			}
		}
	}
}
