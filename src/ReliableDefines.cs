/// <summary>
/// Shared constants, sequence-number arithmetic and byte encoding for the reliable datagram layer.
/// The size constants give the layout that ReliableFlusher writes and RcpEx frames: an 8-byte conv
/// id, a 10-byte head, then commands each led by a 1-byte code, with a 2-byte CRC at the end.
/// Sequence numbers wrap modulo 0xFFFFFFFF. Every integer is written and read little-endian by the
/// Serialize and Deserialize overloads, each of which returns the index just past the bytes it
/// touched.
/// </summary>
public static class ReliableDefines
{
    /// <summary>
    /// Upper bound on one whole datagram including conv id and CRC; RcpEx sizes its flush buffer to
    /// these.
    /// </summary>
    public const ushort DATAGRAM_MSS_V4 = 548;
    public const ushort DATAGRAM_MSS_V6 = 1232;


    public const ushort DATAGRAM_CONV_SIZEOF = 8;
    public const ushort DATAGAM_CRC_SIZEOF = 2;

    public const ushort DATAGAM_HANDSHAKE_SIZEOF = DATAGRAM_CONV_SIZEOF;

    /// <summary>
    /// The head is ts (4) + una (4) + wnd (2), as ReliableFlusher.Start writes it.
    /// </summary>
    public const ushort DATAGRAM_HEAD_SIZEOF = 10;
    public const ushort DATAGRAM_CMD_SIZEOF = 1;
    public const ushort DATAGRAM_SYNC_SIZEOF = 4;
    public const ushort DATAGRAM_FIN_SIZEOF = 4;
    /// <summary>
    /// An ACK body is sn (4) + ts (4); a data head is sn (4) + len (2).
    /// </summary>
    public const ushort DATAGRAM_ACK_SIZEOF = 8;
    public const ushort DATAGRAM_DATA_HEAD_SIZEOF = 6;

    /// <summary>
    /// Largest payload in one data command: 548 - 8 - 2 - 10 - 1 - 6 = 521 for IPv4, and 1232 - 27
    /// = 1205 for IPv6.
    /// </summary>
    public const ushort DATAGRAM_PACK_SIZE_V4 = DATAGRAM_MSS_V4 - DATAGRAM_CONV_SIZEOF - DATAGAM_CRC_SIZEOF - DATAGRAM_HEAD_SIZEOF - DATAGRAM_CMD_SIZEOF - DATAGRAM_DATA_HEAD_SIZEOF;
    public const ushort DATAGRAM_PACK_SIZE_V6 = DATAGRAM_MSS_V6 - DATAGRAM_CONV_SIZEOF - DATAGAM_CRC_SIZEOF - DATAGRAM_HEAD_SIZEOF - DATAGRAM_CMD_SIZEOF - DATAGRAM_DATA_HEAD_SIZEOF;

    public const ushort DATAGRAM_PACK_SIZE = DATAGRAM_PACK_SIZE_V6;
    /// <summary>
    /// Frame size after the conv id, without the CRC: 521 + 17 = 538 for IPv4, so 8 + 538 + 2 gives
    /// back the 548 MSS.
    /// </summary>
    public const ushort DATAGRAM_BUFFER_SIZE_V4 = DATAGRAM_PACK_SIZE_V4 + DATAGRAM_HEAD_SIZEOF + DATAGRAM_CMD_SIZEOF + DATAGRAM_DATA_HEAD_SIZEOF;
    public const ushort DATAGRAM_BUFFER_SIZE_V6 = DATAGRAM_PACK_SIZE_V6 + DATAGRAM_HEAD_SIZEOF + DATAGRAM_CMD_SIZEOF + DATAGRAM_DATA_HEAD_SIZEOF;

    public const byte DATAGRAM_CMD_SYN = 1;
    public const byte DATAGRAM_CMD_PSH = 2;
    public const byte DATAGRAM_CMD_ACK = 3;
    public const byte DATAGRAM_CMD_FIN = 4;

    public const uint DATAGRAM_RTO_MIN = 20;
    public const uint DATAGRAM_RTO_MAX = 3000;
    public const uint DATAGRAM_RTO_DEFAULT = 200;
    public const uint DATAGRAM_DELAY_TIME = 20;

    /// <summary>
    /// Steps back diff positions on the wrapping sequence; for nextSequenceNo 5 and diff 10 the
    /// result is 0xFFFFFFFA.
    /// </summary>
    public static uint CalcEarliestSequenceNo(uint nextSequenceNo, ushort diff)
    {
        return (uint)(((ulong)nextSequenceNo + 0xffffffffUL - diff) % 0xffffffffUL);
    }
    /// <summary>
    /// The modulus is 0xFFFFFFFF, so results run from 0 to 0xFFFFFFFE:
    /// CalcNextSequenceNo(0xFFFFFFFE) gives 0.
    /// </summary>
    public static uint CalcNextSequenceNo(uint sn, uint diff = 1)
    {
        return (uint)(((ulong)sn + diff) % 0xffffffff);
    }
    /// <summary>
    /// Forward distance from start to stop across the wrap; from 0xFFFFFFFE to 1 it is 2.
    /// </summary>
    public static uint CalcDiffSequenceNo(uint startSequenceNo, uint stopSequenceNo)
    {
        return (uint)(((ulong)stopSequenceNo + 0xffffffffUL - startSequenceNo) % 0xffffffffUL);
    }
    /// <summary>
    /// True when sn is at or before recvNextSn. Just past the wrap, values above 0x7FFFFFFF also
    /// count as before it; just before the wrap, values up to 0x7FFFFFFF count as after it.
    /// </summary>
    public static bool NeedAckSequenceNo(uint recvNextSn, uint sn, ushort windowSize)
    {
        // The branches pick a rule by whether recvNextSn lies within windowSize of either end of
        // the range; in between, it is a plain comparison.
        if (recvNextSn < windowSize)
            return sn <= recvNextSn || sn > 0x7FFFFFFF;
        else if (recvNextSn >= windowSize && recvNextSn < 0xffffffff - windowSize)
            return sn <= recvNextSn;
        else
            return sn <= recvNextSn && sn > 0x7FFFFFFF;
    }


    /// <summary>
    /// Returns index + 1, so calls chain to lay out a record field by field.
    /// </summary>
    public static int Serialize(byte element, byte[] buffer, int index)
    {
        buffer[index++] = element;
        return index;
    }
    /// <summary>
    /// Low byte first: 0x1234 is written as 0x34, then 0x12.
    /// </summary>
    public static int Serialize(ushort element, byte[] buffer, int index)
    {
        buffer[index++] = (byte)(element & 0xff);
        buffer[index++] = (byte)((element >> 8) & 0xff);
        return index;
    }
    /// <summary>
    /// Wider values are built from the narrower overloads, low half first, so a uint takes 4 bytes
    /// and a ulong 8.
    /// </summary>
    public static int Serialize(uint element, byte[] buffer, int index)
    {
        index = Serialize((ushort)(element & 0xffff), buffer, index);
        index = Serialize((ushort)((element >> 16) & 0xffff), buffer, index);
        return index;
    }
    public static int Serialize(ulong element, byte[] buffer, int index)
    {
        index = Serialize((uint)(element & 0xffffffff), buffer, index);
        index = Serialize((uint)((element >> 32) & 0xffffffff), buffer, index);
        return index;
    }

    public static int Deserialize(ref byte element, byte[] buffer, int index)
    {
        element = buffer[index++];
        return index;
    }
    /// <summary>
    /// Clears element first, so whatever the ref variable held before doesn't mix into the result.
    /// </summary>
    public static int Deserialize(ref ushort element, byte[] buffer, int index)
    {
        element = 0;
        element |= (ushort)(0xff & buffer[index++]);
        element |= (ushort)((0xff & buffer[index++]) << 8);
        return index;
    }
    public static int Deserialize(ref uint element, byte[] buffer, int index)
    {
        element = 0;
        ushort a = 0;
        index = Deserialize(ref a, buffer, index);
        element |= (uint)(0xffff & a);
        a = 0;
        index = Deserialize(ref a, buffer, index);
        element |= (uint)((0xffff & a) << 16);
        return index;
    }
    public static int Deserialize(ref ulong element, byte[] buffer, int index)
    {
        element = 0;
        uint a = 0;
        index = Deserialize(ref a, buffer, index);
        element |= 0xffffffff & a;
        a = 0;
        index = Deserialize(ref a, buffer, index);
        element |= (ulong)(0xffffffff & a) << 32;
        return index;
    }

    /// <summary>
    /// ACK record holding sn and ts, the two fields ReliableFlusher writes after the ACK code.
    /// </summary>
    public class DatagramAck
    {
        public uint sn;
        public uint ts;
    }
    public class DatagramRecvData
    {
        public uint sn;
        public ushort len;
        public bool available;
        public byte[] data;
    }
    /// <summary>
    /// One outgoing data slot; ReliableFlusher reads sn and len from it and copies len bytes from
    /// the start of data.
    /// </summary>
    public class DatagramSendData
    {
        public uint sn;
        public ushort len;
        public uint sentts;
        public uint resent;
        public uint resendts;
        public uint rto;
        public bool ack;
        public byte[] data;
    }
    public struct DatagramCmd
    {
        public byte cmd;
    }
    /// <summary>
    /// Written in field order ts, una, wnd by ReliableFlusher.Start.
    /// </summary>
    public struct DatagramHead
    {
        public uint ts;
        public uint una;
        public ushort wnd;
    }
    public struct DatagramSync
    {
        public uint sn;
    }
}
