/*
 * Checks skin handling through the form's private state and its own OnPaint. It covers cycling the
 * built-in palettes, wearing a .wsz made on the spot, refusing a broken one, the bitmap font's
 * coverage, the classic playlist scroll track and the doctor LEDs. Shot paints the whole client
 * area into a bitmap, which also refreshes hitRegions. Tests therefore call it before reading
 * Regions or any rectangle that painting computes. Classic sets the layout flags and ends with
 * ApplyGeometry, so the new layout takes effect.
 */
using System.Drawing.Imaging;
using System.IO.Compression;
using WinampEverything;

// Skins (J19 built-in palettes, J20 worn .wsz) and the classic panels, through the form's own code.
public class SkinsTests : IDisposable
{
    private readonly MainForm f = Priv.Form();
    /// <summary>
    /// Skin files made in the system temp folder are listed here so Dispose can delete them.
    /// </summary>
    private readonly List<string> temp = new List<string>();

    public void Dispose()
    {
        f.Dispose();
        foreach (string p in temp) try { File.Delete(p); } catch { }
    }

    private static readonly MouseEventArgs Click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

    private void Region(string key, MouseEventArgs e = null) => Priv.Call(f, "HandleRegionClick", key, e ?? Click);

    private Bitmap Shot()
    {
        // Painting straight into a bitmap lays out the form and records hit regions without ever
        // showing a window.
        var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
        using (var g = Graphics.FromImage(bmp))
            Priv.Call(f, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, bmp.Size)));
        return bmp;
    }

    private Dictionary<string, Rectangle> Regions => (Dictionary<string, Rectangle>)Priv.Get(f, "hitRegions");

    // A .wsz with a text sheet on a magenta ground, a plain pledit sheet and a colour table
    private string MakeWsz()
    {
        string path = Path.Combine(Path.GetTempPath(), "skins-test-" + Guid.NewGuid().ToString("N") + ".wsz");
        temp.Add(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Sheet(string name, int w, int h, Color c)
            {
                using var bmp = new Bitmap(w, h);
                using (var g = Graphics.FromImage(bmp)) g.Clear(c);
                using var s = zip.CreateEntry(name).Open();
                bmp.Save(s, ImageFormat.Bmp);
            }
            // The magenta TEXT.BMP ground is the colour the empty list shows later. The other
            // sheet only needs to be readable.
            Sheet("TEXT.BMP", 155, 18, Color.FromArgb(200, 0, 200));
            Sheet("pledit.bmp", 280, 186, Color.FromArgb(0, 0, 160));
            using var w2 = new StreamWriter(zip.CreateEntry("viscolor.txt").Open());
            for (int i = 0; i < 24; i++) w2.WriteLine($"{i * 10},{i},{255 - i}, // colour {i}");
        }
        return path;
    }

    private void Classic(bool eq)
    {
        // With fit-screen off the fixed logical sizes hold, so the pixel positions and rectangles
        // checked below stay put.
        Priv.Set(f, "fitScreen", false);
        Priv.Set(f, "classicLayout", true);
        Priv.Set(f, "showEq", eq);
        Priv.Set(f, "showPl", true);
        Priv.Set(f, "showVid", false);
        Priv.Set(f, "plHeightLogical", 348);
        Priv.Call(f, "ApplyGeometry");
    }

    [Fact]
    public void J19_BuiltInSkinsCycleAndTheBaseSheetIsPaintedInCode()
    {
        string[] names = SkinPalette.Presets.Select(p => p.Name).ToArray();
        // btn_skin steps the index from 0 to 1.
        Region("btn_skin");
        Assert.Equal(1, Priv.Get(f, "skinIndex"));
        Region("deck_skin");
        // On the skin deck vp_btn2 steps back one: from 1 to the first preset, then round to the
        // last.
        Region("vp_btn2");
        Assert.Equal(names[0], ((SkinPalette)Priv.Get(f, "Skin")).Name);
        Region("vp_btn2");
        Assert.Equal(names[names.Length - 1], ((SkinPalette)Priv.Get(f, "Skin")).Name);
        Region("skin_card_2");
        Assert.Equal(2, Priv.Get(f, "skinIndex"));

        // 'A' is the first cell of the base text sheet: ".###." on its top row
        var text = (Bitmap)Priv.Get(Priv.Get(f, "Base"), "Text");
        Assert.Equal(Priv.Get(f, "BsText"), text.GetPixel(1, 0));
        Assert.Equal(Priv.Get(f, "BsLcd"), text.GetPixel(0, 0));
    }

    [Fact]
    public void J20_AWornWszPaintsTheClassicPanelsOnlyOnPaletteZero()
    {
        Classic(false);
        // Starting on palette 2 shows that loading the .wsz resets the index to 0.
        Priv.Set(f, "skinIndex", 2);
        string wsz = MakeWsz();
        Priv.Call(f, "LoadWszSkinFile", wsz);
        Assert.Equal(wsz, Priv.Get(f, "loadedWszPath"));
        Assert.Equal(0, Priv.Get(f, "skinIndex"));
        Assert.True((bool)Priv.Get(f, "SkinSpritesOn"));

        // The empty list shows the skin's text ground under the URL line
        using (var bmp = Shot()) Assert.Equal(Color.FromArgb(200, 0, 200).ToArgb(), bmp.GetPixel(450, 232 + 120).ToArgb());
        // The worn pledit.bmp puts the close box where the classic player has it
        Assert.Equal(new Rectangle(528, 238, 18, 18), Regions["pl_close"]);

        // Leaving palette 0 turns the sprites off without unloading the file, and the same pixel
        // takes the base LCD colour.
        Priv.Set(f, "skinIndex", 1);
        Assert.False((bool)Priv.Get(f, "SkinSpritesOn"));
        using (var bmp = Shot()) Assert.Equal(((Color)Priv.Get(f, "BsLcd")).ToArgb(), bmp.GetPixel(450, 232 + 120).ToArgb());
    }

    [Fact]
    public void AnUnreadableWszKeepsTheSkinThatIsWorn()
    {
        string good = MakeWsz();
        Priv.Call(f, "LoadWszSkinFile", good);
        string bad = Path.Combine(Path.GetTempPath(), "skins-test-" + Guid.NewGuid().ToString("N") + ".wsz");
        temp.Add(bad);
        // Plain text under a .wsz name will not open as a zip, and the earlier skin must stay
        // worn.
        File.WriteAllText(bad, "not a zip");
        Priv.Call(f, "LoadWszSkinFile", bad);
        Assert.Equal(good, Priv.Get(f, "loadedWszPath"));
        Assert.True((bool)Priv.Get(f, "SkinSpritesOn"));
    }

    [Fact]
    public void TheFontCoversEveryCellAndLabelTheSheetsBake()
    {
        var glyphs = (Dictionary<char, string[]>)Priv.Get(f, "Glyphs");
        // Every character on the text sheets, the brand and the labels baked into the panels must
        // have a glyph of 6 rows by 5 columns. Spaces are skipped.
        string baked = (string)Priv.Get(f, "TextRow0") + Priv.Get(f, "TextRow1") + Priv.Get(f, "TextRow2") + Priv.Get(f, "Brand")
            + "KBPS KHZ VOL THRD VID TOP SPNSR SUBS EQ PL EQUALIZER ON AUTO PRESETS QUEUE ADD REM SEL MISC LIST"
            + "MEDIA IMAGE LAB ARCHIVE DOCUMENT ISO TO USB FLASHER NETWORK SKINS VIDEO";
        foreach (char c in baked.Where(c => c != ' '))
        {
            Assert.True(glyphs.TryGetValue(c, out var rows), "no glyph for " + c);
            Assert.Equal(6, rows.Length);
            Assert.All(rows, r => Assert.Equal(5, r.Length));
        }
    }

    [Fact]
    public void ClassicScrollTrackPagesTheQueueAndMovesTheThumb()
    {
        Classic(true);
        var queue = (List<QueueItem>)Priv.Get(f, "queue");
        // 30 rows are more than the list shows at once, so a scroll thumb appears.
        for (int i = 0; i < 30; i++) queue.Add(new QueueItem { Title = "row " + i });
        // Painting sets plVisibleRows, the thumb rectangle and the track's hit region.
        Shot().Dispose();
        int rows = (int)Priv.Get(f, "plVisibleRows");
        var thumb = (Rectangle)Priv.Get(f, "plScrollHandleRect");
        var track = Regions["pl_scroll_track"];
        Assert.True(rows > 3 && rows < 30);
        Assert.True(track.Contains(thumb));
        // A click near the track's bottom pages down by one screen less one row. For example, 14
        // visible rows give offset 13, and row 13 then gets a hit region.
        Region("pl_scroll_track", new MouseEventArgs(MouseButtons.Left, 1, track.X + 4, track.Bottom - 4, 0));
        Assert.Equal(rows - 1, Priv.Get(f, "plScrollOffset"));
        Shot().Dispose();
        Assert.True(((Rectangle)Priv.Get(f, "plScrollHandleRect")).Y > thumb.Y);
        Assert.Contains("pl_row_" + (rows - 1), Regions.Keys);
    }

    [Fact]
    public void DoctorLedsFollowTheSummaryAndStayInTheWindow()
    {
        Priv.Set(f, "fitScreen", false);
        Priv.Set(f, "classicLayout", false);
        Priv.Call(f, "ApplyGeometry");
        // In this order the CURL entry is at index 4, so its LED must be red while LED 0 shows the
        // bright colour.
        Priv.Set(f, "toolStatusLine", "YT-DLP OK · FFMPEG OK · FFPROBE OK · ARIA2C OK · CURL MISSING · 7Z OK");
        using var bmp = Shot();
        var box = Regions["btn_doctor"];
        var led = (Rectangle)Priv.Get(f, "ytDlpLedRect");
        Assert.True(box.Contains(led));
        Assert.True(box.Right <= 550);
        // Six equal slots; each LED is a 4x4 square at the slot's left, vertically centred
        int slot = (box.Width - 4) / 6;
        // Slot i starts 2 px in, plus i slots, and is sampled 2 px further in at the middle row
        // inside the 1 px border. For example, a 100 px box gives 16 px slots.
        Color Led(int i) => bmp.GetPixel(box.X + 2 + i * slot + 2, box.Y + 1 + (box.Height - 2) / 2);
        var palette = (SkinPalette)Priv.Get(f, "Skin");
        Assert.Equal(palette.LedBright.ToArgb(), Led(0).ToArgb());
        Assert.Equal(Color.FromArgb(210, 40, 30).ToArgb(), Led(4).ToArgb());
    }
}
