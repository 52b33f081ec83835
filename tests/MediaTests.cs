/*
 * Plays real media through the form's libvlc player and checks what the player reports.
 * PlaybackMedia is shared by the class. It makes a tone, a short video, a three-part album with
 * its cue sheet, a page that embeds the video and two MIDI files, then serves the folder with
 * python3 over HTTP. Each test gets a new form whose downloads go to a temp folder of its own,
 * with auto-advance off. Rows go straight into the form's queue and are driven through the region
 * keys a mouse click uses. Pump runs the message loop until the player reaches the expected state.
 */
using System.Diagnostics;
using LibVLCSharp.Shared;
using WinampEverything;

// Media made on the spot with ffmpeg, served on 127.0.0.1 by python3's http.server: Mono's own
// listener, in this process, at times stops answering once the form's clients have come and gone.
public sealed class PlaybackMedia : IDisposable
{
    /// <summary>
    /// python3's server is started in this folder, so every file here is served under its bare
    /// name.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "we-playback-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    /// <summary>
    /// The port is drawn from 19000 to 19999, apart from MediaServer's range.
    /// </summary>
    public readonly int Port = 19000 + new Random().Next(1000);
    private readonly Process server;

    public string File(string name) => Path.Combine(Dir, name);
    public string Url(string name) => $"http://127.0.0.1:{Port}/{name}";

    public PlaybackMedia()
    {
        // The folder must exist first because Ff runs ffmpeg inside it and writes the bare output
        // names there.
        Directory.CreateDirectory(Dir);
        Ff("-f lavfi -i sine=f=440:d=6 tone.wav");
        // Six seconds of 320x240 h264 at 25 fps with aac audio. +faststart moves the index to the
        // front of the file, so playback over HTTP can begin before the end has been read.
        Ff("-f lavfi -i testsrc=s=320x240:r=25:d=6 -f lavfi -i sine=f=660:d=6 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest -movflags +faststart clip.mp4");
        // Three 3 s tones joined into one 9 s file, so the cue points at 0, 3 and 6 s fall on the
        // tone changes.
        Ff("-f lavfi -i sine=f=300:d=3 -f lavfi -i sine=f=500:d=3 -f lavfi -i sine=f=800:d=3 -filter_complex concat=n=3:v=0:a=1 album.wav");
        // Cue INDEX times are minutes:seconds:frames, so 00:03:00 is 3 s and 00:06:00 is 6 s into
        // album.wav.
        System.IO.File.WriteAllText(File("album.cue"), "PERFORMER \"Test Band\"\nTITLE \"Test Album\"\nFILE \"album.wav\" WAVE\n" +
            "  TRACK 01 AUDIO\n    TITLE \"Low\"\n    INDEX 01 00:00:00\n  TRACK 02 AUDIO\n    TITLE \"Mid\"\n    INDEX 01 00:03:00\n" +
            "  TRACK 03 AUDIO\n    TITLE \"High\"\n    INDEX 01 00:06:00\n");
        System.IO.File.WriteAllText(File("watch.html"), "<html><head><title>Clip</title></head><body><video src=\"clip.mp4\" controls></video></body></html>");
        Midi(File("song.mid"), 16);
        Midi(File("short.mid"), 3);
        // exec replaces bash with python3, so the Process handle is the server itself and Kill in
        // Dispose stops it. Output goes to /dev/null and can never fill a pipe.
        server = Process.Start(new ProcessStartInfo("bash", $"-c \"exec python3 -m http.server {Port} --bind 127.0.0.1 >/dev/null 2>&1\"") { UseShellExecute = false, WorkingDirectory = Dir });
        for (int i = 0; i < 200; i++)
        {
            // Polls every 50 ms, up to 200 times, which is 10 s. A connect that succeeds means the
            // server is listening, and the client is closed at once.
            try { using (new System.Net.Sockets.TcpClient("127.0.0.1", Port)) return; } catch { }
            Thread.Sleep(50);
        }
        throw new Exception("the media server did not start");
    }

    private void Ff(string args)
    {
        using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { UseShellExecute = false, WorkingDirectory = Dir }))
            p.WaitForExit();
    }

    // A one-track MIDI file: C major scale notes, a quarter of a second each.
    private static void Midi(string path, int notes)
    {
        // ev collects the track's events. Each note adds one fixed group of bytes that carries its
        // pitch n twice.
        var ev = new List<byte> { 0, 0xC0, 0 };
        for (int i = 0; i < notes; i++)
        {
            // The pitch climbs one step per note from 60 and wraps every 12. With 16 notes, notes
            // 12 to 15 repeat 60 to 63.
            byte n = (byte)(60 + i % 12);
            ev.AddRange(new byte[] { 0, 0x90, n, 100, 0x81, 0x70, 0x80, n, 0 });
        }
        ev.AddRange(new byte[] { 0, 0xFF, 0x2F, 0 });
        var f = new List<byte>();
        f.AddRange(System.Text.Encoding.ASCII.GetBytes("MThd"));
        f.AddRange(new byte[] { 0, 0, 0, 6, 0, 0, 0, 1, 1, 0xE0 });
        f.AddRange(System.Text.Encoding.ASCII.GetBytes("MTrk"));
        // The 4-byte track length is reversed from BitConverter's order. On a little-endian host
        // this gives the big-endian order that MIDI chunk lengths use.
        f.AddRange(Enumerable.Reverse(BitConverter.GetBytes(ev.Count)));
        f.AddRange(ev);
        System.IO.File.WriteAllBytes(path, f.ToArray());
    }

    public void Dispose()
    {
        // Kill reaches python3 directly because of the exec. Errors here and in the delete are
        // ignored.
        try { server.Kill(); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

// Playback (J38-J45, J54): libvlc with its dummy audio output, so time runs without a sound card.
public class MediaTests : IDisposable, IClassFixture<PlaybackMedia>
{
    private readonly PlaybackMedia m;
    private readonly MainForm f;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "we-playout-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public MediaTests(PlaybackMedia media)
    {
        m = media;
        // Set before Priv.Form() so it is already in place when the form is built.
        Environment.SetEnvironmentVariable("WE_VLC_AOUT", "adummy");
        f = Priv.Form();
        Directory.CreateDirectory(dir);
        Priv.Set(f, "downloadsDir", dir);
        // With auto-advance off, a finished item does not move on to another row while a test is
        // checking state.
        Priv.Set(f, "autoAdvanceQueue", false);
        // Queue reads the form's own list, so this empties that form's queue for the test.
        Queue.Clear();
        // Reading Handle forces the native window to exist before the tests start pumping
        // messages.
        _ = f.Handle;
    }

    public void Dispose()
    {
        // ?. covers a form whose player field is still null. StopMidi runs either way.
        Player?.Stop();
        Priv.Call(f, "StopMidi");
        f.Dispose();
        try { Directory.Delete(dir, true); } catch { }
    }

    private List<QueueItem> Queue => (List<QueueItem>)Priv.Get(f, "queue");
    private MediaPlayer Player => (MediaPlayer)Priv.Get(f, "vlcPlayer");
    private string Marquee => (string)Priv.Get(f, "marqueeOverride") ?? "";
    private static readonly MouseEventArgs Click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
    private void Region(string key) => Priv.Call(f, "HandleRegionClick", key, Click);

    private static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        // Returns the condition's last value rather than whether time ran out, so a condition that
        // turns true on the final check still passes. Each round runs DoEvents and then sleeps 20
        // ms.
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        return until();
    }

    private QueueItem Row(string urlOrPath, string status = "READY")
    {
        // IsLocal is true only for a path that exists, so URLs count as remote rows.
        var it = new QueueItem { Title = Path.GetFileName(urlOrPath), Url = urlOrPath, IsLocal = File.Exists(urlOrPath), Category = DeckCategory.Media, Status = status };
        Queue.Add(it);
        Priv.Call(f, "SelectQueueItem", Queue.Count - 1);
        return it;
    }

    private QueueItem Playing(string path)
    {
        var it = Row(path);
        Priv.Call(f, "PlayMediaInVlc", it);
        // Requires both IsPlaying and Time > 0, so the media has actually moved forward.
        Assert.True(Pump(() => Player.IsPlaying && Player.Time > 0), "the player did not start " + path);
        return it;
    }

    [Fact]
    public void J38_PlayPauseSeekStop()
    {
        Playing(m.File("tone.wav"));
        Region("tr_pause");
        Assert.True(Pump(() => Player.State == VLCState.Paused));
        Region("tr_pause");
        Assert.True(Pump(() => Player.IsPlaying));

        // One paint on a 1100x928 bitmap fills hitRegions, which holds the seek slider's
        // rectangle.
        Priv.Call(f, "OnPaint", new PaintEventArgs(Graphics.FromImage(new Bitmap(1100, 928)), new Rectangle(0, 0, 1100, 928)));
        var seek = ((Dictionary<string, Rectangle>)Priv.Get(f, "hitRegions"))["slider_seek"];
        Priv.Set(f, "activeSliderDrag", "seek");
        // Three quarters of the 6 s tone is 4.5 s. Checking Time >= 4000 ms leaves slack for where
        // the slider maths lands.
        Priv.Call(f, "UpdateSliderFromMouse", new Point(seek.X + seek.Width * 3 / 4, seek.Y + seek.Height / 2));
        Priv.Set(f, "activeSliderDrag", null);
        Assert.True(Pump(() => Player.Time >= 4000), "seek to 75 % of 6 s");

        Region("tr_stop");
        Assert.True(Pump(() => !Player.IsPlaying));
        Assert.False((bool)Priv.Get(f, "isVlcPlaying"));
    }

    [Fact]
    public void J39_StreamUrlResolvesAPageAndPlaysItsVideo()
    {
        var it = Row(m.Url("watch.html"), "QUEUED");
        // Switches to the media deck. Its second viewport button then plays the selected row, and
        // the page must first be resolved to the clip.mp4 it embeds.
        Region("deck_media");
        Region("vp_btn2");
        Assert.True(Pump(() => Player.IsPlaying && Player.Media?.Mrl == m.Url("clip.mp4"), 60000),
            Player.Media?.Mrl + "\n" + string.Join("\n", (List<string>)Priv.Get(f, "consoleLogs")));
        Assert.Equal(it.Title, Priv.Get(f, "currentPlayingTitle"));
        // Playing the resolved page leaves the row itself QUEUED.
        Assert.Equal("QUEUED", it.Status);
    }

    [Fact]
    public void J40_SnapQueuesTheFrameOnTheImageDeck()
    {
        Playing(m.File("clip.mp4"));
        Region("vp_btn3");
        Assert.True(Pump(() => Queue.Count == 2));
        var shot = Queue[1];
        Assert.Equal(DeckCategory.Image, shot.Category);
        Assert.StartsWith("clip (frame ", Path.GetFileName(shot.Url));
        // The saved frame keeps the clip's 320x240 size.
        using (var img = Image.FromFile(shot.Url)) Assert.Equal(new Size(320, 240), img.Size);
    }

    [Fact]
    public void J40_SnapOfAudioOnlySavesNothing()
    {
        Playing(m.File("tone.wav"));
        Priv.Call(f, "SnapshotFrame");
        Assert.Contains("NO VIDEO FRAME", Marquee);
        // dir is the form's downloads folder, so an empty folder means no file was written.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void J41_StreamsShowsCodecsSizesAndRates()
    {
        Row(m.File("clip.mp4"));
        Region("vp_btn4");
        // doc joins the viewport lines afresh on every call, so the pump sees new text as soon as
        // the probe fills it in.
        var doc = new Func<string>(() => string.Join("\n", (List<string>)Priv.Get(f, "docViewportLines")));
        Assert.True(Pump(() => doc().Contains("video: h264")), doc());
        Assert.Contains("320x240 · 25 fps", doc());
        Assert.Contains("audio: aac", doc());
    }

    [Fact]
    public void J41_StreamsWithNothingSelectedSaysSo()
    {
        var before = Priv.Get(f, "docViewportLines");
        Priv.Set(f, "selectedIndex", -1);
        Priv.Call(f, "ProbeSelectedMediaStreams");
        Assert.Contains("SELECT A MEDIA FILE OR LINK FIRST", Marquee);
        // The same reference means the viewport lines were never replaced.
        Assert.Same(before, Priv.Get(f, "docViewportLines"));
    }

    [Fact]
    public void J42_AudioVisualizerDrawsIntoTheVideoOutputForAudioOnly()
    {
        Priv.Set(f, "audioVisualizer", 1);
        Playing(m.File("tone.wav"));
        // A snapshot only succeeds if the player has a video output to draw from, although the
        // tone is audio only.
        Assert.True(Pump(() => Player.TakeSnapshot(0, Path.Combine(dir, "vis.png"), 0, 0)), "a spectrum frame");
        // A video file gets no second picture.
        Playing(m.File("clip.mp4"));
        // The visual effect setting is emptied for a file that has video of its own.
        Assert.Equal("", Priv.Get(f, "vlcVisualEffect"));
    }

    [Fact]
    public void J43_EqAndRateReachThePlayer()
    {
        Playing(m.File("tone.wav"));
        var eq = (float[])Priv.Get(f, "mediaEq");
        Priv.Set(f, "eqEnabled", false);
        // Bands 0, 5 and 6 are changed while the EQ is off. Turning it on must then pass the
        // derived preamp and bass dB to libvlc's Equalizer and set the rate to 1.25.
        eq[0] = 0.9f; eq[5] = 0.5f; eq[6] = 0.9f;
        Region("eq_on");
        var vlcEq = (Equalizer)Priv.Get(f, "vlcEqualizer");
        Assert.Equal(Convert.ToSingle(Priv.Call(f, "GetPreampDb")), vlcEq.Preamp, 1);
        Assert.Equal(Convert.ToSingle(Priv.Call(f, "GetBassDb")), vlcEq.Amp(0), 1);
        Assert.Equal(1.25f, Player.Rate, 2);
        Region("eq_on");
        Assert.Equal(1f, Player.Rate, 2);
    }

    [Fact]
    public void J44_MidiPlaysPausesAndStops()
    {
        var it = Row(m.File("song.mid"));
        Priv.Call(f, "PlayMediaInVlc", it);
        // midiOpen shows the MIDI route took the file, yet playback is still watched through
        // Player.
        Assert.True((bool)Priv.Get(f, "midiOpen"));
        Assert.True(Pump(() => Player.IsPlaying && Player.Time > 0));
        Region("tr_pause");
        Assert.True(Pump(() => Player.State == VLCState.Paused));
        Region("tr_pause");
        Assert.True(Pump(() => Player.IsPlaying));
        Region("tr_stop");
        Assert.False((bool)Priv.Get(f, "midiOpen"));
        Assert.True(Pump(() => !Player.IsPlaying));
    }

    [Fact]
    public void J44_PauseAfterTheMidiEndedClosesIt()
    {
        Priv.Call(f, "PlayMediaInVlc", Row(m.File("short.mid")));
        // short.mid has 3 notes against song.mid's 16, so it reaches Ended well within 15 s.
        Assert.True(Pump(() => Player.State == VLCState.Ended, 15000));
        Region("tr_pause");
        Assert.False((bool)Priv.Get(f, "midiOpen"));
    }

    [Fact]
    public void J45_CueTracksPlayTheirSliceThenTheNext()
    {
        Priv.Call(f, "QueueUrlOrPath", m.File("album.cue"), "typed");
        // The cue sheet expands into one row per track, three here.
        Assert.True(Pump(() => Queue.Count == 3));
        // Stops the player first, so the wait below sees only the play started next.
        Player.Stop();
        Priv.Call(f, "SelectQueueItem", 0);
        Priv.Call(f, "PlayMediaInVlc", Queue[0]);
        // Track 1 covers 0 to 3 s and must hand over to track 2 by itself. playingClip becomes
        // Queue[1], the selection follows, and Time lies between 2.5 and 6 s because track 2
        // starts 3 s into the shared file.
        Assert.True(Pump(() => Priv.Get(f, "playingClip") == Queue[1] && Player.IsPlaying && Player.Time > 0, 10000));
        Assert.Equal(1, Priv.Get(f, "selectedIndex"));
        Assert.InRange(Player.Time, 2500, 6000);
    }

    [Fact]
    public void J54_LiveRowPlaysTheStream()
    {
        var it = Row(m.Url("tone.wav"), "LIVE");
        it.Title = "Test FM (live)";
        Priv.Call(f, "PlayLive", it);
        Assert.True(Pump(() => Player.IsPlaying && Player.Time > 0));
        Assert.Equal("Test FM (live)", Priv.Get(f, "currentPlayingTitle"));
        // The player must open the row's URL exactly as given.
        Assert.Equal(m.Url("tone.wav"), Player.Media.Mrl);
    }

    [Fact]
    public void PlayWithNoRowDoesNothing()
    {
        // new object[] { null } passes one null argument rather than a null argument array.
        Priv.Call(f, "PlayMediaInVlc", new object[] { null });
        Assert.False(Player.IsPlaying);
        Assert.False((bool)Priv.Get(f, "midiOpen"));
    }
}
