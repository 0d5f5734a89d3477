/*
 * Tests the AceFile singleton and AceFileCleaner with xUnit against a fresh temporary tree. The
 * fixture's constructor and Dispose run around each test, creating the folders, calling Init and
 * later resetting and deleting everything. Lookups are expected to prefer the user's own folder,
 * then the shared user folder, then ApplicationData under the run folder. Writes are expected to
 * land in the user's folder and to be refused under ApplicationData. AceFile.Instance is
 * process-wide state, so every test relies on the fixture's Init having run first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Lanralin;
using Xunit;

// Folders of the test's own: Root/Bin (RunDir, with Bin/ApplicationData) and Root/User (user data).
public class AceFileFixture : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each test's tree apart, so files left by one test can't answer
    /// another's lookups.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "acefile-" + Guid.NewGuid().ToString("N"));
    public string RunDir { get { return Path.Combine(Root, "Bin"); } }
    public string AppData { get { return Path.Combine(RunDir, "ApplicationData"); } }
    public string User { get { return Path.Combine(Root, "User"); } }
    /// <summary>
    /// The per-user folder the tests expect AceFile to use: User/Users/&lt;name&gt;.
    /// </summary>
    public string BobDir { get { return Path.Combine(User, "Users", "bob"); } }
    public AceFile Ace { get { return AceFile.Instance; } }

    public AceFileFixture()
    {
        Directory.CreateDirectory(AppData);
        Directory.CreateDirectory(User);
        // Tests that call Init again change this setup only until Dispose resets it.
        Ace.Init(User, RunDir);
    }

    /// <summary>
    /// Creates the parent folders first, so files can be placed at any depth; returns the path for
    /// use in assertions.
    /// </summary>
    public string Put(string path, string content = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    public virtual void Dispose()
    {
        // Init(null) runs before the tree is deleted, so the singleton no longer points at folders
        // that are about to vanish.
        Ace.Init(null);
        Directory.Delete(Root, true);
    }
}

public class AceFileFindTests : AceFileFixture
{
    [Fact]
    public void GetFileLooksInUserThenSharedThenApplicationData()
    {
        // Each Put adds a copy of higher priority, and the next assertion expects GetFile to
        // switch to it: ApplicationData first, then shared, then bob's own.
        string app = Put(Path.Combine(AppData, "Reports", "Q1.xml"));
        Assert.Equal(app, Ace.GetFile("bob", "Reports", "Q1.xml"));
        string shared = Put(Path.Combine(User, "Reports", "Q1.xml"));
        Assert.Equal(shared, Ace.GetFile("bob", "Reports", "Q1.xml"));
        string own = Put(Path.Combine(BobDir, "Reports", "Q1.xml"));
        Assert.Equal(own, Ace.GetFile("bob", "Reports", "Q1.xml"));
        // A user name with ! separators is expected to resolve to bob's folder, and a relative
        // path may be passed as a single argument.
        Assert.Equal(own, Ace.GetFile("a!bob!c", Path.Combine("Reports", "Q1.xml")));
        // An empty user name skips the per-user folder and yields the shared copy.
        Assert.Equal(shared, Ace.GetFile("", Path.Combine("Reports", "Q1.xml")));
        Assert.True(Ace.FileExists("bob", "Reports", "Q1.xml"));
        Assert.False(Ace.FileExists("bob", "Missing.xml"));
        Assert.Equal(own, Ace.FindFile("bob", "Q1.xml"));
        Assert.Equal(shared, Ace.FindUserFile("", "Q1.xml"));
        // The search is expected to reach into the Reports subfolder of the given folder.
        Assert.Equal(app, AceFile.FindFileInDir("Q1.xml", AppData));
    }

    [Fact]
    public void UserFolderOnlyAndRootedNames()
    {
        Put(Path.Combine(AppData, "A.txt"));
        string shared = Put(Path.Combine(User, "S.txt"));
        // The true flag limits the search to the user's writable folder. For bob neither the
        // ApplicationData file nor the shared file counts; for the empty user the shared folder is
        // that folder.
        Assert.Null(Ace.GetFile("bob", "A.txt", true));
        Assert.Null(Ace.GetFile("bob", "S.txt", true));
        Assert.Equal(shared, Ace.GetFile("", "S.txt", true));
        Assert.Null(Ace.GetUserNameFile("", "", "A.txt"));
        // A rooted name comes back unchanged when the file exists and gives null when it doesn't.
        Assert.Equal(shared, Ace.GetFile("bob", shared, true));
        Assert.Null(Ace.GetFile("bob", Path.Combine(Root, "none.txt")));
        Assert.Null(Ace.GetFile("bob", ""));
    }

    [Fact]
    public void ReadOnlyModeSearchesApplicationData()
    {
        string app = Put(Path.Combine(AppData, "Reports", "Q1.xml"));
        // Init with a null user folder searches only ApplicationData. User-only lookups then give
        // null, while ordinary lookups still find the application copy.
        Ace.Init(null, RunDir);
        Assert.Null(Ace.FindUserFile("bob", "Q1.xml", "Reports"));
        Assert.Equal(app, Ace.FindFile("bob", "Q1.xml", "Reports"));
        Assert.Equal(app, Ace.GetFile("bob", Path.Combine("Reports", "Q1.xml")));
        Assert.Null(Ace.GetFile("bob", Path.Combine("Reports", "Q1.xml"), true));
        Assert.Equal(app, Ace.GetUserFiles("bob", "Reports").Single().FullName);
        Assert.Empty(Ace.GetUserFiles("bob", true, "Reports"));
        Assert.Null(Ace.GetUserNameAppDataFolder(""));
    }

    [Fact]
    public void InitNeedsExistingFolders()
    {
        // Init throws AceException when either folder does not exist.
        Assert.Throws<AceException>(() => Ace.Init(User, Path.Combine(Root, "nope")));
        Assert.Throws<AceException>(() => Ace.Init(Path.Combine(Root, "nope"), RunDir));
    }

    [Fact]
    public void GetUserFilesLetsUserFilesHideApplicationFiles()
    {
        Put(Path.Combine(AppData, "Rep", "a.txt"));
        string appB = Put(Path.Combine(AppData, "Rep", "b.txt"));
        string userA = Put(Path.Combine(User, "Rep", "a.txt"));
        string bobC = Put(Path.Combine(BobDir, "Rep", "c.txt"));
        string bobA = Put(Path.Combine(BobDir, "Rep", "a.txt"));
        // For each file name the copy of highest priority wins. Bob's a.txt hides the shared and
        // application copies, c.txt is his own and b.txt comes from ApplicationData, three files
        // in all.
        var names = Ace.GetUserFiles("bob", "Rep").Select(f => f.FullName).OrderBy(n => n);
        Assert.Equal(new[] { appB, bobA, bobC }.OrderBy(n => n), names);
        // With the write flag only bob's own files are listed; the fourth argument is a search
        // pattern.
        var write = Ace.GetUserFiles("bob", true, "Rep", "*.txt").Select(f => f.FullName).OrderBy(n => n);
        Assert.Equal(new[] { bobA, bobC }.OrderBy(n => n), write);
        Assert.Equal(new[] { userA }, Ace.GetUserFiles("", true, "Rep").Select(f => f.FullName));
        // A rooted folder is listed directly, giving its two files.
        Assert.Equal(2, Ace.GetUserFiles("bob", Path.Combine(AppData, "Rep")).Count);
    }

    [Fact]
    public void GetSubDirectoriesGivesBareNamesOnce()
    {
        Directory.CreateDirectory(Path.Combine(AppData, "Rep", "Weekly"));
        Directory.CreateDirectory(Path.Combine(User, "Rep", "weekly"));
        Directory.CreateDirectory(Path.Combine(BobDir, "Rep", "Daily"));
        var dirs = Ace.GetSubDirectories("bob", "Rep");
        // Weekly and weekly differ only in case and count once, giving two names; the test doesn't
        // fix which spelling is kept, hence the case-insensitive check.
        Assert.Equal(2, dirs.Length);
        Assert.Contains("Daily", dirs);
        Assert.Contains(dirs, d => d.Equals("weekly", StringComparison.OrdinalIgnoreCase));
        // The names are bare, so each must exist under one of the three Rep folders once combined
        // with it.
        Assert.All(dirs, d => Assert.True(Directory.Exists(Path.Combine(Path.Combine(User, "Rep"), d))
            || Directory.Exists(Path.Combine(BobDir, "Rep", d)) || Directory.Exists(Path.Combine(AppData, "Rep", d))));
        // An empty folder name gives null, not a listing of the root.
        Assert.Null(Ace.GetSubDirectories("bob", ""));
    }

    [Fact]
    public void FoldersPathsAndOpenFile()
    {
        // The relative user folder is Users/<name>; an empty user gives the subfolder alone.
        Assert.Equal(Path.Combine("Users", "bob"), Ace.GetUserNameRelFolder("bob"));
        Assert.Equal("R", Ace.GetUserNameRelFolder("", "R"));
        Assert.Equal(BobDir, Ace.GetUserNameAppDataFolder("bob"));
        // An upper-cased ApplicationData path still counts as a system path, so the check ignores
        // case.
        Assert.True(Ace.IsSysPath(Path.Combine(AppData.ToUpper(), "x")));
        Assert.False(Ace.IsSysPath(Path.Combine(User, "x")));
        // A missing file gives a null reader rather than an exception.
        Assert.Null(Ace.OpenFile("bob", "R", "missing.txt"));
        Put(Path.Combine(AppData, "R", "there.txt"), "hi");
        using (var sr = Ace.OpenFile("bob", "R", "there.txt"))
            Assert.Equal("hi", sr.ReadToEnd());
    }
}

public class AceFileWriteTests : AceFileFixture
{
    [Fact]
    public void WriteUserFileGoesThroughATempFile()
    {
        // The writer targets bob's folder but writes to TempFname first. The target appears only
        // on Close, which leaves no .tmpnew file behind.
        var writer = Ace.WriteUserFile("bob", "Rep", "a.txt");
        string target = Path.Combine(BobDir, "Rep", "a.txt");
        Assert.Equal(target, writer.Fname);
        writer.Write("one");
        Assert.True(File.Exists(writer.TempFname));
        Assert.False(File.Exists(target));
        writer.Close();
        Assert.Equal("one", File.ReadAllText(target));
        Assert.True(Ace.TryWriteUserFile("bob", "Rep", "a.txt", "two"));
        Assert.Equal("two", File.ReadAllText(target));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target), "*.tmpnew"));
    }

    [Fact]
    public void WriteWithOldKeepsThePreviousCopy()
    {
        Assert.True(Ace.TryWriteUserFile("bob", "Rep", "a.txt", "first"));
        // The previous copy is moved into bob's Old folder. Its name carries a dotted
        // date-and-time stamp between the base name and the extension, as the regex below checks.
        using (var writer = Ace.WriteUserFileWithOld("bob", "Rep", "a.txt"))
        {
            writer.Write("second");
            writer.Close();
        }
        Assert.Equal("second", File.ReadAllText(Path.Combine(BobDir, "Rep", "a.txt")));
        string old = Directory.GetFiles(Path.Combine(BobDir, "Old")).Single();
        Assert.Matches(@"a\d{4}\.\d\d\.\d\d-\d\d\.\d\d\.\d\d\.txt$", old);
        Assert.Equal("first", File.ReadAllText(old));
    }

    [Fact]
    public void WritesUnderApplicationDataAreRefused()
    {
        string sys = Put(Path.Combine(AppData, "a.txt"));
        // Each write-side call aimed at ApplicationData is refused. Path and folder requests
        // throw, the delete reports false and leaves the file, and AllowWriteUserFile gives the
        // reason text.
        Assert.Throws<AceException>(() => Ace.GetFilePathForWrite("bob", sys));
        Assert.Throws<AceException>(() => Ace.CreateUserFolder("bob", Path.Combine(AppData, "New")));
        Assert.False(Ace.TryDelUserFile("bob", sys));
        Assert.True(File.Exists(sys));
        string reason;
        Assert.False(Ace.AllowWriteUserFile(sys, out reason));
        Assert.Equal("bad path", reason);
    }

    [Fact]
    public void WithoutAUserFolderNothingIsWritten()
    {
        // In read-only mode every write helper gives null or false, except TryDelUserFile, which
        // reports true.
        Ace.Init(null, RunDir);
        Assert.Null(Ace.GetFilePathForWrite("bob", "a.txt"));
        Assert.Null(Ace.WriteUserFile("bob", "a.txt"));
        Assert.False(Ace.TryWriteUserFile("bob", "a.txt", "x"));
        Assert.False(Ace.TryCopyFile("bob", "a.txt", "b.txt"));
        Assert.Null(Ace.CreateUserFolder("bob", "F"));
        Assert.Null(Ace.GetNewFileName("bob", "a.txt", null));
        Assert.Null(Ace.GetFileNameInUser("bob", "a.txt"));
        Assert.Null(Ace.GetTempUserFolder("bob"));
        Assert.Null(Ace.GetTempFileName("bob", "a.txt"));
        Assert.True(Ace.TryDelUserFile("bob", "a.txt"));
    }

    [Fact]
    public void DeleteCopyAndFolders()
    {
        string f = Put(Path.Combine(BobDir, "R", "a.txt"));
        Assert.True(Ace.TryDelUserFile("bob", "R", "a.txt"));
        Assert.False(File.Exists(f));
        // Deleting a file that is already gone still reports success.
        Assert.True(Ace.TryDelUserFile("bob", "R", "a.txt"));
        Put(Path.Combine(AppData, "T", "tmpl.txt"), "template");
        // The source is found through the normal search, here in ApplicationData, and the copy
        // lands in bob's folder.
        Assert.True(Ace.TryCopyFile("bob", Path.Combine("T", "tmpl.txt"), Path.Combine("R", "copy.txt")));
        Assert.Equal("template", File.ReadAllText(Path.Combine(BobDir, "R", "copy.txt")));
        Assert.False(Ace.TryCopyFile("bob", "none.txt", "x.txt"));
        // Nested folders are created under bob's folder, and the full path is returned.
        Assert.Equal(Path.Combine(BobDir, "New", "Sub"), Ace.CreateUserFolder("bob", Path.Combine("New", "Sub")));
        Assert.True(Directory.Exists(Path.Combine(BobDir, "New", "Sub")));
    }

    [Fact]
    public void NewFileNamesStayInTheUsersFolder()
    {
        string appFile = Path.Combine(AppData, "Reports", "Q1.xml");
        // An application path maps to the same relative place in bob's folder, as a relative name
        // does.
        Assert.Equal(Path.Combine(BobDir, "Reports", "Q1.xml"), Ace.GetFileNameInUser("bob", appFile));
        Assert.Equal(Path.Combine(BobDir, "Reports", "Q1.xml"), Ace.GetFileNameInUser("bob", Path.Combine("Reports", "Q1.xml")));
        string copy = Path.Combine(BobDir, "Reports", "Q1-Copy.xml");
        // The first free name gets -Copy, then -Copy1 once that exists; a non-null suffix is used
        // instead of -Copy.
        Assert.Equal(copy, Ace.GetNewFileName("bob", appFile, null));
        Put(copy);
        Assert.Equal(Path.Combine(BobDir, "Reports", "Q1-Copy1.xml"), Ace.GetNewFileName("bob", appFile, null));
        Assert.Equal(Path.Combine(BobDir, "Reports", "Q1-v.xml"), Ace.GetNewFileName("bob", appFile, "-v"));
    }

    [Fact]
    public void AllowWriteUserFile()
    {
        string reason;
        // AllowWriteUserFile only checks: it creates no file or folder and leaves existing content
        // untouched. An empty path is refused.
        Assert.True(Ace.AllowWriteUserFile(Path.Combine(User, "new.txt"), out reason));
        Assert.False(File.Exists(Path.Combine(User, "new.txt")));
        Assert.True(Ace.AllowWriteUserFile(Put(Path.Combine(User, "old.txt"), "keep"), out reason));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(User, "old.txt")));
        Assert.True(Ace.AllowWriteUserFile(Path.Combine(User, "a", "b", "c.txt"), out reason));
        Assert.False(Directory.Exists(Path.Combine(User, "a")));
        Assert.False(Ace.AllowWriteUserFile("", out reason));
    }

    [Fact]
    public void XmlFilesAreWrittenIndentedAndReadBack()
    {
        var doc = new XmlDocument();
        // The non-ASCII text checks that characters survive the write and read.
        doc.LoadXml("<?xml version=\"1.0\"?><root><item id=\"1\">שלום</item></root>");
        Assert.True(Ace.TryWriteUserXmlFile("bob", doc, "X", "a.xml"));
        string text = File.ReadAllText(Path.Combine(BobDir, "X", "a.xml"));
        // The file is expected to carry a UTF-8 declaration and two-space indentation.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", text);
        Assert.Contains("\n  <item id=\"1\">שלום</item>", text);
        var back = new XmlDocument();
        Assert.True(Ace.TryReadUserXmlFile("bob", back, "X", "a.xml"));
        Assert.Equal("שלום", back.SelectSingleNode("/root/item").InnerText);
        Assert.True(Ace.TryWriteUserXmlFileWithOld("bob", doc, "X", "a.xml"));
        Assert.Single(Directory.GetFiles(Path.Combine(BobDir, "Old")));
        // Malformed XML and a missing file both make the read return false instead of throwing.
        Ace.TryWriteUserFile("bob", "X", "bad.xml", "<root><item>");
        Assert.False(Ace.TryReadUserXmlFile("bob", new XmlDocument(), "X", "bad.xml"));
        Assert.False(Ace.TryReadUserXmlFile("bob", new XmlDocument(), "X", "none.xml"));
    }

    [Fact]
    public void ImagesAreSaved()
    {
        using (var bmp = new Bitmap(4, 3))
        {
            bmp.SetPixel(1, 1, Color.Red);
            Ace.CreateUserFolder("bob", "I");
            Assert.True(Ace.TryWriteUserImage("bob", bmp, "I", "a.png"));
            // This overload saves in the given format; an empty folder name puts b.bmp directly in
            // bob's folder.
            Assert.True(Ace.TryWriteUserImage("bob", bmp, ImageFormat.Bmp, "", "b.bmp"));
        }
        Assert.False(Ace.TryWriteUserImage("bob", new Bitmap(1, 1), "Missing", "c.png"));
        // Reading both files back checks the width and the red pixel for each format.
        foreach (var f in new[] { Path.Combine(BobDir, "I", "a.png"), Path.Combine(BobDir, "b.bmp") })
            using (var img = new Bitmap(f))
            {
                Assert.Equal(4, img.Width);
                Assert.Equal(Color.Red.ToArgb(), img.GetPixel(1, 1).ToArgb());
            }
    }
}

public class AceFileTempTests : AceFileFixture
{
    [Fact]
    public void TempFoldersAndNames()
    {
        // GetTempUserFolder creates Temp. GetTempExcelFolderName only names Excel unless its flag
        // is true, in which case it creates the folder.
        Assert.Equal(Path.Combine(BobDir, "Temp"), Ace.GetTempUserFolder("bob"));
        Assert.True(Directory.Exists(Path.Combine(BobDir, "Temp")));
        Assert.Equal(Path.Combine(BobDir, "Excel"), Ace.GetTempExcelFolderName("bob"));
        Assert.False(Directory.Exists(Path.Combine(BobDir, "Excel")));
        Assert.Equal(Path.Combine(User, "Excel"), Ace.GetTempExcelFolderName("", true));
        Assert.True(Directory.Exists(Path.Combine(User, "Excel")));
        // Temp names keep the original base name, sit in Temp and end in .tmpnew.
        string tmp = Ace.GetTempFileName("bob", "data.csv");
        Assert.Equal(Path.Combine(BobDir, "Temp"), Path.GetDirectoryName(tmp));
        Assert.StartsWith("data", Path.GetFileName(tmp));
        Assert.EndsWith(".tmpnew", tmp);
    }

    [Fact]
    public void MoveFileWithTime()
    {
        string src = Put(Path.Combine(User, "s.txt"), "moved");
        string dest = Put(Path.Combine(User, "d.txt"), "old");
        var time = new DateTime(2020, 5, 6, 7, 8, 0);
        // The move replaces an existing destination and stamps the given write time; a second move
        // fails because the source is gone.
        Assert.True(AceFile.MoveFileWithTime(src, dest, time));
        Assert.False(File.Exists(src));
        Assert.Equal("moved", File.ReadAllText(dest));
        Assert.Equal(time, File.GetLastWriteTime(dest));
        Assert.False(AceFile.MoveFileWithTime(src, dest, time));
    }

    [Fact]
    public void FileNamesAndWritableFolders()
    {
        Assert.True(AceFile.IsValidFileName("report 1.txt"));
        Assert.False(AceFile.IsValidFileName("a/b.txt"));
        // Invalid characters such as / and NUL are dropped, not replaced.
        Assert.Equal("ab.txt", AceFile.GetValidFileName("a/b\0.txt"));
        Assert.True(AceFile.IsWritableFolder(User));
        Assert.False(AceFile.IsWritableFolder(Path.Combine(Root, "none")));
        Assert.False(AceFile.IsWritableFolder(null));
    }

    [Fact]
    public void ClearTempFoldersDeletesTmpFilesOfTheSystemTempFolder()
    {
        // Only the file starting with tmp is expected to go; the keep file shows that other .tmp
        // files stay.
        string tmp = Path.Combine(Path.GetTempPath(), "tmp" + Guid.NewGuid().ToString("N") + ".tmp");
        string other = Path.Combine(Path.GetTempPath(), "keep" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(tmp, "");
        File.WriteAllText(other, "");
        Ace.ClearTempFolders("bob");
        Assert.False(File.Exists(tmp));
        Assert.True(File.Exists(other));
        File.Delete(other);
    }
}

public class AceFileCleanerTests : AceFileFixture
{
    /// <summary>
    /// Backdates write and access times by the given days plus one minute. For example, daysOld 3
    /// gives a file 3 days and 1 minute old, clearly past a whole-day limit.
    /// </summary>
    string Log(string dir, string name, double daysOld, int size = 10)
    {
        string f = Put(Path.Combine(dir, name), new string('x', size));
        var t = DateTime.Now.AddDays(-daysOld).AddMinutes(-1);
        File.SetLastWriteTime(f, t);
        File.SetLastAccessTime(f, t);
        return f;
    }

    /// <summary>
    /// Polls every 50 ms for up to 100 tries, about five seconds, then asserts, so a timeout fails
    /// the test.
    /// </summary>
    static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
            Thread.Sleep(50);
        Assert.True(done());
        Thread.Sleep(100); // the cleaner logs its last deletion after it
    }

    [Fact]
    public void OldLogsGoByAge()
    {
        string old1 = Log(RunDir, "old.log", 3), old2 = Log(User, "old2.log", 2);
        string recent = Log(User, "new.log", 0.5), other = Log(RunDir, "old.txt", 3);
        // With a one-day limit the 3- and 2-day-old logs in both folders go, while the
        // half-day-old log and the .txt file stay.
        Assert.True(AceFileCleaner.Initialize(null, false, TimeSpan.FromDays(1), 0, 0));
        WaitFor(() => !File.Exists(old1) && !File.Exists(old2));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void OldestGoBeyondCountOrSize()
    {
        string a = Log(RunDir, "a.log", 4), b = Log(User, "b.log", 3), c = Log(RunDir, "c.log", 2), d = Log(User, "d.log", 1);
        // With no age limit and a count of two, the two oldest of the four logs go, across both
        // folders.
        Assert.True(AceFileCleaner.Initialize("*.log", false, TimeSpan.Zero, 2, 0));
        WaitFor(() => !File.Exists(a) && !File.Exists(b));
        Assert.True(File.Exists(c) && File.Exists(d));
        // e adds 15 bytes to c's and d's 10 each, 35 in all; the 30-byte cap removes the oldest,
        // c, leaving 25.
        string e = Log(RunDir, "e.log", 0.5, 15);
        Assert.True(AceFileCleaner.Initialize("*.log", false, TimeSpan.Zero, 0, 30));
        WaitFor(() => !File.Exists(c));
        Assert.True(File.Exists(d) && File.Exists(e));
        // A 30-minute age limit makes Initialize return false.
        Assert.False(AceFileCleaner.Initialize("*.log", false, TimeSpan.FromMinutes(30), 0, 0));
    }
}
