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
		int num = startIndex + length;
		for (int i = startIndex; i < num; i++)
		{
			// The running total's low byte, mixed with the input byte, selects the table entry.
			byte value = (byte)((int)this.m_checksum ^ (int)data[i]);
			this.m_checksum >>= 8;
			this.m_checksum ^= Crc16.Crc16Table[(int)value];
		}
	}

	public void ProcessBytes(byte[] data)
	{
		this.ProcessBytes(data, 0, data.Length);
	}

	public void ProcessByte(byte value)
	{
		byte value2 = (byte)((int)this.m_checksum ^ (int)value);
		this.m_checksum >>= 8;
		this.m_checksum ^= Crc16.Crc16Table[(int)value2];
	}

	public void Reset()
	{
		this.m_checksum = 0;
	}

	private static byte reflect8(byte x)
	{
		byte b = 0;
		int i = 0;
		while (i < 8)
		{
			if ((x & 1) != 0)
			{
				b |= (byte)(1 << 7 - i);
			}
			i++;
			x >>= 1;
		}
		return b;
	}

	private static ushort reflect16(ushort x)
	{
		ushort num = 0;
		int i = 0;
		while (i < 16)
		{
			if ((x & 1) != 0)
			{
				num |= (ushort)(1 << 15 - i);
			}
			i++;
			x = (ushort)((int)x >> 1);
		}
		return num;
	}

	private static ushort[] MakeCrcTable()
	{
		ushort[] array = new ushort[256];
		byte b = 0;
		// The do-while over a byte ends when it wraps back to 0, so all 256 entries are filled.
		do
		{
			ushort num = 0;
			for (byte b2 = 128; b2 != 0; b2 >>= 1)
			{
				if ((b & b2) != 0)
				{
					num ^= 32768;
				}
				if ((num & 32768) != 0)
				{
					num <<= 1;
					num ^= 32773;
				}
				else
				{
					num <<= 1;
				}
			}
			// Storing the reflected remainder at the reflected index lets the update loop shift
			// right, processing each byte low bit first.
			array[(int)Crc16.reflect8(b)] = Crc16.reflect16(num);
			b = (byte)(b + 1);
		}
		while (b != 0);
		return array;
	}

	private static ushort[] Crc16Table = Crc16.MakeCrcTable();
}
