using System;
using System.IO;

namespace BigEndianUnit
{
    /// <summary>
    /// Reads numbers most significant byte first by reversing the bytes before BitConverter, the
    /// reading twin of BigEndianWriter. e.g. bytes 00 00 00 09 give 9.
    /// </summary>
    public class BigEndianReader : BinaryReader
    {
        public BigEndianReader(Stream input) : base (input)
        {
        }

        public override uint ReadUInt32()
        {
            byte[] a32 = base.ReadBytes(4);
            Array.Reverse(a32);
            return BitConverter.ToUInt32(a32, 0);
        }
    }
}
