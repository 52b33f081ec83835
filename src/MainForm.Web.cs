using System.Collections.Concurrent;

namespace WinampEverything
{
    public class PuckGame
    {
        public long Id;
        public DateTime StartLocal;
        public string HomeAbbrev = "", AwayAbbrev = "", HomeName = "", AwayName = "";
        public string PickSide = "", PickName = "", PickAbbrev = "", Reason = "";
        public string AwayGoalie = "", HomeGoalie = "", AwayGoalieStatus = "", HomeGoalieStatus = "";
        public List<string> AwayInjuries = new List<string>(), HomeInjuries = new List<string>();
        public int VotesTotal, VotesAway, VotesHome;

        public bool Has(string abbrev) => string.Equals(HomeAbbrev, abbrev, StringComparison.OrdinalIgnoreCase) || string.Equals(AwayAbbrev, abbrev, StringComparison.OrdinalIgnoreCase);
    }

    public partial class MainForm : Form
    {
        private static readonly Dictionary<string, string> NhlTeams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string puckRecordLine = "";
        private string radioServer;
        private const string RadioSearchFields = "&hidebroken=true&order=clickcount&reverse=true&limit=40";
        private static readonly string[] RadioGenres = { };
        private static readonly Dictionary<string, string> RssZones = new Dictionary<string, string>();
        private static readonly string[] SiteRoots = { };
        private static readonly string[] UpdatePublicKeys = { };
        private const string StagedMarker = "STAGED.ok";
        private string stagedUpdateVersion;
        private volatile bool maintenanceRunning;
        private static readonly string[] MediaHosts = { };
        private readonly ConcurrentDictionary<string, string> fetchNote = new ConcurrentDictionary<string, string>();
        private static readonly Dictionary<string, string> PictureExts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private const long MaxPicture = 20L * 1024 * 1024;

        private bool IsPuckPredictor(string url) => throw new NotImplementedException("gap");
        private List<PuckGame> LoadPuckGames(out string why) => throw new NotImplementedException("gap");
        private string PickText(PuckGame g) => throw new NotImplementedException("gap");
        private string PuckLine(PuckGame g, bool withDay) => throw new NotImplementedException("gap");
        private string EpisodeTitle((string Title, string Url, DateTime? Published, int Duration) e) => throw new NotImplementedException("gap");
        private string FetchJson(string url) => throw new NotImplementedException("gap");
        private static bool PrefersCurl(string url) => throw new NotImplementedException("gap");
        private string FetchHtmlViaCurl(string url, int statusCode) => throw new NotImplementedException("gap");
    }
}
