using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity4Read
{
    /// <summary>
    /// Gets the following data from the various Assets header: 
    /// Index, Offset, Size, Type, X_Type, Name, FileName, Offset_at_Assets
    /// </summary>
    class ReadFilesIndex
    {
        //public because needing with the extract phase.
        public UInt32 Index;//lldb : not exactly an index, but a number of identification bettwen the different file
        public UInt32 Offset;//Realative offset : overall offset = this offset + firfile offset saying the base offset.
        public UInt32 realOffset;
        public UInt32 Size;
        public UInt32 Type;//it's a alias link with, if it's negative, with an alias of the .dat files.
        public UInt32 X_Type;
        /*mayneed for Unity5*/
        public UInt32 Duno_Unity5;
        public UInt16 X_Type_Unity5;
        public UInt16 Dummy_Unity5;

        public string Name;
        public string FileName;
        public int count;//means Count of the file in the Asssets.
        private UInt32 Guess_Names;//usefull in some Assets with particular Indentifiant files (in KR only, as when the readasset was coding)

        //information between Assets header and index :
        private UInt32 NameCharTotal;//info between Assets header and index : charactere name total - note only the count next to the Name.
        private long temp_off;//temp offset for the stream to back on the index position after the name scan in the file.
        private ReadAssetsHeader rh;
        private StreamWriter info;

        //additional information with the CanNotFindName list : EntirList forthis on private list CanNotFindNameList :
        // CanNotFindNameList[0] = unnamed files. - more name after in the .dat file 
        // CanNotFindNameList[1] = Irregular Type files with a particular name to define.
        private string[] CanNotFindNameList = { "NoNameFileDoNotEdit", "IrregularTypeAndName" };
        private Dictionary<char, char> InvFN = new Dictionary<char, char>();

        /// <summary>
        /// Construct the ReadFilesIndex to extract name and other differents index in the .assets, by the comparaison with an existing .dat in the ressources.
        /// </summary>
        /// <param name="_rh"></param>
        /// <param name="_Guess_Names"></param>
        /// <param name="countfile"></param>
        /// <param name="_info"></param>
        public ReadFilesIndex(ReadAssetsHeader _rh, UInt32 _Guess_Names, int countfile, StreamWriter _info)
        {
            // Every character invalid in a file name maps to '^', and the values are only ever
            // '^', so finding the key alone decides the replacement.
            foreach (char n in Path.GetInvalidFileNameChars())
            {
                InvFN[n] = '^';
            }
            rh = _rh;
            info = _info;
            Guess_Names = _Guess_Names;
            Name = "";
            count = countfile;
        }

        /// <summary>
        /// Read all identified informations on the Assets files loaded with the filestream.
        /// Extract a name with corespondant file with a reference in the ressources (.dat).
        /// </summary>
        /// <param name="fs"></param>
        /// <returns></returns>
        public long Read(FileStream fs)
        {
            // The reader is not disposed, because disposing a BinaryReader also closes fs.
            BinaryReader br = new BinaryReader(fs);
            // Version 14 and up use a 28-byte index entry. Older versions use 20 bytes, or 24 when
            // Additional_Field is set.
            if (rh.Version >= 14)
                ReadUnity5(fs, br);
            else
                ReadUnity4(fs, br);

            // Keeps FileName from ending in a bare dash.
            if (Name == "")
                Name = "NULL";
            Name = Name.Replace("?", "^");
            Name = Name.Replace(":", "^");
            Name = Name.Replace("*", "^");
            // e.g. Index 12, Type 28, Name "abc" gives "12-TYPE_28-abc".
            FileName = Index + "-TYPE_" + Type + "-" + Name;
            info.WriteLine(Name);
            info.WriteLine(FileName);
            info.WriteLine("Offset at .assets: " + realOffset);
            // The position just past this index entry, where the next entry starts.
            return temp_off;
        }

        private void ReadUnity4(FileStream fs, BinaryReader br)
        {
            Index = br.ReadUInt32();
            // The extra 4-byte field, when present, follows Index and is skipped.
            if (rh.Additional_Field != 0) br.ReadUInt32();
            info.WriteLine(Index);
            Offset = br.ReadUInt32();
            // UInt32 sum: Offset 0x100 with Base_Off 0x1000 gives 0x1100. Overflow wraps instead
            // of throwing in the default unchecked context.
            realOffset = Offset + rh.Base_Off;
            Size = br.ReadUInt32();
            Type = br.ReadUInt32();
            info.WriteLine(Type);
            X_Type = br.ReadUInt32();
            info.WriteLine(X_Type);

            // Saved before jumping to the entry's data and restored at the end so the index walk
            // resumes in place.
            temp_off = fs.Position;
            fs.Seek(realOffset, SeekOrigin.Begin);
            // With Guess_Names zero, no data is read and the fixed label is used.
            if (Guess_Names != 0)
            {
                // The returned skip counts from realOffset, since GoToNameForNotFrontName leaves
                // the stream there. It may also set Name to a placeholder, which GetFileName then
                // returns without reading.
                fs.Seek(GoToNameForNotFrontName(fs, br), SeekOrigin.Current);
                Name = GetFileName(br);
            }
            else Name = "CanNotRead";
            // Also covers the "CanNotRead" label; names read by GetFileName are already mapped.
            string Name_Modified = "";
            foreach (char n in Name)
            {
                if (InvFN.ContainsKey(n) && InvFN[n] == '^') Name_Modified += "^";
                else Name_Modified += n;
            }
            Name = Name_Modified;
            fs.Seek(temp_off, SeekOrigin.Begin);
        }

        private void ReadUnity5(FileStream fs, BinaryReader br)
        {
            Index = br.ReadUInt32();
            // These 4 bytes are read and ignored.
            br.ReadUInt32();//dummy for Unity5.It is arrondi data end in 0s to the offset field
            Offset = br.ReadUInt32();
            info.WriteLine(Index);
            realOffset = Offset + rh.Base_Off;
            Size = br.ReadUInt32();
            Type = br.ReadUInt32();

            info.WriteLine(Type);
            X_Type_Unity5 = br.ReadUInt16();
            info.WriteLine(X_Type_Unity5);
            Dummy_Unity5 = br.ReadUInt16();
            info.WriteLine(Dummy_Unity5);
            Duno_Unity5 = br.ReadUInt32();
            info.WriteLine(Duno_Unity5);

            temp_off = fs.Position;
            fs.Seek(realOffset, SeekOrigin.Begin);
            // Unlike ReadUnity4, this always seeks to the data, whatever Guess_Names is.
            fs.Seek(GoToNameForNotFrontName(fs, br), SeekOrigin.Current);
            Name = GetFileName(br);
            fs.Seek(temp_off, SeekOrigin.Begin);
        }

        /// <summary>
        /// Skip the unnecessary Files data for set to the file name.
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="br"></param>
        /// <returns></returns>
        private UInt32 GoToNameForNotFrontName(FileStream fs, BinaryReader br)
        {
            // For Type 1 before version 10, the name length normally sits 20 bytes into the data.
            // If a zero is found there, the scan moves on in 12-byte strides until the length is
            // nonzero.
            if (Type == 1)
            {
                if (rh.Version <= 9)
                {
                    UInt32 fs_pos = (UInt32)fs.Position;
                    fs.Seek(20, SeekOrigin.Current);
                    if (br.ReadUInt32() != 0)
                    {//if it's the name then return, else go forward in File 
                        // Rewinds to the data start so the caller's SeekOrigin.Current applies the
                        // returned count from there.
                        fs.Seek(fs_pos, SeekOrigin.Begin);
                        return 20;
                    }
                    else
                    {
                        UInt32 temp_go_to = 20;
                        UInt32 name_len;
                        do
                        {
                            fs.Seek(8, SeekOrigin.Current);
                            name_len = br.ReadUInt32();
                            // e.g. zero at +20, nonzero at +32: returns 32.
                            temp_go_to += 12;
                        } while (name_len == 0);
                        fs.Seek(fs_pos, SeekOrigin.Begin);//in case of revenge of the new Assets.
                        return temp_go_to;
                    }
                }
                else
                {
                    Name = CanNotFindNameList[0];
                    return 0;
                }
            }
            else if (Type == 4 || //TextAsset
                    Type == 23 || //MeshRenderer
                    Type == 33 ||//MeshFilter
                    Type == 108 ||//Light
                    Type == 111 ||//Animation
                    Type == 64 ||//MeshCollider
                    Type == 65 ||//BoxCollider
                    Type == 198 ||//ParticleSystem
                    Type == 199)//ParticleSystemRenderer
            {
                Name = CanNotFindNameList[0];
                return 0;
            }
            else if (Type == 0xfffffffd ||// at 196, 139, 103 
                    Type == 0xffffffff ||//third2 20 02 repeted not for 103 before
                    Type == 0xfffffffe // Out of order at 165 
                )
            {
                return 28;
            }
            else if (Type > 4000000000)
            {
                // Any other value above 4000000000 gets the irregular placeholder.
                Name = CanNotFindNameList[1];
                return 0;
            }
            else return 0;
        }

        /// <summary>
        /// Read the name with the count of bit founded before.
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        private string GetFileName(BinaryReader br)
        {
            // Placeholders set by GoToNameForNotFrontName are returned unchanged and no bytes are
            // read.
            if (Name != CanNotFindNameList[0] && Name != CanNotFindNameList[1])
            {
                // Length-prefixed UTF-8: a 4-byte byte count, then that many bytes. ReadBytes
                // returns fewer bytes at end of stream.
                NameCharTotal = br.ReadUInt32();
                byte[] InByte = br.ReadBytes((int)NameCharTotal);
                char[] InChar = Encoding.UTF8.GetChars(InByte);
                string ResultName = "";
                foreach (char n in InChar)
                {
                    try
                    {
                        // Characters missing from InvFN throw KeyNotFoundException and are kept as
                        // they are.
                        if (InvFN[n] == '^') ResultName += "^";
                        else ResultName += n;
                    }
                    catch (KeyNotFoundException)
                    {
                        ResultName += n;
                    }
                }
                return ResultName;
            }
            else return Name;
        }
    }

}
