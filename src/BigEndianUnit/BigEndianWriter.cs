/*
 * Writes multi-byte numbers with their bytes reversed from BitConverter's order, so a
 * little-endian host emits the most significant byte first. Each override converts, reverses, then
 * calls the base byte-array Write; overloads not overridden keep BinaryWriter's behaviour.
 */
using System;
using System.IO;

namespace BigEndianUnit
{
    public class BigEndianWriter : BinaryWriter
    {
        public BigEndianWriter(Stream output) : base (output)
        {
        }

        /// <summary>
        /// Each Write replaces these with the array GetBytes returns, so they only hold the last
        /// value's bytes.
        /// </summary>
        private byte[] a16 = new byte[2];
        private byte[] a32 = new byte[4];
        private byte[] a64 = new byte[8];

        public override void Write(short value)
        {
            a16 = BitConverter.GetBytes(value);
            Array.Reverse(a16);
            base.Write(a16);
        }

        public override void Write(int value)
        {
            // On a little-endian host, 1 becomes 01 00 00 00, reversed to 00 00 00 01.
            a32 = BitConverter.GetBytes(value);
            Array.Reverse(a32);
            base.Write(a32);
        }

        public override void Write(long value)
        {
            a64 = BitConverter.GetBytes(value);
            Array.Reverse(a64);
            base.Write(a64);
        }

        public override void Write(ushort value)
        {
            a16 = BitConverter.GetBytes(value);
            Array.Reverse(a16);
            base.Write(a16);
        }

        public override void Write(uint value)
        {
            a32 = BitConverter.GetBytes(value);
            Array.Reverse(a32);
            base.Write(a32);
        }

        public override void Write(float value)
        {
            // The float's four IEEE 754 bytes are reversed like an int's, with no numeric
            // conversion.
            a32 = BitConverter.GetBytes(value);
            Array.Reverse(a32);
            base.Write(a32);
        }

        public override void Write(ulong value)
        {
            a64 = BitConverter.GetBytes(value);
            Array.Reverse(a64);
            base.Write(a64);
        }

        public override void Write(double value)
        {
            a64 = BitConverter.GetBytes(value);
            Array.Reverse(a64);
            base.Write(a64);
        }
    }
}
