/// <summary>
/// Computes a 16-bit CRC incrementally in reflected, least-significant-bit-first form with
/// polynomial 0x8005. The running checksum starts at zero or a caller-given value and carries
/// across calls until Reset. Each input byte updates it through a 256-entry lookup table that is
/// built once when the type initializes.
/// </summary>
public class Crc16 
{
	private ushort m_checksum;

	public Crc16(ushort checksum)
	{
		this.m_checksum = checksum;
	}

	public Crc16() : this(0)
	{
	}

	public ushort Checksum
	{
		get
		{
			return this.m_checksum;
		}
	}

	public void ProcessBytes(byte[] data, int startIndex, int length)
	{
		int end = startIndex + length;
		for (int i = startIndex; i < end; i++)
		{
			// The low byte of the checksum XOR the input picks the entry, and shifting right by 8
			// drops that consumed byte.
			byte index = (byte)(this.m_checksum ^ data[i]);
			this.m_checksum >>= 8;
			this.m_checksum ^= Crc16.Crc16Table[index];
		}
	}

	public void ProcessBytes(byte[] data)
	{
		this.ProcessBytes(data, 0, data.Length);
	}

	public void ProcessByte(byte value)
	{
		byte index = (byte)(this.m_checksum ^ value);
		this.m_checksum >>= 8;
		this.m_checksum ^= Crc16.Crc16Table[index];
	}

	public void Reset()
	{
		this.m_checksum = 0;
	}

	private static byte reflect8(byte x)
	{
		byte result = 0;
		int i = 0;
		while (i < 8)
		{
			if ((x & 1) != 0)
			{
				result |= (byte)(1 << 7 - i);
			}
			i++;
			x >>= 1;
		}
		return result;
	}

	private static ushort reflect16(ushort x)
	{
		ushort result = 0;
		int i = 0;
		while (i < 16)
		{
			if ((x & 1) != 0)
			{
				result |= (ushort)(1 << 15 - i);
			}
			i++;
			x >>= 1;
		}
		return result;
	}

	private static ushort[] MakeCrcTable()
	{
		ushort[] table = new ushort[256];
		byte value = 0;
		// A byte counter wraps from 255 to 0, so the loop covers all 256 values exactly once.
		do
		{
			ushort remainder = 0;
			for (byte bit = 0x80; bit != 0; bit >>= 1)
			{
				if ((value & bit) != 0)
				{
					remainder ^= 0x8000;
				}
				if ((remainder & 0x8000) != 0)
				{
					remainder <<= 1;
					remainder ^= 0x8005;
				}
				else
				{
					remainder <<= 1;
				}
			}
			// Bit-reversing both the index and the remainder turns this MSB-first remainder into
			// the reflected table that ProcessBytes reads.
			table[Crc16.reflect8(value)] = Crc16.reflect16(remainder);
			value++;
		}
		while (value != 0);
		return table;
	}

	private static ushort[] Crc16Table = Crc16.MakeCrcTable();
}
