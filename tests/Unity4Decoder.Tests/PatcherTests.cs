/*
 * Tests the patcher end to end through `Patcher`, checking what it prints and the files it leaves
 * behind. For the asset files, `Entries` reads both the fixture and the patched copy with the
 * patcher's own header and index readers. `AssertPatched` then compares the two entry by entry and
 * counts the font entries. `Fonts` decides by name which entries must come back as placeholders;
 * every other entry must come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity4Read;
using Xunit;

namespace Unity4Decoder.Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// The tests append a number from 2 to 4 and `.assets` to this prefix.
        /// </summary>
        const string Assets = "DungeonoftheEndless_Data/sharedassets";
        const string Xml = "Public/Localization/english/ED_Localization_Locales.xml";
        static readonly string[] Fonts = { "Loading", "Fontin14", "Fontin14Texture", "Fontin20", "Fontin20Texture", "Minecraftia8", "Minecraftia8HD", "Minecraftia8HDTexture", "Minecraftia8Texture", "Font Texture", "Fontin60", "Fontin60Texture", "gnyrwn971" };

        [Fact]
        public void PrintsTheWholeVersionNote()
        {
            Patcher patcher = new Patcher(false);
            patcher.Run("한국어 패치 v2.1\n- Fonts: Fontin\n");
            // The whole note must appear unchanged after the header line, including its inner line
            // break.
            Assert.Contains("---버전정보---\n한국어 패치 v2.1\n- Fonts: Fontin\n", patcher.Output);
        }

        [Fact]
        public void PutsTheBundledFontsInPlaceAndKeepsTheRest()
        {
            Patcher patcher = new Patcher(true);
            patcher.Run();
            Assert.Contains("완료!", patcher.Output);
            int fonts = 0;
            // Checks shared asset files 2, 3 and 4, summing their font entries; across the three
            // the fixture holds 8.
            for (int i = 2; i <= 4; i++)
            {
                fonts += AssertPatched(Patcher.Built("game/" + Assets + i + ".assets"), patcher.Game(Assets + i + ".assets"));
                // The `sharedassets{i}` folder must be gone after the run.
                Assert.False(Directory.Exists(patcher.Game("sharedassets" + i)));
            }
            Assert.Equal(8, fonts);
        }

        [Fact]
        public void AppendsTheRowsThatHaveAKoreanValue()
        {
            Patcher patcher = new Patcher(true);
            string before = File.ReadAllText(patcher.Game(Xml));
            // The rows cover a Korean value, an empty Korean value (which must be skipped), and a
            // quoted value holding a comma, a CRLF and doubled quotes.
            patcher.Run(csv: "ID,English,Korean\r\n%MenuPlay,Play,시작\r\n%MenuQuit,Quit,\r\n%HeroTip,\"Says, \"\"Hi\"\"\",\"말한다,\r\n\"\"안녕\"\"\"\r\n");
            // Everything before the last `</Datatable>` stays as it was. Each kept row is added
            // indented two spaces and ended with `\r\n`, with the quoted value unescaped and its
            // CRLF written as `\n`.
            Assert.Equal(before.Substring(0, before.LastIndexOf("</Datatable>"))
                + "  <LocalizationPair Name=\"%MenuPlay\">시작</LocalizationPair>\r\n"
                + "  <LocalizationPair Name=\"%HeroTip\">말한다,\n\"안녕\"</LocalizationPair>\r\n"
                + "</Datatable>", File.ReadAllText(patcher.Game(Xml)));
        }

        [Fact]
        public void AsksForTheGameFolderWhenItIsNotThere()
        {
            Patcher patcher = new Patcher(false);
            patcher.Run();
            Assert.Contains("게임이 설치된 폴더에 패쳐를 넣은 후 계속 진행해주세요.", patcher.Output);
            // A missing game folder is reported in the output, yet the exit code stays 0.
            Assert.Equal(0, patcher.ExitCode);
        }

        // The version 14+ layout, and the older one with Additional_Field set.
        [Fact]
        public void BothLayoutsComeBackEntryForEntry()
        {
            Patcher patcher = new Patcher(true);
            // Passing `true` overwrites the copied game files with the two layout fixtures.
            File.Copy(Patcher.Built("data/version14.assets"), patcher.Game(Assets + "2.assets"), true);
            File.Copy(Patcher.Built("data/additional_field.assets"), patcher.Game(Assets + "3.assets"), true);
            patcher.Run();
            // The `version14` fixture holds one font entry and `additional_field` holds two.
            Assert.Equal(1, AssertPatched(Patcher.Built("data/version14.assets"), patcher.Game(Assets + "2.assets")));
            Assert.Equal(2, AssertPatched(Patcher.Built("data/additional_field.assets"), patcher.Game(Assets + "3.assets")));
        }

        // Where a name is found, and how it is made fit for a file name.
        [Fact]
        public void NamesTheUnpackedFiles()
        {
            Patcher patcher = new Patcher(true);
            patcher.Run();
            string[] info2 = File.ReadAllLines(patcher.Game("info_sharedassets2.txt"));
            string[] info3 = File.ReadAllLines(patcher.Game("info_sharedassets3.txt"));
            // Expected lines read as index-TYPE_type-name, with the `^` characters part of the
            // expected names as written.
            Assert.Contains("1-TYPE_1-LoadingScreen", info2);
            Assert.Contains("4-TYPE_28-Logo^Small^", info2);
            Assert.Contains("3-TYPE_1-Door", info3);
            Assert.Contains("6-TYPE_128-Icon^Set^v2^b", info3);
        }

        /// <summary>
        /// Checks a packed file against the game's: the same entries, the font entries holding
        /// their 64-byte placeholder (those of type 0xFFFFFFFF with bytes 20..23 and 44..47 of
        /// the game's entry), the others their bytes, and Full_Size the file's length. Returns how
        /// many font entries there were.
        /// </summary>
        static int AssertPatched(string original, string patched)
        {
            List<Tuple<string, uint, byte[]>> before = Entries(original);
            List<Tuple<string, uint, byte[]>> after = Entries(patched);
            // Both files are read the same way, so a lost or added entry fails here before any
            // data is compared.
            Assert.Equal(before.Count, after.Count);
            int fonts = 0;
            for (int i = 0; i < before.Count; i++)
            {
                byte[] expected = before[i].Item3;
                // Fonts are picked by name alone, whatever their type.
                if (Array.IndexOf(Fonts, before[i].Item1) >= 0)
                {
                    fonts++;
                    // For a font of any other type, all 64 expected bytes are zero.
                    expected = new byte[64];
                    if (before[i].Item2 == 0xFFFFFFFF)
                    {
                        Array.Copy(before[i].Item3, 20, expected, 20, 4);
                        Array.Copy(before[i].Item3, 44, expected, 44, 4);
                    }
                }
                // Array equality also checks length, so a non-font entry must keep both its size
                // and its bytes.
                Assert.Equal(expected, after[i].Item3);
            }
            return fonts;
        }

        /// <summary>
        /// Reads an asset file with the patcher's own ReadAssetsHeader and ReadFilesIndex: each
        /// entry's name, type and data. Also checks that Full_Size is the file's length.
        /// </summary>
        static List<Tuple<string, uint, byte[]>> Entries(string path)
        {
            List<Tuple<string, uint, byte[]>> entries = new List<Tuple<string, uint, byte[]>>();
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // `StreamWriter.Null` discards the log output the readers write.
                ReadAssetsHeader header = new ReadAssetsHeader(StreamWriter.Null);
                header.Read(fs, StreamWriter.Null);
                Assert.Equal(fs.Length, header.Full_Size);
                for (int i = 0; i < header.FILES; i++)
                {
                    ReadFilesIndex index = new ReadFilesIndex(header, 1, i, StreamWriter.Null);
                    // `Read` returns where the next index record starts. The data is fetched at
                    // `realOffset`, then the stream seeks back to that position so the next pass
                    // continues through the index.
                    long next = index.Read(fs);
                    fs.Seek(index.realOffset, SeekOrigin.Begin);
                    byte[] data = new byte[index.Size];
                    fs.Read(data, 0, data.Length);
                    entries.Add(Tuple.Create(index.Name, index.Type, data));
                    fs.Seek(next, SeekOrigin.Begin);
                }
            }
            return entries;
        }
    }
}
