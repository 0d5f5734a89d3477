/*
 * Runs LanralinDealerHelper and IISPermsHelper against a local DealerServer in dealer, iis or js
 * mode. The tests cover login, token issue and renewal, error strings, and background downloads
 * into a local folder. Serve writes two users, finds a free port by opening and closing a listener
 * on port 0, and starts the server. Dispose stops the server before the base fixture cleans up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanralin.Web;
using Xunit;

// Each test starts the DealerServer stand-in on a free loopback port, with users.txt and
// Downloads/ in a folder of the test's own.
public class WebTests : AceFileFixture
{
    DealerServer.DealerServer m_Server;
    string Folder { get { return Path.Combine(Root, "Server"); } }

    string Serve(string mode)
    {
        // ann's password contains &, + and %, which must reach the server unchanged for her login
        // to succeed.
        Put(Path.Combine(Folder, "users.txt"), "bob secret\nann a&b+c%d\n");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        m_Server = new DealerServer.DealerServer(port, mode, Folder);
        m_Server.Start();
        return "http://127.0.0.1:" + port + "/";
    }

    public override void Dispose()
    {
        m_Server.Stop();
        base.Dispose();
    }

    [Fact]
    public void DealerGivesAndRenewsTokens()
    {
        string url = Serve("dealer");
        var helper = new LanralinDealerHelper("none");
        var info = new Dictionary<string, string>();
        // A good login returns a 32-character token, sets Version and fills info with URLs under
        // the server root.
        string token = helper.GetToken(url, "bob", "secret", "Prog", "pc", ref info);
        Assert.Equal(32, token.Length);
        Assert.Equal("1.0", helper.Version);
        Assert.Equal(url + "core/", info["CoreUrl"]);
        Assert.Equal(url + "toren/", info["TorenUrl"]);
        // Renewing returns a new token and retires the old one, so renewing the old token again
        // gives error text, and ConnectionError names the dealer step.
        string renewed = helper.RenewToken(url, token);
        Assert.Equal(32, renewed.Length);
        Assert.NotEqual(token, renewed);
        Assert.Equal("!error!token!unknown token", helper.RenewToken(url, token));
        Assert.Equal("!dealer!token!unknown token", helper.ConnectionError);
    }

    [Fact]
    public void DealerRefusesAWrongPassword()
    {
        string url = Serve("dealer");
        var helper = new LanralinDealerHelper(null);
        var info = new Dictionary<string, string>();
        // A wrong password returns error text instead of a token and leaves info empty.
        Assert.StartsWith("!error!token!", helper.GetToken(url, "bob", "wrong", "Prog", "pc", ref info));
        Assert.StartsWith("!dealer!login!", helper.ConnectionError);
        Assert.Empty(info);
    }

    [Theory]
    [InlineData("iis")]
    [InlineData("js")]
    public void OldServerThroughTheDealerHelper(string mode)
    {
        string url = Serve(mode);
        var helper = new LanralinDealerHelper("none");
        var info = new Dictionary<string, string>();
        string token = helper.GetToken(url, "bob", "secret", "Prog", "pc", ref info);
        Assert.Equal(32, token.Length);
        // These modes report no version and add a downloads URL to info.
        Assert.Null(helper.Version);
        Assert.Equal(url + "core/", info["CoreUrl"]);
        Assert.Equal(url + "toren/", info["TorenUrl"]);
        Assert.Equal(url + "Downloads", info["downloads"]);
        string renewed = helper.RenewToken(url, token);
        Assert.Equal(32, renewed.Length);
        Assert.NotEqual(token, renewed);
        // A failed login in these modes returns fixed text instead of the server's message.
        Assert.Equal("!error!iis login", helper.GetToken(url, "bob", "wrong", "Prog", "pc", ref info));
        Assert.StartsWith("!iiserr!login!", helper.ConnectionError);
    }

    [Theory]
    [InlineData("iis")]
    [InlineData("js")]
    public void IISPermsHelperLogsInAndGivesTokens(string mode)
    {
        string url = Serve(mode);
        var helper = new IISPermsHelper("none");
        var info = new Dictionary<string, string>();
        // A failed login records its reason, and GetToken before any successful login fails
        // without adding to info.
        Assert.False(helper.Login(url, "bob", "wrong", "Prog"));
        Assert.Equal("!iiserr!login!Wrong user name or password", helper.ConnectionError);
        Assert.StartsWith("!error!", helper.GetToken(url, "Prog", "pc", null, null, ref info));
        Assert.Empty(info);
        Assert.True(helper.Login(url, "bob", "secret", "Prog"));
        Assert.Equal("", helper.ConnectionError);
        Assert.True(new IISPermsHelper("none").Login(url, "ann", "a&b+c%d", "Prog"));
        // A key already in info does not stop GetToken from adding CoreUrl.
        info["reports"] = "";
        string token = helper.GetToken(url, "Prog", "pc", null, "core1", ref info);
        Assert.Equal(32, token.Length);
        Assert.Equal(url + "core/", info["CoreUrl"]);
        string renewed = helper.RenewToken(url, token);
        Assert.Equal(32, renewed.Length);
        Assert.StartsWith("!error!", helper.RenewToken(url, token));
    }

    // A proxy that nothing listens on, for requests that should go through no proxy
    class DeadProxy : IWebProxy
    {
        public ICredentials Credentials { get; set; }
        public Uri GetProxy(Uri uri) { return new Uri("http://127.0.0.1:1/"); }
        public bool IsBypassed(Uri uri) { return false; }
    }

    [Fact]
    public void DownloadsKeepALocalFolderInStep()
    {
        // Under a culture whose dates differ from the listing's, and with a default proxy that
        // the helper's proxy mode "none" must pass by.
        var culture = CultureInfo.DefaultThreadCurrentCulture;
        // Both defaults apply to the whole process, so they are saved here and restored in the
        // finally block to keep other tests unaffected.
        var proxy = WebRequest.DefaultWebProxy;
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ja-JP");
        WebRequest.DefaultWebProxy = new DeadProxy();
        try
        {
            DownloadInStep();
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = culture;
            WebRequest.DefaultWebProxy = proxy;
        }
    }

    void DownloadInStep()
    {
        string url = Serve("dealer");
        var time = new DateTime(2024, 1, 2, 15, 4, 0);
        string down = Path.Combine(Folder, "Downloads");
        // Four files share one write time: two at the top level and two under bob, one of which
        // has the same name as a top-level file.
        foreach (var f in new[] { "common.txt", "shared.txt", Path.Combine("bob", "shared.txt"), Path.Combine("bob", "own.txt") })
            File.SetLastWriteTime(Put(Path.Combine(down, f), "content of " + f), time);
        string local = Path.Combine(Root, "Local");
        Directory.CreateDirectory(local);
        var helper = new LanralinDealerHelper("none");
        // Downloads run in the background, and starting them again while they run throws.
        helper.StartDownloads(url + "Downloads", "bob", local);
        Assert.Throws<Lanralin.AceException>(() => helper.StartDownloads(url + "Downloads", "bob", local));
        // Polls for up to 30 seconds for three files, then waits a little longer before stopping.
        for (int i = 0; i < 300 && Directory.GetFiles(local).Length < 3; i++)
            Thread.Sleep(100);
        Thread.Sleep(200);
        helper.EndDownloads();
        Assert.Equal(3, Directory.GetFiles(local).Length);
        Assert.Equal("content of common.txt", File.ReadAllText(Path.Combine(local, "common.txt")));
        // The copy under the user's folder wins over the top-level file of the same name, and
        // everything lands flat in the local folder.
        Assert.Equal("content of " + Path.Combine("bob", "shared.txt"), File.ReadAllText(Path.Combine(local, "shared.txt")));
        Assert.Equal("content of " + Path.Combine("bob", "own.txt"), File.ReadAllText(Path.Combine(local, "own.txt")));
        foreach (var f in Directory.GetFiles(local))
            Assert.Equal(time, File.GetLastWriteTime(f));
        // A second EndDownloads is expected not to throw.
        helper.EndDownloads();
    }
}
