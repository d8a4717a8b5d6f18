/*
 * Parses the header of an asset file and writes each field as a line of the description text, in
 * the exact order MakeHeader reads them back. The four leading fields are big-endian and the rest
 * little-endian; the tail depends on Version, a list of hashes from 14 on and one extra word below
 * it. Read leaves the stream at the first index record.
 */
using System;
using System.IO;
using BigEndianUnit;

namespace Unity4Read
{
    class ReadAssetsHeader
    {
        public UInt32 Header_Size, Full_Size, Version, Base_Off;
        public String String_Ver;
        public UInt32 Additional_Field, BASES, FILES;
        public String INFO;
        StreamWriter info;

        public ReadAssetsHeader(StreamWriter _info)
        {
            info = _info;
        }

        public void Read(FileStream fs, StreamWriter info)
        {
            // 리틀엔디안 //
            BinaryReader br = new BinaryReader(fs);
            // 빅엔디안 //
            BigEndianUnit.BigEndianReader bbr = new BigEndianUnit.BigEndianReader(fs);

            Header_Size = bbr.ReadUInt32();
            Full_Size = bbr.ReadUInt32();
            Version = bbr.ReadUInt32();
            Base_Off = bbr.ReadUInt32();
            info.WriteLine(Header_Size);
            info.WriteLine(Full_Size);
            info.WriteLine(Version);
            info.WriteLine(Base_Off);
            if (Version >= 8)
                bbr.ReadUInt32();
            // Each non-zero byte is stepped back over and read again as a char; the terminating
            // zero is used up by the loop test.
            while (br.ReadByte() != 0)
            {
                fs.Seek(-1, SeekOrigin.Current);
                String_Ver += br.ReadChar();
            }
            // This word is discarded; MakeHeader writes 5 in its place.
            br.ReadUInt32();
            info.WriteLine(String_Ver);

            if (Version >= 14)
            {
                ReadUnity5(br, bbr);
                FILES = br.ReadUInt32();
                fs.Seek(fs.Position + 3, SeekOrigin.Begin);
            }
            else
            {
                ReadUnity4(br, bbr);
                info.WriteLine(Additional_Field);
                FILES = br.ReadUInt32();
            }

            info.WriteLine(FILES);
        }
        void ReadUnity4(BinaryReader lr, BigEndianReader br)
        {
            lr.ReadUInt32();
            Additional_Field = lr.ReadUInt32();
        }
        /// <summary>
        /// After a skipped byte and a count, each hash has a signed size whose sign picks 32 bytes
        /// when negative and 16 otherwise, written as one hex line.
        /// </summary>
        void ReadUnity5(BinaryReader lr, BigEndianReader br)
        {
            lr.ReadByte();
            BASES = lr.ReadUInt32();
            info.WriteLine(BASES);
            for(int i = 0; i < BASES; i++)
            {
                int HashSize = lr.ReadInt32();
                info.WriteLine(HashSize);
                if (HashSize < 0)
                {
                    for (int j = 0; j < 32; j++)
                    {
                        byte cHASH = lr.ReadByte();
                        info.Write(cHASH.ToString("X2"));
                    }
                }
                else
                {
                    for (int j = 0; j < 16; j++)
                    {
                        byte cHASH = lr.ReadByte();
                        info.Write(cHASH.ToString("X2"));
                    }
                }
                info.Write("\n");
            }
        }
    }
}
