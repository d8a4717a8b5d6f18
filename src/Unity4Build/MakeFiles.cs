/*
 * Rebuilds one index record and its data block of a packed asset file from a line-based
 * description plus an extracted or embedded file. The caller makes one object per entry, calls
 * ReadIndex to take the entry's lines from the shared reader and work out its data offset, then
 * calls Paste to write the record at the current index position and the data at that offset.
 * Entries share the header object: Paste moves Header.Pointer past each data block and the next
 * ReadIndex starts from it, so entries must be handled one at a time in file order.
 */
using System;
using System.IO;
using System.Reflection;

namespace Unity4Build
{
    class MakeFiles
    {
        /// <summary>
        /// Offset is relative to Header.Base_Off and is what the record stores; realOffset is the
        /// absolute position the data is copied to; Size is only known once Paste measures the
        /// source.
        /// </summary>
        public uint Index, Offset, realOffset, Size, Type, X_Type, Duno_Unity5;
        public ushort X_Type_Unity5, Dummy_Unity5;
        public string Name; char[] NameChar;
        public string FileName;
        /// <summary>
        /// Position just past this entry's index record, set by Paste so the caller knows where the
        /// index ends.
        /// </summary>
        public long EOI;
        uint NameCharTotal;
        MakeHeader Header;
        StreamReader sr;
        public MakeFiles(MakeHeader _Header, StreamReader _sr)
        {
            Header = _Header;
            sr = _sr;
        }
        /// <summary>
        /// Reads, in order, the index, the type, the version-specific fields, the name, the file
        /// name and one more line that is dropped; the order must match the description text or
        /// every later field shifts.
        /// </summary>
        public void ReadIndex()
        {
            Index = Convert.ToUInt32(sr.ReadLine());
            // Pointer starts at Base_Off and ends up after each pasted block, so Offset begins as
            // the end of the previous block relative to Base_Off.
            realOffset = Offset = (uint)Header.Pointer - Header.Base_Off;
            // Only the last lowercase hex digit of the absolute position is used, which fixes the
            // position modulo 8.
            string last = Convert.ToString((int)(Offset + Header.Base_Off), 16);
            if (Header.Version >= 14)
            {
                // From version 14 the entry with index 1 is not padded; any other is moved up to a
                // multiple of 8. Example: an end at 0x10C ends in 'c', which maps to 4, so the
                // loop runs for i = 4..7, adds 4 and gives 0x110; a digit '0' or '8' maps to 8 and
                // adds nothing.
                if (Index != 1)
                {
                    for (byte i = this.ToOctoUnity5((byte)last[last.Length - 1]); i < 8; i++)
                        Offset++;
                }
            }
            else
            {
                // Below version 14 the other table is used, where '0' maps to 0, so an end digit
                // of 0 adds eight bytes and 8 adds none.
                for (byte i = this.ToOcto((byte)last[last.Length - 1]); i < 8; i++)
                    Offset++;
            }
            // Recomputed after padding so Paste seeks to the aligned absolute position.
            realOffset = Offset + Header.Base_Off;

            Size = 0;
            Type = Convert.ToUInt32(sr.ReadLine());
            if (Header.Version >= 14)
                ReadIndexUnity5();
            else
                ReadIndexUnity4();
            Name = sr.ReadLine();
            NameChar = new char[Name.Length + 1];
            NameCharTotal = (uint)Name.Length;
            for (int i = 0; i < Name.Length + 1; i++)
            {
                if (i == Name.Length)
                    NameChar[i] = '\0';
                else
                   NameChar[i] = Name[i];
            }
            FileName = sr.ReadLine();
            // Dropping this line leaves the reader on the next entry's index line.
            sr.ReadLine();
        }
        /// <summary>
        /// Three fields of 16, 16 and 32 bits, one per line, written back by Paste in the same
        /// order.
        /// </summary>
        void ReadIndexUnity5()
        {
            X_Type_Unity5 = Convert.ToUInt16(sr.ReadLine());
            Dummy_Unity5 = Convert.ToUInt16(sr.ReadLine());
            Duno_Unity5 = Convert.ToUInt32(sr.ReadLine());
        }
        void ReadIndexUnity4()
        {
            X_Type = Convert.ToUInt32(sr.ReadLine());
        }
        /// <summary>
        /// Returns the value the padding loop starts from, so 8 minus the result bytes are added:
        /// '1' to '8' keep their value and '9' to 'f' give 1 to 7. Convert.ToString in base 16
        /// yields only these digits.
        /// </summary>
        private byte ToOcto(byte last)
        {
            switch (last)
            {
                case (byte)'0':
                    last = 0;
                    break;
                case (byte)'1':
                    last = 1;
                    break;
                case (byte)'2':
                    last = 2;
                    break;
                case (byte)'3':
                    last = 3;
                    break;
                case (byte)'4':
                    last = 4;
                    break;
                case (byte)'5':
                    last = 5;
                    break;
                case (byte)'6':
                    last = 6;
                    break;
                case (byte)'7':
                    last = 7;
                    break;
                case (byte)'8':
                    last = 8;
                    break;
                case (byte)'9':
                    last = 1;
                    break;
                case (byte)'a':
                    last = 2;
                    break;
                case (byte)'b':
                    last = 3;
                    break;
                case (byte)'c':
                    last = 4;
                    break;
                case (byte)'d':
                    last = 5;
                    break;
                case (byte)'e':
                    last = 6;
                    break;
                case (byte)'f':
                    last = 7;
                    break;
            }           
            return last;
        }
        /// <summary>
        /// Same as ToOcto except '0' maps to 8, so a position already on a multiple of 8 gets no
        /// padding.
        /// </summary>
        private byte ToOctoUnity5(byte last)
        {
            switch (last)
            {
                case (byte)'0':
                    last = 8;
                    break;
                case (byte)'1':
                    last = 1;
                    break;
                case (byte)'2':
                    last = 2;
                    break;
                case (byte)'3':
                    last = 3;
                    break;
                case (byte)'4':
                    last = 4;
                    break;
                case (byte)'5':
                    last = 5;
                    break;
                case (byte)'6':
                    last = 6;
                    break;
                case (byte)'7':
                    last = 7;
                    break;
                case (byte)'8':
                    last = 8;
                    break;
                case (byte)'9':
                    last = 1;
                    break;
                case (byte)'a':
                    last = 2;
                    break;
                case (byte)'b':
                    last = 3;
                    break;
                case (byte)'c':
                    last = 4;
                    break;
                case (byte)'d':
                    last = 5;
                    break;
                case (byte)'e':
                    last = 6;
                    break;
                case (byte)'f':
                    last = 7;
                    break;
            }
            return last;
        }
        /// <summary>
        /// Uses the file FileName under folder, unless the folder, Name and Type match one of the
        /// fixed cases below, in which case a resource embedded in this assembly, named from Name
        /// and Type, replaces it.
        /// </summary>
        public void Paste(FileStream fs, string folder) {
            bool ConstFile = false;
            string path = folder + @"/" + FileName;
            Assembly a = Assembly.GetExecutingAssembly();

            // 폰트파일 처리 //
            if (folder == "sharedassets2" && Name == "Loading" && Type == 28)
            {
                ConstFile = true;
            }
            if (folder == "sharedassets3")
            {
                if (Name == "Fontin14" || Name == "Fontin14Texture" || Name == "Fontin20" || Name == "Fontin20Texture" || Name == "Minecraftia8" || Name == "Minecraftia8HD" || Name == "Minecraftia8HDTexture" || Name == "Minecraftia8Texture")
                {
                    if (Type == 28 || Type == 0xFFFFFFFF)
                        ConstFile = true;
                }
            }
            if (folder == "sharedassets4")
            {
                if (Name == "Font Texture" || Name == "Fontin60" || Name == "Fontin60Texture" || Name == "gnyrwn971")
                {
                    if (Type == 28 || Type == 0x80 || Type == 0xFFFFFFFF)
                        ConstFile = true;
                }
            }
            Stream fsr;
            if (ConstFile)
                fsr = a.GetManifestResourceStream(a.GetName().Name + ".DotE_KR." + Name + "." + Type);
            else
                fsr = new FileStream(path, FileMode.Open);
            BinaryWriter bw = new BinaryWriter(fs);
            byte[] TextByte;
            // For types 0xFFFFFFFE and 0xFFFFFFFF, the four bytes at offset 20 of the bundled
            // asset are overwritten with the same four bytes from the game's extracted file. The
            // result is staged through a temp file, and fsr then points at that temp file, which is
            // deleted when fsr is closed.
            if((Type == 0xFFFFFFFE || Type == 0xFFFFFFFF) & ConstFile)
            {
                BinaryReader br1 = new BinaryReader(fsr);
                FileStream fs_second = new FileStream(path, FileMode.Open, FileAccess.Read);
                BinaryReader br2 = new BinaryReader(fs_second);
                fs_second.Seek(20, SeekOrigin.Begin);
                byte[] newBuf = br2.ReadBytes(4);
                br2.Close();
                String tempfile = System.IO.Path.GetTempFileName();
                BinaryWriter bw_temp = new BinaryWriter(new FileStream(tempfile, FileMode.Create, FileAccess.Write));
                byte[] buf = br1.ReadBytes(20);
                bw_temp.Write(buf);
                bw_temp.Write(newBuf);
                br1.ReadBytes(4);
                byte[] buf2 = br1.ReadBytes((int)fsr.Length - (int)fsr.Position);
                bw_temp.Write(buf2);
                bw_temp.Close();
                br1.Close();

                fsr = new FileStream(tempfile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            }
            // Runs on the temp file from the first pass and splices the four bytes at offset 44
            // the same way; closing br1 closes, and so deletes, that first temp file.
            if ((Type == 0xFFFFFFFE || Type == 0xFFFFFFFF) & ConstFile)
            {
                BinaryReader br1 = new BinaryReader(fsr);
                FileStream fs_second = new FileStream(path, FileMode.Open, FileAccess.Read);
                BinaryReader br2 = new BinaryReader(fs_second);
                fs_second.Seek(44, SeekOrigin.Begin);
                byte[] newBuf = br2.ReadBytes(4);
                br2.Close();
                String tempfile = System.IO.Path.GetTempFileName();
                BinaryWriter bw_temp = new BinaryWriter(new FileStream(tempfile, FileMode.Create, FileAccess.Write));
                byte[] buf = br1.ReadBytes(44);
                bw_temp.Write(buf);
                bw_temp.Write(newBuf);
                br1.ReadBytes(4);
                byte[] buf2 = br1.ReadBytes((int)fsr.Length - (int)fsr.Position);
                bw_temp.Write(buf2);
                bw_temp.Close();
                br1.Close();

                fsr = new FileStream(tempfile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            }
            BinaryReader br = new BinaryReader(fsr);
            
            // Record fields, little-endian: index, a zero when Additional_Field is non-zero,
            // another zero from version 14, relative offset, size, type, then the version-specific
            // fields.
            bw.Write(Index);
            if(Header.Additional_Field != 0)
                bw.Write((uint)0);
            if (Header.Version >= 14)
                bw.Write((uint)0);
            bw.Write(Offset);
            // A replacement of another length changes this size and, through Pointer, the offsets
            // of all later entries.
            Size = (UInt32)fsr.Length;
            bw.Write(Size);
            bw.Write(Type);
            if(Header.Version >= 14)
            {
                bw.Write(X_Type_Unity5);
                bw.Write(Dummy_Unity5);
                bw.Write(Duno_Unity5);
            }
            else
                bw.Write(X_Type);
            // fs is returned here after the data copy so the next record follows this one.
            EOI = fs.Position;
            fs.Seek(realOffset, SeekOrigin.Begin);
            TextByte = br.ReadBytes((int)Size);
            bw.Write(TextByte, 0, TextByte.Length);
            Header.Pointer = fs.Position;
            fs.Seek(EOI, SeekOrigin.Begin);
            fsr.Close();
        }
    }
}
