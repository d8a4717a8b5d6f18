/*
 * Sets up a throwaway copy of the patcher and runs it the way a player would, recording what it
 * prints and how it exits. The constructor fills a fresh temp folder with the built patcher files,
 * plus a copy of the `game` fixture tree if asked. `Run` then writes the note and the sheet into
 * that folder, points the config at them, and starts `mono` there. Call the constructor first,
 * then `Run`, and read `Output` and `ExitCode` only after `Run` returns. `Game` maps a relative
 * path into `Folder`, and the tests use it the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Unity4Decoder.Tests
{
    /// <summary>
    /// The built patcher as a player runs it: copied into a new folder (a copy of the stand-in
    /// game, or an empty one), its settings pointing at a note and a sheet that the test writes,
    /// and started there under Mono with no input.
    /// </summary>
    class Patcher
    {
        /// <summary>
        /// Resolves a path against the test output directory, where the built patcher and the
        /// `game` and `data` fixtures sit.
        /// </summary>
        public static string Built(string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        /// <summary>
        /// The random name gives each `Patcher` its own folder, so tests never see one another's
        /// files.
        /// </summary>
        public string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string Output;
        public int ExitCode;

        public Patcher(bool inGame)
        {
            Directory.CreateDirectory(Folder);
            if (inGame)
            {
                foreach (string file in Directory.GetFiles(Built("game"), "*", SearchOption.AllDirectories))
                {
                    // Cuts the `game/` prefix so the copy keeps its relative place, e.g.
                    // `<base>/game/X/a.assets` becomes `Folder/X/a.assets`.
                    string copy = Game(file.Substring(Built("game/").Length));
                    // `File.Copy` does not create missing directories, so each copy's directory is
                    // made first.
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
            }
            // The patcher's three files are copied in every case, so `Run` works even in an empty
            // folder.
            foreach (string name in new[] { "Unity4Decoder.exe", "Unity4Decoder.exe.config", "LumenWorks.Framework.IO.dll" })
                File.Copy(Built(name), Game(name));
        }

        public string Game(string path)
        {
            return Path.Combine(Folder, path);
        }

        /// <summary>
        /// The default sheet is only the header row, so no translation rows reach the patched XML.
        /// </summary>
        public void Run(string note = "note", string csv = "ID,English,Korean\r\n")
        {
            File.WriteAllText(Game("version.txt"), note);
            File.WriteAllText(Game("translation.csv"), csv);
            string config = File.ReadAllText(Game("Unity4Decoder.exe.config"));
            config = Regex.Replace(config, "(\"VersionUrl\" value=\")[^\"]*", "$1" + new Uri(Game("version.txt")).AbsoluteUri);
            config = Regex.Replace(config, "(\"TranslationUrl\" value=\")[^\"]*", "$1" + new Uri(Game("translation.csv")).AbsoluteUri);
            File.WriteAllText(Game("Unity4Decoder.exe.config"), config);

            ProcessStartInfo start = new ProcessStartInfo("mono", "Unity4Decoder.exe");
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            // Standard input is redirected and closed at once, so any read for a key press gets
            // end of input instead of waiting forever.
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // Decoding as UTF-8 under a UTF-8 locale lets the tests match Korean text in `Output`
            // exactly.
            start.StandardOutputEncoding = Encoding.UTF8;
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                // Output is read to the end before `WaitForExit`; waiting first could stall if the
                // child fills the pipe and blocks.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
        }
    }
}
