using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using WinampEverything;

// Starts stubs/media-server.sh (media made on the spot, served on 127.0.0.1) once for the class.
public sealed class MediaServer : IDisposable
{
    /// <summary>
    /// Eight hex characters of a fresh GUID keep parallel or leftover runs out of each other's
    /// folders. The served script gets this path as its first argument.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "we-media-www-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    /// <summary>
    /// The port is drawn from 18000 to 18999. PlaybackMedia draws from 19000 to 19999, so the two
    /// servers never pick the same number.
    /// </summary>
    public readonly int Port = 18000 + new Random().Next(1000);
    public readonly string Stubs;
    private readonly Process server;

    public string Url(string name) => $"http://127.0.0.1:{Port}/{name}";

    public MediaServer()
    {
        Stubs = Priv.Stubs;
        // The whisper stand-in goes first on PATH; it hands every other run to the real ffmpeg
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "whisper-ffmpeg") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // These are set on this process before any job starts, so child processes see the local
        // server's model file and a 400k clip bitrate.
        Environment.SetEnvironmentVariable("WE_SPEECH_MODEL_URL", Url("ggml-small-q5_1.bin"));
        Environment.SetEnvironmentVariable("WE_CLIP_BITRATE", "400k");
        // setsid starts bash in a session and process group of its own. Dispose can then signal
        // that whole group, the server and its children, through the started process's id.
        server = Process.Start(new ProcessStartInfo("setsid", $"bash \"{Path.Combine(Stubs, "media-server.sh")}\" \"{Dir}\" {Port}") { UseShellExecute = false });
        // Asks for song.mp3 every 250 ms, up to 240 times, which is about a minute. The script
        // must make the media before it serves it. Refused connections throw while it starts, and
        // the catch lets the loop try again.
        using (var http = new HttpClient())
            for (int i = 0; i < 240; i++)
            {
                try { if (http.GetAsync(Url("song.mp3")).Result.IsSuccessStatusCode) return; } catch { }
                Thread.Sleep(250);
            }
        // Getting here means no success in about 60 s. Throwing from the fixture fails every test
        // in the class.
        throw new Exception("the media server did not start");
    }

    public void Dispose()
    {
        // The '-' before the id makes kill target the process group rather than one process. The
        // '--' stops that negative number being read as an option.
        try { Process.Start("kill", "-- -" + server.Id).WaitForExit(); } catch { }
        // Errors are swallowed, so a failed cleanup never hides a test's own result.
        try { Directory.Delete(Dir, true); } catch { }
    }
}

// The media jobs (J46-J53): downloads, ffmpeg verbs, karaoke, recording, speech, song tags, chiptunes.
public class MediaJobsTests : FormTest, IClassFixture<MediaServer>
{
    private readonly MediaServer web;

    public MediaJobsTests(MediaServer web) => this.web = web;

    /// <summary>
    /// A job counts as finished once the form holds no active job id. The waits pair this with an
    /// output or status check, so they cannot end before the job has begun.
    /// </summary>
    private bool Idle => Priv.Get(f, "activeJobId") == null;

    private QueueItem Row(string urlOrPath)
    {
        // Queues through the same typed-entry route a user takes, waits up to 5 s for the row to
        // appear, selects it, and returns the last row. Verb calls that take no row, such as
        // RunMediaVerb, come after this selection.
        Priv.Call(f, "QueueUrlOrPath", urlOrPath, "typed");
        Pump(() => Queue.Count > 0, 5000);
        Priv.Call(f, "SelectQueueItem", Queue.Count - 1);
        return Queue[Queue.Count - 1];
    }

    private string Local(string name)
    {
        // Copies a served file into the test's folder, so outputs land beside it and the shared
        // copy stays untouched. File.Copy throws if the name is already there, so each name is
        // copied once per test.
        string p = Path.Combine(dir, name);
        File.Copy(Path.Combine(web.Dir, name), p);
        return p;
    }

    /// <summary>
    /// nw=1:nk=1 prints bare values, one per line, with no section wrappers or keys. For example
    /// stream=codec_name gives just 'mp3', which compares directly after the trim.
    /// </summary>
    private static string Probe(string file, string entries) =>
        RunOut("ffprobe", $"-v error -show_entries {entries} -of default=nw=1:nk=1 \"{file}\"");

    private static string RunOut(string exe, string args, bool stderr = false)
    {
        // Only the stream that will be read is redirected. Reading it to the end before
        // WaitForExit keeps the child from blocking on a full pipe.
        using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = !stderr, RedirectStandardError = stderr }))
        {
            string o = (stderr ? p.StandardError : p.StandardOutput).ReadToEnd();
            p.WaitForExit();
            return o.Trim();
        }
    }

    /// <summary>
    /// Outputs carry their label in brackets, so 'clip (karaoke).mp3' matches '*(karaoke)*'. The
    /// result is null until such a file exists, which the Pump conditions rely on.
    /// </summary>
    private string Made(string label) => Directory.GetFiles(dir, "*(" + label + ")*").FirstOrDefault();

    [Fact]
    public void J46_CtrlRRecordsUntilStopAndQueuesTheWav()
    {
        Priv.Call(f, "ToggleRecording");
        Assert.NotNull(Priv.Get(f, "recCapture"));
        // A condition that never holds turns Pump into a 1.2 s wait that keeps the message loop
        // running while audio is captured.
        Pump(() => false, 1200);
        Priv.Call(f, "StopActiveJob", false);
        Pump(() => Priv.Get(f, "recCapture") == null && Queue.Count > 0, 5000);
        var wav = Queue.Single().Url;
        Assert.EndsWith("(recording).wav", wav);
        // ffprobe prints durations with a dot, such as '1.2', so the parse uses the invariant
        // culture. At least 0.5 s shows the capture really ran.
        Assert.True(double.Parse(Probe(wav, "format=duration"), System.Globalization.CultureInfo.InvariantCulture) >= 0.5);
        Assert.True(Idle);
    }

    [Fact]
    public void J46_StreamRecordingIsFinishedByStopNotKilled()
    {
        var it = Row(web.Url("live.mp3"));
        // The row is set to LIVE by hand, which is the state the stream recording is started from.
        it.Status = "LIVE";
        Priv.Call(f, "StartStreamRecording");
        // Waits until a recording passes 16000 bytes, so real audio is on disk before the stop.
        // The name holds more text after 'recording', hence the wildcard.
        Pump(() => Directory.GetFiles(dir, "*(recording*).mp3").Any(p => new FileInfo(p).Length > 16000), 30000);
        Priv.Call(f, "StopActiveJob", false);
        Pump(() => Idle, 15000);
        var rec = Queue.Last().Url;
        Assert.Matches(@"\(recording .*\)\.mp3$", rec);
        // Only a recording that was closed properly on stop reads back as an mp3 stream.
        Assert.Equal("mp3", Probe(rec, "stream=codec_name"));
    }

    [Fact]
    public void J47_ALinkDownloadsAsMp3ThroughYtDlp()
    {
        // With this on, the logged yt-dlp command line must carry --sponsorblock-remove.
        Priv.Set(f, "sponsorBlock", true);
        var it = Row(web.Url("watch.html"));
        Priv.Call(f, "RunMediaVerb", "mp3", "Downloading the audio", null, "audio");
        // Waits up to 90 s for the job to end and for the row to leave DOWNLOADING, so the final
        // status is settled before it is checked.
        Pump(() => Idle && it.Status != "DOWNLOADING", 90000);
        Assert.Equal("READY", it.Status);
        Assert.Equal("mp3", Probe(it.OutputFilePath, "stream=codec_name"));
        Assert.Contains(Log, l => l.StartsWith("[EXEC]") && l.Contains("--sponsorblock-remove") && l.Contains("--audio-format mp3"));
        Assert.Equal("mp4", ((string[])Priv.Get(f, "mediaFormats"))[(int)Priv.Get(f, "mediaFmtIdx")]);   // the picker is put back
    }

    [Fact]
    public void J47_ProgressReadsTheSameWhereACommaIsTheDecimalSign()
    {
        // yt-dlp writes its percentages with a dot whatever the user's settings
        string ytDlp = Path.Combine(dir, "yt-dlp");
        // A shell script named yt-dlp prints one progress line in yt-dlp's format, then sleeps 5
        // s. This keeps the job open while progress is read.
        File.WriteAllText(ytDlp, "#!/bin/sh\necho '[download]  42.0% of ~10.00MiB at 2.00MiB/s ETA 00:05'\nsleep 5\n");
        Process.Start("chmod", "+x \"" + ytDlp + "\"").WaitForExit();
        Priv.Set(f, "ytDlpFile", ytDlp);
        var it = Row(web.Url("watch.html"));
        var was = CultureInfo.DefaultThreadCurrentCulture;
        // Under de-DE the dot is a group separator, so a culture-bound parse of '42.0' reads 420.
        // The finally puts the old default back for the tests that follow.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        try
        {
            Priv.Call(f, "RunYtDlpAndFfmpegJob", it);
            Until(() => it.Progress > 0);
        }
        finally { CultureInfo.DefaultThreadCurrentCulture = was; }
        Assert.Equal(42, it.Progress);
        // 2.00 MiB/s times 8 bits gives 16 Mbps.
        Assert.Equal(16, (int)Priv.Get(f, "liveSpeedMbps"));
    }

    [Fact]
    public void J47_ADirectFileWithoutAria2ComesThroughCurl()
    {
        // With no aria2 path set, a direct file link has to be fetched by curl.
        Priv.Set(f, "aria2File", null);
        var it = Row(web.Url("tools.zip"));
        Assert.True(it.IsFileLink);
        Priv.Call(f, "RunYtDlpAndFfmpegJob", it);
        Pump(() => Idle && it.Status == "READY", 30000);
        // The full 300000 bytes of the served file show that the whole download arrived. The file
        // is saved under its own name in the downloads folder.
        Assert.Equal(300000, new FileInfo(it.OutputFilePath).Length);
        Assert.Equal(Path.Combine(dir, "tools.zip"), it.OutputFilePath);
        Assert.Equal(DeckCategory.Archive, it.Category);   // PLAY then opens it as the archive it is
        // After the download the row's Url points at the local file, so later actions open that
        // file instead of the link.
        Assert.Equal(it.OutputFilePath, it.Url);
    }

    [Fact]
    public void J47_ATorrentComesThroughAria2FromItsWebSeed()
    {
        var it = Row(web.Url("clip.torrent"));
        Priv.Call(f, "RunYtDlpAndFfmpegJob", it);
        Pump(() => Idle && it.Status != "DOWNLOADING", 60000);
        Assert.Equal("READY", it.Status);
        // The output is named after the contents the torrent describes, not after the .torrent
        // file.
        Assert.Equal(Path.Combine(dir, "seeded clip.mp4"), it.OutputFilePath);
    }

    [Fact]
    public void J47_ALinkThatIsGoneEndsInErrorWithTheReason()
    {
        var it = Row(web.Url("gone.html"));
        Priv.Call(f, "RunYtDlpAndFfmpegJob", it);
        Pump(() => Idle && it.Status != "DOWNLOADING", 30000);
        Assert.Equal("ERROR", it.Status);
        // The log carries the 404 in plain words rather than only a failed exit.
        Assert.Contains(Log, l => l.Contains("[YT-DLP] the link is not there (404)"));
    }

    [Fact]
    public void J47_TheBotCheckSwitchesTheRetryToTheOtherPlayers()
    {
        const string said = "ERROR: [youtube] abc: Sign in to confirm you’re not a bot. Use --cookies-from-browser or --cookies for the authentication.";
        Assert.True((bool)Priv.Call(f, "IsYtBotCheck", said));
        Assert.False((bool)Priv.Call(f, "IsYtBotCheck", "ERROR: HTTP Error 404: Not Found"));
        // first is built before any bot check is noted, and retry after one. update is the -U
        // self-update call with false as its first argument. Only retry may carry a youtube
        // player_client argument.
        var first = (ProcessStartInfo)Priv.Call(f, "YtDlpStartInfo", true, new[] { "x" });
        Priv.Call(f, "NoteYtBotCheck", said);
        var retry = (ProcessStartInfo)Priv.Call(f, "YtDlpStartInfo", true, new[] { "x" });
        var update = (ProcessStartInfo)Priv.Call(f, "YtDlpStartInfo", false, new[] { "-U" });
        Assert.DoesNotContain("player_client", first.Arguments);
        Assert.Contains("youtube:player_client=", retry.Arguments);
        Assert.DoesNotContain("player_client", update.Arguments);
    }

    [Fact]
    public void J48_LoudnessOfAVideoIsAnMp3CopyThatPlays()
    {
        var it = Row(Local("clip.mp4"));
        var menu = new ContextMenuStrip();
        // Fills a new menu with the video verbs and clicks the loudness item, the same route a
        // context-menu click takes.
        Priv.Call(f, "AddMoreVideoVerbs", menu, it, false);
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text.Contains("loudness")).PerformClick();
        Pump(() => Queue.Count == 2 && Idle, 60000);
        Assert.EndsWith("clip (loudness).mp3", Queue[1].Url);
        // The new output row, index 1 after the source at 0, ends up selected.
        Assert.Equal(1, (int)Priv.Get(f, "selectedIndex"));
    }

    [Fact]
    public void J48_StopMidJobDeletesTheHalfMadeFile()
    {
        string src = Local("clip.mp4");
        string outFile = Path.Combine(dir, "clip (10 MB).mp4");
        // -re reads the input at its native rate and the veryslow x264 preset keeps the encode
        // busy, so the stop lands mid-job. The callback adds a null row, so an empty Queue proves
        // it never ran.
        Priv.Call(f, "RunFfmpegJob", "shrink", "SHRINK TO 10 MB",
            new[] { "-y", "-re", "-i", src, "-c:v", "libx264", "-preset", "veryslow", outFile }, outFile, 20.0, false, (Action<string>)(x => Queue.Add(null)));
        // Waits only until ffmpeg has created the output file, then stops straight away.
        Pump(() => File.Exists(outFile), 10000);
        Priv.Call(f, "StopActiveJob", false);
        Pump(() => Idle, 10000);
        Assert.False(File.Exists(outFile));
        Assert.Empty(Queue);
        Assert.Contains("STOPPED - THE HALF-MADE FILE WAS DELETED", (string)Priv.Get(f, "marqueeOverride"));
    }

    [Fact]
    public void J49_KaraokeTakesTheCentreOut()
    {
        Row(Local("song.mp3"));
        Priv.Call(f, "RunMediaVerb", "karaoke", "Taking the vocals out", null, "karaoke");
        Pump(() => Idle && Made("karaoke") != null, 30000);
        // The voice was the same on both sides; with it taken out the two sides cancel when summed
        string said = RunOut("ffmpeg", $"-hide_banner -i \"{Made("karaoke")}\" -af pan=mono|c0=c0+c1,volumedetect -f null -", stderr: true);
        // volumedetect writes mean_volume to stderr, which is why RunOut reads stderr here. Below
        // -60 dB counts as silence.
        string centre = System.Text.RegularExpressions.Regex.Match(said, @"mean_volume: (\S+) dB").Groups[1].Value;
        Assert.True(double.Parse(centre, System.Globalization.CultureInfo.InvariantCulture) < -60, centre);
    }

    [Fact]
    public void J50_SpeechToTextWritesSubtitlesAndATranscript()
    {
        string src = Local("clip.mp4");
        Priv.Call(f, "Transcribe", src, false);
        // At least two rows must be queued. Then the subtitle and transcript files are found by
        // their bracket labels.
        Pump(() => Idle && Queue.Count >= 2, 60000);
        string srt = File.ReadAllText(Made("subtitles"));
        Assert.Contains("00:00:00,000 --> ", srt);
        // SRT numbers its cues, and this file ends lines with CRLF, so '2\r\n' is the second cue's
        // number line.
        Assert.Contains("2\r\n", srt);   // two stretches of speech, two cues
        Assert.True(File.Exists(Made("transcript")));
    }

    [Fact]
    public void J51_ATextFileIsReadAloudIntoAnMp3()
    {
        string txt = Path.Combine(dir, "note.txt");
        File.WriteAllText(txt, "This note is read aloud by the program.");
        Row(txt);
        Priv.Call(f, "RunDocToSpeechJob");
        Pump(() => Idle && Made("read aloud") != null, 30000);
        Assert.Equal("mp3", Probe(Made("read aloud"), "stream=codec_name"));
    }

    [Fact]
    public void J52_SongInfoIsWrittenIntoTheFile()
    {
        string song = Local("song.mp3");
        // SaveSongInfo returns null on success and an error otherwise. Only title and genre are
        // passed here.
        var error = Priv.Call(f, "SaveSongInfo", song, new Dictionary<string, string> { ["title"] = "New Title", ["genre"] = "Test" }, null, false);
        Assert.Null(error);
        Assert.Equal("New Title", Probe(song, "format_tags=title"));
        Assert.Equal("Test Artist", Probe(song, "format_tags=artist"));   // tags not in the dialog's save stay
        Assert.Equal("Test", Probe(song, "format_tags=genre"));
    }

    [Fact]
    public void J53_AModuleIsRenderedToMp3()
    {
        var it = Row(Local("tune.mod"));
        // The .mod has to be recognised as chip music before the mp3 verb runs on it.
        Assert.True((bool)Priv.Call(f, "IsChipMusic", it.Url));
        Priv.Call(f, "RunMediaVerb", "mp3", "Converting to MP3", null, "MP3");
        Pump(() => Idle && Made("MP3") != null, 30000);
        Assert.Equal("mp3", Probe(Made("MP3"), "stream=codec_name"));
    }
}
