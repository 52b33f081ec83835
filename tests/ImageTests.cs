/*
 * Checks the image verbs end to end: each test builds a small picture in dir, queues and selects
 * it with Add, fires a menu verb or a region click, then waits with Pump for a new queue row or
 * log line and inspects the file it names. Most inputs are a bitmap with a red left half and a
 * blue right half, so the colours at known pixels show whether the output was rotated, mirrored or
 * resized. ExifJpeg splices an orientation tag into a saved JPEG to test orientation handling in
 * both byte orders. Add must come before Verb, because the file menu is built for whichever row is
 * selected.
 */
using System.Drawing.Imaging;
using System.Text;
using WinampEverything;

// The image jobs (J55-J63): Image Lab export, photo verbs, wallpaper, palette, OCR, QR codes,
// twice size / square / collage, fonts.
public class ImageTests : FormTest
{
    public ImageTests() : base(resultsApart: true) { }

    /// <summary>
    /// Falls back to an empty list when docViewportLines is null, so Pump predicates such as
    /// DocLines.Any can poll before any text has been shown without throwing.
    /// </summary>
    private List<string> DocLines => (List<string>)Priv.Get(f, "docViewportLines") ?? new List<string>();
    private int Sel => (int)Priv.Get(f, "selectedIndex");

    // Queues a file the way a user does and selects its row
    private QueueItem Add(string path)
    {
        Priv.Call(f, "QueueUrlOrPath", path, "typed");
        // Queuing may finish later than the call returns, so this waits for the row (limit 3000)
        // before Single looks it up.
        Pump(() => Queue.Any(q => q.Url == path), 3000);
        // Single throws if the same path is queued twice, which is why every test gives its files
        // distinct names.
        var it = Queue.Single(q => q.Url == path);
        Priv.Call(f, "SelectQueueItem", Queue.IndexOf(it));
        return it;
    }

    // Clicks a right-click FILE menu entry of the selected row (submenus included)
    private void Verb(string startsWith)
    {
        var m = (ContextMenuStrip)Priv.Call(f, "BuildFileMenu");
        // Flattens the top-level items plus one level of their drop-down items, so a verb inside a
        // submenu is found; deeper submenus are not searched.
        var all = m.Items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>()));
        // Matches by prefix in menu order, so the caller's text must begin the label and the first
        // match wins; First throws when nothing matches.
        all.First(i => i.Text.StartsWith(startsWith)).PerformClick();
    }

    // Left half red, right half blue
    private static Bitmap RedBlue(int w, int h)
    {
        var b = new Bitmap(w, h);
        // Blue fills everything, then red covers the left w/2 columns; for 40x20, x 0-19 is red
        // and x 20-39 is blue, and with an odd width the extra column is blue.
        using (var g = Graphics.FromImage(b)) { g.Clear(Color.Blue); g.FillRectangle(Brushes.Red, 0, 0, w / 2, h); }
        return b;
    }

    private string Png(string name, Bitmap b)
    {
        string p = Path.Combine(dir, name);
        // The using disposes the bitmap passed in once it is saved, so callers hand it over and
        // must not touch it afterwards.
        using (b) b.Save(p, ImageFormat.Png);
        return p;
    }

    // A JPEG of RedBlue with an EXIF orientation tag, in big-endian ("MM") or little-endian ("II") order
    private string ExifJpeg(string name, int orientation, bool littleEndian = false)
    {
        byte[] jpg;
        // The stored picture is 40x20, wider than tall with red on the left, which is what the
        // orientation checks compare against.
        using (var b = RedBlue(40, 20)) using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Jpeg); jpg = ms.ToArray(); }
        byte[] tiff = littleEndian
            ? new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, (byte)orientation, 0, 0, 0, 0, 0, 0, 0 }
            : new byte[] { (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)orientation, 0, 0, 0, 0, 0, 0 };
        // APP1 marker, then a two-byte big-endian length covering the length field itself, the
        // six-byte "Exif\0\0" header and the 26-byte block: 2 + 6 + 26 = 34. Only the low byte is
        // set, so the total must stay under 256.
        var app1 = new List<byte> { 0xFF, 0xE1, 0, (byte)(2 + 6 + tiff.Length) };
        app1.AddRange(Encoding.ASCII.GetBytes("Exif\0\0"));
        app1.AddRange(tiff);
        string p = Path.Combine(dir, name);
        // The segment goes straight after the first two bytes, the JPEG start-of-image marker,
        // ahead of the encoder's own segments.
        File.WriteAllBytes(p, jpg.Take(2).Concat(app1).Concat(jpg.Skip(2)).ToArray());
        return p;
    }

    /// <summary>
    /// Loose thresholds instead of exact colours, because JPEG compression shifts pixel values
    /// slightly.
    /// </summary>
    private static bool Reddish(Color c) => c.R > 150 && c.B < 100;
    private static bool Bluish(Color c) => c.B > 150 && c.R < 100;

    // Runs an action that adds one row, and gives the row right after src
    private QueueItem NewRowAfter(QueueItem src, Action act)
    {
        int n = Queue.Count;
        act();
        Pump(() => Queue.Count > n);
        // Takes the row directly after src rather than the last row, so the result depends on new
        // rows being inserted right after their source row.
        return Queue[Queue.IndexOf(src) + 1];
    }

    private static string ReadQr(string path)
    {
        // Returns null when ZXing finds no code, since Decode's result is null-propagated.
        using (var b = new Bitmap(path)) return new ZXing.BarcodeReader().Decode(b)?.Text;
    }

    [Fact]
    public void J55_ImageLabPreviewIsUprightAndExportDropsExif()
    {
        var src = Add(ExifJpeg("photo.jpg", 6));
        // The preview is turned upright by the EXIF tag: 40x20 stored, 20x40 shown, red on top
        var preview = (Bitmap)Priv.Get(f, "loadedPreviewSource");
        Assert.Equal(new Size(20, 40), preview.Size);
        Assert.True(Reddish(preview.GetPixel(10, 5)));
        // Sets imageFmtIdx to the position of "jpg" in imageFormats, so the export writes a JPEG,
        // which the file name and EXIF checks below rely on.
        Priv.Set(f, "imageFmtIdx", Array.IndexOf((string[])Priv.Get(f, "imageFormats"), "jpg"));
        var done = NewRowAfter(src, () => Priv.Call(f, "HandleRegionClick", "vp_btn1", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        Assert.EndsWith("photo (EQ).jpg", done.Url);
        byte[] bytes = File.ReadAllBytes(done.Url);
        // Reading the whole file as ASCII and searching for "Exif" catches any surviving EXIF
        // header anywhere in the bytes.
        Assert.DoesNotContain("Exif", Encoding.ASCII.GetString(bytes));
        // With the tag gone, only the pixels themselves can make the picture taller than wide, so
        // this shows the rotation was baked in.
        using (var b = new Bitmap(done.Url)) Assert.True(b.Height > b.Width);
    }

    [Fact]
    public void J56_PhotoVerbWritesItsFileAfterTheSourceRow()
    {
        var src = Add(Png("colour.png", RedBlue(40, 20)));
        var done = NewRowAfter(src, () => Verb("◐ Black and white"));
        Assert.EndsWith("colour (black and white).png", done.Url);
        // Pixel (5,5) lies in the red half; equal R, G and B there shows the colour was turned
        // into grey.
        using (var b = new Bitmap(done.Url)) { var c = b.GetPixel(5, 5); Assert.True(c.R == c.G && c.G == c.B); }
    }

    [Fact]
    public void MirrorPutsTheLeftHalfOnTheRight()
    {
        var src = Add(Png("halves.png", RedBlue(40, 20)));
        var done = NewRowAfter(src, () => Verb("⇋ Mirror it"));
        // Exact ARGB comparison works because PNG is lossless: x 5 must now hold the blue from the
        // right edge and x 35 the red.
        using (var b = new Bitmap(done.Url)) { Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(5, 5).ToArgb()); Assert.Equal(Color.Red.ToArgb(), b.GetPixel(35, 5).ToArgb()); }
    }

    [Fact]
    public void J57_WallpaperHandsThePictureToTheDesktop()
    {
        string p = Png("wall.png", RedBlue(40, 20));
        Add(p);
        Verb("🖥 Set it as the desktop wallpaper");
        // The whole text of desktop-wallpaper.txt in the temp folder must equal the picture's
        // path.
        Assert.Equal(p, File.ReadAllText(Path.Combine(Path.GetTempPath(), "desktop-wallpaper.txt")));
    }

    [Fact]
    public void J58_PaletteNamesTheMainColours()
    {
        // A 64x64 picture gives equal red and blue areas, so both colours should be among the main
        // ones.
        Add(Png("flag.png", RedBlue(64, 64)));
        Verb("🎨 Its colours as a palette");
        Pump(() => Log.Any(l => l.StartsWith("[PALETTE]")));
        // Single also requires that exactly one palette line was logged.
        string line = Log.Single(l => l.StartsWith("[PALETTE]"));
        Assert.Contains("#FF0000", line);
        Assert.Contains("#0000FF", line);
    }

    [Fact]
    public void J59_OcrShowsTheTextInThePicture()
    {
        // A 700x160 canvas with 48-pixel text leaves room for the 14-character line on one row.
        var b = new Bitmap(700, 160);
        using (var g = Graphics.FromImage(b))
        using (var font = new Font("DejaVu Sans", 48, FontStyle.Regular, GraphicsUnit.Pixel))
        { g.Clear(Color.White); g.DrawString("HELLO WORLD 42", font, Brushes.Black, 20, 40); }
        Add(Png("words.png", b));
        Verb("📝 Copy the text in it");
        // Waits with a much larger limit than other tests before reading the recognised text.
        Pump(() => DocLines.Any(l => l.Contains("HELLO")), 60000);
        // The full phrase, digits included, must appear inside one line.
        Assert.Contains(DocLines, l => l.Contains("HELLO WORLD 42"));
    }

    [Fact]
    public void J60_QrCodeInAPictureIsReadAndShown()
    {
        var w = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = { Width = 300, Height = 300 } };
        Add(Png("code.png", w.Write("https://example.org/menu")));
        Verb("🔍 Read the QR code");
        Pump(() => DocLines.Any(l => l.Contains("example.org")));
        // One line must equal the decoded link exactly, and the next check requires a separate
        // line saying it was NOT opened.
        Assert.Contains("https://example.org/menu", DocLines);
        Assert.Contains(DocLines, l => l.Contains("NOT opened"));
    }

    [Fact]
    public void J61_QrCodeOfATextFileReadsBack()
    {
        // Includes an em dash, so the round trip also covers non-ASCII text.
        string text = "Meet at the old mill, 7 pm — bring the map.";
        string p = Path.Combine(dir, "note.txt");
        File.WriteAllText(p, text);
        Add(p);
        Verb("🔳 A QR code of the text");
        Pump(() => Queue.Any(q => q.Url.EndsWith("note (QR).png")));
        var qr = Queue.Single(q => q.Url.EndsWith("note (QR).png"));
        Assert.Equal(DeckCategory.Image, qr.Category);
        // Decodes the generated PNG with ZXing and requires the exact original text back.
        Assert.Equal(text, ReadQr(qr.Url));
    }

    [Fact]
    public void J62_TwiceSquareAndCollageAreMade()
    {
        var src = Add(Png("pic.png", RedBlue(40, 20)));
        Add(Png("pic2.png", RedBlue(30, 30)));
        // Adding pic2 left row 1 selected; each verb acts on the selected row, so row 0 is
        // selected again before each one.
        Priv.Call(f, "SelectQueueItem", 0);
        // 40x20 doubled is 80x40.
        using (var b = new Bitmap(NewRowAfter(src, () => Verb("🔼 Make it twice the size")).Url)) Assert.Equal(new Size(80, 40), b.Size);
        Priv.Call(f, "SelectQueueItem", 0);
        using (var b = new Bitmap(NewRowAfter(src, () => Verb("⬜ Square for Instagram")).Url))
        {
            Assert.Equal(new Size(1080, 1080), b.Size);
            Assert.Equal(Color.White.ToArgb(), b.GetPixel(540, 5).ToArgb());   // white above the wide picture
        }
        Verb("🧩 A collage");
        // The collage row is found by its suffix rather than by position.
        Pump(() => Queue.Any(q => q.Url.EndsWith("(collage).jpg")));
        using (var b = new Bitmap(Queue.Single(q => q.Url.EndsWith("(collage).jpg")).Url))
            Assert.Equal(new Size(12 + 2 * 612, 12 + 2 * 612), b.Size);   // 4 pictures: 2 x 2 cells
    }

    [Fact]
    public void J63_FontPlayMakesASamplePicture()
    {
        string font = Path.Combine(dir, "DejaVuSans.ttf");
        // Copies a real font from the system font folder, so this test needs DejaVu Sans installed
        // there.
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", font);
        Add(font);
        // On a font row the play action produces a sample picture, queued as an Image row.
        Priv.Call(f, "StartOrPlaySelected");
        Pump(() => Queue.Any(q => q.Url.EndsWith("DejaVuSans (font sample).png")));
        var sample = Queue.Single(q => q.Url.EndsWith("DejaVuSans (font sample).png"));
        Assert.Equal(DeckCategory.Image, sample.Category);
        Assert.True(File.Exists(sample.Url));
    }

    [Fact]
    public void J63_InstallHandsTheFontToFontconfigAndRefusesJunk()
    {
        string font = Path.Combine(dir, "TestSans.ttf"), junk = Path.Combine(dir, "junk.ttf"), fonts = Path.Combine(dir, "share", "fonts");
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", font);
        // A .ttf name over 4000 bytes that are not a font, to check that a bad font is refused.
        File.WriteAllBytes(junk, new byte[4000]);
        // Points XDG_DATA_HOME under dir, so installed fonts land in dir/share/fonts, which is
        // checked at the end.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "share"));
        // Headless is switched off only around the two installs; the finally restores it and
        // clears the variable even if a call throws, so later tests keep the usual setup.
        Priv.Set(typeof(MainForm), "Headless", false);
        try { Priv.Call(f, "InstallFontForMe", font); Priv.Call(f, "InstallFontForMe", junk); }
        finally { Priv.Set(typeof(MainForm), "Headless", true); Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        // Installed only where fc-list then shows it
        Assert.Contains(Log, l => l.StartsWith("[FONT] installed DejaVu Sans"));
        // The installed line names the font's family, DejaVu Sans, not the copied file name
        // TestSans.ttf.
        Assert.Contains("[FONT] Windows did not accept junk.ttf as a font; nothing installed", Log);
        // Only TestSans.ttf may be in the fonts folder, so the refused file left nothing behind.
        Assert.Equal(new[] { "TestSans.ttf" }, Directory.GetFiles(fonts, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(3, false)]   // turned 180: blue on the left
    [InlineData(8, true)]    // turned 90 left, little-endian EXIF: blue on top
    [InlineData(2, false)]   // mirrored: blue on the left
    public void ExifOrientationIsAppliedInEitherByteOrder(int orientation, bool littleEndian)
    {
        string p = ExifJpeg("o" + orientation + ".jpg", orientation, littleEndian);
        // LoadOrientedBitmap is reached on MainForm itself, with no form instance, and given the
        // file path.
        using (var b = (Bitmap)Priv.Call(typeof(MainForm), "LoadOrientedBitmap", p))
        {
            // Orientation 8 swaps the size to 20x40 with blue at the top (10,5) and red at the
            // bottom (10,35); the other cases keep 40x20 and put blue at x 5 and red at x 35.
            if (orientation == 8) { Assert.Equal(new Size(20, 40), b.Size); Assert.True(Bluish(b.GetPixel(10, 5))); Assert.True(Reddish(b.GetPixel(10, 35))); }
            else { Assert.Equal(new Size(40, 20), b.Size); Assert.True(Bluish(b.GetPixel(5, 10))); Assert.True(Reddish(b.GetPixel(35, 10))); }
        }
    }

    [Fact]
    public void AFileThatIsNoPictureFailsWithoutARow()
    {
        string p = Path.Combine(dir, "broken.jpg");
        File.WriteAllText(p, "this is not a picture");
        var it = Add(p);
        Verb("↻ Rotate right");
        // The rotate verb must log its failure instead of adding a row.
        Pump(() => Log.Any(l => l.StartsWith("[PHOTO] rotated failed")));
        Assert.Contains(Log, l => l.StartsWith("[PHOTO] rotated failed"));
        Priv.Call(f, "ProcessSelectedItem");
        // Waits for both conditions together: the row shows ERROR and activeJobId has been
        // cleared, so a failed job does not block later ones.
        Pump(() => it.Status == "ERROR" && Priv.Get(f, "activeJobId") == null);
        Assert.Equal("ERROR", it.Status);
        Assert.Null(Priv.Get(f, "activeJobId"));
        // Still one row: neither the failed verb nor the failed processing added an output row.
        Assert.Single(Queue);
    }

    [Fact]
    public void QrEncoderRefusesTextOverTheLimitAndKeepsNonAscii()
    {
        var qr = typeof(MainForm).Assembly.GetType("WinampEverything.QrCode");
        // 2331 characters are accepted and 2332 return null, pinning the exact limit.
        Assert.Null(Priv.Call(qr, "Encode", new string('x', 2332)));
        Assert.NotNull(Priv.Call(qr, "Encode", new string('x', 2331)));
        // Encode returns the module grid as bool[,], which Render then turns into a Bitmap.
        var modules = (bool[,])Priv.Call(qr, "Encode", "Grüße aus Köln ✓");
        string p = Path.Combine(dir, "utf8.png");
        using (var b = (Bitmap)Priv.Call(qr, "Render", modules, 8)) b.Save(p, ImageFormat.Png);
        // The umlauts, ß and check mark must decode back unchanged.
        Assert.Equal("Grüße aus Köln ✓", ReadQr(p));
    }
}
