using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WinampEverything
{
    // One game of the Puck Predictor feed. The feed is JSON: {"record": "...", "games": [ ... ]},
    // each game an object whose members are these fields' names in camelCase, "start" being the
    // puck drop as ISO 8601 with its offset.
    public class PuckGame
    {
        public long Id;
        public DateTime StartLocal;
        public string HomeAbbrev = "", AwayAbbrev = "", HomeName = "", AwayName = "";
        // PickSide is "home" or "away", empty while the model has no pick
        public string PickSide = "", PickName = "", PickAbbrev = "", Reason = "";
        public string AwayGoalie = "", HomeGoalie = "", AwayGoalieStatus = "", HomeGoalieStatus = "";
        public List<string> AwayInjuries = new List<string>(), HomeInjuries = new List<string>();
        public int VotesTotal, VotesAway, VotesHome;
        // the model's win estimates in percent (0 = none) and the moneyline odds as published ("+130")
        public int AwayWin, HomeWin;
        public string AwayOdds = "", HomeOdds = "";

        public bool Has(string abbrev) => string.Equals(HomeAbbrev, abbrev, StringComparison.OrdinalIgnoreCase) || string.Equals(AwayAbbrev, abbrev, StringComparison.OrdinalIgnoreCase);
    }

    public partial class MainForm : Form
    {
        private static readonly Dictionary<string, string> NhlTeams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ANA"] = "Anaheim Ducks", ["BOS"] = "Boston Bruins", ["BUF"] = "Buffalo Sabres", ["CGY"] = "Calgary Flames",
            ["CAR"] = "Carolina Hurricanes", ["CHI"] = "Chicago Blackhawks", ["COL"] = "Colorado Avalanche", ["CBJ"] = "Columbus Blue Jackets",
            ["DAL"] = "Dallas Stars", ["DET"] = "Detroit Red Wings", ["EDM"] = "Edmonton Oilers", ["FLA"] = "Florida Panthers",
            ["LAK"] = "Los Angeles Kings", ["MIN"] = "Minnesota Wild", ["MTL"] = "Montréal Canadiens", ["NSH"] = "Nashville Predators",
            ["NJD"] = "New Jersey Devils", ["NYI"] = "New York Islanders", ["NYR"] = "New York Rangers", ["OTT"] = "Ottawa Senators",
            ["PHI"] = "Philadelphia Flyers", ["PIT"] = "Pittsburgh Penguins", ["SJS"] = "San Jose Sharks", ["SEA"] = "Seattle Kraken",
            ["STL"] = "St. Louis Blues", ["TBL"] = "Tampa Bay Lightning", ["TOR"] = "Toronto Maple Leafs", ["UTA"] = "Utah Mammoth",
            ["VAN"] = "Vancouver Canucks", ["VGK"] = "Vegas Golden Knights", ["WSH"] = "Washington Capitals", ["WPG"] = "Winnipeg Jets",
        };
        private string puckRecordLine = "";
        private string radioServer;
        private const string RadioSearchFields = "&hidebroken=true&order=clickcount&reverse=true&limit=40";
        private static readonly string[] RadioGenres = { "pop", "rock", "jazz", "classical", "news", "talk", "dance", "electronic", "hip hop", "country", "blues", "soul", "reggae", "metal", "latin", "ambient", "chillout" };
        private static readonly Dictionary<string, string> RssZones = new Dictionary<string, string>
        {
            ["UT"] = "+0000", ["GMT"] = "+0000", ["Z"] = "+0000",
            ["EST"] = "-0500", ["EDT"] = "-0400", ["CST"] = "-0600", ["CDT"] = "-0500",
            ["MST"] = "-0700", ["MDT"] = "-0600", ["PST"] = "-0800", ["PDT"] = "-0700",
        };
        // The project site's base addresses (VERSION.txt, update/app-<v>.zip ...). The site is not
        // named anywhere in the files, so none is assumed: WE_SITE_ROOTS lists them (space or ;).
        private static string[] SiteRoots => (Environment.GetEnvironmentVariable("WE_SITE_ROOTS") ?? "")
            .Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.TrimEnd('/')).ToArray();
        // The maker's update keys (Base64 of the raw P-256 point, X then Y) are not in the files, so
        // none is here and every update fails the signature check.
        private static readonly string[] UpdatePublicKeys = { };
        private const string StagedMarker = "STAGED.ok";
        private string stagedUpdateVersion;
        private volatile bool maintenanceRunning;
        private static readonly string[] MediaHosts =
        {
            "youtube.com", "youtu.be", "youtube-nocookie.com", "vimeo.com", "dailymotion.com", "twitch.tv", "tiktok.com",
            "soundcloud.com", "bandcamp.com", "mixcloud.com", "bilibili.com", "rumble.com", "odysee.com", "streamable.com",
        };
        private readonly ConcurrentDictionary<string, string> fetchNote = new ConcurrentDictionary<string, string>();
        private static readonly Dictionary<string, string> PictureExts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = ".jpg", ["image/png"] = ".png", ["image/gif"] = ".gif", ["image/webp"] = ".webp", ["image/avif"] = ".avif",
        };
        private const long MaxPicture = 20L * 1024 * 1024;
        // Hosts that turned the .NET client away while curl got the page: the rest of this run asks
        // them with curl straight away.
        private static readonly ConcurrentDictionary<string, bool> curlHosts = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // The web services' addresses: the environment variable when set (a mirror, a local
        // stand-in), else the service's own.
        private static string WebSetting(string name, string def) =>
            Environment.GetEnvironmentVariable(name) is string v && v.Trim().Length > 0 ? v.Trim().TrimEnd('/') : def;
        private static string PuckFeedUrl => WebSetting("WE_PUCK_FEED", "https://puckpredictor.com/feed.json");
        private static string RadioDirectoryUrl => WebSetting("WE_RADIO_DIRECTORY", "https://all.api.radio-browser.info");

        private bool IsPuckPredictor(string url)
        {
            try
            {
                string host = new Uri(url).Host.ToLowerInvariant();
                return host == "puckpredictor.com" || host == "www.puckpredictor.com";
            }
            catch { return false; }
        }

        // The feed's games in feed order, start times in local time; null and the reason when the
        // feed cannot be had or read.
        private List<PuckGame> LoadPuckGames(out string why)
        {
            why = null;
            string json = FetchJson(PuckFeedUrl);
            if (json == null) { why = "the feed " + PuckFeedUrl + " did not answer"; return null; }
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("games", out var list) || list.ValueKind != JsonValueKind.Array)
                {
                    why = "the feed has no games list";
                    return null;
                }
                var games = new List<PuckGame>();
                foreach (var e in list.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    string S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString().Trim() : "";
                    int N(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;
                    List<string> L(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
                        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString().Trim()).Where(x => x.Length > 0).ToList()
                        : new List<string>();
                    string home = S("homeAbbrev").ToUpperInvariant(), away = S("awayAbbrev").ToUpperInvariant();
                    // A game without both teams or a readable start is of no use to any view.
                    if (home.Length == 0 || away.Length == 0 || !DateTimeOffset.TryParse(S("start"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start))
                        continue;
                    games.Add(new PuckGame
                    {
                        Id = e.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out long l) ? l : 0,
                        StartLocal = start.LocalDateTime,
                        HomeAbbrev = home, AwayAbbrev = away,
                        HomeName = S("homeName") is { Length: > 0 } hn ? hn : NhlTeams.TryGetValue(home, out var h) ? h : home,
                        AwayName = S("awayName") is { Length: > 0 } an ? an : NhlTeams.TryGetValue(away, out var a) ? a : away,
                        PickSide = S("pickSide").ToLowerInvariant(), PickName = S("pickName"), PickAbbrev = S("pickAbbrev").ToUpperInvariant(), Reason = S("reason"),
                        AwayGoalie = S("awayGoalie"), HomeGoalie = S("homeGoalie"), AwayGoalieStatus = S("awayGoalieStatus"), HomeGoalieStatus = S("homeGoalieStatus"),
                        AwayInjuries = L("awayInjuries"), HomeInjuries = L("homeInjuries"),
                        VotesTotal = N("votesTotal"), VotesAway = N("votesAway"), VotesHome = N("votesHome"),
                        AwayWin = N("awayWin"), HomeWin = N("homeWin"), AwayOdds = S("awayOdds"), HomeOdds = S("homeOdds"),
                    });
                }
                puckRecordLine = root.TryGetProperty("record", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString().Trim() : "";
                return games;
            }
            catch (Exception ex)
            {
                why = "the feed is not readable JSON (" + ex.Message + ")";
                return null;
            }
        }

        // "Boston Bruins (58%)", or "no pick yet" while the model has none.
        private string PickText(PuckGame g)
        {
            if (g.PickName.Length == 0) return "no pick yet";
            int pct = g.PickSide == "home" ? g.HomeWin : g.PickSide == "away" ? g.AwayWin : 0;
            return g.PickName + (pct > 0 ? " (" + pct + "%)" : "");
        }

        // One game's block: the time (with the day in the week view), the teams, the win estimates
        // and pick, the goalies and the odds. Each line ends in a newline.
        private string PuckLine(PuckGame g, bool withDay)
        {
            string Goalie(string name, string status) => (name.Length > 0 ? name : "?") + (status.Length > 0 ? " (" + status + ")" : "");
            var sb = new StringBuilder();
            sb.AppendLine(g.StartLocal.ToString(withDay ? "ddd MMM d, h:mm tt" : "h:mm tt") + "  " + g.AwayName + " @ " + g.HomeName);
            sb.AppendLine((g.AwayWin > 0 || g.HomeWin > 0 ? $"  Win: {g.AwayAbbrev} {g.AwayWin}% · {g.HomeAbbrev} {g.HomeWin}%   " : "  ") + "Pick: " + PickText(g));
            sb.AppendLine("  Goalies: " + Goalie(g.AwayGoalie, g.AwayGoalieStatus) + " · " + Goalie(g.HomeGoalie, g.HomeGoalieStatus));
            if (g.AwayOdds.Length > 0 || g.HomeOdds.Length > 0)
                sb.AppendLine($"  Odds: {g.AwayAbbrev} {(g.AwayOdds.Length > 0 ? g.AwayOdds : "?")} · {g.HomeAbbrev} {(g.HomeOdds.Length > 0 ? g.HomeOdds : "?")}");
            return sb.ToString();
        }

        // "Title (2026-12-01, 42:10)": the date and length only when the feed gives them.
        private string EpisodeTitle((string Title, string Url, DateTime? Published, int Duration) e)
        {
            var parts = new List<string>();
            if (e.Published is DateTime d) parts.Add(d.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (e.Duration > 0)
            {
                var t = TimeSpan.FromSeconds(e.Duration);
                parts.Add(t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}");
            }
            return e.Title + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
        }

        // A blocking GET for a small JSON answer; null on any error or refusal.
        private string FetchJson(string url)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var resp = Http.GetAsync(url, cts.Token).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;
                return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch { return null; }
        }

        private static bool PrefersCurl(string url)
        {
            try { return curlHosts.ContainsKey(new Uri(url).Host); }
            catch { return false; }
        }

        // The page through curl (Windows' own curl.exe, curl on the PATH elsewhere), under the same
        // rules as FetchHtml: 30 s, 6 MB, HTML or XML only. statusCode is what the .NET client got
        // first (0 = it got no answer or was not tried); null when curl gets no page either.
        private string FetchHtmlViaCurl(string url, int statusCode)
        {
            string tmp = Path.GetTempFileName();
            try
            {
                var psi = ToolStart("curl", new[] { "-sSL", "--compressed", "--max-time", "30", "--max-filesize", "6291456",
                    "-o", tmp, "-w", "%{http_code} %{content_type}", url });
                string writeOut = (RunWithTimeout(psi, 35000, out string err, out bool timedOut) ?? "").Trim();
                int sp = writeOut.IndexOf(' ');
                int.TryParse(sp > 0 ? writeOut.Substring(0, sp) : writeOut, out int code);
                string type = sp > 0 ? writeOut.Substring(sp + 1).Trim() : "";
                if (timedOut || code < 200 || code > 299)
                {
                    AddLog("[PAGE] curl: " + (timedOut ? "no answer in 30 s" : code > 0 ? "HTTP " + code : LastLine(err)) + " for " + url);
                    return null;
                }
                if (!type.Contains("html") && !type.Contains("xml"))
                {
                    fetchNote[url] = "not a page|" + type.Split(';')[0].Trim() + "|" + new FileInfo(tmp).Length + "||";
                    return null;
                }
                // The .NET client was turned away and curl was let in: curl first for this host from now on.
                if (statusCode != 0) try { curlHosts[new Uri(url).Host] = true; } catch { }
                fetchNote[url] = "ok";
                return DecodePage(File.ReadAllBytes(tmp), type);
            }
            catch (Exception ex)
            {
                AddLog("[PAGE] curl: " + ex.Message);
                return null;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
    }
}
