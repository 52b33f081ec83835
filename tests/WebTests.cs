/*
 * Drives the web features of MainForm against a local MediaServer fixture shared by the whole
 * class, calling private members through Priv and then checking the queue, the log, the viewer
 * lines and the marquee. The constructor points the feed, radio directory and site-root
 * environment variables at that server before each test, with the https endpoints on the port
 * after web.Port. Many actions finish on a background job, so the tests Pump until a condition
 * holds (often activeJobId going back to null) before they assert. Tests that change static state
 * on MainForm restore it in a finally block so the other tests see it unchanged.
 */
using System.Diagnostics;
using WinampEverything;

// The web jobs (J88-J95) against the stand-in server (stubs/media-server.sh): the puck feed and the
// radio directory over https://localhost (its certificate is trusted for Mono by the script), the
// podcast, the update site, the picture page and the recipe pages (J35, J79) over http.
public class WebTests : FormTest, IClassFixture<MediaServer>
{
    /// <summary>
    /// Comes from IClassFixture, so one server serves every test here; Url builds plain http
    /// addresses on it and Dir is the folder it serves from.
    /// </summary>
    private readonly MediaServer web;

    public WebTests(MediaServer web)
    {
        this.web = web;
        Environment.SetEnvironmentVariable("WE_PUCK_FEED", $"https://localhost:{web.Port + 1}/puck/feed.json");
        Environment.SetEnvironmentVariable("WE_RADIO_DIRECTORY", $"https://localhost:{web.Port + 1}");
        Environment.SetEnvironmentVariable("WE_SITE_ROOTS", web.Url("site"));
    }

    /// <summary>
    /// Joins docViewportLines with newlines so Contains can search across lines; a null list reads
    /// as the empty string instead of throwing.
    /// </summary>
    private string Viewer => string.Join("\n", (List<string>)Priv.Get(f, "docViewportLines") ?? new List<string>());
    /// <summary>
    /// A null override reads as "", so Contains checks on it never throw.
    /// </summary>
    private string Marquee => (string)Priv.Get(f, "marqueeOverride") ?? "";

    /// <summary>
    /// Matches on a text prefix because the labels carry counts and suffixes; First throws when
    /// nothing matches, which fails the test at the missing item.
    /// </summary>
    private static ToolStripItem Item(ToolStripItemCollection items, string start) =>
        items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(start));

    [Fact]
    public void J35_ARoundUpPageReadAsTextOpensAllItsPages()
    {
        string url = web.Url("page/roundup.html");
        var it = new QueueItem { Title = url, Url = url, Category = DeckCategory.Media };
        Queue.Add(it);
        // BuildFileMenu is called without an item, so this selection is its only link to the page
        // read below.
        Priv.Call(f, "SelectQueueItem", 0);
        Assert.True((bool)Priv.Call(f, "TryReadPageAsText", it, url));
        // The label counts the recipes found on the page (two here), and clicking appends each
        // recipe page after the page itself, which is why the check skips the first queue entry.
        Item(((ContextMenuStrip)Priv.Call(f, "BuildFileMenu")).Items, "🍳 Open all 2 recipes").PerformClick();
        Assert.Equal(new[] { web.Url("page/recipe/pancakes.html"), web.Url("page/recipe/tomato-soup.html") }, Queue.Skip(1).Select(q => q.Url));
        // activeJobId is already null right after the click, so opening the recipes leaves no
        // background job pending.
        Assert.Null(Priv.Get(f, "activeJobId"));
    }

    [Fact]
    public void J79_ARecipePageReadsAsText()
    {
        string url = web.Url("page/recipe/pancakes.html");
        var it = new QueueItem { Title = url, Url = url, Category = DeckCategory.Media };
        Queue.Add(it);
        Assert.True((bool)Priv.Call(f, "TryReadPageAsText", it, url));
        // Reading the page as text turns the item into a document and points its Url at a local
        // text file, which the next lines read back.
        Assert.Equal(DeckCategory.Doc, it.Category);
        string text = File.ReadAllText(it.Url);
        Assert.Contains("=== PANCAKES ===", text);
        Assert.Contains("  - 1 cup flour", text);
        Assert.Contains("  1. Mix & fry.", text);
    }

    [Fact]
    public void J88_PuckLinkGivesThePicksAndEachMenuItemWorks()
    {
        var it = new QueueItem { Url = "https://puckpredictor.com/" };
        Queue.Add(it);
        Assert.True((bool)Priv.Call(f, "TryPuckPredictor", it, "https://puckpredictor.com/"));
        // The feed yields seven games, and the item's Url now names a file inside dir holding the
        // picks as text.
        Assert.Equal(7, it.PuckGames.Count);
        string text = File.ReadAllText(it.Url);
        Assert.StartsWith(dir, it.Url);
        Assert.Contains("TONIGHT", text);
        Assert.Contains("Pick: Boston Bruins (56%)", text);
        Assert.Contains("Pick: no pick yet", text);
        Assert.Contains("Model record this season", text);

        var menu = new ContextMenuStrip();
        Priv.Call(f, "AddPuckItems", menu, it);
        var teams = (ToolStripMenuItem)Item(menu.Items, "🏒 Just one team");
        Item(teams.DropDownItems, "Toronto Maple Leafs").PerformClick();
        // Each menu action rebuilds the viewer asynchronously, so every click is followed by a
        // Pump that waits up to five seconds for that view's text.
        Pump(() => Viewer.Contains("TORONTO MAPLE LEAFS"), 5000);
        // Filtering stores the team's code in puckTeam; "Every team again" sets it back to null.
        Assert.Equal("TOR", Priv.Get(f, "puckTeam"));
        Assert.Contains("2 games", Viewer);

        menu = new ContextMenuStrip();
        Priv.Call(f, "AddPuckItems", menu, it);
        Item(((ToolStripMenuItem)Item(menu.Items, "🏒 Just one team")).DropDownItems, "Every team again").PerformClick();
        Pump(() => Viewer.Contains("3 games"), 5000);
        Assert.Null(Priv.Get(f, "puckTeam"));

        // An empty prefix matches the first entry of the game list, so the detail view opens for
        // whichever game is listed first.
        Item(((ToolStripMenuItem)Item(menu.Items, "🏒 One game in detail")).DropDownItems, "").PerformClick();
        Pump(() => Viewer.Contains("WHY"), 5000);
        Assert.Contains("Auston Matthews", Viewer);

        Item(menu.Items, "📅 The next 7 days").PerformClick();
        Pump(() => Viewer.Contains("THE NEXT 7 DAYS"), 5000);
        Assert.Contains("6 games", Viewer);

        Item(menu.Items, "🔁 Refresh").PerformClick();
        // Refresh reports on the marquee rather than in the viewer, and this Pump uses its default
        // timeout.
        Pump(() => Marquee.Contains("UP TO DATE"));
        Assert.Contains("UP TO DATE", Marquee);
    }

    [Fact]
    public void J88_FeedDownOrNotTheFeedFallsBackToThePage()
    {
        Environment.SetEnvironmentVariable("WE_PUCK_FEED", web.Url("page/index.html"));
        // A page that is not the JSON feed makes LoadPuckGames return null, the same result as a
        // feed that cannot be read.
        Assert.Null(Priv.Call(f, "LoadPuckGames", new object[] { null }));
        Environment.SetEnvironmentVariable("WE_PUCK_FEED", "http://127.0.0.1:9/feed.json");
        var it = new QueueItem { Url = "https://www.puckpredictor.com/week" };
        // Nothing answers at this address, so TryPuckPredictor returns false, logs a [PUCK] line
        // and leaves PuckGames null, and the link is handled as an ordinary page.
        Assert.False((bool)Priv.Call(f, "TryPuckPredictor", it, it.Url));
        Pump(() => Log.Any(l => l.StartsWith("[PUCK]")), 5000);
        Assert.Contains(Log, l => l.Contains("did not answer; reading the page instead"));
        Assert.Null(it.PuckGames);
    }

    [Fact]
    public void J89_RadioTypedAndFromTheMenuGiveLiveRows()
    {
        // The typed text is taken as a radio search; each of the three stations becomes a queue
        // row with Status LIVE and gets its own log line.
        Assert.True((bool)Priv.Call(f, "TryRadioSearch", "radio jazz"));
        Pump(() => Queue.Count > 0);
        Assert.Equal(3, Queue.Count);
        Assert.All(Queue, q => Assert.Equal("LIVE", q.Status));
        Assert.Equal(web.Url("live.mp3"), Queue[0].Url);
        Assert.Contains(Log, l => l.StartsWith("[LIVE] Stand-in Jazz FM (US, MP3 128k) (live)"));

        var radio = (ToolStripMenuItem)Priv.Call(f, "RadioMenu");
        Assert.Contains(radio.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "Jazz");
        // Waits for the search job to end so that the menu request below is not started while it
        // is still pending.
        Pump(() => Priv.Get(f, "activeJobId") == null, 5000);
        Item(radio.DropDownItems, "Most listened").PerformClick();
        Pump(() => Queue.Count > 3);
        // New rows are appended after the three from the search, so the first one added sits at
        // index 3.
        Assert.Equal("Stand-in Hits Radio (GB, MP3 128k) (live)", Queue[3].Title);
    }

    [Fact]
    public void J90_PodcastFeedGivesEpisodesAndOneDownloads()
    {
        var first = new QueueItem { Url = web.Url("podcast/feed.xml") };
        Queue.Add(first);
        // The newest episode replaces this item in place (both title and Url), and each older
        // episode is added as a new row, here one more.
        Assert.True((bool)Priv.Call(f, "TryPodcastFeed", first, first.Url));
        Pump(() => Queue.Count == 2, 5000);
        Assert.Equal("Episode 2: Higher (2026-12-08, 0:08)", first.Title);
        Assert.Equal("Episode 1: A Tone (2026-12-01, 0:06)", Queue[1].Title);
        Assert.Equal(web.Url("podcast/ep2.mp3"), first.Url);

        Priv.Call(f, "DownloadEpisode", Queue[1]);
        // A download can take a while, so this waits up to sixty seconds for the file in dir and
        // for the job to end; comparing the length with the served file shows that the whole
        // episode arrived.
        Pump(() => File.Exists(Path.Combine(dir, "ep1.mp3")) && Priv.Get(f, "activeJobId") == null, 60000);
        Assert.Equal(new FileInfo(Path.Combine(web.Dir, "podcast", "ep1.mp3")).Length, new FileInfo(Path.Combine(dir, "ep1.mp3")).Length);
    }

    [Fact]
    public void J90_AFeedThatIsNotXmlIsLeftAsALink()
    {
        var it = new QueueItem { Url = web.Url("podcast/broken.rss") };
        // A feed that does not parse returns false and logs the reason, and the item keeps its
        // Url, so it stays a plain link.
        Assert.False((bool)Priv.Call(f, "TryPodcastFeed", it, it.Url));
        Pump(() => Log.Count > 0, 3000);
        Assert.Contains(Log, l => l.StartsWith("[PODCAST] not a readable feed"));
        Assert.Equal(web.Url("podcast/broken.rss"), it.Url);
    }

    [Fact]
    public void J90_LetterZonesInDatesAreTheirOffsets()
    {
        string rss = "<rss><channel><title>T</title><item><title>A</title><enclosure url=\"http://h/a.mp3\"/>"
            + "<pubDate>Mon, 07 Dec 2026 20:00:00 PST</pubDate></item></channel></rss>";
        var feed = ((string, List<(string, string, DateTime?, int)>))Priv.Call(typeof(MainForm), "ParsePodcastFeed", rss);
        // The letter zone is read as its offset, PST as eight hours behind, so 20:00 becomes 04:00
        // on the next day in the stored value.
        Assert.Equal(new DateTime(2026, 12, 8, 4, 0, 0), feed.Item2[0].Item3);
    }

    [Fact]
    public void J91_MaintenanceLogsTheYtDlpAnswerAndTheNewerVersion()
    {
        Priv.Call(f, "RunToolingDoctor");
        // Emptying lastMaintenanceDay keeps today's maintenance from being skipped, and turning
        // autoUpdate off means the newer build is only reported.
        Priv.Set(f, "lastMaintenanceDay", "");
        Priv.Set(f, "autoUpdate", false);
        Priv.Call(f, "StartDailyMaintenance");
        Pump(() => Log.Any(l => l.Contains("a newer build is out")), 60000);
        Assert.Contains(Log, l => l.StartsWith("[MAINTENANCE] yt-dlp"));
        Assert.Contains(Log, l => l.StartsWith("[MAINTENANCE] a newer build is out: 1.1.0 at " + web.Url("site")));
        Pump(() => (string)Priv.Get(f, "lastMaintenanceDay") != "", 5000);
        // Once maintenance ends, the day is stored as a UTC yyyy-MM-dd string.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), Priv.Get(f, "lastMaintenanceDay"));
        Assert.Contains("IS OUT (1.1.0)", Marquee);
    }

    [Fact]
    public async Task J92_AnUpdateIsStagedOnlyWithAVerifiedSignature()
    {
        // This is the staging folder next to the app, and it must not exist at any point in this
        // test.
        string ready = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "ready");
        Priv.Set(f, "autoUpdate", true);
        // The site offers a newer build whose signature matches none of the app's keys; the check
        // still returns true, but it logs the mismatch and stages nothing.
        var check = (Task<bool>)Priv.Call(f, "CheckAppUpdateAsync", new object[] { new[] { web.Url("site") } });
        Pump(() => check.IsCompleted);
        Assert.True(await check);
        Assert.Contains(Log, l => l.Contains("is not signed with this app's update key"));
        Assert.False(Directory.Exists(ready));

        // The test's own key signed the stand-in package. Mono has no ECDsa (NotImplemented), so the
        // check fails closed there; elsewhere the stand-in package is not a 1.1.0 build. Never staged.
        var keys = Priv.Get(typeof(MainForm), "UpdatePublicKeys");
        try
        {
            // With the test key swapped in, the signature no longer causes the refusal, yet
            // staging still returns false and no folder appears; the finally puts the static keys
            // back for the other tests.
            Priv.Set(typeof(MainForm), "UpdatePublicKeys", new[] { File.ReadAllText(Path.Combine(web.Dir, "tls", "update-test-key.txt")) });
            Log.Clear();
            var stage = (Task<bool>)Priv.Call(f, "StageUpdateAsync", "1.1.0", web.Url("site"));
            Pump(() => stage.IsCompleted);
            Assert.False(await stage);
            Assert.DoesNotContain(Log, l => l.Contains("not signed"));
            Assert.False(Directory.Exists(ready));
        }
        finally { Priv.Set(typeof(MainForm), "UpdatePublicKeys", keys); }
        // With nothing staged, applying an update only says so on the marquee.
        Priv.Call(f, "ApplyStagedUpdateAndRestart");
        Assert.Contains("NO UPDATE IS STAGED", Marquee);
    }

    [Fact]
    public void J93_FetchHelpersReadPagesAndJson()
    {
        Assert.Contains("\"games\"", (string)Priv.Call(f, "FetchJson", $"https://localhost:{web.Port + 1}/puck/feed.json"));
        // FetchJson returns the body on success and null when the resource is missing.
        Assert.Null(Priv.Call(f, "FetchJson", web.Url("nothing-here.json")));
        string page = web.Url("page/index.html");
        Assert.Contains("Stand-in picture page", (string)Priv.Call(f, "FetchHtml", page));
        // fetchNote keeps a note per URL on how its last fetch went, and a plain success is noted
        // as "ok".
        Assert.Equal("ok", ((System.Collections.Concurrent.ConcurrentDictionary<string, string>)Priv.Get(f, "fetchNote"))[page]);
    }

    [Fact]
    public void J93_CurlTakesOverForAHostThatTurnedTheClientAway()
    {
        // "localhost", so the host it learns is no other test's 127.0.0.1
        string page = $"http://localhost:{web.Port}/page/index.html";
        // curlHosts is static and shared by every form, so the finally removes the learned host.
        var learned = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)Priv.Get(typeof(MainForm), "curlHosts");
        try
        {
            Assert.False((bool)Priv.Call(typeof(MainForm), "PrefersCurl", page));
            // This fetch gives no page and teaches nothing; only a fetch that returns the page
            // adds the host, after which PrefersCurl is true for every URL on it.
            Assert.Null(Priv.Call(f, "FetchHtmlViaCurl", $"http://localhost:{web.Port}/song.mp3", 403));
            Assert.False((bool)Priv.Call(typeof(MainForm), "PrefersCurl", page));
            Assert.Contains("Stand-in picture page", (string)Priv.Call(f, "FetchHtmlViaCurl", page, 403));
            Assert.True((bool)Priv.Call(typeof(MainForm), "PrefersCurl", page));
        }
        finally { learned.TryRemove("localhost", out _); }
    }

    [Fact]
    public void J94_WaybackAndTranslateHandTheirAddressesToTheBrowser()
    {
        string link = web.Url("page/index.html");
        var menu = new ContextMenuStrip();
        // The extras act on SourceUrl; Url is set to something that is not a link.
        Priv.Call(f, "AddLinkExtras", menu, new QueueItem { Url = "x", SourceUrl = link });
        Item(menu.Items, "🏛 Open the Wayback").PerformClick();
        Item(menu.Items, "🌍 Read it translated").PerformClick();
        // In headless mode no browser opens; each address is logged instead, and the checks read
        // those log lines.
        Pump(() => Log.Count >= 2, 3000);
        Assert.Contains(Log, l => l == "[BROWSER] (headless) would open https://web.archive.org/web/2/" + link);
        // The link is escaped with Uri.EscapeDataString as the u parameter, while the target
        // language after tl= is left unchecked.
        Assert.Contains(Log, l => l.StartsWith("[BROWSER] (headless) would open https://translate.google.com/translate?sl=auto&tl=") && l.EndsWith("&u=" + Uri.EscapeDataString(link)));
    }

    [Fact]
    public void J95_EveryPictureOnThePageIsSaved()
    {
        Priv.Call(f, "DownloadPagePictures", web.Url("page/index.html"));
        Pump(() => Log.Any(l => l.StartsWith("[PICTURES]")) && Priv.Get(f, "activeJobId") == null);
        // The pictures go into a new folder under dir named after the host, and Single requires
        // exactly one such folder.
        string folder = Directory.GetDirectories(dir, "Pictures from 127.0.0.1 *").Single();
        var names = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        // The names are sorted so the check does not depend on the order in which the pictures
        // were downloaded.
        Assert.Equal(new[] { "fractal.webp", "large.png", "photo 2.jpg", "photo.jpg" }, names);
    }
}
