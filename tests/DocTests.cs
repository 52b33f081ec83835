/*
 * Builds small documents by hand in the scratch folder and runs the form's document readers and
 * converters on them. The documents are Latin-1 and UTF-16 text, an xlsx package, a MIME mail, a
 * compound-file .msg, iCalendar, GPX, PNGs with drawn text, and raw PDFs. Extract calls
 * TryExtractDocumentText directly. Job tests add ready rows with Row, select one, start a Run* job
 * and wait with Until for Idle plus the expected queue length. PDF outputs are checked with
 * poppler's pdfinfo and pdftotext, and an empty stderr counts as a clean file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using WinampEverything;

// The document jobs (J64-J79) through the form's own code. PDF pages are rendered by the
// PowerShell stand-in in stubs/ (poppler's pdftoppm); OCR is tesseract; PDFs are checked with
// poppler's pdfinfo/pdftotext.
public class DocTests : FormTest
{
    /// <summary>
    /// With resultsApart set in the base class, the tests expect results under outDir while inputs
    /// stay in dir.
    /// </summary>
    public DocTests() : base(resultsApart: true) { }

    private List<string> Viewer => (List<string>)Priv.Get(f, "docViewportLines");

    private bool Idle() => Priv.Get(f, "activeJobId") == null;

    private string File_(string name, byte[] data)
    {
        string p = Path.Combine(dir, name);
        File.WriteAllBytes(p, data);
        return p;
    }

    private string File_(string name, string text) => File_(name, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Rows are added already finished, with READY status and Progress 100, and the new row's index
    /// is returned for Select.
    /// </summary>
    private int Row(string path, DeckCategory cat)
    {
        Queue.Add(new QueueItem { Title = Path.GetFileName(path), Url = path, IsLocal = true, Category = cat, Status = "READY", Progress = 100 });
        return Queue.Count - 1;
    }

    /// <summary>
    /// SelectQueueItem is the path a user's click takes, and it fills docViewportLines in the
    /// background, so callers wait for the viewer.
    /// </summary>
    private void Select(int i) => Priv.Call(f, "SelectQueueItem", i);

    private string Extract(string path)
    {
        // The second slot receives the method's out parameter. The method must return true even
        // when the text is empty, as the blank-PDF check shows.
        var args = new object[] { path, null };
        Assert.True((bool)typeof(MainForm).GetMethod("TryExtractDocumentText", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args));
        return (string)args[1];
    }

    private static (string Out, string Err) Run(string exe, string args)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up and
        // block the child.
        var err = p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (o, err.Result);
    }

    /// <summary>
    /// The page is white, 900×200 by default, with 40-point black sans text at (20, 50). Null text
    /// leaves a blank page, which gives a PDF with nothing to extract.
    /// </summary>
    private string Png(string name, string text, int w = 900, int h = 200)
    {
        string p = Path.Combine(dir, name);
        using (var b = new Bitmap(w, h))
        using (var g = Graphics.FromImage(b))
        using (var font = new Font(FontFamily.GenericSansSerif, 40))
        {
            g.Clear(Color.White);
            if (text != null) g.DrawString(text, font, Brushes.Black, 20, 50);
            b.Save(p, System.Drawing.Imaging.ImageFormat.Png);
        }
        return p;
    }

    private string Zip(string name, params (string Name, string Text)[] parts)
    {
        string p = Path.Combine(dir, name);
        // Each entry's writer is disposed before the next entry is created. This matters because a
        // zip archive in create mode accepts only one open entry at a time.
        using (var z = ZipFile.Open(p, ZipArchiveMode.Create))
            foreach (var (n, t) in parts)
                using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(t);
        return p;
    }

    /// <summary>
    /// The relationship types below are this namespace plus a suffix such as "/worksheet".
    /// </summary>
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    // A workbook whose shared strings and styles sit under names only its relationships give
    private string Xlsx() => Zip("budget.xlsx",
        ("_rels/.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='" + Rel + "/officeDocument' Target='xl/workbook.xml'/></Relationships>"),
        ("xl/workbook.xml", "<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='" + Rel + "'><sheets><sheet name='Budget' r:id='r1'/></sheets></workbook>"),
        ("xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='" + Rel + "/worksheet' Target='worksheets/s1.xml'/><Relationship Id='r2' Type='" + Rel + "/sharedStrings' Target='strs.xml'/><Relationship Id='r3' Type='" + Rel + "/styles' Target='st.xml'/></Relationships>"),
        ("xl/strs.xml", "<sst xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><si><t>Rent</t></si><si><t>=Food</t></si></sst>"),
        ("xl/st.xml", "<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><numFmts><numFmt numFmtId='164' formatCode='[h]:mm:ss'/></numFmts><cellXfs><xf numFmtId='0'/><xf numFmtId='14'/><xf numFmtId='164'/></cellXfs></styleSheet>"),
        ("xl/worksheets/s1.xml", "<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData><row r='1'><c r='A1' t='s'><v>0</v></c><c r='B1'><v>1200.5</v></c><c r='C1' t='b'><v>1</v></c><c r='D1' s='1'><v>45658</v></c><c r='E1' s='2'><v>1.5</v></c></row><row r='2'><c r='A2' t='s'><v>1</v></c><c r='B2'><v>-30</v></c></row></sheetData></worksheet>"));

    /// <summary>
    /// The subject is an ISO-8859-1 Q-encoded word, where =E9 becomes é. The body is
    /// quoted-printable UTF-8, where =C3=A9 becomes é. The single attachment is base64 of "hello
    /// attachment", and the parts are split on boundary XX.
    /// </summary>
    private string Eml() => File_("mail.eml",
        "From: Ann <ann@example.org>\r\nSubject: =?ISO-8859-1?Q?Caf=E9_plans?=\r\nContent-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n" +
        "--XX\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nSee you at the caf=C3=A9.\r\n" +
        "--XX\r\nContent-Type: text/plain; name=\"notes.txt\"\r\nContent-Disposition: attachment; filename=\"notes.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
        Convert.ToBase64String(Encoding.ASCII.GetBytes("hello attachment")) + "\r\n--XX--\r\n");

    [Fact]
    public void J64_SelectingADocRowShowsItsTextWrapped()
    {
        // Code page 28591 writes é, è and ë as single bytes with no BOM, so the reader must not
        // take the file as UTF-8. The count is 4 words in the phrase plus 80, which gives 84.
        string p = File_("notes.txt", Encoding.GetEncoding(28591).GetBytes("Café crème à Noël. " + string.Concat(Enumerable.Repeat("word ", 80))));
        Select(Row(p, DeckCategory.Doc));
        Until(() => Viewer.Count > 0 && Viewer[0].Contains("NOTES.TXT"));
        Assert.Contains("84 words", Viewer[1]);
        Assert.StartsWith("Café crème à Noël.", Viewer[3]);
        Assert.All(Viewer, l => Assert.True(l.Length <= 60, l));
        // A UTF-16 LE preamble followed by UTF-16 text must decode to the same word.
        Assert.Equal("héllo", Extract(File_("u16.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("héllo")).ToArray())));
    }

    [Fact]
    public void J65_WorkbookReadsAsRowsWithDatesAndDurations()
    {
        // Cell D1 has style 1, which is date format 14, so serial 45658 reads as 2025-01-01. E1
        // has style 2, the custom [h]:mm:ss format, so 1.5 days reads as 36:00:00. C1 is a boolean
        // 1, which reads as TRUE.
        string text = Extract(Xlsx());
        Assert.Contains("Rent | 1200.5 | TRUE | 2025-01-01 | 36:00:00", text);
        Assert.Contains("=Food | -30", text);
    }

    [Fact]
    public void J66_EmailShowsHeadersAttachmentsAndBody()
    {
        // The decoded subject, the attachment count with its name, and the decoded body must all
        // appear.
        string text = Extract(Eml());
        Assert.Contains("SUBJECT: Café plans", text);
        Assert.Contains("ATTACHMENTS (1): notes.txt", text);
        Assert.Contains("See you at the café.", text);
    }

    // An Outlook .msg: a compound file of 512-byte sectors (FAT, directory, mini FAT, mini stream)
    private string Msg(params (string Name, string Text)[] props)
    {
        // The mini stream collects every property's bytes, the mini FAT chains its 64-byte pieces,
        // and the single 512-byte directory sector holds the entries.
        var mini = new MemoryStream();
        var miniFat = new List<uint>();
        var dir = new byte[512];
        void Entry(int id, string name, byte type, uint child, uint right, uint start, uint size)
        {
            // Entries are 128 bytes, so one directory sector fits four entries: the root plus at
            // most three properties. The name is written as UTF-16 at the start of the entry.
            int o = id * 128;
            var n = Encoding.Unicode.GetBytes(name);
            Buffer.BlockCopy(n, 0, dir, o, n.Length);
            // The name length stored here counts the UTF-16 terminator. The type goes at 66 (2 for
            // a stream, 5 for the root), the left sibling is always none (0xFFFFFFFF), the right
            // sibling goes at 72, the child at 76, the start sector at 116 and the size at 120.
            BitConverter.GetBytes((ushort)(n.Length + 2)).CopyTo(dir, o + 64);
            dir[o + 66] = type;
            BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(dir, o + 68);
            BitConverter.GetBytes(right).CopyTo(dir, o + 72);
            BitConverter.GetBytes(child).CopyTo(dir, o + 76);
            BitConverter.GetBytes(start).CopyTo(dir, o + 116);
            BitConverter.GetBytes(size).CopyTo(dir, o + 120);
        }
        // Each property's UTF-16 text takes whole 64-byte mini sectors. "Ann Example" is 22 bytes,
        // so it takes 1 sector. The body is 116 characters, which is 232 bytes, so it takes 4
        // sectors.
        for (int i = 0; i < props.Length; i++)
        {
            var data = Encoding.Unicode.GetBytes(props[i].Text);
            uint first = (uint)miniFat.Count;
            int sectors = (data.Length + 63) / 64;
            // Each mini sector points to the next one, and the last is marked 0xFFFFFFFE, the end
            // of the chain.
            for (int k = 0; k < sectors; k++) miniFat.Add(k == sectors - 1 ? 0xFFFFFFFEu : first + (uint)k + 1);
            mini.Write(data, 0, data.Length);
            mini.Write(new byte[sectors * 64 - data.Length], 0, sectors * 64 - data.Length);
            // The stream names end in 001F, the Unicode string type. Entries link as right
            // siblings 1 → 2 → 3, so the root needs only one child.
            Entry(i + 1, "__substg1.0_" + props[i].Name + "001F", 2, 0xFFFFFFFF, i + 1 < props.Length ? (uint)(i + 2) : 0xFFFFFFFF, first, (uint)data.Length);
        }
        // This is the number of regular 512-byte sectors needed to hold the mini stream. For the
        // three test properties, 64 + 64 + 256 = 384 bytes, which fits in 1 sector.
        int miniSectors = (int)((mini.Length + 511) / 512);
        // The root starts the mini stream at sector 3, file offset 2048. That follows from the
        // layout of header, FAT in sector 0, directory in 1 and mini FAT in 2.
        Entry(0, "Root Entry", 5, 1, 0xFFFFFFFF, 3, (uint)mini.Length);
        // The file holds the 512-byte header, three fixed sectors and the mini stream's sectors.
        var file = new byte[512 * (4 + miniSectors)];
        // This is the compound-file signature at offset 0. After it come major version 3, byte
        // order 0xFFFE, sector shift 9 for 512 bytes and mini shift 6 for 64 bytes.
        BitConverter.GetBytes(0xE11AB1A1E011CFD0UL).CopyTo(file, 0);
        BitConverter.GetBytes((ushort)3).CopyTo(file, 26);
        BitConverter.GetBytes((ushort)0xFFFE).CopyTo(file, 28);
        BitConverter.GetBytes((ushort)9).CopyTo(file, 30);
        BitConverter.GetBytes((ushort)6).CopyTo(file, 32);
        // The header fields set here are: one FAT sector, the directory at sector 1, a 4096-byte
        // mini-stream cutoff, the mini FAT at sector 2 with one sector, no DIFAT sectors, and the
        // first DIFAT slot naming sector 0 as the FAT.
        foreach (var (at, v) in new[] { (44, 1u), (48, 1u), (56, 4096u), (60, 2u), (64, 1u), (68, 0xFFFFFFFEu), (72, 0u), (76, 0u) }) BitConverter.GetBytes(v).CopyTo(file, at);
        // The other 108 DIFAT slots in the header are marked unused.
        for (int k = 1; k < 109; k++) BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(file, 76 + k * 4);
        // FAT in sector 0: itself, the directory, the mini FAT, then the mini stream's chain
        var fat = new List<uint> { 0xFFFFFFFDu, 0xFFFFFFFEu, 0xFFFFFFFEu };
        // The mini stream's chain starts at FAT index 3. Each entry points to the following
        // sector, and the last is marked end of chain.
        for (int k = 0; k < miniSectors; k++) fat.Add(k == miniSectors - 1 ? 0xFFFFFFFEu : (uint)(4 + k));
        // The FAT goes into sector 0 at file offset 512, and unused entries are marked free with
        // 0xFFFFFFFF.
        for (int k = 0; k < 128; k++) BitConverter.GetBytes(k < fat.Count ? fat[k] : 0xFFFFFFFFu).CopyTo(file, 512 + k * 4);
        // Sector 1 at offset 1024 gets the directory, sector 2 at 1536 the mini FAT, and sector 3
        // at 2048 the mini stream.
        Buffer.BlockCopy(dir, 0, file, 1024, 512);
        for (int k = 0; k < 128; k++) BitConverter.GetBytes(k < miniFat.Count ? miniFat[k] : 0xFFFFFFFFu).CopyTo(file, 1536 + k * 4);
        Buffer.BlockCopy(mini.ToArray(), 0, file, 2048, (int)mini.Length);
        return File_("mail.msg", file);
    }

    [Fact]
    public void AnOutlookMsgShowsSenderSubjectAndBody()
    {
        // Property tags 0C1A, 0037 and 1000 must come out as the FROM line, the SUBJECT line and
        // the body, in that order.
        string text = Extract(Msg(("0C1A", "Ann Example"), ("0037", "Quarterly plan"), ("1000", "Please read the plan before Friday. " + new string('x', 80))));
        // The carriage returns are removed so either line ending passes. The 80 x's fall after the
        // prefix being checked.
        Assert.StartsWith("FROM: Ann Example\nSUBJECT: Quarterly plan\n\nPlease read the plan before Friday.", text.Replace("\r", ""));
    }

    [Fact]
    public void J67_CalendarShowsTheEvent()
    {
        // The escaped comma in LOCATION ("\,") must come out as a plain comma.
        string text = Extract(File_("party.ics", "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:Garden party\r\nDTSTART:20261220T150000Z\r\nLOCATION:12 Elm St\\, Springfield\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n"));
        Assert.Contains("Garden party", text);
        Assert.Contains("12 Elm St, Springfield", text);
    }

    [Fact]
    public void J68_GpxShowsTheTrack()
    {
        // The track's name must appear, along with a maps link built from its points.
        string text = Extract(File_("walk.gpx", "<gpx xmlns='http://www.topografix.com/GPX/1/1'><metadata><name>Morning walk</name></metadata><trk><trkseg><trkpt lat='51.5' lon='-0.12'/><trkpt lat='51.51' lon='-0.12'/></trkseg></trk></gpx>"));
        Assert.Contains("Morning walk", text);
        Assert.Contains("google.com/maps", text);
    }

    [Fact]
    public void J69_QueuedPicturesBecomeOnePdfPageEach()
    {
        // The two pictures differ in size, 900×200 and 300×300. Each must still get its own page,
        // and the PDF is appended as the third row.
        Row(Png("a.png", "A"), DeckCategory.Image);
        Row(Png("b.png", "B", 300, 300), DeckCategory.Image);
        Priv.Call(f, "RunDocPdfJob");
        Until(() => Idle() && Queue.Count == 3);
        string pdf = Queue[2].Url;
        // The output name carries an eight-digit and a six-digit timestamp part.
        Assert.Matches(@"WinampEverything_\d{8}_\d{6}\.pdf$", pdf);
        var (info, err) = Run("pdfinfo", "\"" + pdf + "\"");
        // pdfinfo pads its "Pages:" label with spaces, so the exact spacing is part of the
        // expected text.
        Assert.Contains("Pages:           2", info);
        Assert.Equal("", err);
        Assert.Equal("=== DOC → PDF COMPLETE ===", Viewer[0]);
    }

    [Fact]
    public void J70_TextBecomesAPlainTextPdfThatPopplerReadsCleanly()
    {
        // There are 70 lines, each containing parentheses, which PDF string syntax must escape.
        // They must spill onto a second page, with a "page 2 / 2" footer.
        Select(Row(File_("story.txt", string.Join("\n", Enumerable.Range(1, 70).Select(i => "Line " + i + " of the story (with brackets)"))), DeckCategory.Doc));
        Priv.Call(f, "RunDocToPdfJob");
        Until(() => Idle() && Queue.Count == 2);
        // The PDF is written into outDir and takes its name from the text file, story.txt →
        // story.pdf.
        string pdf = Path.Combine(outDir, "story.pdf");
        Assert.Equal(pdf, Queue[1].Url);
        var (text, err) = Run("pdftotext", "\"" + pdf + "\" -");
        Assert.Equal("", err);   // a stream left open or a BT inside a BT makes poppler complain
        Assert.Contains("Line 70 of the story (with brackets)", text);
        Assert.Contains("page 2 / 2", text);
    }

    [Fact]
    public void J71_PdfPagesBecomeQueuedPngs()
    {
        Row(Png("a.png", "A"), DeckCategory.Image);
        Row(Png("b.png", "B"), DeckCategory.Image);
        string pdf = Path.Combine(dir, "two.pdf");
        // A two-page PDF is built from the pictures. The queue is then cleared so that the PDF row
        // is the only input.
        Priv.Call(typeof(MainForm), "WriteImagesToPdf", new List<string> { Queue[0].Url, Queue[1].Url }, pdf);
        Queue.Clear();
        Select(Row(pdf, DeckCategory.Doc));
        Priv.Call(f, "RunPdfToPngJob");
        Until(() => Idle() && Queue.Count == 3);
        Assert.All(Queue.Skip(1), q => Assert.Equal(DeckCategory.Image, q.Category));
        // The pages go into a "<name>_pages" folder as "page 001.png", "page 002.png" and so on,
        // each rendered at GetDocPageWidth pixels wide.
        Assert.Equal(Path.Combine(outDir, "two_pages", "page 002.png"), Queue[2].Url);
        using (var img = Image.FromFile(Queue[1].Url)) Assert.Equal((int)Priv.Call(f, "GetDocPageWidth"), img.Width);
    }

    [Fact]
    public void J72_OcrReadsAScannedPdfAndSavesTheText()
    {
        // The PDF holds only a picture of the text, with no text layer, so OCR is the only way to
        // read it. The wait is raised to 60 s for tesseract.
        string png = Png("scan.png", "INVOICE 42 PAID");
        string pdf = Path.Combine(dir, "scan.pdf");
        Priv.Call(typeof(MainForm), "WriteImagesToPdf", new List<string> { png }, pdf);
        Select(Row(pdf, DeckCategory.Doc));
        Priv.Call(f, "RunDocOcrOrTextJob");
        // The recognised text is saved as "<name> (ocr).txt" in outDir and is also shown in the
        // viewer.
        Until(() => Idle() && Queue.Count == 2, 60000);
        Assert.Equal(Path.Combine(outDir, "scan (ocr).txt"), Queue[1].Url);
        Assert.Contains("INVOICE 42", File.ReadAllText(Queue[1].Url));
        Assert.Contains(Viewer, l => l.Contains("INVOICE 42"));
    }

    [Fact]
    public void J73_NumberRenamesTheQueuedFilesInQueueOrder()
    {
        // Numbering follows queue order, not name order, so b.txt becomes 01 and a.txt becomes 02.
        // The files are renamed on disk and the rows updated.
        Row(File_("b.txt", "b"), DeckCategory.Doc);
        Row(File_("a.txt", "a"), DeckCategory.Doc);
        Priv.Call(f, "RunDocBatchRename");
        Assert.Equal(new[] { "01 - b.txt", "02 - a.txt" }, Queue.Select(q => Path.GetFileName(q.Url)));
        Assert.True(File.Exists(Path.Combine(dir, "02 - a.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
    }

    [Fact]
    public void J74_EachSheetIsSavedAsACsv()
    {
        Priv.Call(f, "SaveSheetsAsCsv", Xlsx());
        Until(() => Idle() && Queue.Count == 1);
        string csv = Path.Combine(outDir, "budget (Budget).csv");
        Assert.Equal(csv, Queue[0].Url);
        // The CSV starts with a UTF-8 BOM and uses CRLF line ends. A cell beginning with "=" gets
        // a leading apostrophe, so a spreadsheet opening the file shows "=Food" as text.
        Assert.Equal("\uFEFFRent,1200.5,TRUE,2025-01-01,36:00:00\r\n'=Food,-30\r\n", Encoding.UTF8.GetString(File.ReadAllBytes(csv)));
    }

    [Fact]
    public void J75_AttachmentsAreSavedWithoutAStrayZoneFile()
    {
        // Attachments go into a folder named after the decoded subject. It must hold exactly
        // notes.txt, with no second file such as a zone marker beside it.
        Priv.Call(f, "SaveEmailAttachments", Eml());
        Until(() => Idle() && Queue.Count > 0);
        string folder = Directory.GetDirectories(outDir).Single();
        Assert.StartsWith("Attachments from Café plans ", Path.GetFileName(folder));
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.Equal("hello attachment", File.ReadAllText(Path.Combine(folder, "notes.txt")));
    }

    [Fact]
    public void J76_AComicOpensAsOneImageRowPerPage()
    {
        // The pages p1, p2 and p10 must queue in numeric order; a plain ordinal sort would put p10
        // before p2. They are unpacked under ComicsDir, which the test deletes afterwards.
        string cbz = Path.Combine(dir, "comic.cbz");
        using (var z = ZipFile.Open(cbz, ZipArchiveMode.Create))
            foreach (var n in new[] { "p1.png", "p2.png", "p10.png" }) z.CreateEntryFromFile(Png(n, n, 100, 100), n);
        Assert.True((bool)Priv.Call(f, "TryOpenComic", cbz));
        Until(() => Queue.Count == 3);
        Assert.Equal(new[] { "p1.png", "p2.png", "p10.png" }, Queue.Select(q => Path.GetFileName(q.Url)));
        string cache = Path.GetDirectoryName(Queue[0].Url);
        Assert.StartsWith((string)Priv.Get(typeof(MainForm), "ComicsDir"), cache);
        Directory.Delete(cache, true);
    }

    /// <summary>
    /// The queue is cleared so the single text row is the selection whose contents decide which
    /// verbs the file menu offers.
    /// </summary>
    private List<string> Menu(string path)
    {
        Queue.Clear();
        Select(Row(path, DeckCategory.Doc));
        var m = (ContextMenuStrip)Priv.Call(f, "BuildFileMenu");
        return m.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
    }

    [Fact]
    public void J77_SnippetRowsGetTheirVerbs()
    {
        // The snippets are a hex colour, an ISBN-13, 64 hex characters (the length of a SHA-256),
        // a Unix timestamp and base64 whose decoded text starts with "%PDF-".
        Assert.Contains("📋 Copy it as #FF8800", Menu(File_("c.txt", "#ff8800")));
        Assert.Contains("📚 Look the book up on Open Library", Menu(File_("i.txt", "978-0-306-40615-7")));
        Assert.Contains(Menu(File_("h.txt", new string('a', 64))), t => t.StartsWith("#️⃣ Compare it with a file's SHA-256"));
        Assert.Contains(Menu(File_("t.txt", "1700000000")), t => t.StartsWith("📋 Copy the date: Tue 14 Nov 2023"));
        Assert.Contains(Menu(File_("b.txt", Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 a small thing")))), t => t.StartsWith("💾 Save it as a PDF file"));
    }

    [Fact]
    public void J78_TheLinksInATextFileAreQueued()
    {
        Queue.Clear();
        // The period right after the second link must not become part of it. Clicking the verb
        // queues both links after the text row.
        Select(Row(File_("links.txt", "See https://example.org/a and https://example.org/b."), DeckCategory.Doc));
        var m = (ContextMenuStrip)Priv.Call(f, "BuildFileMenu");
        Assert.Contains(m.Items.Cast<ToolStripItem>(), i => i.Text.StartsWith("🔳 A QR code of the text"));
        m.Items.Cast<ToolStripItem>().Single(i => i.Text == "🔗 Queue the 2 links in it").PerformClick();
        Assert.Equal(new[] { "https://example.org/a", "https://example.org/b" }, Queue.Skip(1).Select(q => q.Url));
    }

    [Fact]
    public void AnEmptyFileAndAPdfWithoutTextSaySo()
    {
        // An empty file shows "(no text in this file)" in the viewer's third line. A PDF made from
        // a blank picture extracts to "".
        Select(Row(File_("empty.txt", ""), DeckCategory.Doc));
        Until(() => Viewer.Count > 0 && Viewer[0].Contains("EMPTY.TXT"));
        Assert.Equal("(no text in this file)", Viewer[2]);
        string pdf = Path.Combine(dir, "blank.pdf");
        Priv.Call(typeof(MainForm), "WriteImagesToPdf", new List<string> { Png("blank.png", null) }, pdf);
        Assert.Equal("", Extract(pdf));
    }

    [Fact]
    public void PdfTextComesThroughCompressedStreamsAndUnicodeMaps()
    {
        // A content stream in FlateDecode; a two-byte font whose ToUnicode maps codes back to letters
        byte[] Z(string s)
        {
            var ms = new MemoryStream();
            // 0x78 0x9C is a zlib header in front of the raw deflate data. leaveOpen keeps the
            // stream readable after the deflater is disposed and flushed.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) { var b = Encoding.ASCII.GetBytes(s); d.Write(b, 0, b.Length); }
            return ms.ToArray();
        }
        // In the ToUnicode map, code 0001 maps to U+0048 "H", and codes 0010 to 0012 map to U+0061
        // to U+0063, "abc".
        var cmap = Z("begincodespacerange <0000> <FFFF> endcodespacerange 1 beginbfchar <0001> <0048> endbfchar 1 beginbfrange <0010> <0012> <0061> endbfrange");
        // The kerning gap of -300 inside the TJ array must become a space. The Td move starts a
        // new line. The octal \351 is é in WinAnsi, and \( \) are literal parentheses. The F2 hex
        // string 0001 0010 0011 0012 maps to "Habc".
        var content = Z("BT /F1 12 Tf 72 720 Td [(Kerned) -300 (words)] TJ 0 -14 Td (caf\\351 \\(open\\)) Tj ET BT /F2 12 Tf 1 0 0 1 72 680 Tm <0001001000110012> Tj ET");
        var pdf = new MemoryStream();
        // Latin-1 writes each character as one byte, so the text parts of the file come out byte
        // for byte.
        void W(string s) { var b = Encoding.GetEncoding(28591).GetBytes(s); pdf.Write(b, 0, b.Length); }
        W("%PDF-1.5\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
        W("2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 /Resources << /Font << /F1 5 0 R /F2 6 0 R >> >> >> endobj\n");
        W("3 0 obj << /Type /Page /Parent 2 0 R /Contents 4 0 R >> endobj\n");
        // Its length is another object, one whose number has two digits
        W("4 0 obj << /Length 12 0 R /Filter /FlateDecode >>\nstream\n"); pdf.Write(content, 0, content.Length); W($"\nendstream endobj\n12 0 obj {content.Length} endobj\n");
        // F1 is a one-byte WinAnsi font. F2 is a Type0 Identity-H font, so its codes can only
        // become letters through object 7's map.
        W("5 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> endobj\n");
        W("6 0 obj << /Type /Font /Subtype /Type0 /Encoding /Identity-H /ToUnicode 7 0 R >> endobj\n");
        // The file carries no cross-reference table, only a trailer naming the catalog.
        W($"7 0 obj << /Length {cmap.Length} /Filter /FlateDecode >>\nstream\n"); pdf.Write(cmap, 0, cmap.Length); W("\nendstream endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
        Assert.Equal("Kerned words\ncafé (open)\nHabc", Extract(File_("hand.pdf", pdf.ToArray())));
    }

    [Fact]
    public void HtmlToTextDropsScriptsAndKeepsBlocksApart()
    {
        // The title inside head and the script, along with the <p> it contains, must vanish, and
        // &amp; is decoded. Paragraphs are separated by a blank line, list items get bullets, and
        // <br> becomes a single newline.
        string text = (string)Priv.Call(typeof(MainForm), "HtmlToText", "<head><title>T</title></head><p>Fish &amp; chips<script>var x='<p>no</p>';</script></p><ul><li>one</li><li>two</li></ul>A<br>B");
        Assert.Equal("Fish & chips\n\n• one\n• two\nA\nB", text);
    }

    [Fact]
    public void NumberingTwiceKeepsOneNumber()
    {
        // A file already named "01 - x.txt" keeps its one number. After two runs, y.txt gets 02
        // and nothing is numbered twice.
        Row(File_("01 - x.txt", "x"), DeckCategory.Doc);
        Row(File_("y.txt", "y"), DeckCategory.Doc);
        Priv.Call(f, "RunDocBatchRename");
        Priv.Call(f, "RunDocBatchRename");
        Assert.Equal(new[] { "01 - x.txt", "02 - y.txt" }, Queue.Select(q => Path.GetFileName(q.Url)));
    }
}
