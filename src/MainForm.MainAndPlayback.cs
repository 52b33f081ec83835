/*
 * Starts the application and covers part of playback. Main sets up DPI, code-page encodings and
 * crash logging, then runs the form. The M3U importer turns playlist text into (location, title)
 * pairs. PlayMediaInVlc sends a queue item to the MIDI player or to LibVLC, and PlayNextCueTrack
 * chains the slices of a cue sheet through it. RunDocPdfJob builds a PDF from queued images on a
 * worker thread. All of these share form fields such as activeDeck, activeJobId, playState,
 * playingClip and the live progress values.
 */
using System.Drawing;
using System.Text;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace WinampEverything;

public partial class MainForm
{
    [STAThread]
    public static void Main()
    {
        try
        {
            // The DPI mode has to be set before any window is created, so it comes first.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            // Registering the code-pages provider makes the legacy Windows code pages available
            // through Encoding, which .NET otherwise does not ship.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // With CatchException, exceptions on the UI thread reach ThreadException and are
            // written by WriteCrash instead of the default dialog; the outer catch handles
            // anything thrown outside the message loop.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => WriteCrash(e.Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
        catch (Exception ex) { WriteCrash(ex); }
    }

    /// <summary>
    /// Each #EXTINF title applies only to the next non-comment line and is then cleared, so an
    /// entry without one gets a null title. For example, "#EXTINF:-1,News" followed by "news.mp3"
    /// yields ("news.mp3", "News"). Any failure is logged and shown on the marquee instead of
    /// propagating.
    /// </summary>
    private void ImportM3uPlaylist(string path)
    {
        try
        {
            var entries = new List<(string, string?)>();
            string? pendingTitle = null;
            // Splitting on '\n' and then trimming also removes a trailing '\r', so CRLF playlists
            // parse the same as LF ones.
            foreach (var raw in ReadTextAnyEncoding(path).Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = line.IndexOf(',');
                    // An #EXTINF line with no comma, or with nothing after the comma, gets the
                    // title "Stream".
                    pendingTitle = comma >= 0 && comma < line.Length - 1 ? line[(comma + 1)..].Trim() : "Stream";
                }
                else if (!line.StartsWith("#")) { entries.Add((line, pendingTitle)); pendingTitle = null; }
            }
            AddPlaylistEntries(path, entries, "M3U");
        }
        catch (Exception ex) { AddLog("[M3U ERR] " + ex.Message); ShowOverrideMarquee("M3U IMPORT FAILED", 1800); }
    }

    /// <summary>
    /// A finished output file is preferred over the item's URL, both for the MIDI check and for
    /// VLC.
    /// </summary>
    private void PlayMediaInVlc(QueueItem item)
    {
        // MIDI files play through the MIDI player instead of VLC.
        string midiPick = item == null ? null
            : (!string.IsNullOrEmpty(item.OutputFilePath) && File.Exists(item.OutputFilePath) ? item.OutputFilePath : item.Url);
        // The MIDI route is tried before the VLC null checks, so MIDI files still play when LibVLC
        // is not set up.
        if (IsMidiFile(midiPick) && File.Exists(midiPick)) { PlayMidi(item, midiPick); return; }
        if (item == null || vlcPlayer == null || libVlc == null) return;
        string playUrl = !string.IsNullOrEmpty(item.OutputFilePath) && File.Exists(item.OutputFilePath)
            ? item.OutputFilePath
            : item.Url;
        if (string.IsNullOrEmpty(playUrl)) return;
        // Any MIDI playback is stopped so that it does not sound over the VLC track.
        StopMidi();

        // The "http" prefix also matches https. Anything else must be an existing file, or nothing
        // is played.
        bool isStream = playUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        bool isFileExists = File.Exists(playUrl);

        if (isStream || isFileExists)
        {
            activeDeck = DeckCategory.Media;
            showVid = true;
            UpdateWindowGeometry();
            currentPlayingTitle = item.Title;
            AddLog("[VLC PLAY] " + item.Title);
            ShowOverrideMarquee("VLC PLAYING: " + item.Title, 1800);

            // The player keeps its own hold on the media, so this one is released after Play
            using var media = new Media(libVlc, new Uri(playUrl));
            // A track queued from a cue sheet plays only its own slice of the shared audio file
            if (item.ClipStart >= 0)
            { media.AddOption(":start-time=" + Secs(item.ClipStart)); if (item.ClipEnd > item.ClipStart) media.AddOption(":stop-time=" + Secs(item.ClipEnd)); }
            // Remembering the clip lets PlayNextCueTrack tell whether the track that ended was
            // this cue slice.
            playingClip = item.ClipStart >= 0 ? item : null;

            ApplyAudioVisualizer(media, playUrl);
            vlcPlayer.Play(media);
            ApplyLiveVlcDsp();
        }
    }
    /// <summary>
    /// Advances only when the finished item is still the clip in play and still the current title,
    /// and only when the next queue entry shares the same CueSheet object. For example, with cue
    /// tracks at indices 3 and 4, the end of 3 selects and plays 4. In every other case playingClip
    /// is cleared and playback stops there.
    /// </summary>
    private void PlayNextCueTrack(QueueItem done)
    {
        if (done == null || playingClip != done || currentPlayingTitle != done.Title) return;
        int i = queue.IndexOf(done);
        if (i < 0 || i + 1 >= queue.Count || queue[i + 1].CueSheet == null || queue[i + 1].CueSheet != done.CueSheet) { playingClip = null; return; }
        SelectQueueItem(i + 1);
        PlayMediaInVlc(queue[i + 1]);
    }
    private void RunDocPdfJob()
    {
        // An image is any item categorised as Image, or any local item whose path has an image
        // extension.
        var imgs = queue.Where(q => q.Category == DeckCategory.Image || (q.IsLocal && IsImagePath(q.Url))).ToList();
        if (imgs.Count == 0) { ShowOverrideMarquee("DOC PDF: QUEUE SOME IMAGES FIRST", 1800); return; }
        // activeJobId is the one job slot, so a PDF build cannot start while another job holds it.
        if (activeJobId != null) { ShowOverrideMarquee("TASK ALREADY RUNNING — HIT STOP FIRST!", 1800); return; }
        activeJobId = "doc-pdf";
        playState = "PLAY";
        livePhase = "DOC PDF";
        livePercent = 10;
        activeDeck = DeckCategory.Doc;
        Task.Run(() =>
        {
            try
            {
                // The file name carries the local time down to the second, which keeps repeated
                // builds from overwriting each other.
                string outPath = Path.Combine(downloadsDir, $"WinampEverything_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
                // Images whose files no longer exist, or can't be read, are skipped, and the PAGES
                // line counts the pages written.
                int pages = WriteImagesToPdf(imgs.Select(i => !string.IsNullOrEmpty(i.OutputFilePath) && File.Exists(i.OutputFilePath) ? i.OutputFilePath : i.Url).Where(File.Exists).ToList(), outPath);
                // The queue and the viewer belong to the UI thread.
                BeginInvoke(new Action(() => {
                docViewportLines.Clear();
                docViewportLines.Add("=== DOC → PDF COMPLETE ===");
                docViewportLines.Add("PAGES: " + pages);
                docViewportLines.Add("FILE: " + outPath);
                docViewportLines.Add("Hit OPEN or find it in downloads/");
                queue.Add(new QueueItem { Title = Path.GetFileName(outPath), Url = outPath, OutputFilePath = outPath, IsLocal = true, Category = DeckCategory.Doc, Status = "READY", Progress = 100 });
                Invalidate(); }));
                // These status updates run on the worker thread, after the UI work above has been
                // posted.
                livePercent = 100;
                System.Media.SystemSounds.Asterisk.Play();
                ShowOverrideMarquee("PDF SAVED: " + Path.GetFileName(outPath), 3000);
                AddLog("[DOC PDF] " + outPath);
            }
            catch (Exception ex) { AddLog("[DOC PDF ERR] " + ex.Message); ShowOverrideMarquee("PDF BUILD FAILED", 1800); }
            finally { activeJobId = null; playState = "STOP"; }
        });
    }
}
