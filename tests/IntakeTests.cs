/*
 * Checks every route that adds queue rows, among them typed and pasted text, the URL box, drag and
 * drop, the clipboard, folders, playlists and shortcuts, and what PLAY, PROCESS and the
 * right-click menu do with the selected row. Q calls QueueUrlOrPath directly, optionally saying
 * how the text arrived, and Region simulates a left click on a named screen region. Most checks
 * run straight after the call; Pump or Until is used only where work finishes later. Inputs are
 * written into dir and results are looked for in outDir.
 */
using System.Text;
using WinampEverything;

// The intake jobs (J23-J37): everything that adds rows, and PLAY / PROCESS / right-click on a row.
public class IntakeTests : FormTest
{
    public IntakeTests() : base(resultsApart: true) { }

    private QueueItem Selected => Queue[(int)Priv.Get(f, "selectedIndex")];
    private void Q(string s, string how = null) => Priv.Call(f, "QueueUrlOrPath", s, how);
    private void Region(string key) => Priv.Call(f, "HandleRegionClick", key, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

    private string Png(string name, int w = 40, int h = 30)
    {
        string p = Path.Combine(dir, name);
        // A blank bitmap is enough, since only the PNG format matters to the router.
        using (var b = new Bitmap(w, h)) b.Save(p, System.Drawing.Imaging.ImageFormat.Png);
        return p;
    }

    private string Text(string name, string text)
    {
        string p = Path.Combine(dir, name);
        File.WriteAllText(p, text);
        return p;
    }

    private List<string> MenuTexts()
    {
        var m = (ContextMenuStrip)Priv.Call(f, "BuildFileMenu");
        // Only top-level items are listed; entries inside submenus are not.
        return m.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
    }

    [Fact]
    public void J23_RouterSendsEachInputToItsDeck()
    {
        Q(Png("a.png"));
        Q(Text("b.txt", "some notes"));
        Q("https://example.com/watch?v=1");
        Q("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Some+Show");
        // A folder path with a trailing separator still counts as a folder and goes to the Archive
        // deck.
        Q(dir + Path.DirectorySeparatorChar);
        Assert.Equal(new[] { DeckCategory.Image, DeckCategory.Doc, DeckCategory.Media, DeckCategory.Media, DeckCategory.Archive },
            Queue.Select(q => q.Category).ToArray());
        Assert.True(Queue[2].TitleIsNote);
        // The magnet's dn value has "+" turned into a space.
        Assert.Equal("Some Show", Queue[3].Title);
        Assert.True(Queue[4].IsDirectory);
    }

    [Fact]
    public void J24_UrlBoxQueuesWhatIsTypedAndRefusesGarbage()
    {
        var box = (TextBox)Priv.Get(f, "urlTextBox");
        box.Text = "not a thing at all";
        Region("pl_add_url");
        Assert.Empty(Queue);
        // Text that is neither a link nor a path adds no row and is logged.
        Assert.Contains(Log, l => l.StartsWith("[QUEUE] not a link"));
        box.Text = Png("typed.png");
        Region("pl_add_url");
        Assert.Single(Queue);
        // After a successful add the box is emptied and the deck switches to the row's kind.
        Assert.Equal("", box.Text);
        Assert.Equal(DeckCategory.Image, (DeckCategory)Priv.Get(f, "activeDeck"));
    }

    [Fact]
    public void J25_DroppedFilesAndTextBecomeRows()
    {
        string a = Png("d1.png"), b = Text("d2.txt", "x");
        var files = new DataObject(DataFormats.FileDrop, new[] { a, b });
        Priv.Call(f, "OnDragDropQueue", f, new DragEventArgs(files, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(new[] { a, b }, Queue.Select(q => q.Url).ToArray());
        Assert.Equal(0, (int)Priv.Get(f, "selectedIndex"));   // only the first may start by itself
        // Newline-separated paths in dropped text each become a row; the trailing newline adds
        // none, giving 4 in all.
        var text = new DataObject(DataFormats.UnicodeText, Png("d3.png") + "\n" + Png("d4.png") + "\n");
        Priv.Call(f, "OnDragDropQueue", f, new DragEventArgs(text, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(4, Queue.Count);
        // The drops must leave autoStartBudget at 0.
        Assert.Equal(0, (int)Priv.Get(f, "autoStartBudget"));
    }

    [Fact]
    public void J26_EjectQueuesAndStartsThePathOnTheClipboard()
    {
        string p = Png("clip.png");
        Clipboard.SetText(p);
        // Eject queues the clipboard path, selects it and loads its preview, as loadedPreviewPath
        // shows.
        Region("tr_eject");
        Assert.Equal(p, Assert.Single(Queue).Url);
        Assert.Equal(0, (int)Priv.Get(f, "selectedIndex"));
        Assert.Equal(p, (string)Priv.Get(f, "loadedPreviewPath"));
    }

    [Fact]
    public void J26_APictureCopiedInAnotherProgramPastesAsAPictureFile()
    {
        // xclip offers the picture on the clipboard, as another X program does, until it is stopped
        var x = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip", "-quiet -selection clipboard -t image/png -i \"" + Png("copied.png") + "\"") { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            x.StandardError.ReadLine();   // it is waiting for requests
            Priv.Call(f, "PasteLikeDrop");
        }
        finally { x.Kill(); }
        // The name is "Pasted picture", then digits, dashes and spaces, ending in .png.
        Assert.Matches(@"Pasted picture [-\d ]+\.png$", Assert.Single(Queue).Url);
    }

    [Fact]
    public void PastedProseBecomesANoteRow()
    {
        Q("Meet at the cafe\non Friday at noon", "pasted");
        var row = Assert.Single(Queue);
        Assert.Equal(DeckCategory.Doc, row.Category);
        // Pasted prose is saved as a file in outDir whose text matches exactly, line break
        // included.
        Assert.StartsWith(outDir, row.Url);
        Assert.Equal("Meet at the cafe\non Friday at noon", File.ReadAllText(row.Url));
    }

    [Fact]
    public void J27_APictureFolderIsItsPicturesInPageOrder()
    {
        string pics = Path.Combine(dir, "pics");
        Directory.CreateDirectory(pics);
        // Files are created in the order p10, p2, p1 so that sorting, not creation order, decides
        // the result.
        foreach (var n in new[] { "p10.png", "p2.png", "p1.png" }) File.Copy(Png(n), Path.Combine(pics, n));
        Q(pics);
        // Number-aware order puts p2 before p10, unlike plain alphabetical order.
        Assert.Equal(new[] { "p1.png", "p2.png", "p10.png" }, Queue.Select(q => q.Title).ToArray());
        Assert.All(Queue, q => Assert.Equal(pics, q.FromFolder));
    }

    [Fact]
    public void J28_PlaylistImportAndSaveBack()
    {
        // A small one.mp3 beside the playlist, so its relative entry points at an existing file.
        File.WriteAllBytes(Path.Combine(dir, "one.mp3"), new byte[] { 0x49, 0x44, 0x33, 3, 0 });
        Q(Text("list.m3u", "#EXTM3U\n#EXTINF:3,First Song\none.mp3\n#EXTINF:-1,A Stream\nhttps://example.com/s.mp3\n"));
        Assert.Equal(new[] { "First Song", "A Stream" }, Queue.Select(q => q.Title).ToArray());
        Region("pl_btn_savem3u");
        string saved = Directory.GetFiles(outDir, "*.m3u").Single();
        Queue.Clear();
        Q(saved);
        Assert.Equal(new[] { "First Song", "A Stream" }, Queue.Select(q => q.Title).ToArray());
        // After saving to outDir and reloading, the relative entry still resolves to the file in
        // dir, so the saved list must keep a path that leads back there.
        Assert.Equal(Path.Combine(dir, "one.mp3"), Queue[0].Url);
    }

    [Fact]
    public void J29_AMisnamedPictureOpensAsOneAndGetsItsRightName()
    {
        string bin = Path.Combine(dir, "photo.bin");
        File.Move(Png("x.png"), bin);
        Q(bin);
        var row = Assert.Single(Queue);
        Assert.Equal(DeckCategory.Image, row.Category);
        Assert.Equal(bin, row.OriginalPath);
        // The row's Url already carries the right extension while OriginalPath keeps the misnamed
        // file.
        Assert.EndsWith("photo.png", row.Url);
        var m = (ContextMenuStrip)Priv.Call(f, "BuildFileMenu");
        m.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("✏ Give it its right name: photo.png")).PerformClick();
        Assert.True(File.Exists(Path.Combine(dir, "photo.png")));
        // The rename menu item moves the file on disk, leaving no .bin behind.
        Assert.False(File.Exists(bin));
    }

    [Fact]
    public void J30_AUrlShortcutQueuesItsTarget()
    {
        // CRLF line endings as written by Windows shortcut files.
        Q(Text("go.url", "[InternetShortcut]\r\nURL=https://example.com/video\r\n"));
        Assert.Equal("https://example.com/video", Assert.Single(Queue).Url);
    }

    [Fact]
    public void J31_SelectingARowSwitchesToItsDeck()
    {
        Q(Png("s.png", 30, 20));
        Q(Text("s.txt", "t"));
        Priv.Call(f, "SelectQueueItem", 0);
        Assert.Equal(DeckCategory.Image, (DeckCategory)Priv.Get(f, "activeDeck"));
        // Selecting a picture row also loads its preview.
        Assert.Equal(Queue[0].Url, (string)Priv.Get(f, "loadedPreviewPath"));
        Priv.Call(f, "SelectQueueItem", 1);
        Assert.Equal(DeckCategory.Doc, (DeckCategory)Priv.Get(f, "activeDeck"));
    }

    [Fact]
    public void J32_PlayOnAPictureRunsTheImageLab()
    {
        Q(Png("play.png"));
        Priv.Call(f, "SelectQueueItem", 0);
        Region("tr_play");
        Pump(() => Queue.Count == 2);
        // Play adds the filtered copy as a second row whose title starts with the source's name.
        Assert.StartsWith("play", Queue[1].Title);   // the filtered copy is a row of its own
    }

    [Fact]
    public void J33_ProcessOnAFolderPacksIt()
    {
        string stuff = Path.Combine(dir, "stuff");
        Directory.CreateDirectory(stuff);
        File.WriteAllText(Path.Combine(stuff, "a.txt"), "a");
        Q(stuff);
        Priv.Call(f, "SelectQueueItem", 0);
        Region("pl_btn_runall");
        // PROCESS runs as a job; waiting for activeJobId to clear means it has finished before
        // outDir is checked.
        Pump(() => Priv.Get(f, "activeJobId") == null);
        Assert.Contains(Directory.GetFiles(outDir), p => Path.GetFileName(p).StartsWith("stuff"));
    }

    [Fact]
    public void J34_RightClickListsTheDecksVerbs()
    {
        Q(Png("r.png"));
        Q(Text("r.txt", "a short note"));
        Priv.Call(f, "SelectQueueItem", 0);
        Assert.Contains("↻ Rotate right", MenuTexts());
        Priv.Call(f, "SelectQueueItem", 1);
        Assert.Contains(MenuTexts(), t => t.StartsWith("🔳 A QR code"));
    }

    [Fact]
    public void J36_AFileRowOffersShowAndCopyPath()
    {
        Q(Png("o.png"));
        Priv.Call(f, "SelectQueueItem", 0);
        var m = (ContextMenuStrip)Priv.Call(f, "BuildFileMenu");
        Assert.Contains(m.Items.Cast<ToolStripItem>(), i => i.Text == "📋 Copy the path");
        // Not in test mode: the stand-in xdg-open records what it is handed, the file's folder
        string opened = Path.Combine(dir, "opened.log");
        // WE_BROWSER_LOG tells the launched program where to record what it was handed.
        Environment.SetEnvironmentVariable("WE_BROWSER_LOG", opened);
        Priv.Set(typeof(MainForm), "Headless", false);
        try { m.Items.Cast<ToolStripItem>().Single(i => i.Text == "📂 Show in Explorer").PerformClick(); }
        finally { Priv.Set(typeof(MainForm), "Headless", true); }
        // The launch finishes outside the click, so Until waits for the log file to appear.
        Until(() => File.Exists(opened));
        // The file's folder, dir, is what gets opened, not the file itself.
        Assert.Equal(dir, File.ReadAllText(opened).Trim());
    }

    [Fact]
    public void J37_TypedHelpShowsWhatToDrop()
    {
        // A typed question shows help in the document view and queues nothing.
        Q("What can it do?", "typed");
        Pump(() => ((List<string>)Priv.Get(f, "docViewportLines")).Count > 0);
        Assert.Equal("WHAT YOU CAN DROP ON IT", ((List<string>)Priv.Get(f, "docViewportLines"))[0]);
        Assert.Empty(Queue);
    }

    [Fact]
    public void ShortcutsThatPointAtEachOtherStop()
    {
        string a = Path.Combine(dir, "a.url"), b = Path.Combine(dir, "b.url");
        File.WriteAllText(a, "[InternetShortcut]\nURL=file://" + b.Replace('\\', '/') + "\n");
        File.WriteAllText(b, "[InternetShortcut]\nURL=file://" + a.Replace('\\', '/') + "\n");
        Q(a);
        // Following the loop must stop, queue nothing and log why.
        Assert.Empty(Queue);
        Assert.Contains(Log, l => l.Contains("shortcuts that point at each other"));
    }

    [Fact]
    public void RightlyNamedFilesAreNotRelinked()
    {
        Q(Png("real.png"));
        Q(Text("readme.md", "# just text"));
        // Files whose extension already matches their content are queued as they are, with no
        // OriginalPath.
        Assert.All(Queue, q => Assert.Null(q.OriginalPath));
        Assert.Equal(Path.Combine(dir, "real.png"), Queue[0].Url);
    }

    [Fact]
    public void SniffTellsKindsByTheirBytes()
    {
        (string, string) S(byte[] b, string p = null) => ((string, string))Priv.Call(typeof(MainForm), "SniffBytes", b, p);
        Assert.Equal(".pdf", S(Encoding.ASCII.GetBytes("%PDF-1.7\n")).Item1);
        Assert.Equal(".m3u", S(Encoding.ASCII.GetBytes("#EXTM3U\nx.mp3\n")).Item1);
        Assert.Equal(".txt", S(Encoding.UTF8.GetBytes("héllo")).Item1);
        Assert.Equal(".txt", S(new byte[] { 0xFF, 0xFE, 0x68, 0, 0x69, 0 }).Item1);   // UTF-16, not an MPEG frame
        // Given a path ending in .jpeg, the result keeps that spelling.
        Assert.Equal(".jpeg", S(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, "a.jpeg").Item1);
        // Bytes of no known kind give null for both parts.
        Assert.Equal(((string)null, (string)null), S(new byte[] { 1, 2, 0, 0, 9, 200 }));
    }

    [Fact]
    public void ProcessRefusesWhileAJobRuns()
    {
        Q(Png("busy.png"));
        Priv.Call(f, "SelectQueueItem", 0);
        // Setting activeJobId by hand makes it look as if another job is running.
        Priv.Set(f, "activeJobId", "other");
        Priv.Call(f, "ProcessSelectedItem");
        Assert.Equal("READY", Queue[0].Status);
        // PROCESS must leave the row READY and keep the other job's id in place.
        Assert.Equal("other", (string)Priv.Get(f, "activeJobId"));
    }
}
