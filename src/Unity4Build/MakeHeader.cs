/*
 * Rebuilds the fixed header of an asset file from the description text made at extraction, reading
 * its lines in the order they were written. BuildAndWrite must run first: it writes the header up
 * to the file count and remembers where the total-size field sits. EditHeaderFinal runs after
 * every entry is written, to put the final length in that field and the saved trailing bytes after
 * the last index record. Pointer serves the entry builders as the running data position.
 */
using System;
using System.IO;

namespace Unity4Build
{
    class MakeHeader
    {
        public UInt32 Header_Size, Full_Size, Version, Base_Off;
        public String String_Ver; char[] VerString_char;
        public UInt32 Additional_Field, FILES;
        public long Pointer;
        long Position_fullsize;
        uint BASES;

        StreamReader sr;        
        FileStream fs;

        public MakeHeader(StreamReader _sr, FileStream _fs) {
            sr = _sr;
            fs = _fs;
        }
        public void BuildAndWrite() {
            Header_Size = Convert.ToUInt32(sr.ReadLine());
            Full_Size = Convert.ToUInt32(sr.ReadLine());
            Version = Convert.ToUInt32(sr.ReadLine());
            Base_Off = Convert.ToUInt32(sr.ReadLine());
            Pointer = Base_Off;
            String_Ver = sr.ReadLine();
            // A '\0' is appended so the string is written null-terminated, the form the reader
            // stops on.
            VerString_char = new char[String_Ver.Length + 1];
            for (int i = 0; i < String_Ver.Length + 1; i++)
            {
                if (i == String_Ver.Length)
                    VerString_char[i] = '\0';
                else VerString_char[i] = String_Ver[i];
            }
            if (Version >= 14)
            {
                BuildAndReadUnity5();
                return;
            }
            Additional_Field = Convert.ToUInt32(sr.ReadLine());
            FILES = Convert.ToUInt32(sr.ReadLine());
            WriteUnity4();
        }
        void BuildAndReadUnity5()
        {
            // The four leading fields are big-endian, as they were read; everything after the
            // version string goes little-endian through bw2.
            BigEndianUnit.BigEndianWriter bw = new BigEndianUnit.BigEndianWriter(fs);
            BinaryWriter bw2 = new BinaryWriter(fs);
            bw.Write(Header_Size);
            Position_fullsize = fs.Position;
            bw.Write(Full_Size);
            bw.Write(Version);
            bw.Write(Base_Off);
            if (Version >= 8)
                bw.Write((UInt32)0);

            bw2.Write(VerString_char);
            // The constant 5 and the zero byte fill the word and byte the reader skips without
            // keeping.
            bw2.Write((UInt32)5);
            bw2.Write((byte)0);

            BASES = Convert.ToUInt32(sr.ReadLine());
            bw2.Write(BASES);
            
            for(int i = 0; i < BASES; i++)
            {
                int HashSize = Convert.ToInt32(sr.ReadLine());
                bw2.Write(HashSize);
                string Hash = sr.ReadLine();
                // Hex pairs become bytes, for example "0A1B" gives 0x0A then 0x1B; an odd last
                // digit is ignored.
                for (int j = 0; j < Hash.Length - 1; j+=2) {
                    byte wHASH = (byte)Convert.ToInt32("" + Hash[j] + Hash[j + 1], 16);
                    bw2.Write(wHASH);
                }
            }
            
            FILES = Convert.ToUInt32(sr.ReadLine());
            bw2.Write(FILES);

            // Skips three bytes, as the reader does after the file count, before the first index
            // record.
            fs.Seek(fs.Position + 3, SeekOrigin.Begin);

        }
        void WriteUnity4()
        {
            BigEndianUnit.BigEndianWriter bw = new BigEndianUnit.BigEndianWriter(fs);
            BinaryWriter bw2 = new BinaryWriter(fs);
            bw.Write(Header_Size);
            Position_fullsize = fs.Position;
            bw.Write(Full_Size);
            bw.Write(Version);
            bw.Write(Base_Off);
            if (Version >= 8)
                bw.Write((UInt32)0);

            bw2.Write(VerString_char);
            bw2.Write((UInt32)5);
            bw2.Write((uint)0);

            bw2.Write(Additional_Field);
            bw2.Write(FILES);
        }
        public void EditHeaderFinal(FileStream fs, StreamReader sr_txt, long EndOfIndex) {
            BigEndianUnit.BigEndianWriter bw = new BigEndianUnit.BigEndianWriter(fs);
            BinaryWriter bw2 = new BinaryWriter(fs);

            fs.Seek(Position_fullsize, SeekOrigin.Begin);
            long EndOfFile = fs.Length;
            // The final stream length, cut to 32 bits, is written big-endian over Full_Size.
            bw.Write((UInt32)EndOfFile);

            // The last description line holds, in hex pairs, the bytes that lay between the end of
            // the index and Base_Off.
            string EndOfAssets = sr_txt.ReadLine();
            fs.Seek(EndOfIndex, SeekOrigin.Begin);
            for (int i = 0; i < EndOfAssets.Length - 1; i+=2) {
                byte writethis = (byte)Convert.ToInt32("" + EndOfAssets[i] + EndOfAssets[i + 1], 16);
                bw2.Write(writethis);
            }
        }
    }
}
