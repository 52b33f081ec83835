using System.ComponentModel;
using System.Diagnostics;
using System.Media;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using LibVLCSharp.Shared;

namespace WinampEverything
{
    public enum DeckCategory { Interstitial, Media, Image, Doc, Archive, Net, Skin }

    // Fonts sized in pixels, so the paint's ScaleTransform is the only scaling (a point-sized font
    // would grow with the screen DPI as well). A family the machine lacks is substituted by
    // GDI+ itself (fontconfig on Linux: Consolas becomes a monospace, Tahoma a sans).
    internal static class PxFont
    {
        // size is in points as at 96 dpi
        public static Font Of(string family, float size, FontStyle style) => new Font(family, size * 96f / 72f, style, GraphicsUnit.Pixel);
    }

    public partial class MainForm : Form
    {
        // ---- shared state: queue, selection, deck, regions ----
        // Logical (unscaled) rectangles, rebuilt by every paint and hit-tested by the mouse handlers
        private readonly Dictionary<string, Rectangle> hitRegions = new Dictionary<string, Rectangle>();
        // The playlist; touched on the UI thread only
        private readonly List<QueueItem> queue = new List<QueueItem>();
        private int selectedIndex = -1;
        private DeckCategory activeDeck = DeckCategory.Media;
        // How many of the next queued rows may start by themselves (QueueUrlOrPath counts it down)
        private int autoStartBudget;
        private string downloadsDir;
        private static readonly HttpClient Http = NewHttpClient();
        private LibVLC libVlc;
        private MediaPlayer vlcPlayer;

        // ---- the running job ----
        private string activeJobId;
        private string playState = "STOP";
        private string livePhase = "";
        private double livePercent;
        private int liveElapsedSec;
        private int liveEtaSec;
        private double liveSpeedMBs;
        private int liveSpeedMbps;
        private volatile bool jobCancelled;
        private volatile bool jobPaused;
        private Process activeProcess;
        // STOP asks ffmpeg to finish its file instead of killing it (recordings)
        private bool stopIsFinish;

        // ---- windows, layout, scale ----
        private bool showEq = true;
        private bool showPl = true;
        private bool showVid;
        private bool mainShaded;
        private bool alwaysOnTop;
        private bool classicLayout;
        private bool fitScreen = true;
        private bool fitDone;
        private int uiScaleIndex;
        private int uiScaleChosen = -1;
        private int legacyScaleIndex = -1;
        private bool scaleFromIni;
        // Labelled as "classic" double size and up (UiScaleLabel doubles them); 2.35 sits just
        // above a 150% screen times the old 1.5 setting (FitToScreenOnStart)
        private static readonly float[] UiScaleSteps = { 1f, 1.5f, 2f, 2.35f, 3f };
        private float UiScale => UiScaleSteps[Math.Max(0, Math.Min(UiScaleSteps.Length - 1, uiScaleIndex))];
        private int PL_HEIGHT => plHeightLogical;
        // 232 + 58k, at least 348 (LoadSettings rounds to that grid)
        private int plHeightLogical = 464;
        private int plScrollOffset;
        private int plVisibleRows;
        private Rectangle plScrollHandleRect;
        private bool plShowLog;
        private string activeSliderDrag;
        private bool draggingWindow;
        private Point dragStartMouse;
        private Point dragStartForm;
        private int lastEqIdx;

        // ---- sliders, EQ bands and formats (all saved in the ini) ----
        private int volume = 80;
        private bool eqEnabled = true;
        private bool autoAdvanceQueue = true;
        private bool embedSubs;
        private bool sponsorBlock;
        private bool clockRemainingMode;
        private int visMode;
        private int audioVisualizer;
        // preamp, height, fps, CRF, kbps, speed, bass, treble, trim start, trim end, threads;
        // speed 1/3 is 1.0x
        private float[] mediaEq = { 0.5f, 0.6f, 1f, 0.5f, 0.5f, 1f / 3f, 0.5f, 0.5f, 0f, 0f, 0.2f };
        // The same values as the image deck's RESET button
        private float[] imageEq = { 0.5f, 0.5f, 0.9f, 0.5f, 0.5f, 0.5f, 0f, 0f, 0f, 0f, 0.2f };
        // page width, speech rate; the rest unused
        private float[] docEq = { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.2f };
        // zip level 6; the switches off
        private float[] archiveEq = { 0.67f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.2f };
        private readonly string[] mediaLabels = { "PREAMP", "HEIGHT", "FPS", "QUALITY", "KBPS", "SPEED", "BASS", "TREBLE", "TRIM IN", "TRIM OUT", "THREADS" };
        private readonly string[] imageLabels = { "GAMMA", "SCALE", "QUALITY", "BRIGHT", "CONTRAST", "SATUR", "PIXEL", "ROTATE", "SEPIA", "FLIP", "THREADS" };
        private readonly string[] archiveLabels = { "LEVEL", "FORMAT", "FLAT", "HASH", "CLEAN", "DATE", "OPEN", "VERIFY", "SKIP", "BACKUP", "THREADS" };
        private static readonly string[] DocLabels = { "PAGE W", "SPEECH", "", "", "", "", "", "", "", "", "THREADS" };
        private float[] CurrentEq => DeckEq();
        private string[] CurrentLabels => DeckLabels();
        private readonly string[] mediaFormats = { "mp4", "mkv", "webm", "mp3", "m4a", "opus", "wav", "flac", "gif", "karaoke" };
        private int mediaFmtIdx;
        // [3] is ico: the image deck's .ICO button picks index 3
        private readonly string[] imageFormats = { "png", "jpg", "webp", "ico", "bmp", "gif" };
        private int imageFmtIdx;
        private readonly string[] archiveFormats = { "zip", "tar.gz", "extract" };
        private int archiveFmtIdx;
        private string puckTeam;
        private string lastMaintenanceDay = "";
        private bool autoUpdate;
        private System.Windows.Forms.Timer settingsTimer;

        // ---- log, marquee, ticks ----
        private readonly List<string> consoleLogs = new List<string>();
        private string marqueeText = "*** WINAMP EVERYTHING: DROP ANYTHING ON THE WINDOW ***     ";
        private int marqueePixelOffset;
        private string marqueeOverride;
        private DateTime marqueeOverrideUntil;
        private int tickCount;
        private readonly Random rng = new Random();
        private System.Windows.Forms.Timer uiTimer;

        // Test runs (WE_TEST=1): no clipboard, shell, dialogs or installs
        internal static bool Headless = Environment.GetEnvironmentVariable("WE_TEST") == "1";
        // The click a menu entry or key hands to HandleRegionClick
        private static readonly MouseEventArgs DummyClick = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
        private Form fullscreenForm;
        private volatile bool goatSynthPlaying;
        private string toolStatusLine = "";
        private Rectangle ytDlpLedRect;

        public MainForm()
        {
            Text = "Winamp Everything";
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
            KeyPreview = true;
            BackColor = Color.Black;
            try { Icon = Icon.FromHandle(DrawAppIconBitmap(32).GetHicon()); } catch { }
            ClientSize = new Size(550, 232);

            downloadsDir = Path.Combine(BaseDir, "downloads");
            try { Directory.CreateDirectory(downloadsDir); } catch { }
            showHelpAtStart = !File.Exists(SettingsPath);

            try
            {
                Core.Initialize();
                // Without a sound device libvlc falls back by itself and playback still runs in time
                libVlc = new LibVLC();
                vlcPlayer = new MediaPlayer(libVlc);
                vlcEqualizer = new Equalizer();
                // Raised on a libvlc thread, which must not call back into the player
                vlcPlayer.EndReached += (s, e) => { try { BeginInvoke(new Action(OnVlcEndReached)); } catch { } };
                vlcVideoView = new LibVLCSharp.WinForms.VideoView { MediaPlayer = vlcPlayer, Visible = false, TabStop = false };
                Controls.Add(vlcVideoView);
            }
            catch (Exception ex) { AddLog("[VLC] not available: " + ex.Message); }

            // Out of the tab order, so the window itself has the keyboard (the shortcuts) at start
            urlTextBox = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.Black, ForeColor = Color.Lime, TabStop = false };
            urlTextBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                HandleRegionClick("pl_add_url", DummyClick);
                e.Handled = e.SuppressKeyPress = true;
            };
            // Esc leaves the box (OnKeyDown); Mono ignores ActiveControl = null, but with the box
            // hidden for a moment the window takes the focus
            urlTextBox.KeyUp += (s, e) => { if (e.KeyCode == Keys.Escape && urlTextBox.Focused) { urlTextBox.Visible = false; Focus(); urlTextBox.Visible = true; } };
            Controls.Add(urlTextBox);

            AllowDrop = true;
            DragEnter += OnDragEnterQueue;
            DragDrop += OnDragDropQueue;

            uiTimer = new System.Windows.Forms.Timer { Interval = 40 };
            uiTimer.Tick += OnUiTick;
            uiTimer.Start();

            CleanStaleAsIs();
            LoadExistingDownloads();
        }

        // Up/Down are the volume keys (OnKeyDown), not moves of the focus into the URL box
        protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) == Keys.Up || (keyData & Keys.KeyCode) == Keys.Down || base.IsInputKey(keyData);

        // What plays next when VLC reaches the end: the next slice of a cue sheet, else (AUTO-Q on)
        // the next media row
        private void OnVlcEndReached()
        {
            isVlcPlaying = false;
            var clip = playingClip;
            PlayNextCueTrack(clip);
            if (playingClip != null && playingClip != clip) return;
            if (!autoAdvanceQueue || activeJobId != null) return;
            for (int i = selectedIndex + 1; i < queue.Count; i++)
            {
                if (queue[i].Category != DeckCategory.Media) continue;
                SelectQueueItem(i);
                StartOrPlaySelected();
                return;
            }
        }

        private static HttpClient NewHttpClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WinampEverything/" + AppVersionString());
            return client;
        }

        // ---- jobs ----
        private bool BeginRecorderJob(string id, string phase, bool stopIsFinish)
        {
            if (!BeginDocJob(id, phase)) return false;
            this.stopIsFinish = stopIsFinish;
            return true;
        }

        private void EndRecorderJob()
        {
            stopIsFinish = false;
            EndDocJob();
        }

        // ---- windows ----
        // The video view moves into a borderless form covering the screen, and back
        private void ToggleFullscreen()
        {
            if (vlcVideoView == null) return;
            if (fullscreenForm != null)
            {
                var f = fullscreenForm;
                fullscreenForm = null;
                f.Controls.Remove(vlcVideoView);
                vlcVideoView.Dock = DockStyle.None;
                Controls.Add(vlcVideoView);
                f.Close();
                f.Dispose();
                ApplyGeometry();
                return;
            }
            fullscreenForm = new Form
            {
                Text = Text, FormBorderStyle = FormBorderStyle.None, BackColor = Color.Black, KeyPreview = true,
                StartPosition = FormStartPosition.Manual, Bounds = Screen.FromControl(this).Bounds, TopMost = true
            };
            fullscreenForm.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F) ToggleFullscreen(); };
            // Closed some other way (Alt+F4): the view comes back first
            fullscreenForm.FormClosing += (s, e) => { if (fullscreenForm != null) ToggleFullscreen(); };
            Controls.Remove(vlcVideoView);
            vlcVideoView.Dock = DockStyle.Fill;
            vlcVideoView.Visible = true;
            fullscreenForm.Controls.Add(vlcVideoView);
            fullscreenForm.Show(this);
            ShowOverrideMarquee("FULLSCREEN: ESC OR F RETURNS", 2500);
        }

        // The app menu: radio, a staged update, tools, help
        private void ShowMainMenu(Point? at)
        {
            var m = NewDeckMenu();
            m.Items.Add(RadioMenu());
            m.Items.Add(new ToolStripSeparator());
            if (stagedUpdateVersion != null)
                m.Items.Add("⟳ Restart to apply update " + stagedUpdateVersion, null, (_, _) => ApplyStagedUpdateAndRestart());
            var au = new ToolStripMenuItem("Stage signed updates by themselves") { Checked = autoUpdate, CheckOnClick = true };
            au.Click += (_, _) => { autoUpdate = au.Checked; SaveSettings(); ShowOverrideMarquee("AUTO-UPDATE: " + (autoUpdate ? "ON" : "OFF"), 1800); };
            m.Items.Add(au);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Tooling doctor: " + (string.IsNullOrEmpty(toolStatusLine) ? "not run yet" : toolStatusLine), null, (_, _) => { RunToolingDoctor(); ShowOverrideMarquee(toolStatusLine, 4000); });
            m.Items.Add("Update the downloader now", null, (_, _) => UpdateYtDlp());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("What can I drop here?", null, (_, _) => ShowWhatToDrop());
            Point pt = at ?? (hitRegions.TryGetValue("btn_menu", out var r) ? PointToScreen(new Point(Px(r.Left), Px(r.Bottom))) : Cursor.Position);
            m.Show(pt);
        }

        // The playlist's bottom edge follows the pointer, on the 58-px row grid, never under 348
        private void ResizePlaylistTo(int logicalY)
        {
            int top = 232 + (showEq ? 232 : 0);
            int h = Math.Max(348, Math.Min(2000, 232 + (int)Math.Round((logicalY - top - 232) / 58.0) * 58));
            if (h == plHeightLogical) return;
            plHeightLogical = h;
            UpdateWindowGeometry();
            Invalidate();
        }

        // Everything but the running row goes; the selection stays on the same row where it can
        private void RemoveAllIdle()
        {
            var keep = queue.Where(q => q.Id == activeJobId).ToList();
            var sel = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
            int removed = queue.Count - keep.Count;
            queue.Clear();
            queue.AddRange(keep);
            selectedIndex = sel != null ? queue.IndexOf(sel) : -1;
            if (selectedIndex < 0 && queue.Count > 0) selectedIndex = 0;
            plScrollOffset = 0;
            AddLog($"[QUEUE] removed {removed} idle item(s)");
            Invalidate();
        }

        // A copy for painting of a list a worker may be filling
        private static string[] SnapLines(List<string> l)
        {
            if (l == null) return new string[0];
            lock (l) return l.ToArray();
        }

        private static string CrashLogPath => Path.Combine(BaseDir, "WinampEverything-crash.log");

        // Appends the exception to the crash log beside the app, else in %TEMP%; never throws
        internal static void WriteCrash(Exception ex)
        {
            string text = $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} {AppVersionString()}{Environment.NewLine}{ex}{Environment.NewLine}";
            foreach (string path in new[] { CrashLogPath, Path.Combine(Path.GetTempPath(), "WinampEverything-crash.log") })
            {
                try { File.AppendAllText(path, text); return; } catch { }
            }
        }

        // The goat: a short synthesised bleat while the bars pulse
        private void SaluteTheGoat()
        {
            if (goatSynthPlaying) return;
            goatSynthPlaying = true;
            ShowOverrideMarquee("🐐 ALL HAIL THE GOAT 🐐", 2500);
            AddLog("[GOAT] saluted");
            byte[] wav = GoatWav();
            Task.Run(() =>
            {
                SoundPlayer player = null;
                try { player = new SoundPlayer(new MemoryStream(wav)); player.Play(); } catch { }
                // Play returns at once (PlaySync can hang on Mono without a sound device): the bars
                // pulse for the bleat's length, then it is stopped
                Thread.Sleep(900);
                try { player?.Stop(); player?.Dispose(); } catch { }
                goatSynthPlaying = false;
            });
        }

        // 0.9 s, 16-bit mono: a sawtooth around 440 Hz with a fast bleating wobble
        private static byte[] GoatWav()
        {
            const int rate = 22050;
            int n = rate * 9 / 10;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
                double phase = 0;
                for (int i = 0; i < n; i++)
                {
                    double t = (double)i / rate;
                    double f = 440 * (1 + 0.06 * Math.Sin(2 * Math.PI * 28 * t)) * (1 - 0.15 * t);
                    phase += f / rate;
                    double env = Math.Min(1, t * 20) * Math.Min(1, (0.9 - t) * 8);
                    w.Write((short)((phase % 1 * 2 - 1) * env * 9000));
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        // ---- tooling doctor ----
        // The outside tools every deck leans on, with the LEDs and the summary line
        private void RunToolingDoctor()
        {
            var parts = new List<string>();
            foreach (string tool in new[] { "yt-dlp", "ffmpeg", "ffprobe", "aria2c", "curl", "7z" })
            {
                string path = FindTool(tool + ".exe");
                if (tool == "yt-dlp") { ytDlpFile = path; ytDlpSource = path ?? "yt-dlp (missing)"; }
                if (tool == "aria2c") aria2File = path;
                parts.Add(tool.ToUpperInvariant() + (path != null ? " OK" : " MISSING"));
            }
            toolStatusLine = string.Join(" · ", parts);
            AddLog("[DOCTOR] " + toolStatusLine);
            Invalidate();
        }

        // The file a bare tool name runs from the PATH, or null (FindTool ends here where there is no where.exe)
        private static string OnPath(string tool)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                foreach (string name in new[] { tool, tool + ".exe" })
                {
                    try { string p = Path.Combine(dir.Trim('"'), name); if (File.Exists(p)) return p; } catch { }
                }
            return null;
        }

        // yt-dlp updates itself in the background (its own -U); a packaged one says it can't
        private void UpdateYtDlp()
        {
            if (ytDlpFile == null) RunToolingDoctor();
            if (ytDlpFile == null) { ShowOverrideMarquee("YT-DLP NOT FOUND - SEE THE TOOLING DOCTOR", 3000); return; }
            ShowOverrideMarquee("UPDATING THE DOWNLOADER...", 3000);
            Task.Run(() =>
            {
                try
                {
                    string r = (RunWithTimeout(YtDlpStartInfo(false, "-U"), 180000, out string err, out bool timedOut) + "\n" + err).Trim();
                    AddLog("[YT-DLP] " + (timedOut ? "update took over 3 minutes; stopped it" : LastLine(r)));
                }
                catch (Exception ex) { AddLog("[YT-DLP] update failed: " + ex.Message); }
                try { BeginInvoke(new Action(RunToolingDoctor)); } catch { }
            });
        }

        // ---- shared helpers: output names, processes ----
        // A free "<base> (<label>).<ext>" in Downloads; " 2", " 3"... after the label when taken
        private string UniqueOut(string baseName, string label, string ext)
        {
            string stem = SafeName(baseName) + " (" + label + ")";
            string path = Path.Combine(downloadsDir, stem + "." + ext);
            for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
                path = Path.Combine(downloadsDir, stem + " " + n + "." + ext);
            return path;
        }

        // "song (EQ) 2.mp3" -> "song": the stem without the " (label)[ N]" endings UniqueOut adds
        private static string BaseWithoutOurSuffix(string path)
        {
            string stem = Path.GetFileNameWithoutExtension(path ?? "");
            string cut = Regex.Replace(stem, @"(\s\([^()]*\)(\s\d+)?)+$", "");
            return cut.Length > 0 ? cut : stem;
        }

        private static string SafeName(string s) => SafeFileName(s, "untitled");

        private static string LastLine(string text)
        {
            var lines = (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0);
            return lines.LastOrDefault() ?? "";
        }

        // A tool beside the program or on the PATH, no window, no shell; callers set Redirect*
        private static ProcessStartInfo ToolStart(string exeOrPath, IEnumerable<string> args)
        {
            string exe = File.Exists(exeOrPath) ? exeOrPath : FindTool(exeOrPath.EndsWith(".exe") ? exeOrPath : exeOrPath + ".exe") ?? exeOrPath;
            return new ProcessStartInfo(exe, ArgsText(args)) { UseShellExecute = false, CreateNoWindow = true };
        }

        // A command line for ProcessStartInfo.Arguments: quoted the Windows way, or on Linux the
        // POSIX double-quote way Mono's own splitter follows there
        internal static string ArgsText(IEnumerable<string> args)
        {
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            var sb = new StringBuilder();
            foreach (string a in args ?? Enumerable.Empty<string>())
            {
                if (sb.Length > 0) sb.Append(' ');
                if (Regex.IsMatch(a, @"^[\w./:=+,@%-]+$")) { sb.Append(a); continue; }
                if (unix) { sb.Append('"').Append(Regex.Replace(a, "[\\\\\"$`]", "\\$0")).Append('"'); continue; }
                sb.Append('"');
                int slashes = 0;
                foreach (char c in a)
                {
                    if (c == '\\') { slashes++; continue; }
                    // Backslashes before a quote are doubled, and the quote escaped
                    sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                    slashes = 0;
                    sb.Append(c);
                }
                sb.Append('\\', slashes * 2).Append('"');
            }
            return sb.ToString();
        }

        // stdout of the run, or null when it ran over ms (then it is killed with its children)
        private static string RunWithTimeout(ProcessStartInfo psi, int ms, out string stderr, out bool timedOut)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            timedOut = false;
            using (var p = Process.Start(psi))
            {
                var outTask = p.StandardOutput.ReadToEndAsync();
                var errTask = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(ms))
                {
                    timedOut = true;
                    p.Kill(true);
                    stderr = errTask.Wait(2000) ? errTask.Result : "";
                    return null;
                }
                p.WaitForExit();
                stderr = errTask.Result;
                return outTask.Result;
            }
        }

        // stdout of a tool run; "" when it can't start, fails to finish in time or errs
        private string RunCapture(string tool, string[] args, int timeoutMs)
        {
            try { return RunWithTimeout(ToolStart(tool, args), timeoutMs, out _, out _) ?? ""; }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { return ""; }
        }

        private static string SysTool(string exe) => Path.Combine(Environment.SystemDirectory, exe);

        // Linux has neither: xdg-open shows a folder the same way, and powershell.exe is the
        // stand-in of that name (stubs/) on the PATH
        private static string ExplorerExe = Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        private static string PowerShellExe = Environment.OSVersion.Platform == PlatformID.Unix ? "powershell.exe" : SysTool(@"WindowsPowerShell\v1.0\powershell.exe");
    }
}
