/*
 * Tests the published VaultLocalCopy.exe end to end by running it under Wine in a throwaway prefix
 * whose dosdevices/unc folders act as the machines' shares. One WinePrefix is shared by the class:
 * it builds the prefix, runs every process with WINEPREFIX pointing at it, and deletes it
 * afterwards. Before each test the constructor empties the source and share folders. Each test
 * writes source files from the host side, runs the exe, and then checks the share folders, the
 * printed output and the exit code. The last test calls CopyFilesLib in process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VaultLocalCopy.Tests
{
    /// <summary>
    /// One fresh Wine prefix for the class, made by stubs/shares.sh with the shares of Disp1 and
    /// Disp2. Its drive_c is the system drive and dosdevices/unc/NAME/SHARE is \\NAME\SHARE.
    /// </summary>
    public class WinePrefix : IDisposable
    {
        /// <summary>
        /// Four folders above the test assembly's folder; shares.sh and out/VaultLocalCopy.exe are
        /// both found from here.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// A new, uniquely named temp folder per fixture, used as WINEPREFIX by every Run and
        /// removed in Dispose.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("vaultlocalcopy-wine").FullName;

        public WinePrefix()
        {
            // A nonzero exit from the share script fails the fixture, so no test runs against a
            // half-made prefix.
            Assert.Equal(0, Run(Path.Combine(RepoRoot, "stubs/shares.sh"), "", "Disp1", "Disp2").ExitCode);
        }

        /// <summary>
        /// The input is written in full and stdin is closed before output is read, so a prompting
        /// program sees end of input rather than blocking. Stdout is read to the end before
        /// WaitForExit so a full pipe cannot stall the child; stderr is not captured.
        /// </summary>
        public (int ExitCode, string Output) Run(string strProgram, string strInput, params string[] args)
        {
            ProcessStartInfo Info = new ProcessStartInfo(strProgram, args) { RedirectStandardInput = true, RedirectStandardOutput = true };
            Info.Environment["WINEPREFIX"] = Folder;
            // Turns off Wine's debug messages.
            Info.Environment["WINEDEBUG"] = "-all";
            using (Process P = Process.Start(Info))
            {
                P.StandardInput.Write(strInput);
                P.StandardInput.Close();
                string strOutput = P.StandardOutput.ReadToEnd();
                P.WaitForExit();
                return (P.ExitCode, strOutput);
            }
        }

        public void Dispose()
        {
            // Stops this prefix's wineserver and its processes first, so nothing still has files
            // open when the folder is deleted.
            Run("wineserver", "", "-k");
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Runs the published out/VaultLocalCopy.exe under Wine, as a user does. The source folder is
    /// fixed, so the tests share it and each empties it and the shares first.
    /// </summary>
    public class VaultLocalCopyTests : IClassFixture<WinePrefix>
    {
        private readonly WinePrefix m_Prefix;
        private readonly string m_strSource;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public VaultLocalCopyTests(WinePrefix p_Prefix)
        {
            m_Prefix = p_Prefix;
            m_strSource = Path.Combine(p_Prefix.Folder, "drive_c/QuanevelFiles/Vault/Temp");
            // Deleting and remaking the share folders keeps copies from an earlier test from
            // satisfying a later test's asserts.
            foreach (string strFolder in new[] { m_strSource, Share("Disp1"), Share("Disp2") })
            {
                if (Directory.Exists(strFolder))
                {
                    Directory.Delete(strFolder, true);
                }
                Directory.CreateDirectory(strFolder);
            }
        }

        /// <summary>
        /// Host path of \\strMachine\strShare; the default share is the one the exe writes to when
        /// no share argument is given.
        /// </summary>
        private string Share(string strMachine, string strShare = "QuanevelSQLBackups")
        {
            return Path.Combine(m_Prefix.Folder, "dosdevices/unc", strMachine, strShare);
        }

        private string AddSource(string strFile, string strText)
        {
            string strPath = Path.Combine(m_strSource, strFile);
            // Creating parent folders lets nested names such as sub/b.add work.
            Directory.CreateDirectory(Path.GetDirectoryName(strPath));
            File.WriteAllText(strPath, strText);
            return strPath;
        }

        private (int ExitCode, string Output) Run(string strInput, params string[] args)
        {
            // Wine takes the exe path as its first argument, and the test's arguments follow it to
            // the exe.
            return m_Prefix.Run("wine", strInput, new[] { Path.Combine(WinePrefix.RepoRoot, "out/VaultLocalCopy.exe") }.Concat(args).ToArray());
        }

        private static void AssertCopied(string strSource, string strCopy)
        {
            Assert.Equal(File.ReadAllBytes(strSource), File.ReadAllBytes(strCopy));
            // The copy must keep the source's last write time, not only its bytes.
            Assert.Equal(File.GetLastWriteTimeUtc(strSource), File.GetLastWriteTimeUtc(strCopy));
        }

        [Fact]
        public void CopiesRecentBackupsToEveryMachine()
        {
            string strTop = AddSource("a.bak", "top");
            string strAdd = AddSource(@"sub/b.add", "differential");
            // Back-dated by two hours, this file must not reach either share.
            File.SetLastWriteTimeUtc(AddSource(@"sub/old.bak", "old"), DateTime.UtcNow.AddHours(-2));

            var Result = Run("", "Disp1,Disp2");

            Assert.Equal(0, Result.ExitCode);
            foreach (string strMachine in new[] { "Disp1", "Disp2" })
            {
                string strVault = Path.Combine(Share(strMachine), "Vault");
                AssertCopied(strTop, Path.Combine(strVault, "a.bak"));
                // The .add file arrives renamed with a .bak extension.
                AssertCopied(strAdd, Path.Combine(strVault, "sub/b.bak"));
                // A listing of only b.bak shows that old.bak was skipped.
                Assert.Equal(new[] { "b.bak" }, Directory.GetFiles(Path.Combine(strVault, "sub")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void ShareArgumentChoosesTheDestination()
        {
            AddSource("a.bak", "top");
            // The Other share folder exists beforehand; the exe creates Path beneath it.
            Directory.CreateDirectory(Share("Disp1", "Other"));

            Assert.Equal(0, Run("", "Disp1", @"Other\Path").ExitCode);
            Assert.True(File.Exists(Path.Combine(Share("Disp1", "Other"), "Path/a.bak")));

            // With two share arguments given, the test checks only that the file lands under
            // Third.
            Assert.Equal(0, Run("", "Disp1", @"Unread\Second", @"Other\Third").ExitCode);
            Assert.True(File.Exists(Path.Combine(Share("Disp1", "Other"), "Third/a.bak")));
        }

        [Fact]
        public void HelpPrintsUsageAndAsksForTheMachines()
        {
            AddSource("a.bak", "top");

            // "/?" prints the usage and a prompt; the piped "Disp1\n" answers the prompt.
            var Result = Run("Disp1\n", "/?");

            Assert.Contains("Must specify destination computer to write to", Result.Output);
            Assert.Contains("Enter name of computer(s) to copy to:", Result.Output);
            Assert.True(File.Exists(Path.Combine(Share("Disp1"), "Vault/a.bak")));
        }

        [Fact]
        public void SecondRunSkipsUnchangedReplacesChangedAndDeletesStale()
        {
            AddSource(@"sub/same.bak", "same");
            AddSource(@"sub/changed.bak", "before");
            AddSource(@"sub/data.BAK", "before");
            Assert.Equal(0, Run("", "Disp1").ExitCode);
            // Rewriting after the first run changes both the contents and the write time.
            string strChanged = AddSource(@"sub/changed.bak", "after the change");
            string strUpper = AddSource(@"sub/data.BAK", "after the change");
            string strVault = Path.Combine(Share("Disp1"), "Vault");
            // stale.bak exists only at the destination.
            File.WriteAllText(Path.Combine(strVault, "sub/stale.bak"), "stale");

            var Result = Run("", "Disp1");

            Assert.Equal(0, Result.ExitCode);
            // The missing finish line for same.bak shows the unchanged file was not copied again.
            Assert.DoesNotContain(@"Finished copy to \\Disp1\QuanevelSQLBackups\Vault\sub\same.bak", Result.Output);
            Assert.Contains(@"Finished copy to \\Disp1\QuanevelSQLBackups\Vault\sub\changed.bak", Result.Output);
            AssertCopied(strChanged, Path.Combine(strVault, "sub/changed.bak"));
            AssertCopied(strUpper, Path.Combine(strVault, "sub/data.BAK"));
            // The sorted listing shows stale.bak removed, no extra files, and data.BAK kept under
            // its upper-case name.
            Assert.Equal(new[] { "changed.bak", "data.BAK", "same.bak" }, Directory.GetFiles(Path.Combine(strVault, "sub")).Select(Path.GetFileName).OrderBy(s => s));
        }

        [Fact]
        public void FailedCopyGoesOnAndExitsWith999()
        {
            AddSource("a.bak", "top");

            // Nowhere has no folder under dosdevices/unc, so its destination cannot be made;
            // Disp1, listed after it, shows the run goes on.
            var Result = Run("", "Nowhere,Disp1");

            Assert.Contains(@"Error while creating destination folder \\Nowhere\QuanevelSQLBackups\Vault", Result.Output);
            Assert.True(File.Exists(Path.Combine(Share("Disp1"), "Vault/a.bak")));
            Assert.Contains("Finished with errors", Result.Output);
            // The process status keeps only the low 8 bits, so 999 is seen as 231.
            Assert.Equal(999 % 256, Result.ExitCode);

            // A full destination: writes over 16 MB fail, so the changed 40 MB file stops midway
            // and the old copy must stay.
            using (FileStream Stream = File.OpenWrite(Path.Combine(m_strSource, "a.bak")))
            {
                // The file is extended with zero bytes after "top", so its size and content differ
                // from the earlier copy.
                Stream.SetLength(40 * 1024 * 1024);
            }
            // trap '' XFSZ makes writes past the limit fail with an error instead of killing the
            // process, and ulimit -f 32768 counts 512-byte blocks, giving 16 MB. The extra "sh"
            // fills $0, so "$@" holds the exe path and Disp1.
            Result = m_Prefix.Run("sh", "", "-c", "trap '' XFSZ; ulimit -f 32768; exec wine \"$@\"", "sh", Path.Combine(WinePrefix.RepoRoot, "out/VaultLocalCopy.exe"), "Disp1");
            Assert.Equal(999 % 256, Result.ExitCode);
            // Only a_old.bak, still holding "top", remains, and no partial a.bak is left.
            Assert.Equal(new[] { "a_old.bak" }, Directory.GetFiles(Path.Combine(Share("Disp1"), "Vault")).Select(Path.GetFileName));
            Assert.Equal("top", File.ReadAllText(Path.Combine(Share("Disp1"), "Vault/a_old.bak")));
        }

        [Fact]
        public void MissingSourceFolderCopiesNothing()
        {
            // A non-recursive delete succeeds because the constructor left this folder empty.
            Directory.Delete(m_strSource);

            var Result = Run("", "Disp1,Disp2");

            // Splitting gives one more piece than there are matches, so 2 means the error was
            // printed once per machine.
            Assert.Equal(2, Result.Output.Split("Error finding files to copy").Length - 1);
            // Disp1's share stays empty, with no Vault folder made.
            Assert.Empty(Directory.GetFileSystemEntries(Share("Disp1")));
            Assert.Equal(999 % 256, Result.ExitCode);
        }

        [Fact]
        public void LargeFileIsCopiedWholeInTimedSegments()
        {
            string strLarge = Path.Combine(m_strSource, "large.bak");
            using (FileStream Stream = File.Create(strLarge))
            {
                // 100 MB minus 4 bytes, plus 4 nonzero bytes, gives exactly 104857600 bytes. The
                // nonzero tail makes a copy that drops the end of the last segment fail the byte
                // comparison.
                Stream.SetLength(100 * 1024 * 1024 - 4);
                Stream.Seek(0, SeekOrigin.End);
                Stream.Write(new byte[] { 1, 2, 3, 4 });
            }

            var Result = Run("", "Disp1");

            // Only the form of the segment and delay line is checked, not its numbers.
            Assert.Matches(@"\d+MB segments with \d+ms delay\.", Result.Output);
            AssertCopied(strLarge, Path.Combine(Share("Disp1"), "Vault/large.bak"));
        }

        [Fact]
        public void MD5HashFileGivesUpperCaseHex()
        {
            // WriteAllText writes UTF-8 without a byte order mark, so the file holds exactly the
            // three bytes of "abc".
            string strFile = AddSource("abc.bak", "abc");

            // The expected value is the MD5 digest of "abc" in upper-case hex.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", new CopyFilesLib().MD5HashFile(strFile));
        }
    }
}
