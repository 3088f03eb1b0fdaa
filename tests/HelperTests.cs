/*
 * Tests Helper's copy, delete, mask-to-regex and line-break helpers against small folder trees
 * under a temporary root. Each test builds files with MakeFile, calls one Helper method, and
 * checks the outcome with File and Directory existence checks or the sorted names from FileNames.
 * xUnit creates a new class instance for each test, so every test gets its own Root folder, and
 * Dispose removes it afterwards.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GridBot2Update.Tests
{
    // Правила Helper так, как их вызывает MainWindow.Update
    public class HelperTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so concurrent or repeated runs never
        /// share a folder.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), "GridBot2UpdateTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws when the folder is missing, so this check keeps cleanup from
            // failing.
            if (Directory.Exists(Root))
                Directory.Delete(Root, recursive: true);
        }

        private void MakeFile(string RelativePath, string Text = "new", int DaysOld = 1)
        {
            string FileName = Path.Combine(Root, RelativePath);
            // Creates any intermediate folders, such as release/data for release/data/config.json.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllText(FileName, Text);
            // The extra hour makes the age strictly more than whole days. A DaysOld of 5 gives 5
            // days 1 hour, which is clearly past a 3-day cutoff, and 2 gives 2 days 1 hour, which
            // is clearly under it. Distinct DaysOld values also give a fixed age order.
            File.SetLastWriteTime(FileName, DateTime.Now.AddDays(-DaysOld).AddHours(-1));
        }

        private string[] FileNames(string RelativeFolder)
        {
            // Keeps bare names and sorts them, so assertions do not depend on directory
            // enumeration order.
            string[] Names = Array.ConvertAll(Directory.GetFiles(Path.Combine(Root, RelativeFolder)), Path.GetFileName);
            Array.Sort(Names);
            return Names;
        }

        [Fact]
        public void CopyDir_ExcludedUpdateMasks_CopiesOtherFilesAndSubfoldersAndOverwrites()
        {
            MakeFile("release/GridBot2.exe");
            MakeFile("release/GridBot2Update.exe");
            MakeFile("release/GridBot2_log.txt");
            MakeFile("release/orders.db");
            MakeFile("release/data/config.json");
            MakeFile("work/GridBot2.exe", "old");

            // Excludes three file masks and has no folder masks. The test expects GridBot2.exe to
            // be overwritten from "old" to "new", the data subfolder to be copied, and every
            // masked file to be left out.
            Helper.CopyDir(Path.Combine(Root, "release"), Path.Combine(Root, "work"),
                            new string[] { "GridBot2Update*", "*_log.txt", "*.db" }, FilterType.Exclude,
                            null, FilterType.Exclude,
                            Overwrite: true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(Root, "work/GridBot2.exe")));
            Assert.True(File.Exists(Path.Combine(Root, "work/data/config.json")));
            Assert.False(File.Exists(Path.Combine(Root, "work/GridBot2Update.exe")));
            Assert.False(File.Exists(Path.Combine(Root, "work/GridBot2_log.txt")));
            Assert.False(File.Exists(Path.Combine(Root, "work/orders.db")));
        }

        [Fact]
        public void CopyDir_IncludedMaskWithIncludeFolderFilter_CopiesOnlyMatchingFilesWithoutSubfolders()
        {
            MakeFile("release/GridBot2.exe");
            MakeFile("release/GridBot2Update.exe");
            MakeFile("release/GridBot2Update.exe.config");
            MakeFile("release/data/GridBot2Update.txt");

            // With an Include folder filter and a null mask list, the test expects no subfolder to
            // be copied. GridBot2Update* is expected to match both the .exe and the .exe.config.
            Helper.CopyDir(Path.Combine(Root, "release"), Path.Combine(Root, "Install"),
                            new string[] { "GridBot2Update*" }, FilterType.Include,
                            null, FilterType.Include,
                            Overwrite: true);

            Assert.Equal(new[] { "GridBot2Update.exe", "GridBot2Update.exe.config" },
                         FileNames("Install"));
            Assert.Empty(Directory.GetDirectories(Path.Combine(Root, "Install")));
        }

        [Fact]
        public void CopyDir_ExcludedFolderMask_LeavesBackupFoldersOut()
        {
            MakeFile("work/GridBot2.exe");
            MakeFile("work/Backup/Backup_1.zip");
            MakeFile("work/OldBACKUP2/x.txt");
            MakeFile("work/Logs/a.txt");

            // The test expects "*backup*" to match both Backup and OldBACKUP2, so the match must
            // ignore case.
            Helper.CopyDir(Path.Combine(Root, "work"), Path.Combine(Root, "copy"),
                            null, FilterType.Exclude,
                            new string[] { "*backup*" }, FilterType.Exclude,
                            Overwrite: true);

            Assert.True(File.Exists(Path.Combine(Root, "copy/GridBot2.exe")));
            Assert.True(File.Exists(Path.Combine(Root, "copy/Logs/a.txt")));
            Assert.False(Directory.Exists(Path.Combine(Root, "copy/Backup")));
            Assert.False(Directory.Exists(Path.Combine(Root, "copy/OldBACKUP2")));
        }

        [Fact]
        public void DeleteFiles_IncludedMasks_DeletesOnlyMatchingFilesAndCountsThem()
        {
            MakeFile("work/GridBot2.pdb");
            MakeFile("work/GridBot2.xml");
            MakeFile("work/GridBot2.exe.manifest");
            MakeFile("work/GridBot2.exe");
            MakeFile("work/GridBot2.xml.bak");

            // Three files match. No file matches *.application, and GridBot2.xml.bak does not
            // match *.xml because the mask must cover the whole name. DayElder 0 and KeepYounger
            // -1 are expected to impose no limit here.
            int Count = Helper.DeleteFiles(Path.Combine(Root, "work"),
                                new string[] { "*.pdb", "*.xml", "*.manifest", "*.application" }, FilterType.Include, 0, -1);

            Assert.Equal(3, Count);
            Assert.Equal(new[] { "GridBot2.exe", "GridBot2.xml.bak" }, FileNames("work"));
            // A folder that does not exist is expected to yield a count of 0 rather than throw.
            Assert.Equal(0, Helper.DeleteFiles(Path.Combine(Root, "missing"), null, FilterType.Exclude, 0, -1));
        }

        [Fact]
        public void DeleteFiles_DayElder_LeavesYoungerFiles()
        {
            MakeFile("logs/young_log.txt", DaysOld: 2);
            MakeFile("logs/old_log.txt", DaysOld: 5);

            Assert.Equal(1, Helper.DeleteFiles(Path.Combine(Root, "logs"), null, FilterType.Exclude, DayElder: 3));
            Assert.Equal(new[] { "young_log.txt" }, FileNames("logs"));
        }

        [Fact]
        public void DeleteFiles_KeepYounger_KeepsThatManyYoungestFiles()
        {
            MakeFile("Backup/Backup_1.zip", DaysOld: 4);
            MakeFile("Backup/Backup_2.zip", DaysOld: 3);
            MakeFile("Backup/Backup_3.zip", DaysOld: 2);
            MakeFile("Backup/Backup_4.zip", DaysOld: 1);

            // The four archives are 4, 3, 2 and 1 days old, so keeping the 2 youngest deletes
            // Backup_1 and Backup_2.
            Assert.Equal(2, Helper.DeleteFiles(Path.Combine(Root, "Backup"), new string[] { "*.zip" }, FilterType.Include, 0, KeepYounger: 2));
            Assert.Equal(new[] { "Backup_3.zip", "Backup_4.zip" }, FileNames("Backup"));
        }

        [Fact]
        public void FileMaskToRegEx_TurnsDotQuestionAndStarIntoRegex()
        {
            // "?" becomes ".", "." becomes an escaped dot, "*" becomes ".*", and the result is
            // anchored with ^ and $.
            Assert.Equal("^GridBot2_.\\..*$", Helper.FileMaskToRegEx("GridBot2_?.*"));
            Regex reg = new Regex(Helper.FileMaskToRegEx("GridBot2_?.*"));
            Assert.Matches(reg, "GridBot2_1.zip");
            Assert.DoesNotMatch(reg, "GridBot2_1xzip");
            // "?" consumes the dot, and then "zip" has no literal dot left to match.
            Assert.DoesNotMatch(reg, "GridBot2_.zip");
            // Parentheses and plus must match literally. Left unescaped, "(1)+" would match the
            // text "1" instead of "(1)+".
            Assert.Matches(new Regex(Helper.FileMaskToRegEx("GridBot2 (1)+.db")), "GridBot2 (1)+.db");
        }

        [Fact]
        public void LineBrakeFix_TurnsBackslashNIntoNewLine()
        {
            // "a\\nb" holds a backslash followed by n, which is the two-character sequence the
            // helper replaces.
            Assert.Equal("a" + Environment.NewLine + "b", Helper.LineBrakeFix("a\\nb"));
        }
    }
}
