using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Media;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // The doc viewer: its wrapped lines, how far it is scrolled, and where it was last drawn
        // (logical units, for the wheel's hit-test).
        private List<string> docViewportLines = new List<string>();
        private int docScrollOffset;
        private Rectangle docScreenRect;
        private const int DocWrapCols = 60;

        private static readonly XNamespace XlMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace PptMain = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private static readonly XNamespace DrawMain = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace OxRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        // Renders every page with Windows' own PDF renderer and prints each saved PNG's name, one
        // a line, as soon as it is written (RenderPdfPages reads them live).
        private const string PdfRenderScript = @"param([string]$PdfPath, [string]$OutDir, [int]$Width = 1600)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$ext = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 }
$asOp = $ext | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
$asAction = $ext | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' } | Select-Object -First 1
function Await($op, [Type]$type) { $t = $asOp.MakeGenericMethod($type).Invoke($null, @($op)); $t.Wait() | Out-Null; $t.Result }
function AwaitAction($op) { $t = $asAction.Invoke($null, @($op)); $t.Wait() | Out-Null }
[Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime] | Out-Null
[Windows.Storage.StorageFolder, Windows.Storage, ContentType = WindowsRuntime] | Out-Null
[Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType = WindowsRuntime] | Out-Null
[Windows.Storage.Streams.IRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime] | Out-Null
$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($PdfPath)) ([Windows.Storage.StorageFile])
$doc = Await ([Windows.Data.Pdf.PdfDocument]::LoadFromFileAsync($file)) ([Windows.Data.Pdf.PdfDocument])
$folder = Await ([Windows.Storage.StorageFolder]::GetFolderFromPathAsync($OutDir)) ([Windows.Storage.StorageFolder])
for ($i = 0; $i -lt $doc.PageCount; $i++) {
    $page = $doc.GetPage($i)
    $opt = New-Object Windows.Data.Pdf.PdfPageRenderOptions
    $opt.DestinationWidth = [uint32]$Width
    $name = 'page {0:D3}.png' -f ($i + 1)
    $out = Await ($folder.CreateFileAsync($name, [Windows.Storage.CreationCollisionOption]::ReplaceExisting)) ([Windows.Storage.StorageFile])
    $stream = Await ($out.OpenAsync([Windows.Storage.FileAccessMode]::ReadWrite)) ([Windows.Storage.Streams.IRandomAccessStream])
    AwaitAction ($page.RenderToStreamAsync($stream, $opt))
    $stream.Dispose(); $page.Dispose()
    Write-Output $name
}
";

        // Comics are unpacked once and kept, like the speech models.
        private static string ComicsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WinampEverything", "comics");

        private bool IsImagePath(string p) => !string.IsNullOrEmpty(p) && CategoryOfExt(Path.GetExtension(p)) == DeckCategory.Image;

        // A selected Doc row: its text in the viewer. Reading a big PDF or workbook takes a moment,
        // so it runs off the UI thread; ShowDocText marshals back.
        private void ShowDocumentText(QueueItem item)
        {
            string path = !string.IsNullOrEmpty(item.OutputFilePath) && File.Exists(item.OutputFilePath) ? item.OutputFilePath : item.Url;
            if (!File.Exists(path)) return;
            Task.Run(() =>
            {
                string header = "=== " + Path.GetFileName(path).ToUpperInvariant() + " ===";
                string text;
                if (!TryExtractDocumentText(path, out text)) text = "(this file can't be read as text here)";
                else if (string.IsNullOrWhiteSpace(text))
                    text = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        ? "(no text in this PDF: it may be scanned pages; 🔤 OCR reads them)"
                        : "(no text in this file)";
                // A slow read must not replace the text of a row picked meanwhile.
                if (selectedIndex >= 0 && selectedIndex < queue.Count && queue[selectedIndex] != item) return;
                ShowDocText(header, text);
            });
        }

        // The text of a document by its type; false when the type has no reader or the read failed.
        private bool TryExtractDocumentText(string path, out string text)
        {
            text = null;
            try
            {
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".pdf": text = new PdfFile(File.ReadAllBytes(path)).Text(); break;
                    case ".html": case ".htm": case ".xhtml": text = HtmlToText(DecodePage(File.ReadAllBytes(path), null)); break;
                    case ".xlsx": case ".xlsm": text = XlsxToText(path); break;
                    case ".pptx": text = PptxToText(path); break;
                    // One char per byte, as the attachment saver reads it, so the MIME decoding
                    // sees the raw bytes.
                    case ".eml": text = EmlToText(File.ReadAllText(path, Encoding.Latin1)); break;
                    case ".msg": text = MsgToText(path); break;
                    case ".ics": text = IcsToText(ReadTextAnyEncoding(path)); break;
                    case ".vcf": text = VcfToText(ReadTextAnyEncoding(path)); break;
                    case ".gpx": text = GpxToText(path); break;
                    case ".kml": text = KmlToText(path); break;
                    default:
                        // Anything else is read when it is text: a NUL in the first 8 KB marks a
                        // binary file (docx, zip, pictures).
                        var head = new byte[8192];
                        int n;
                        using (var fs = File.OpenRead(path)) n = fs.Read(head, 0, head.Length);
                        // UTF-16 text (its byte-order mark first) is full of NULs: read by its mark
                        if (HasUtf16Mark(head, n)) { text = File.ReadAllText(path); break; }
                        if (Array.IndexOf(head, (byte)0, 0, n) >= 0) return false;
                        text = ReadTextAnyEncoding(path);
                        break;
                }
                return text != null;
            }
            catch (Exception ex)
            {
                AddLog("[DOC] " + Path.GetFileName(path) + ": " + ex.Message);
                return false;
            }
        }

        // Readable text out of HTML: scripts and styles dropped, block ends as line breaks,
        // entities decoded. Text with no tags in it keeps its own line breaks.
        private static string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string s = html;
            if (Regex.IsMatch(s, @"<[a-zA-Z/!]"))
            {
                s = Regex.Replace(s, @"<(script|style|head|noscript|template|svg)\b.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                s = Regex.Replace(s, @"<!--.*?-->", " ", RegexOptions.Singleline);
                // Line breaks in the source are only spaces in HTML.
                s = Regex.Replace(s, @"\s+", " ");
                s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"<li\b[^>]*>", "\n• ", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"</?(p|div|h[1-6]|ul|ol|tr|table|section|article|header|footer|main|aside|nav|blockquote|pre|dl|dt|dd|figure|figcaption|title|body|html|form|hr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"</t[dh]\s*>", "  ", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"<[^>]*>", "");
            }
            s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ').Replace("\r\n", "\n").Replace('\r', '\n');
            s = string.Join("\n", s.Split('\n').Select(l => Regex.Replace(l, @"[ \t]+", " ").Trim()));
            return Regex.Replace(s, @"\n{3,}", "\n\n").Trim();
        }

        // One cell's text as Excel shows it: shared and inline strings, booleans, errors, dates by
        // their style, [h]:mm:ss durations, and plain numbers in invariant form.
        private static string XlCellText(XElement c, List<string> shared, List<bool> dateStyle, List<bool> elapsedStyle, bool date1904)
        {
            string t = (string)c.Attribute("t");
            string v = (string)c.Element(XlMain + "v");
            if (t == "inlineStr")
            {
                var isEl = c.Element(XlMain + "is");
                return isEl == null ? "" : string.Concat(isEl.Elements(XlMain + "t").Concat(isEl.Elements(XlMain + "r").Elements(XlMain + "t")).Select(x => x.Value));
            }
            if (v == null) return "";
            if (t == "s") return int.TryParse(v, out int si) && si >= 0 && si < shared.Count ? shared[si] : "";
            if (t == "b") return v == "1" ? "TRUE" : "FALSE";
            if (t == "e" || t == "str") return v;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return v;
            int style = (int?)c.Attribute("s") ?? 0;
            if (style >= 0 && style < elapsedStyle.Count && elapsedStyle[style])
            {
                long secs = (long)Math.Round(d * 86400);
                string sign = secs < 0 ? "-" : "";
                secs = Math.Abs(secs);
                return $"{sign}{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}";
            }
            if (style >= 0 && style < dateStyle.Count && dateStyle[style])
            {
                try
                {
                    // The 1904 system counts its days from 1904-01-01, 1462 days after Excel's 1900 origin.
                    DateTime dt = DateTime.FromOADate(d + (date1904 ? 1462 : 0));
                    if (d < 1 && !date1904) return dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    return dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                }
                catch (ArgumentException) { }
            }
            return d.ToString(CultureInfo.InvariantCulture);
        }

        // One page per picture, each the picture's own size at 96 dpi. JPEGs in RGB go in as they
        // are (DCTDecode); anything else is drawn on white and stored as a JPEG. Returns the pages
        // written.
        private static int WriteImagesToPdf(List<string> images, string outPath)
        {
            var pics = new List<(byte[] Jpeg, int W, int H)>();
            foreach (string path in images)
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(path);
                    using var img = Image.FromStream(new MemoryStream(raw));
                    if (img.RawFormat.Equals(ImageFormat.Jpeg) && img.PixelFormat == PixelFormat.Format24bppRgb) { pics.Add((raw, img.Width, img.Height)); continue; }
                    using var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.DrawImage(img, 0, 0, img.Width, img.Height); }
                    var codec = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                    using var ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                    using var ms = new MemoryStream();
                    bmp.Save(ms, codec, ep);
                    pics.Add((ms.ToArray(), img.Width, img.Height));
                }
                catch (Exception) { } // a file GDI+ can't decode (svg, heic) is left out
            }
            if (pics.Count == 0) throw new InvalidDataException("none of the pictures could be read");
            var offsets = new List<long>();
            using (var ms = new MemoryStream())
            {
                Encoding enc = Encoding.Latin1;
                void W(string s) { byte[] buf = enc.GetBytes(s); ms.Write(buf, 0, buf.Length); }
                void Obj(int num, string body) { offsets.Add(ms.Position); W(num + " 0 obj\n" + body + "\nendobj\n"); }
                W("%PDF-1.4\n%âãÏÓ\n");
                var kids = new StringBuilder();
                for (int p = 0; p < pics.Count; p++) kids.Append((4 + p * 3) + " 0 R ");
                Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
                Obj(2, "<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pics.Count + " >>");
                Obj(3, "<< /Producer (Winamp Everything) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ") >>");
                for (int p = 0; p < pics.Count; p++)
                {
                    int pageObj = 4 + p * 3, contObj = 5 + p * 3, imgObj = 6 + p * 3;
                    var (jpeg, w, h) = pics[p];
                    // A PDF page may be at most 14,400 points on a side.
                    double scale = Math.Min(0.75, 14400.0 / Math.Max(w, h));
                    string pw = (w * scale).ToString("0.##", CultureInfo.InvariantCulture), ph = (h * scale).ToString("0.##", CultureInfo.InvariantCulture);
                    Obj(pageObj, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + pw + " " + ph + "] /Resources << /XObject << /Im1 " + imgObj + " 0 R >> >> /Contents " + contObj + " 0 R >>");
                    byte[] cb = enc.GetBytes("q " + pw + " 0 0 " + ph + " 0 0 cm /Im1 Do Q\n");
                    offsets.Add(ms.Position);
                    W(contObj + " 0 obj\n<< /Length " + cb.Length + " >>\nstream\n"); ms.Write(cb, 0, cb.Length); W("\nendstream\nendobj\n");
                    offsets.Add(ms.Position);
                    W(imgObj + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
                    ms.Write(jpeg, 0, jpeg.Length); W("\nendstream\nendobj\n");
                }
                WritePdfTail(ms, offsets, 3);
                File.WriteAllBytes(outPath, ms.ToArray());
            }
            return pics.Count;
        }

        // A PDF's cross-reference table (one entry per object offset, in object order) and its trailer.
        private static void WritePdfTail(MemoryStream ms, List<long> offsets, int infoObj)
        {
            long xrefPos = ms.Position;
            var sb = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) sb.Append(o.ToString("D10") + " 00000 n \n");
            sb.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R /Info " + infoObj + " 0 R >>\nstartxref\n" + xrefPos + "\n%%EOF\n");
            byte[] b = Encoding.ASCII.GetBytes(sb.ToString());
            ms.Write(b, 0, b.Length);
        }

        // Doc 🔤 OCR: a PDF's own text where it has one, else its pages read by OCR; a picture by
        // OCR; any other document by its reader. Shown, copied and saved as a .txt.
        private void RunDocOcrOrTextJob()
        {
            string path = SelectedFilePath();
            if (path == null) { ShowOverrideMarquee("DOC: SELECT A DOCUMENT IN THE QUEUE", 1800); return; }
            if (!BeginDocJob("doc-ocr", "OCR / TEXT")) return;
            Task.Run(() =>
            {
                try
                {
                    string text = null, how = "TEXT";
                    if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        TryExtractDocumentText(path, out text);
                        // A scanned PDF has no text layer (or only a few stray characters).
                        if (Regex.Matches(text ?? "", @"\w").Count < 20) { livePhase = "PDF OCR"; text = PdfOcrText(path, 30); how = "OCR"; }
                    }
                    else if (IsImagePath(path)) { livePhase = "OCR"; text = TryWindowsOcr(path); how = "OCR"; }
                    else if (!TryExtractDocumentText(path, out text)) text = null;
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        AddLog("[OCR/TEXT] no text found in " + Path.GetFileName(path));
                        ShowOverrideMarquee("NO TEXT FOUND IN THAT FILE", 4000);
                        return;
                    }
                    string txt = UniqueOut(Path.GetFileNameWithoutExtension(path), how == "OCR" ? "ocr" : "text", "txt");
                    File.WriteAllText(txt, text, new UTF8Encoding(true));
                    ShowDocText("=== " + how + ": " + Path.GetFileName(path).ToUpperInvariant() + " ===", text);
                    BeginInvoke(new Action(() => SetClipboard(text)));
                    QueueResultFile(txt, DeckCategory.Doc, reveal: false);
                    AddLog($"[OCR/TEXT] {text.Length:N0} characters ({how}) -> {txt}");
                    ShowOverrideMarquee(how + ": TEXT COPIED AND SAVED AS " + Path.GetFileName(txt).ToUpperInvariant(), 4000);
                }
                catch (Exception ex) { AddLog("[OCR/TEXT ERR] " + ex.Message); ShowOverrideMarquee("OCR / TEXT FAILED — SEE LOG", 1800); }
                finally { EndDocJob(); }
            });
        }

        // Doc 🔢 NUMBER: every queued file renamed in queue order with a number in front,
        // "01 - name.ext". A number put there before is replaced, so a second run renumbers.
        private void RunDocBatchRename()
        {
            if (activeJobId != null) { ShowOverrideMarquee("TASK ALREADY RUNNING — HIT STOP FIRST!", 1800); return; }
            var rows = queue.Where(q => File.Exists(!string.IsNullOrEmpty(q.OutputFilePath) && File.Exists(q.OutputFilePath) ? q.OutputFilePath : q.Url)).ToList();
            if (rows.Count == 0) { ShowOverrideMarquee("NUMBER: QUEUE SOME FILES FIRST", 1800); return; }
            int width = Math.Max(2, rows.Count.ToString().Length), n = 0, done = 0;
            foreach (var q in rows)
            {
                n++;
                string from = !string.IsNullOrEmpty(q.OutputFilePath) && File.Exists(q.OutputFilePath) ? q.OutputFilePath : q.Url;
                string name = Regex.Replace(Path.GetFileName(from), @"^\d+ - ", "");
                string to = Path.Combine(Path.GetDirectoryName(from), n.ToString().PadLeft(width, '0') + " - " + name);
                if (to == from) { done++; continue; }
                if (File.Exists(to)) { AddLog("[NUMBER] skipped " + Path.GetFileName(from) + ": " + Path.GetFileName(to) + " already exists"); continue; }
                try { File.Move(from, to); }
                catch (Exception ex) { AddLog("[NUMBER] " + Path.GetFileName(from) + ": " + ex.Message); continue; }
                if (q.Url == from) q.Url = to;
                if (q.OutputFilePath == from) q.OutputFilePath = to;
                q.Title = Path.GetFileName(to);
                done++;
            }
            AddLog($"[NUMBER] {done} of {rows.Count} queued files numbered");
            ShowOverrideMarquee(done == rows.Count ? $"NUMBERED {done} FILES" : $"NUMBERED {done} OF {rows.Count} FILES - SEE LOG", 4000);
            Invalidate();
        }

        // The link menu's "read the page here": off the UI thread, the row becomes the saved text.
        private void ReadPageAsText(QueueItem item, string url)
        {
            // A download running on this row would write its own result into it.
            if (activeJobId == item.Id) { ShowOverrideMarquee("STOP THE DOWNLOAD OF THAT LINK FIRST", 3000); return; }
            ShowOverrideMarquee("READING THE PAGE...", 30000);
            Task.Run(() =>
            {
                bool ok = false;
                try { ok = TryReadPageAsText(item, url); }
                catch (Exception ex) { AddLog("[PAGE] " + url + ": " + ex.Message); }
                if (!ok) ShowOverrideMarquee("NO RECIPE OR ARTICLE TEXT ON THAT PAGE - SEE LOG", 5000);
                try { BeginInvoke(new Action(Invalidate)); } catch { }
            });
        }

        // A web page as text in the doc viewer: its recipe when it has one, else its article,
        // saved as a .txt. False when it is neither (or can't be fetched), so the caller goes on.
        private bool TryReadPageAsText(QueueItem item, string url)
        {
            if (IsMediaHost(url)) return false;
            string html = FetchHtml(url);
            if (html == null) { AddLog("[PAGE] " + url + ": no page could be read there"); return false; }
            // A list of pages (a JSON-LD ItemList, as round-up pages publish) keeps its links on the row for "Open all"
            var links = JsonLdNodes(html).Where(n => HasType(n, "ItemList") && n.TryGetProperty("itemListElement", out var l) && l.ValueKind == JsonValueKind.Array)
                .SelectMany(n => n.GetProperty("itemListElement").EnumerateArray())
                .Where(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                .Select(e => e.GetProperty("url").GetString()).ToList();
            if (links.Count > 0) item.Links = links;
            if (!TryParseRecipe(html, url, out string title, out string text) && !TryParseArticle(html, url, out title, out text)) return false;
            string path = UniqueOut(SafeName(title), "text", "txt");
            File.WriteAllText(path, text, new UTF8Encoding(true));
            item.Title = title; item.SourceUrl = url; item.Url = path; item.OutputFilePath = path; item.IsLocal = true;
            item.Category = DeckCategory.Doc; item.Status = "READY"; item.Progress = 100;
            AddLog("[PAGE] " + title + " -> " + path);
            ShowDocText(null, text);
            ShowOverrideMarquee("PAGE AS TEXT: " + title.ToUpperInvariant(), 5000);
            return true;
        }

        private sealed partial class PdfFile
        {
            // The whole file as one char per byte, so offsets found in Latin1Text index Data.
            public string Latin1Text;
            public byte[] Data;

            public PdfFile(byte[] data)
            {
                Data = data;
                Latin1Text = Encoding.Latin1.GetString(data);
                // Later definitions win: an incremental update appends the new version of an object.
                foreach (Match m in Regex.Matches(Latin1Text, @"(?<![0-9])(\d+)\s+\d+\s+obj\b"))
                    if (int.TryParse(m.Groups[1].Value, out int num)) ObjPos[num] = m.Index + m.Length;
                // Object streams (PDF 1.5) pack many small objects into one compressed stream.
                foreach (int num in ObjPos.Keys.ToList())
                {
                    string dict = Dict(num);
                    if (!Regex.IsMatch(dict, @"/Type\s*/ObjStm")) continue;
                    byte[] body = StreamBytes(num);
                    int count = IntOf(dict, "N"), first = IntOf(dict, "First");
                    if (body == null || first <= 0 || first > body.Length) continue;
                    string txt = Encoding.Latin1.GetString(body);
                    var nums = Regex.Matches(txt.Substring(0, first), @"\d+").Cast<Match>().Select(x => int.Parse(x.Value)).ToList();
                    for (int k = 0; k + 1 < nums.Count && k / 2 < count; k += 2)
                    {
                        int start = first + nums[k + 1], end = k + 3 < nums.Count ? first + nums[k + 3] : txt.Length;
                        if (start < txt.Length && end >= start && !ObjPos.ContainsKey(nums[k]) && !PackedObj.ContainsKey(nums[k]))
                            PackedObj[nums[k]] = txt.Substring(start, Math.Min(end, txt.Length) - start);
                    }
                }
            }

            // FlateDecode: a zlib stream is a 2-byte header, raw deflate data, and a checksum.
            // A damaged stream gives what could be inflated before the damage.
            public static byte[] Inflate(byte[] z)
            {
                var outMs = new MemoryStream();
                if (z.Length < 2) return z;
                try
                {
                    using var ds = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress);
                    var buf = new byte[65536];
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, n);
                }
                catch (InvalidDataException) { }
                return outMs.ToArray();
            }

            // An object's dictionary (the part before any stream), direct or packed.
            string Dict(int num)
            {
                if (ObjPos.TryGetValue(num, out int p))
                {
                    int end = Latin1Text.IndexOf("endobj", p, StringComparison.Ordinal);
                    int sm = Latin1Text.IndexOf("stream", p, StringComparison.Ordinal);
                    if (end < 0) end = Latin1Text.Length;
                    if (sm >= 0 && sm < end) end = sm;
                    return Latin1Text.Substring(p, end - p);
                }
                return PackedObj.TryGetValue(num, out var body) ? body : "";
            }

            static int RefNum(string v)
            {
                var m = Regex.Match(v ?? "", @"^\s*(\d+)\s+\d+\s+R");
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }

            // A value that may be "n 0 R" is followed to the object it names.
            string Resolve(string v)
            {
                int r = RefNum(v);
                return r >= 0 ? Dict(r) : v;
            }

            int IntOf(string dict, string key)
            {
                string v = Resolve(Val(dict, key));
                return int.TryParse(Regex.Match(v ?? "", @"-?\d+").Value, out int i) ? i : 0;
            }

            // The raw text of a key's value in a dictionary: a reference, an array, a dictionary,
            // a string or a single token.
            static string Val(string dict, string key)
            {
                var m = Regex.Match(dict ?? "", "/" + key + @"(?![A-Za-z0-9#_.-])\s*");
                if (!m.Success) return null;
                int i = m.Index + m.Length;
                var rm = Regex.Match(dict.Substring(i), @"^\d+\s+\d+\s+R\b");
                if (rm.Success) return rm.Value;
                if (i >= dict.Length) return "";
                char c = dict[i];
                if (c == '[' || (c == '<' && i + 1 < dict.Length && dict[i + 1] == '<') || c == '(')
                {
                    char open = c == '<' ? '<' : c, close = c == '[' ? ']' : c == '(' ? ')' : '>';
                    int depth = 0;
                    for (int j = i; j < dict.Length; j++)
                    {
                        if (c == '(' && dict[j] == '\\') { j++; continue; }
                        if (dict[j] == open) depth++;
                        else if (dict[j] == close && --depth == 0) return dict.Substring(i, j - i + 1 + (c == '<' ? 1 : 0));
                    }
                    return dict.Substring(i);
                }
                return Regex.Match(dict.Substring(i), @"^/?[^\s/\[\]<>()]+").Value;
            }

            // Every page's text in page order, pages apart by a blank line.
            public string Text()
            {
                var pages = new List<(int Num, string Res)>();
                var root = Regex.Matches(Latin1Text, @"/Root\s+(\d+)\s+\d+\s+R").Cast<Match>().LastOrDefault();
                if (root != null)
                {
                    int tree = RefNum(Val(Dict(int.Parse(root.Groups[1].Value)), "Pages"));
                    if (tree >= 0) WalkPages(tree, null, pages, new HashSet<int>());
                }
                // Without a usable page tree, every object that says it is a page, in number order.
                if (pages.Count == 0)
                    foreach (int num in ObjPos.Keys.Concat(PackedObj.Keys).Distinct().OrderBy(x => x))
                        if (Regex.IsMatch(Dict(num), @"/Type\s*/Page(?![a-z])")) pages.Add((num, Val(Dict(num), "Resources")));
                var sb = new StringBuilder();
                foreach (var (num, res) in pages)
                {
                    string t = PageText(num, res).Trim();
                    if (t.Length == 0) continue;
                    if (sb.Length > 0) sb.Append("\n\n");
                    sb.Append(t);
                }
                return sb.ToString();
            }

            void WalkPages(int num, string inheritedRes, List<(int, string)> pages, HashSet<int> seen)
            {
                if (!seen.Add(num)) return;
                string d = Dict(num);
                string res = Val(d, "Resources") ?? inheritedRes;
                string kids = Resolve(Val(d, "Kids"));
                if (kids == null) { pages.Add((num, res)); return; }
                foreach (Match k in Regex.Matches(kids, @"(\d+)\s+\d+\s+R")) WalkPages(int.Parse(k.Groups[1].Value), res, pages, seen);
            }

            string PageText(int num, string res)
            {
                string contents = Val(Dict(num), "Contents");
                if (contents == null) return "";
                // /Contents is one stream or an array of them (itself perhaps behind a reference).
                if (RefNum(contents) >= 0 && !Dict(RefNum(contents)).Contains("/Length")) contents = Resolve(contents);
                var ms = new MemoryStream();
                foreach (Match m in Regex.Matches(contents, @"(\d+)\s+\d+\s+R"))
                {
                    byte[] b = StreamBytes(int.Parse(m.Groups[1].Value));
                    if (b != null) { ms.Write(b, 0, b.Length); ms.WriteByte(10); }
                }
                var fonts = new Dictionary<string, int>();
                string fontDict = Resolve(Val(Resolve(res) ?? "", "Font"));
                if (fontDict != null)
                    foreach (Match f in Regex.Matches(fontDict, @"/([^\s/\[\]<>()]+)\s+(\d+)\s+\d+\s+R"))
                        fonts[f.Groups[1].Value] = int.Parse(f.Groups[2].Value);
                return RunContent(Encoding.Latin1.GetString(ms.ToArray()), fonts);
            }

            PdfFont Font(int num)
            {
                if (FontCache.TryGetValue(num, out var f)) return f;
                return FontCache[num] = new PdfFont(this, Dict(num));
            }

            // Runs the text operators of a content stream: strings are shown in their font,
            // moves to another line give a line break, wide gaps give a space.
            string RunContent(string cs, Dictionary<string, int> fonts)
            {
                var sb = new StringBuilder();
                var ops = new List<object>();
                PdfFont font = null;
                double lastY = double.NaN;
                void Line() { while (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--; if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n'); }
                void Space() { if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1])) sb.Append(' '); }
                void Show(object o) { if (o is byte[] b) sb.Append(font != null ? font.Decode(b) : PdfFont.WinAnsi.GetString(b)); }
                double Num(int back) => ops.Count >= back && ops[ops.Count - back] is double d ? d : 0;
                int i = 0;
                var stack = new Stack<List<object>>();
                while (i < cs.Length)
                {
                    char c = cs[i];
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    if (c == '%') { while (i < cs.Length && cs[i] != '\n' && cs[i] != '\r') i++; continue; }
                    if (c == '(') { ops.Add(LiteralString(cs, ref i)); continue; }
                    if (c == '<' && i + 1 < cs.Length && cs[i + 1] == '<') { ops.Add("<<"); i += 2; continue; }
                    if (c == '>' && i + 1 < cs.Length && cs[i + 1] == '>') { i += 2; continue; }
                    if (c == '<')
                    {
                        int e = cs.IndexOf('>', i);
                        if (e < 0) break;
                        string hex = Regex.Replace(cs.Substring(i + 1, e - i - 1), @"[^0-9A-Fa-f]", "");
                        if (hex.Length % 2 == 1) hex += "0";
                        var b = new byte[hex.Length / 2];
                        for (int k = 0; k < b.Length; k++) b[k] = Convert.ToByte(hex.Substring(k * 2, 2), 16);
                        ops.Add(b); i = e + 1; continue;
                    }
                    if (c == '[') { stack.Push(ops); ops = new List<object>(); i++; continue; }
                    if (c == ']') { var arr = ops; ops = stack.Count > 0 ? stack.Pop() : new List<object>(); ops.Add(arr); i++; continue; }
                    int st = i;
                    if (c == '/') i++;
                    while (i < cs.Length && !char.IsWhiteSpace(cs[i]) && "()<>[]{}/%".IndexOf(cs[i]) < 0) i++;
                    if (i == st) { i++; continue; }
                    string tok = cs.Substring(st, i - st);
                    if (c == '/') { ops.Add(tok); continue; }
                    if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double num)) { ops.Add(num); continue; }
                    if (stack.Count > 0) continue; // an operator inside an array is malformed; skip it
                    switch (tok)
                    {
                        case "Tf":
                            string name = ops.Count >= 2 ? ops[ops.Count - 2] as string : null;
                            font = name != null && fonts.TryGetValue(name.TrimStart('/'), out int fn) ? Font(fn) : null;
                            break;
                        case "Tj": if (ops.Count > 0) Show(ops[ops.Count - 1]); break;
                        case "'": case "\"": Line(); if (ops.Count > 0) Show(ops[ops.Count - 1]); break;
                        case "TJ":
                            if (ops.Count > 0 && ops[ops.Count - 1] is List<object> items)
                                foreach (var it in items)
                                    if (it is double kern) { if (kern < -180) Space(); }
                                    else Show(it);
                            break;
                        case "T*": Line(); break;
                        case "Td": case "TD":
                            if (Num(1) != 0) Line(); else if (Num(2) > 0) Space();
                            break;
                        case "Tm":
                            if (double.IsNaN(lastY) || Math.Abs(Num(1) - lastY) > 0.5) Line(); else Space();
                            lastY = Num(1);
                            break;
                        case "BT": break;
                        case "ET": Space(); break;
                        case "BI":
                            // An inline picture's bytes run from ID to EI and are no text.
                            int ei = cs.IndexOf("EI", i, StringComparison.Ordinal);
                            i = ei < 0 ? cs.Length : ei + 2;
                            break;
                    }
                    ops.Clear();
                }
                return sb.ToString();
            }

            static byte[] LiteralString(string s, ref int i)
            {
                var o = new List<byte>();
                int depth = 0;
                for (; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '(') { if (depth++ > 0) o.Add((byte)c); continue; }
                    if (c == ')') { if (--depth == 0) { i++; break; } o.Add((byte)c); continue; }
                    if (c != '\\') { o.Add((byte)c); continue; }
                    if (++i >= s.Length) break;
                    c = s[i];
                    switch (c)
                    {
                        case 'n': o.Add(10); break;
                        case 'r': o.Add(13); break;
                        case 't': o.Add(9); break;
                        case 'b': o.Add(8); break;
                        case 'f': o.Add(12); break;
                        case '\r': if (i + 1 < s.Length && s[i + 1] == '\n') i++; break;
                        case '\n': break;
                        default:
                            if (c >= '0' && c <= '7')
                            {
                                int v = 0, k = 0;
                                while (k < 3 && i < s.Length && s[i] >= '0' && s[i] <= '7') { v = v * 8 + (s[i] - '0'); i++; k++; }
                                i--;
                                o.Add((byte)v);
                            }
                            else o.Add((byte)c);
                            break;
                    }
                }
                return o.ToArray();
            }

            public string ToUnicodeOf(string fontDict, out int codeBytes)
            {
                codeBytes = Regex.IsMatch(fontDict, @"/Subtype\s*/Type0") ? 2 : 1;
                int r = RefNum(Val(fontDict, "ToUnicode"));
                byte[] b = r >= 0 ? StreamBytes(r) : null;
                return b == null ? null : Encoding.Latin1.GetString(b);
            }

            public string DictOf(string v) => Resolve(v);
            public static string ValueOf(string dict, string key) => Val(dict, key);
        }

        // A font of a PDF page: how its string bytes turn into text (its ToUnicode map, else its
        // single-byte encoding), made once per font object.
        private sealed class PdfFont
        {
            public static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);
            readonly int codeBytes;
            readonly Dictionary<int, string> map = new Dictionary<int, string>();
            readonly Encoding single;
            readonly bool unreadable;

            public PdfFont(PdfFile pdf, string dict)
            {
                string cmap = pdf.ToUnicodeOf(dict, out codeBytes);
                single = Regex.IsMatch(dict, @"/MacRomanEncoding") ? Encoding.GetEncoding(10000) : WinAnsi;
                if (cmap != null)
                {
                    var cs = Regex.Match(cmap, @"begincodespacerange\s*<([0-9A-Fa-f]+)>");
                    if (cs.Success) codeBytes = Math.Max(1, cs.Groups[1].Value.Length / 2);
                    foreach (Match blk in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                        foreach (Match m in Regex.Matches(blk.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]*)>"))
                            map[Convert.ToInt32(m.Groups[1].Value, 16)] = Utf16(m.Groups[2].Value);
                    foreach (Match blk in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
                        foreach (Match m in Regex.Matches(blk.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<[0-9A-Fa-f]*>|\[[^\]]*\])"))
                        {
                            int lo = Convert.ToInt32(m.Groups[1].Value, 16), hi = Math.Min(Convert.ToInt32(m.Groups[2].Value, 16), lo + 65535);
                            string dst = m.Groups[3].Value;
                            if (dst.StartsWith("["))
                            {
                                var each = Regex.Matches(dst, @"<([0-9A-Fa-f]*)>").Cast<Match>().ToList();
                                for (int k = 0; k < each.Count && lo + k <= hi; k++) map[lo + k] = Utf16(each[k].Groups[1].Value);
                                continue;
                            }
                            string first = Utf16(dst.Trim('<', '>'));
                            if (first.Length == 0) continue;
                            // The last UTF-16 unit counts up across the range.
                            for (int code = lo; code <= hi; code++)
                                map[code] = first.Substring(0, first.Length - 1) + (char)(first[first.Length - 1] + (code - lo));
                        }
                }
                else if (codeBytes == 2) unreadable = true; // glyph numbers with no map back to letters
                else
                {
                    // /Differences names glyphs for some codes; the common names are read back.
                    string enc = pdf.DictOf(PdfFile.ValueOf(dict, "Encoding")) ?? "";
                    var diff = Regex.Match(enc, @"/Differences\s*\[([^\]]*)\]");
                    int code = 0;
                    if (diff.Success)
                        foreach (Match t in Regex.Matches(diff.Groups[1].Value, @"\d+|/[^\s/\[\]]+"))
                        {
                            if (t.Value[0] != '/') { code = int.Parse(t.Value); continue; }
                            string g = GlyphText(t.Value.Substring(1));
                            if (g != null) map[code] = g;
                            code++;
                        }
                }
            }

            static string Utf16(string hex)
            {
                if (hex.Length % 4 != 0) hex = hex.PadLeft((hex.Length + 3) / 4 * 4, '0');
                var b = new byte[hex.Length / 2];
                for (int k = 0; k < b.Length; k++) b[k] = Convert.ToByte(hex.Substring(k * 2, 2), 16);
                return Encoding.BigEndianUnicode.GetString(b);
            }

            static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string>
            {
                ["space"] = " ", ["period"] = ".", ["comma"] = ",", ["colon"] = ":", ["semicolon"] = ";", ["hyphen"] = "-",
                ["quoteright"] = "’", ["quoteleft"] = "‘", ["quotedbl"] = "\"", ["quotesingle"] = "'", ["parenleft"] = "(",
                ["parenright"] = ")", ["endash"] = "–", ["emdash"] = "—", ["bullet"] = "•", ["exclam"] = "!", ["question"] = "?",
                ["slash"] = "/", ["ampersand"] = "&", ["percent"] = "%", ["fi"] = "fi", ["fl"] = "fl",
                ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4",
                ["five"] = "5", ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9",
            };

            static string GlyphText(string name)
            {
                if (name.Length == 1) return name;
                if (Glyphs.TryGetValue(name, out var g)) return g;
                var u = Regex.Match(name, @"^uni([0-9A-Fa-f]{4})$");
                return u.Success ? ((char)Convert.ToInt32(u.Groups[1].Value, 16)).ToString() : null;
            }

            public string Decode(byte[] b)
            {
                if (unreadable) return "";
                if (map.Count == 0) return single.GetString(b);
                var sb = new StringBuilder();
                for (int i = 0; i + codeBytes <= b.Length; i += codeBytes)
                {
                    int code = 0;
                    for (int k = 0; k < codeBytes; k++) code = code << 8 | b[i + k];
                    if (map.TryGetValue(code, out var s)) sb.Append(s);
                    else if (codeBytes == 1) sb.Append(single.GetString(b, i, 1));
                }
                return sb.ToString();
            }
        }
    }
}
