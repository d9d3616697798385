using System;

namespace KcpSharp
{
    public static class Utils
    {
        /// <summary>
        /// Copies the bytes of seg into a new array, returned as a segment from offset 0.
        /// </summary>
        public static ArraySegment<byte> CloneSegment(ArraySegment<byte> seg)
        {
            return CloneSegment(new ArraySegment<byte>(new byte[0]), seg);
        }
        /// <summary>
        /// Copies prefix, then seg, into one new array.
        /// </summary>
        public static ArraySegment<byte> CloneSegment(ArraySegment<byte> prefix, ArraySegment<byte> seg)
        {
            byte[] data = new byte[prefix.Count + seg.Count];
            Array.Copy(prefix.Array, prefix.Offset, data, 0, prefix.Count);
            Array.Copy(seg.Array, seg.Offset, data, prefix.Count, seg.Count);
            return new ArraySegment<byte>(data);
        }
    }
}
