/*
 * Applies a translation patch to a game installed under the working directory. Main downloads a
 * version note and a CSV of translations to temp files, then for each of three asset files runs
 * Decode, which extracts every entry into a folder and records the layout in a text file, and
 * Packing, which rewrites the asset file in place from that text, the folder and embedded
 * replacement resources. It then deletes the folders and writes the translated pairs into the end
 * of a localization XML file. For each file Decode must run before Packing, since Packing reads
 * what Decode left.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Unity4Read;
using Unity4Build;
using BigEndianUnit;
using System.Net;
using LumenWorks.Framework.IO.Csv;
using System.Data;
using System.Configuration;

namespace Unity4Decoder
{
    class Program
    {
        static void Main(string[] args)
        {
            WebClient wc = new WebClient();
            string filename = Path.GetTempFileName();
            string csvfilename = Path.GetTempFileName();
            Console.WriteLine("Dungeon of the Endless 한국어 패치v2\n패치를 진행 중입니다. 창이 꺼질 때까지 기다려주세요.");
            Console.WriteLine("해당 한국어 패치는 인터넷 접속이 필요합니다.\n");
            Console.WriteLine("---인터넷에 접속 중---");

            Console.WriteLine("다운로드 중: 버전 정보");
            // URLs come from the appSettings keys VersionUrl and TranslationUrl; these calls are
            // outside the try block, so a failed download ends the program with an unhandled
            // exception.
            wc.DownloadFile(ConfigurationManager.AppSettings["VersionUrl"], filename);
            Console.WriteLine("다운로드 중: 번역물");
            wc.DownloadFile(ConfigurationManager.AppSettings["TranslationUrl"], csvfilename);
            Console.WriteLine("서버에서 정보를 불러왔습니다.\n\n---버전정보---");
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                StreamReader sr = new StreamReader(fs);
                Console.WriteLine(sr.ReadToEnd());
                sr.Close();
                fs.Close();
            }
            Console.WriteLine("\n---패치를 적용하는 중입니다---");
            // Only DirectoryNotFoundException is handled, for instance when the data folder is not
            // under the working directory; any other exception propagates.
            try
            {
                Console.WriteLine("1. 한국어 폰트를 적용합니다");
                Decode(@"DungeonoftheEndless_Data/sharedassets2.assets");
                Console.Write(".");
                Packing(@"DungeonoftheEndless_Data/sharedassets2.assets");
                Console.Write(".");
                Decode(@"DungeonoftheEndless_Data/sharedassets3.assets");
                Console.Write(".");
                Packing(@"DungeonoftheEndless_Data/sharedassets3.assets");
                Console.Write(".");
                Decode(@"DungeonoftheEndless_Data/sharedassets4.assets");
                Console.Write(".");
                Packing(@"DungeonoftheEndless_Data/sharedassets4.assets");
                Console.Write(".");
                // Each folder is the asset name without extension, relative to the working
                // directory.
                Directory.Delete("sharedassets2", true);
                Console.Write(".");
                Directory.Delete("sharedassets3", true);
                Console.Write(".");
                Directory.Delete("sharedassets4", true);
                Console.Write(".\n");

                Console.WriteLine("2. 번역된 텍스트를 적용합니다");
                // The XML path is resolved against the executable's directory, unlike the asset
                // paths.
                XmlUpdateFromCSV(AppDomain.CurrentDomain.BaseDirectory+@"Public/Localization/english/ED_Localization_Locales.xml", csvfilename);
                Console.Write(".");
                File.Delete(csvfilename);
                Console.Write(".");
                File.Delete(filename);
                Console.Write(".");
                Console.WriteLine("완료!");
            }
            catch (DirectoryNotFoundException)
            {
                Console.WriteLine("\n게임이 설치된 폴더에 패쳐를 넣은 후 계속 진행해주세요. \n\n아무키나 눌러 종료합니다.");
                Console.ReadKey();
            }
        }

        static void XmlUpdateFromCSV(String OriginalXML, String CSVFile)
        {
            string text = "";
            using (FileStream fs = new FileStream(OriginalXML, FileMode.Open, FileAccess.Read))
            {
                StreamReader sr = new StreamReader(fs);
                text = sr.ReadToEnd();
                sr.Close();
            }
            long step = 1;
            long foundAt = 0;
            char previous = 'E';
            // step counts UTF-8 bytes; if "</Da" starts at byte p, step is p + 4 once its 'D' is
            // read, so foundAt is p, and the last such match wins.
            foreach (char i in text)
            {
                step += Encoding.UTF8.GetByteCount(Convert.ToString(i));
                if (i == 'D' && previous == '/')
                {
                    foundAt = step - Encoding.UTF8.GetByteCount("</Da");
                }
                previous = i;
            }
            // FileMode.Open keeps the existing bytes; writing starts at foundAt and replaces
            // content from there.
            FileStream fs2 = new FileStream(OriginalXML, FileMode.Open, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs2);
            fs2.Seek(foundAt, SeekOrigin.Begin);
            DataTable dt = new DataTable();
            // The first record is taken as headers; each later record becomes a row of strings
            // keyed by header name.
            using (CsvReader csv = new CsvReader(new StreamReader(CSVFile), true))
            {
                int fieldCount = csv.FieldCount;

                string[] headers = csv.GetFieldHeaders();
                foreach (string header in headers)
                    dt.Columns.Add(header, typeof(string));

                while (csv.ReadNextRecord())
                {
                    DataRow row = dt.NewRow();
                    for (int i = 0; i < fieldCount; i++)
                        row[headers[i]] = csv[i];
                    dt.Rows.Add(row);
                }
            }
            // Rows with an empty Korean value write nothing; the opening tag is written when the
            // ID column is visited and the text when Korean is, so ID must come before Korean in
            // the CSV header order.
            foreach (DataRow r in dt.Rows)
            {
                foreach (DataColumn c in dt.Columns)
                {
                    if (c.ColumnName == "ID" && r["Korean"].ToString() != "")
                    {
                        sw.Write("  <LocalizationPair Name=\"");
                        sw.Write(r[c].ToString());
                        sw.Write("\">");
                    }
                    if (c.ColumnName == "Korean" && r[c].ToString() != "")
                    {
                        string x = r[c].ToString();
                        // Line breaks inside a translation become LF, while each pair ends with
                        // CRLF.
                        x = x.Replace("\r\n", "\n");
                        sw.Write(x);
                        sw.Write("</LocalizationPair>\r\n");
                    }
                }
            }
            // The closing tag is written again because writing from foundAt replaced it.
            sw.Write("</Datatable>");
            sw.Close();
        }
        /// <summary>
        /// Extracts every entry of the asset file into a folder named after it and writes
        /// info_&lt;name&gt;.txt in UTF-16 with the header fields, index entries and trailing
        /// bytes; Packing reads it back with a StreamReader, which detects the byte order mark.
        /// </summary>
        static void Decode(string arg)
        {
            using (FileStream fs = new FileStream(arg, FileMode.Open))
            {
                arg = Path.GetFileNameWithoutExtension(arg);

                FileStream f_info = new FileStream("info_" + arg + ".txt", FileMode.Create, FileAccess.Write);
                StreamWriter info = new StreamWriter(f_info, Encoding.Unicode);

                DirectoryInfo folder = new DirectoryInfo(arg);
                if (!folder.Exists)
                    folder.Create();

                long LastINDEX_POS = 0;
                uint Guess_Names = 1;
                // Guess_Names is passed on to ReadFilesIndex; it is 0 only for mainData and 1
                // otherwise.
                if (arg == "mainData")
                    Guess_Names = 0;

                ReadAssetsHeader RAH = new ReadAssetsHeader(info);
                RAH.Read(fs, info);

                for (int i = 0; i < RAH.FILES; i++)
                {
                    ReadFilesIndex RFI = new ReadFilesIndex(RAH, Guess_Names, i, info);
                    // Read returns the position just after this entry's index record; fs goes to
                    // the data and then back there.
                    long GoToPath = RFI.Read(fs);
                    FileStream fsr = new FileStream(arg + "/" + RFI.FileName, FileMode.Create, FileAccess.Write);
                    BinaryWriter bw = new BinaryWriter(fsr);
                    BinaryReader br = new BinaryReader(fs);
                    fs.Seek(RFI.realOffset, SeekOrigin.Begin);
                    // An entry of 2 GB or more ends Decode at once, skipping the trailing bytes
                    // and the patch folder.
                    if (RFI.Size >= int.MaxValue)
                        return;
                    byte[] TextByte = br.ReadBytes((int)RFI.Size);
                    bw.Write(TextByte, 0, TextByte.Length);
                    bw.Close();
                    fs.Seek(GoToPath, SeekOrigin.Begin);
                    LastINDEX_POS = GoToPath;
                    fsr.Close();
                }
                // Bytes from the end of the last index record up to Base_Off are kept as one hex
                // line, the one EditHeaderFinal reads last.
                for (long i = LastINDEX_POS; i < RAH.Base_Off; i++)
                {
                    byte INFO_b = new BinaryReader(fs).ReadByte();
                    RAH.INFO += INFO_b.ToString("X2");
                }
                info.WriteLine(RAH.INFO);
                info.Close();
                f_info.Close();
            }
            DirectoryInfo folder_patch = new DirectoryInfo(arg + @"/patch");
            if (!folder_patch.Exists)
                folder_patch.Create();
            new FileStream(arg + @"/patch/이곳에-패치를_원하는_파일을_(파일명.타입)_형식으로_두세요-()는빼고.txt", FileMode.Create, FileAccess.Write).Close();
        }
        /// <summary>
        /// FileMode.Create truncates the original asset file before rebuilding it, so Decode's text
        /// file and folder must already exist.
        /// </summary>
        static void Packing(string arg)
        {
            string OpenName = arg;
            arg = Path.GetFileNameWithoutExtension(arg);
            using (FileStream fs = new FileStream(OpenName, FileMode.Create))
            {
                FileStream f_info = new FileStream("info_" + arg + ".txt", FileMode.Open);
                StreamReader info = new StreamReader(f_info);

                MakeHeader originH = new MakeHeader(info, fs);
                originH.BuildAndWrite();


                long EOI = 0;
                // MakeFiles objects share originH, whose Pointer carries the data position from
                // one entry to the next; EOI ends as the position after the last index record.
                for (int i = 0; i < originH.FILES; i++)
                {
                    MakeFiles makeF = new MakeFiles(originH, info);
                    makeF.ReadIndex();
                    makeF.Paste(fs, arg);
                    EOI = makeF.EOI;
                }
                originH.EditHeaderFinal(fs, info, EOI);
                f_info.Close();
                info.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// Copies an embedded resource named from the assembly name and arg, or the file at path
        /// arg, to path; isconst false places path under the executable's directory, true uses it
        /// as given.
        /// </summary>
        static void PutFile(String arg, String path, bool IsFromWeb, bool isconst)
        {
            if (!IsFromWeb)
            {
                var a = Assembly.GetExecutingAssembly();
                var stream = a.GetManifestResourceStream(a.GetName().Name + "." + arg);
                System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
                FileStream fswr;
                if (!isconst)
                    fswr = new FileStream(AppDomain.CurrentDomain.BaseDirectory + path, FileMode.Create, FileAccess.Write);
                else
                    fswr = new FileStream(path, FileMode.Create, FileAccess.Write);
                BinaryWriter bw = new BinaryWriter(fswr);

                byte[] TextByte = br.ReadBytes((int)stream.Length);
                bw.Write(TextByte, 0, (int)stream.Length);

                br.Close();
                stream.Close();
                bw.Close();
                fswr.Close();
            }
            else
            {
                FileStream fs = new FileStream(arg, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                byte[] TextByte = br.ReadBytes((int)fs.Length);
                FileStream fswr;
                if (!isconst)
                    fswr = new FileStream(AppDomain.CurrentDomain.BaseDirectory + path, FileMode.Create, FileAccess.Write);
                else
                    fswr = new FileStream(path, FileMode.Create, FileAccess.Write);
                BinaryWriter bw = new BinaryWriter(fswr);
                bw.Write(TextByte, 0, (int)fs.Length);

                br.Close();
                fs.Close();
                bw.Close();
                fswr.Close();
            }
        }
    }
}
