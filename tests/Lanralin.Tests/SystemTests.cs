/*
 * Covers registry round trips, queries looked up by database name, the upgrade flow and per-thread
 * CPU measurement. DbQueryTests creates a SQLite file with two rows and registers it as "test" in
 * the static ConnectionStrings table. UpgradeTests zips an info.dat and bin/new.txt into an
 * upgrade file and initialises an UpgradeManager subclass that counts PerformUpgrade calls.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using FensaVio;
using ICSharpCode.SharpZipLib.Zip;
using Lanralin;
using Lanralin.Core;
using Xunit;

public class RegistryTests
{
    [Fact]
    public void SavedValuesComeBack()
    {
        // A GUID-suffixed product name keeps this run's values apart from any saved earlier.
        string product = "LanralinTests" + Guid.NewGuid().ToString("N");
        AceRegistry.SaveToRegistry(product, "Color", "blue");
        AceRegistry.SaveToRegistry(product, "Size", 12);
        Assert.Equal("blue", AceRegistry.GetFromRegistry(product, "Color"));
        // An int comes back as the string 12; a missing value or an unknown product gives null.
        Assert.Equal("12", AceRegistry.GetFromRegistry(product, "Size"));
        Assert.Null(AceRegistry.GetFromRegistry(product, "Missing"));
        Assert.Null(AceRegistry.GetFromRegistry(product + "x", "Color"));
    }
}

public class DbQueryTests : IDisposable
{
    readonly string m_File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

    public DbQueryTests()
    {
        using (var conn = new SQLiteConnection("Data Source=" + m_File))
        {
            conn.Open();
            new SQLiteCommand("create table t(name text, n int); insert into t values('a', 1), ('b', 2);", conn).ExecuteNonQuery();
        }
        LanralinDbQueryExecuter.ConnectionStrings["test"] = "Data Source=" + m_File;
    }

    public void Dispose() { File.Delete(m_File); }

    [Fact]
    public void QueriesByDatabaseName()
    {
        string error;
        // Leading spaces and upper case are accepted. Rows keep the query's order, so row 1 is b.
        var table = LanralinDbQueryExecuter.ExecuteQuery("test", "  SELECT name, n FROM t ORDER BY n", out error);
        Assert.Equal("", error);
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("b", table.Rows[1]["name"]);
        // SQLite returns the sum as a long, hence 3L.
        Assert.Equal(3L, LanralinDbQueryExecuter.ExecuteScalar("test", "select sum(n) from t", out error));
        // For a SQLite source, the last update is the database file's write time.
        Assert.Equal(File.GetLastWriteTime(m_File), LanralinDbQueryExecuter.GetLastUpdate("test"));
    }

    [Fact]
    public void BadQueriesGiveErrors()
    {
        string error;
        // Only a single select is accepted: a delete, or a select followed by a second statement,
        // returns null with illegal query.
        Assert.Null(LanralinDbQueryExecuter.ExecuteQuery("test", "delete from t", out error));
        Assert.Equal("illegal query", error);
        Assert.Null(LanralinDbQueryExecuter.ExecuteScalar("test", "select 1; drop table t", out error));
        Assert.Equal("illegal query", error);
        Assert.Null(LanralinDbQueryExecuter.ExecuteQuery("nodb", "select 1", out error));
        Assert.Equal("unknown db nodb", error);
        Assert.Null(LanralinDbQueryExecuter.ExecuteScalar("nodb", "select 1", out error));
        Assert.Equal("unknown db nodb", error);
        Assert.Equal(DateTime.MinValue, LanralinDbQueryExecuter.GetLastUpdate("nodb"));
        // A query that reaches the database but fails returns null with the database's error text,
        // which names the bad column.
        Assert.Null(LanralinDbQueryExecuter.ExecuteQuery("test", "select nocolumn from t", out error));
        Assert.Contains("nocolumn", error);
        Assert.Null(LanralinDbQueryExecuter.ExecuteScalar("test", "select nocolumn from t", out error));
        Assert.Contains("nocolumn", error);
    }

    [Fact]
    public void InitialCatalogTakesSqlClient()
    {
        // Loopback port 1 with a two-second timeout makes the connection fail quickly. Because of
        // Initial Catalog the string is not treated as SQLite, so every call ends in null or
        // MinValue with a non-empty error.
        LanralinDbQueryExecuter.ConnectionStrings["sql"] = "Data Source=127.0.0.1,1;Initial Catalog=x;User ID=u;Password=p;Connect Timeout=2";
        Assert.False(LanralinDbQueryExecuter.IsSqLiteConnectionString(LanralinDbQueryExecuter.ConnectionStrings["sql"]));
        string error;
        Assert.Null(LanralinDbQueryExecuter.ExecuteQuery("sql", "select 1", out error));
        Assert.NotEqual("", error);
        Assert.Null(LanralinDbQueryExecuter.ExecuteScalar("sql", "select 1", out error));
        Assert.NotEqual("", error);
        Assert.Equal(DateTime.MinValue, LanralinDbQueryExecuter.GetLastUpdate("sql"));
    }
}

public class UpgradeTests : AceFileFixture
{
    class Upgrader : UpgradeManager
    {
        public int Performed;
        public override void PerformUpgrade() { Performed++; }
    }

    string Down { get { return Path.Combine(Root, "Down"); } }

    /// <summary>
    /// Writes info.dat with a version range from v0.1 to maxVersion, or the given info text
    /// instead, zips Src into Down/upg.zip and initialises the upgrader for Prog on that zip.
    /// </summary>
    Upgrader Start(string maxVersion, string info = null)
    {
        string src = Path.Combine(Root, "Src");
        Put(Path.Combine(src, "info.dat"), info ?? "<upgrade><version MinimumVersion=\"v0.1\" MaximumVersion=\"" + maxVersion + "\"/></upgrade>");
        Put(Path.Combine(src, "bin", "new.txt"), "new");
        Directory.CreateDirectory(Down);
        new FastZip().CreateZip(Path.Combine(Down, "upg.zip"), src, true, null);
        var upg = new Upgrader();
        upg.Initialize("Prog", Down, "upg.zip");
        return upg;
    }

    [Fact]
    public void ZipIsExtractedAndUpgradePerformed()
    {
        // A maximum of 9999.0 keeps the running version in range. The upgrade runs once and is
        // extracted into Upgrade under RunDir, with upg.zip also present there.
        var upg = Start("9999.0");
        Assert.True(upg.NeedUpgrade());
        upg.HandleUpgrade();
        Assert.Equal(1, upg.Performed);
        Assert.Equal(Path.Combine(RunDir, "Upgrade"), upg.UpgradeFolder);
        Assert.Equal("new", File.ReadAllText(Path.Combine(upg.UpgradeFolder, "bin", "new.txt")));
        Assert.True(File.Exists(Path.Combine(upg.UpgradeFolder, "upg.zip")));
        // After UpdateAceOptions the same zip no longer needs an upgrade.
        upg.UpdateAceOptions();
        Assert.False(upg.NeedUpgrade());
        upg.Cleanup();
    }

    [Fact]
    public void VersionBeyondMaximumSkipsTheUpgrade()
    {
        // With a maximum of 0.1 nothing is performed, but upgconf.dat records the zip's write
        // time, so the same zip is not offered again.
        var upg = Start("0.1");
        upg.HandleUpgrade();
        Assert.Equal(0, upg.Performed);
        string conf = Path.Combine(upg.UpgradeFolder, "upgconf.dat");
        Assert.True(File.Exists(conf));
        var zipTime = File.GetLastWriteTime(upg.UpgradeFileNameFullPath);
        Assert.True(Math.Abs((UpgradeManager.GetLastUpgTime(conf) - zipTime).TotalSeconds) < 1);
        Assert.False(upg.NeedUpgrade());
        // A zip newer than the recorded time needs an upgrade again.
        File.SetLastWriteTime(upg.UpgradeFileNameFullPath, zipTime.AddMinutes(5));
        Assert.True(upg.NeedUpgrade());
        // Saving MinValue deletes the conf file, and a missing file reads back as MinValue.
        UpgradeManager.SaveLastUpgTime(DateTime.MinValue, conf);
        Assert.False(File.Exists(conf));
        Assert.Equal(DateTime.MinValue, UpgradeManager.GetLastUpgTime(conf));
    }

    [Fact]
    public void OtherPlatformSkipsTheUpgradeWithoutAVersion()
    {
        // The platform element names the bitness this process does not have, so the upgrade is
        // skipped even though no version range is given.
        var upg = Start(null, "<upgrade><platform Value=\"" + (Environment.Is64BitProcess ? "32" : "64") + "\"/></upgrade>");
        upg.HandleUpgrade();
        Assert.Equal(0, upg.Performed);
    }

    [Fact]
    public void OutputFileMarksTheEndOfAnUpgrade()
    {
        var upg = Start("9999.0");
        // An UpgOutput.xml in the upgrade folder marks a finished upgrade. Reading it sets both
        // versions and deletes the file, and HandleUpgrade then performs nothing.
        string output = Put(Path.Combine(upg.UpgradeFolder, "UpgOutput.xml"), "<upgrade><version OldVersion=\"1.0\" NewVersion=\"1.1\"/></upgrade>");
        upg.ReadUpgradeOutputFile();
        Assert.True(upg.IsAfterUpgrade);
        Assert.Equal("1.0", upg.OldVersion);
        Assert.Equal("1.1", upg.NewVersion);
        Assert.False(File.Exists(output));
        Assert.False(upg.NeedUpgrade());
        upg.HandleUpgrade();
        Assert.Equal(0, upg.Performed);
        // Without that file, IsAfterUpgrade stays false and NewVersion reads none.
        var fresh = Start("9999.0");
        fresh.ReadUpgradeOutputFile();
        Assert.False(fresh.IsAfterUpgrade);
        Assert.Equal("none", fresh.NewVersion);
    }

    [Fact]
    public void ArgsToStringQuotesEachArgument()
    {
        // Each argument is wrapped in double quotes and joined with spaces; an empty array gives
        // empty text.
        Assert.Equal("\"a\" \"b c\"", UpgradeManager.ArgsToString(new[] { "a", "b c" }));
        Assert.Equal("", UpgradeManager.ArgsToString(new string[0]));
    }
}

public class ThreadPerfCPUTests
{
    [Fact]
    public void BusyThreadShowsCpu()
    {
        // Start, then about 300 ms of busy arithmetic on this thread, then Update must report a
        // CPU value above zero.
        var perf = new ThreadPerfCPU();
        perf.Start();
        var watch = Stopwatch.StartNew();
        double x = 0;
        while (watch.ElapsedMilliseconds < 300)
            x += Math.Sqrt(x + 1);
        perf.Update(200);
        Assert.True(perf.CPU > 0);
    }
}
