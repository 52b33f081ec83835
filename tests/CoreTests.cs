/*
 * Checks the main window's own behaviour by calling its private handlers, fields and static
 * helpers through Priv. The inputs are synthetic mouse and key events, region keys and direct
 * field sets. xUnit makes a new instance per test, so every test gets a fresh form and Dispose
 * frees it together with the last painted bitmap. Paint runs OnPaint into an offscreen bitmap to
 * fill hitRegions, so tests can aim at real slider positions. Tests that save settings delete the
 * settings file in finally so other tests start from defaults.
 */
using System.Diagnostics;
using WinampEverything;

// The core window jobs (J1-J22), driven through the form's own handlers.
public class CoreTests : IDisposable
{
    /// <summary>
    /// Priv.Form builds the window under test, and each test instance gets its own.
    /// </summary>
    private readonly MainForm f = Priv.Form();

    public void Dispose() { f.Dispose(); painted?.Dispose(); }

    /// <summary>
    /// A left single click at (0, 0). HandleRegionClick gets the region key separately, so the
    /// position does not matter there.
    /// </summary>
    private static readonly MouseEventArgs Click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

    /// <summary>
    /// Goes straight to the named region's action, skipping hit-testing, so no Paint is needed
    /// first.
    /// </summary>
    private void Region(string key) => Priv.Call(f, "HandleRegionClick", key, Click);

    private Bitmap painted;   // the last Paint's picture

    /// <summary>
    /// The previous bitmap is disposed before a new one of the current client size is made. OnPaint
    /// fills hitRegions as it draws, which is why the dictionary is read only after painting. The
    /// rectangles are logical, at scale 1.
    /// </summary>
    private Dictionary<string, Rectangle> Paint()
    {
        painted?.Dispose();
        painted = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
        using (var g = Graphics.FromImage(painted))
            Priv.Call(f, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, painted.Size)));
        return (Dictionary<string, Rectangle>)Priv.Get(f, "hitRegions");
    }

    // A mouse event at the centre of a logical region, in window pixels (scale 1)
    private static MouseEventArgs At(Rectangle r, int clicks = 1) => new MouseEventArgs(MouseButtons.Left, clicks, r.X + r.Width / 2, r.Y + r.Height / 2, 0);

    private string SettingsPath => (string)Priv.Get(f, "SettingsPath");

    [Fact]
    public void J1_StartUpRestoresSettingsAndLaysOutTheWindow()
    {
        // The settings file is written with today's UTC date, EQ hidden and fit-to-screen off. The
        // restored window should then be 550 wide and 232 high plus the playlist's PL_HEIGHT.
        File.WriteAllText(SettingsPath, "lastMaintenance=" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "\nshowEq=0\nfitScreen=0\n");
        try
        {
            using (var g = Priv.Form())
            {
                Priv.Call(g, "OnLoad", EventArgs.Empty);
                var log = (List<string>)Priv.Get(g, "consoleLogs");
                Assert.Contains(log, l => l.StartsWith("[SETTINGS] restored"));
                Assert.Contains(log, l => l.StartsWith("[KEYS]"));
                Assert.Equal(FormBorderStyle.None, g.FormBorderStyle);
                Assert.Equal(new Size(550, 232 + (int)Priv.Get(g, "PL_HEIGHT")), g.ClientSize);
            }
        }
        finally { File.Delete(SettingsPath); }
    }

    [Fact]
    public void J2_WriteCrashAppendsTheException()
    {
        // A fresh GUID makes the marker unique, so older entries in the appended crash log cannot
        // satisfy the check.
        string marker = "crash-" + Guid.NewGuid().ToString("N");
        Priv.Call(typeof(MainForm), "WriteCrash", new InvalidOperationException(marker));
        string path = (string)Priv.Get(typeof(MainForm), "CrashLogPath");
        Assert.Contains(marker, File.ReadAllText(path));
    }

    [Fact]
    public void J3_ShadeAndPin()
    {
        Priv.Set(f, "fitScreen", false);
        // With fitScreen off the sizes are fixed. The first shade click collapses the window to a
        // 550×28 strip, and the second restores a taller window.
        Region("btn_shade");
        Assert.Equal(new Size(550, 28), f.ClientSize);
        Region("btn_shade");
        Assert.Equal(550, f.ClientSize.Width);
        Assert.True(f.ClientSize.Height > 28);
        Region("btn_pin");
        Assert.True(f.TopMost);
    }

    [Fact]
    public void J4_ScaleStepsResizeTheWindow()
    {
        Priv.Set(f, "fitScreen", false);
        Priv.Call(f, "ApplyGeometry");
        int w = f.ClientSize.Width;
        // One step moves uiScaleIndex from 0 to 1. The width must become the old width times the
        // new UiScale, rounded, and the label at index 1 is "3x".
        Region("btn_uiscale");
        Assert.Equal(1, (int)Priv.Get(f, "uiScaleIndex"));
        Assert.Equal((int)Math.Round(w * (float)Priv.Get(f, "UiScale")), f.ClientSize.Width);
        Assert.Equal("3x", Priv.Call(f, "UiScaleLabel"));
    }

    [Fact]
    public void J5_PanelToggleAndCloseBox()
    {
        Priv.Set(f, "fitScreen", false);
        Priv.Call(f, "ApplyGeometry");
        int h = f.ClientSize.Height;
        // Closing the EQ panel takes its 232 logical rows off the window height.
        Region("eq_close");
        Assert.False((bool)Priv.Get(f, "showEq"));
        Assert.Equal(h - 232, f.ClientSize.Height);
        // A close box never reopens its hidden panel
        Region("eq_close");
        Assert.False((bool)Priv.Get(f, "showEq"));
    }

    [Fact]
    public void J6_DocDeckOpensTheViewport()
    {
        Region("deck_doc");
        Assert.Equal(DeckCategory.Doc, Priv.Get(f, "activeDeck"));
        Assert.True((bool)Priv.Get(f, "showVid"));
        Assert.Contains("DETECTED DECK → DOC", (string)Priv.Get(f, "marqueeOverride"));
    }

    [Fact]
    public void J7_VolumeSliderAndEqBandFollowTheMouse()
    {
        Priv.Set(f, "fitScreen", false);
        Priv.Call(f, "ApplyGeometry");
        // A Paint is needed so that hitRegions holds the slider rectangles to aim at.
        var regions = Paint();
        var vol = regions["slider_vol"];
        // Pressing a quarter of the way along the volume slider must give about 25, and 20 to 30
        // is accepted. The mouse-up ends the press.
        Priv.Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, vol.X + vol.Width / 4, vol.Y + 1, 0));
        Priv.Call(f, "OnMouseUp", Click);
        Assert.InRange((int)Priv.Get(f, "volume"), 20, 30);

        var band = regions["eq_slider_6"];
        // A press one pixel below the top of band 6 must set it above 0.95. Band 6 is the one the
        // marquee calls BASS.
        Priv.Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, band.X + 2, band.Y + 1, 0));
        Priv.Call(f, "OnMouseUp", Click);
        float[] eq = (float[])Priv.Get(f, "mediaEq");
        Assert.True(eq[6] > 0.95f);
        Assert.Contains("[MEDIA EQ] BASS", (string)Priv.Get(f, "marqueeOverride"));
        // A double-click puts the band back in the middle
        Priv.Call(f, "OnMouseDoubleClick", At(band, 2));
        Assert.Equal(0.5f, eq[6]);
    }

    [Fact]
    public void J8_OptionTogglesFlip()
    {
        bool subs = (bool)Priv.Get(f, "embedSubs"), eq = (bool)Priv.Get(f, "eqEnabled"), auto = (bool)Priv.Get(f, "autoAdvanceQueue");
        // embedSubs, eqEnabled and autoAdvanceQueue must flip from whatever they were.
        // sponsorBlock must end true, so it starts false.
        Region("btn_subs"); Region("eq_on"); Region("eq_auto"); Region("btn_spnsr");
        Assert.Equal(!subs, Priv.Get(f, "embedSubs"));
        Assert.Equal(!eq, Priv.Get(f, "eqEnabled"));
        Assert.Equal(!auto, Priv.Get(f, "autoAdvanceQueue"));
        Assert.True((bool)Priv.Get(f, "sponsorBlock"));
    }

    [Fact]
    public void J9_StopKillsTheWholeProcessTree()
    {
        // The shell starts one sleep in the background as a child and waits on another. Killing
        // only the shell would leave that child running.
        var p = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 60 & sleep 60\"") { UseShellExecute = false });
        int child = 0;
        // pgrep -P lists the shell's children. The loop polls up to 50 × 50 ms for the first
        // child's pid.
        for (int i = 0; i < 50 && child == 0; i++)
        {
            Thread.Sleep(50);
            var pg = Process.Start(new ProcessStartInfo("pgrep", "-P " + p.Id) { UseShellExecute = false, RedirectStandardOutput = true });
            int.TryParse(pg.StandardOutput.ReadToEnd().Split('\n')[0].Trim(), out child);
            pg.WaitForExit();
        }
        Assert.NotEqual(0, child);
        // An active process and job id make the stop button act as if a job is running.
        Priv.Set(f, "activeProcess", p);
        Priv.Set(f, "activeJobId", "job");
        Region("tr_stop");
        Assert.True(p.WaitForExit(3000));
        Assert.True((bool)Priv.Get(f, "jobCancelled"));
        // The child is given up to 40 × 50 ms to go, which shows the whole tree was killed and not
        // just the parent.
        for (int i = 0; i < 40 && Alive(child); i++) Thread.Sleep(50);
        Assert.False(Alive(child));
    }

    // Gone, or a zombie nobody has reaped yet
    private static bool Alive(int pid)
    {
        // The state letter comes right after the ")" that closes the command name in
        // /proc/<pid>/stat. "Z" means a zombie, and a missing file throws IOException, meaning the
        // process is gone.
        try { return !File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Trim().StartsWith("Z"); }
        catch (IOException) { return false; }
    }

    [Fact]
    public void J10_KeyboardShortcuts()
    {
        int vol = (int)Priv.Get(f, "volume");
        // Up raises volume by 2, capped at 100. Ctrl+T switches the clock to remaining time, and
        // Alt+E hides the EQ.
        Priv.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Up));
        Assert.Equal(Math.Min(100, vol + 2), Priv.Get(f, "volume"));
        Priv.Call(f, "OnKeyDown", new KeyEventArgs(Keys.T | Keys.Control));
        Assert.True((bool)Priv.Get(f, "clockRemainingMode"));
        Priv.Call(f, "OnKeyDown", new KeyEventArgs(Keys.E | Keys.Alt));
        Assert.False((bool)Priv.Get(f, "showEq"));
    }

    [Fact]
    public void J11_SettingsRoundTrip()
    {
        Priv.Set(f, "volume", 37);
        Priv.Set(f, "skinIndex", 2);
        // mediaFmtIdx 3 is expected to come back with audioOnlyMode on, so loading derives that
        // flag from the format.
        Priv.Set(f, "mediaFmtIdx", 3);
        Priv.Set(f, "plHeightLogical", 580);
        Priv.Set(f, "clockRemainingMode", true);
        ((float[])Priv.Get(f, "archiveEq"))[0] = 0.25f;
        try
        {
            Priv.Call(f, "SaveSettings");
            // A second form reads the file the first one saved, so the values come from disk and
            // not from shared memory.
            using (var g = Priv.Form())
            {
                Priv.Call(g, "LoadSettings");
                Assert.Equal(37, Priv.Get(g, "volume"));
                Assert.Equal(2, Priv.Get(g, "skinIndex"));
                Assert.Equal(3, Priv.Get(g, "mediaFmtIdx"));
                Assert.True((bool)Priv.Get(g, "audioOnlyMode"));
                Assert.Equal(580, Priv.Get(g, "plHeightLogical"));
                Assert.True((bool)Priv.Get(g, "clockRemainingMode"));
                Assert.Equal(0.25f, ((float[])Priv.Get(g, "archiveEq"))[0]);
            }
        }
        finally { File.Delete(SettingsPath); }
    }

    [Fact]
    public void J12_LogKeepsFortyLinesAndTheMarqueeExpires()
    {
        for (int i = 0; i < 45; i++) Priv.Call(f, "AddLog", "line " + i);
        var log = (List<string>)Priv.Get(f, "consoleLogs");
        Assert.Equal(40, log.Count);
        Assert.Equal("line 44", log[39]);
        // The text is upper-cased and framed in asterisks. The 20 ms sleep and one tick are enough
        // to expire it when the second argument is 1.
        Priv.Call(f, "ShowOverrideMarquee", "hello", 1);
        Assert.Equal("*** HELLO ***", Priv.Get(f, "marqueeOverride"));
        Thread.Sleep(20);
        Priv.Call(f, "OnUiTick", null, EventArgs.Empty);
        Assert.Null(Priv.Get(f, "marqueeOverride"));
    }

    [Fact]
    public void J13_ClockAndVisualiserModes()
    {
        Region("clock_box");
        Assert.True((bool)Priv.Get(f, "clockRemainingMode"));
        // Four clicks bring visMode back to 0. One tick then sets tickCount to 1 and keeps every
        // bar between 1 and 38.
        for (int i = 0; i < 4; i++) Region("vis_box");
        Assert.Equal(0, Priv.Get(f, "visMode"));
        Priv.Call(f, "OnUiTick", null, EventArgs.Empty);
        Assert.Equal(1, Priv.Get(f, "tickCount"));
        Assert.All((float[])Priv.Get(f, "barHeights"), h => Assert.InRange(h, 1f, 38f));
    }

    [Fact]
    public void J14_FullscreenMovesTheVideoAndBack()
    {
        var view = (Control)Priv.Get(f, "vlcVideoView");
        // The video view is reparented into the fullscreen form. Toggling again moves it back into
        // the main form and disposes the fullscreen form.
        Priv.Call(f, "ToggleFullscreen");
        var fs = (Form)Priv.Get(f, "fullscreenForm");
        Assert.Same(fs, view.Parent);
        Priv.Call(f, "ToggleFullscreen");
        Assert.Null(Priv.Get(f, "fullscreenForm"));
        Assert.Same(f, view.Parent);
        Assert.True(fs.IsDisposed);
    }

    [Fact]
    public void J15_MainMenuOpens()
    {
        // The form's handle is created first. The test passes when ShowMainMenu at (10, 10) does
        // not throw.
        f.CreateControl();
        Priv.Call(f, "ShowMainMenu", new Point?(new Point(10, 10)));
    }

    [Fact]
    public void J16_BothLayoutsPaintTheirRegions()
    {
        Region("deck_doc");
        var omni = Paint();
        // The viewport's status box leaves the fullscreen button showing
        var fs = omni["vp_fs"];
        // Hit regions are logical, so the point 5 units inside vp_fs is multiplied by UiScale to
        // find the bitmap pixel. That pixel must not be black.
        float sc = (float)Priv.Get(f, "UiScale");
        Assert.NotEqual(Color.Black.ToArgb(), painted.GetPixel((int)((fs.X + 5) * sc), (int)((fs.Y + 5) * sc)).ToArgb());
        Assert.Contains("btn_close", omni.Keys);
        Assert.Contains("eq_slider_10", omni.Keys);
        // The classic layout paints separate title, EQ and playlist windows, each with its own
        // close region.
        Priv.Set(f, "classicLayout", true);
        var classic = Paint();
        Assert.Contains("titlebar_main", classic.Keys);
        Assert.Contains("eq_close", classic.Keys);
        Assert.Contains("pl_close", classic.Keys);
    }

    [Fact]
    public void J17_PlaylistResizeAndRemoveIdle()
    {
        var queue = (List<QueueItem>)Priv.Get(f, "queue");
        queue.Clear();
        var running = new QueueItem { Title = "running" };
        queue.AddRange(new[] { new QueueItem { Title = "a" }, running, new QueueItem { Title = "b" } });
        Priv.Set(f, "activeJobId", running.Id);
        Priv.Set(f, "selectedIndex", 1);
        // Only the row whose Id matches activeJobId survives. The selection at index 1 followed it
        // down to index 0.
        Priv.Call(f, "RemoveAllIdle");
        Assert.Single(queue);
        Assert.Equal(0, Priv.Get(f, "selectedIndex"));
        // The bottom edge dragged to y = 464 + 470 from a playlist starting at 464: 232 + 4 rows of 58
        Priv.Call(f, "ResizePlaylistTo", 464 + 470);
        Assert.Equal(464, Priv.Get(f, "plHeightLogical"));
        // Dragging to 0 hits the minimum of 348, which is 232 plus 2 rows of 58.
        Priv.Call(f, "ResizePlaylistTo", 0);
        Assert.Equal(348, Priv.Get(f, "plHeightLogical"));
    }

    [Fact]
    public void J18_EqFormatCyclesPerDeck()
    {
        // On the starting deck one click on the format cycler gives ".MKV". On the image deck
        // three clicks give ".ICO", so each deck has its own format list.
        Region("eq_format");
        Assert.Equal(".MKV", Priv.Call(f, "GetCurrentFormatString"));
        Region("deck_image");
        Region("eq_format"); Region("eq_format"); Region("eq_format");
        Assert.Equal(".ICO", Priv.Call(f, "GetCurrentFormatString"));
    }

    [Fact]
    public void J21_DoctorFindsTheTools()
    {
        Priv.Call(f, "RunToolingDoctor");
        string line = (string)Priv.Get(f, "toolStatusLine");
        Assert.Contains("FFMPEG OK", line);
        Assert.Contains("7Z ", line);
    }

    [Fact]
    public void J22_GoatPulsesThenStops()
    {
        Priv.Call(f, "SaluteTheGoat");
        Assert.True((bool)Priv.Get(f, "goatSynthPlaying"));
        // The synth gets up to 100 × 50 ms to stop on its own.
        for (int i = 0; i < 100 && (bool)Priv.Get(f, "goatSynthPlaying"); i++) Thread.Sleep(50);
        Assert.False((bool)Priv.Get(f, "goatSynthPlaying"));
    }

    [Fact]
    public void EndOfTrackAdvancesToTheNextMediaRowOnly()
    {
        var queue = (List<QueueItem>)Priv.Get(f, "queue");
        queue.Clear();
        queue.Add(new QueueItem { Title = "one", Category = DeckCategory.Media });
        queue.Add(new QueueItem { Title = "pic", Category = DeckCategory.Image, Url = "/nonexistent/pic.png" });
        Priv.Set(f, "selectedIndex", 0);
        Priv.Set(f, "autoAdvanceQueue", false);
        // With auto-advance off, the end of the track leaves the selection on row 0.
        Priv.Call(f, "OnVlcEndReached");
        Assert.Equal(0, Priv.Get(f, "selectedIndex"));
        Priv.Set(f, "autoAdvanceQueue", true);
        // Even with auto-advance on, the selection stays at 0 because the only later row is an
        // image and not a Media row.
        Priv.Call(f, "OnVlcEndReached");
        Assert.Equal(0, Priv.Get(f, "selectedIndex"));
    }

    [Fact]
    public void ArgumentsSurviveQuotingIntoAChildProcess()
    {
        // The arguments hold a space, a double quote, a trailing backslash and an empty string. sh
        // takes "x" as $0, so printf echoes only the remaining four, each followed by "|". That is
        // why the output ends in "||".
        string[] args = { "-c", "printf '%s|' \"$@\"", "x", "two words", "a\"quote", "back\\slash\\", "" };
        var psi = (ProcessStartInfo)Priv.Call(typeof(MainForm), "ToolStart", "sh", args);
        string output = (string)Priv.Call(typeof(MainForm), "RunWithTimeout", psi, 5000, null, null);
        Assert.Equal("two words|a\"quote|back\\slash\\||", output);
    }

    [Fact]
    public void RunWithTimeoutKillsAHungTool()
    {
        var psi = (ProcessStartInfo)Priv.Call(typeof(MainForm), "ToolStart", "sleep", new[] { "30" });
        var args = new object[] { psi, 300, null, null };
        var sw = Stopwatch.StartNew();
        // The method is invoked through reflection so that args[3], which the method fills in, can
        // be read back. It returns null and sets that flag after the 300 ms timeout, well before
        // sleep 30 ends.
        var m = typeof(MainForm).GetMethod("RunWithTimeout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Assert.Null(m.Invoke(null, args));
        Assert.True((bool)args[3]);
        Assert.True(sw.ElapsedMilliseconds < 5000);
    }

    [Fact]
    public void OutputNamesAreNumberedAndStripOurSuffixes()
    {
        string dir = Path.Combine(Path.GetTempPath(), "we-core-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            Priv.Set(f, "downloadsDir", dir);
            string first = (string)Priv.Call(f, "UniqueOut", "song", "EQ", "mp3");
            File.WriteAllText(first, "");
            // Because the first name now exists on disk, the next one is numbered: "song (EQ)
            // 2.mp3". BaseWithoutOurSuffix strips both the "(EQ)" and the " 2".
            string second = (string)Priv.Call(f, "UniqueOut", "song", "EQ", "mp3");
            Assert.Equal("song (EQ) 2.mp3", Path.GetFileName(second));
            Assert.Equal("song", Priv.Call(typeof(MainForm), "BaseWithoutOurSuffix", second));
        }
        finally { Directory.Delete(dir, true); }
    }
}
