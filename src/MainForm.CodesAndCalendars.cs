/*
 * Reads QR codes and barcodes from pictures, makes QR pictures of links or copied text, and adds
 * link-related entries to an item's context menu. It also saves a web page's pictures into a new
 * folder and turns calendar files, contact files and mail header pieces into readable text. The
 * slow work (decoding a picture, fetching a page and its pictures) runs on a thread-pool task, and
 * the results are handed back to the form through BeginInvoke before any log, marquee, clipboard
 * or queue call. The picture download shares jobCancelled and livePercent with the running job and
 * is bracketed by BeginDocJob and a matching EndDocJob. Calendar and contact text goes through
 * UnfoldLines, a BEGIN/END block match, ContentLines and IcalUnescape in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml.Linq;
using LibVLCSharp.Shared;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZXing;

namespace WinampEverything;

// ============================================================================
//  BARCODES, QR CODES, AND TURNING A LINK INTO ONE
// ============================================================================
//  Everything a code holds is shown, counted and copied - a link is never
//  opened by itself; it goes on the clipboard.
// ============================================================================

partial class MainForm
{
    /// <summary>
    /// Trailing spaces, question marks, exclamation marks and dots after the first character are
    /// stripped, and case is ignored. "What can it do?" and a lone "?" match, and null counts as
    /// empty.
    /// </summary>
    private static bool IsHelpRequest(string text) =>
        Regex.IsMatch(
            Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"(?<=.)[\s?!.]+$", ""),
            @"^(help|\?|/help|-h|--help|what can (you|i|it|this) (do|drop|open|take)( on (it|this))?|what do i (do|drop)( on (it|this))?|what (does|can) (it|this) (do|take|open)|what to drop|how does (it|this) work|what is this)$");

    // ---------------------------------------------------------- codes ----

    // large pictures are scaled down to 3000 px on the longer side first
    private static List<(string Format, string Text)> ReadCodes(Bitmap src)
    {
        // Each distinct decoded text is kept once, in the order the reader returned it.
        var found = new List<(string Format, string Text)>();
        // Worked example: a 6000x4000 picture gives 3000/6000 = 0.5 and is drawn at 3000x2000,
        // while an 800x600 picture gives min(1, 3.75) = 1 and keeps its size.
        float scale = Math.Min(1f, 3000f / Math.Max(src.Width, src.Height));
        // Math.Max(1, ...) keeps a very thin picture from getting a zero side; for example,
        // 1x10000 scales by 0.3 to 0x3000, which becomes 1x3000. The 32bpp ARGB format makes the
        // bytes BGRA in memory, which is the layout RGBLuminanceSource is told to expect below.
        using (var bmp = new Bitmap(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)), PixelFormat.Format32bppArgb))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // The picture is drawn over white, so any transparent areas end up on a white
                // background.
                g.Clear(Color.White);
                // Bicubic smoothing is used only when shrinking; at 1:1, nearest neighbour keeps
                // the module edges sharp.
                g.InterpolationMode = scale < 1f ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                g.DrawImage(src, 0, 0, bmp.Width, bmp.Height);
            }
            // The locked bits are read into a packed byte array, because the reader needs width*4
            // bytes per row with no padding.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] pixels = new byte[bmp.Width * bmp.Height * 4];
            try
            {
                // Stride can be larger than a row's pixel bytes, so each row is copied separately
                // from its own offset.
                for (int y = 0; y < bmp.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bmp.Width * 4, bmp.Width * 4);
            }
            finally
            {
                // Unlocking in finally means a failed copy does not leave the bitmap locked.
                bmp.UnlockBits(data);
            }
            // AutoRotate, TryHarder and TryInverted make decoding slower, but let it find rotated
            // codes and light-on-dark codes.
            var reader = new BarcodeReaderGeneric { AutoRotate = true };
            reader.Options.TryHarder = true;
            reader.Options.TryInverted = true;
            var source = new RGBLuminanceSource(pixels, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            // DecodeMultiple returns null rather than an empty array when nothing is found, hence
            // the null check.
            var results = reader.DecodeMultiple(source);
            if (results != null)
            {
                foreach (var res in results)
                {
                    // Codes that decode to the same text count once. Format names such as QR_CODE
                    // are shown with spaces.
                    if (!string.IsNullOrEmpty(res.Text) && !found.Any(f => f.Text == res.Text))
                        found.Add((res.BarcodeFormat.ToString().Replace("_", " "), res.Text));
                }
            }
        }
        return found;
    }

    /// <summary>
    /// A null or missing path returns without any message.
    /// </summary>
    private void ReadCodesInPicture(string path)
    {
        if (path == null || !File.Exists(path))
            return;
        ShowOverrideMarquee("LOOKING FOR QR CODES AND BARCODES...", 20000);
        // Loading and decoding run off the UI thread. Only the captured codes and error values
        // cross back into the BeginInvoke callback.
        Task.Run(() =>
        {
            List<(string Format, string Text)> codes = null;
            string error = null;
            try
            {
                using (Bitmap bmp = LoadOrientedBitmap(path))
                    codes = ReadCodes(bmp);
            }
            catch (Exception ex)
            {
                // Any failure to load or decode the picture is reported by its message, and codes
                // stays null.
                error = ex.Message;
            }
            try
            {
                // The empty catch below swallows the exception BeginInvoke raises when the form's
                // handle is already gone.
                BeginInvoke(new Action(() =>
                {
                    if (error != null)
                    {
                        AddLog("[CODES] " + error);
                        ShowOverrideMarquee("COULD NOT READ THAT PICTURE", 4000);
                        return;
                    }
                    // codes is non-null here, because error is null only when ReadCodes returned
                    // normally.
                    if (codes.Count == 0)
                    {
                        AddLog("[CODES] none found in " + Path.GetFileName(path));
                        ShowOverrideMarquee("NO QR CODE OR BARCODE FOUND IN IT", 5000);
                        return;
                    }
                    var text = new StringBuilder();
                    foreach (var (format, value) in codes)
                    {
                        AddLog("[CODES] " + format + ": " + Clip(value, 120));
                        text.AppendLine(format + ":").AppendLine(value).AppendLine();
                    }
                    // The link note appears only when exactly one code was found; with two or more
                    // codes there is no link note, even if one of them is a link.
                    bool isLink = codes.Count == 1 && LooksLikeLink(codes[0].Text, out _);
                    ShowDocText($"=== {codes.Count} CODE(S) IN {Path.GetFileName(path).ToUpperInvariant()} ===",
                        text.ToString().TrimEnd() + (isLink ? "\n\nIt is a link. It was NOT opened: press Ctrl+V to open it here, if you trust it." : ""),
                        2000);
                    // Every decoded text is copied, one per line, in the same order as in the
                    // shown text.
                    CopyText(string.Join(Environment.NewLine, codes.Select(c => c.Text)),
                        isLink ? "QR CODE READ: A LINK (COPIED, NOT OPENED - CTRL+V OPENS IT)" : $"{codes.Count} CODE(S) READ AND COPIED");
                }));
            }
            catch
            {
            }
        });
    }

    // the extra menu entries for an item that came from a link
    private void AddLinkExtras(ContextMenuStrip menu, QueueItem it)
    {
        // A null item gets no extra entries.
        if (it == null)
            return;
        // SourceUrl wins. Otherwise Url is used only for a non-local item whose Url contains a
        // colon, so a local file adds nothing.
        string link = !string.IsNullOrEmpty(it.SourceUrl)
            ? it.SourceUrl
            : it.IsLocal || !(it.Url ?? "").Contains(":") ? null : it.Url;
        if (link == null)
            return;
        // The "http" prefix check also covers https.
        bool isWeb = link.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        // Every link gets the QR entry, including links that are not web addresses.
        menu.Items.Add("🔳 A QR code of the link (point a phone at it)", null, (s, e) => MakeQrPicture(link, it.Title));
        // Non-web links stop after the QR entry.
        if (!isWeb)
            return;
        menu.Items.Add("🏛 Open the Wayback Machine's saved copy", null, (s, e) => OpenInBrowser("https://web.archive.org/web/2/" + link));
        // Links on a media host get only the QR and archive entries.
        if (IsMediaHost(link))
            return;
        // The target language is the UI culture's two-letter code, and the link is escaped so that
        // its own query string survives as one parameter.
        menu.Items.Add("🌍 Read it translated (Google Translate)", null, (s, e) =>
            OpenInBrowser("https://translate.google.com/translate?sl=auto&tl=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + "&u=" + Uri.EscapeDataString(link)));
        menu.Items.Add("🖼 Download every picture on that page", null, (s, e) => DownloadPagePictures(link));
        menu.Items.Add("📄 Read the page here as text (a recipe or an article)", null, (s, e) => ReadPageAsText(it, link));
    }

    private void MakeQrPicture(string text, string title)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            ShowOverrideMarquee("NOTHING TO TURN INTO A QR CODE", 3000);
            return;
        }
        // Encode returns null when the text does not fit in a QR code.
        bool[,] modules = QrCode.Encode(text);
        if (modules == null)
        {
            ShowOverrideMarquee("TOO LONG FOR A QR CODE (2,331 BYTES AT MOST)", 4000);
            return;
        }
        // The file is named after the title, else after the host of an absolute URL, else "text".
        string name = SafeName(!string.IsNullOrWhiteSpace(title)
            ? title
            : Uri.TryCreate(text, UriKind.Absolute, out Uri uri) ? uri.Host : "text");
        string file = UniqueOut(name, "QR", "png");
        // About 900 px across, counting 8 extra module widths, with at least 4 px per module. For
        // example, a 25-module grid gives 900/33 = 27, and a 177-module grid gives 900/185 = 4.
        int scale = Math.Max(4, 900 / (modules.GetLength(0) + 8));
        using (Bitmap bmp = QrCode.Render(modules, scale))
            bmp.Save(file, ImageFormat.Png);
        AddLog("[QR] " + Path.GetFileName(file) + ": " + Clip(text, 80));
        ShowOverrideMarquee("QR CODE MADE - POINT A PHONE'S CAMERA AT IT", 5000);
        // The finished PNG is queued as an image result.
        QueueResultFile(file, DeckCategory.Image, true);
    }

    private void QrFromClipboard()
    {
        // Clipboard access can throw, for example when another program holds the clipboard. That
        // case is treated like an empty clipboard.
        string text = null;
        try
        {
            if (Clipboard.ContainsText())
                text = Clipboard.GetText().Trim();
        }
        catch
        {
        }
        if (string.IsNullOrEmpty(text))
        {
            ShowOverrideMarquee("COPY A LINK OR SOME TEXT FIRST", 4000);
            return;
        }
        // A null title lets MakeQrPicture name the file from the link's host or "text".
        MakeQrPicture(text, null);
    }

    // ------------------------------------------------- page pictures ----

    private void DownloadPagePictures(string pageUrl)
    {
        // When BeginDocJob refuses, nothing runs. Once it accepts, the finally block below always
        // calls EndDocJob.
        if (!BeginDocJob("pictures", "PAGE PICTURES"))
            return;
        ShowOverrideMarquee("READING THE PAGE FOR PICTURES...", 60000);
        Task.Run(() =>
        {
            string folder = null;
            int saved = 0;
            int tried = 0;
            try
            {
                // An empty page is raised as an error, so it takes the same path as a failed
                // fetch.
                string html = FetchHtml(pageUrl);
                if (string.IsNullOrEmpty(html))
                    throw new Exception("the page could not be read");
                List<Uri> pictures = PagePictureUrls(html, new Uri(pageUrl));
                if (pictures.Count == 0)
                    throw new Exception("no pictures found on the page");
                // The folder is named after the host and the current minute. A second run within
                // the same minute gets " 2", then " 3", and so on.
                folder = Path.Combine(downloadsDir, $"Pictures from {SafeName(new Uri(pageUrl).Host)} {DateTime.Now:yyyy-MM-dd HHmm}");
                for (int n = 2; Directory.Exists(folder); n++)
                    folder = Path.Combine(downloadsDir, $"Pictures from {SafeName(new Uri(pageUrl).Host)} {DateTime.Now:yyyy-MM-dd HHmm} {n}");
                Directory.CreateDirectory(folder);
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Uri pic in pictures)
                {
                    // Cancelling stops before the next picture and keeps the pictures already
                    // saved.
                    if (jobCancelled)
                        break;
                    tried++;
                    // Progress stops at 99 until the job ends; for example, the 3rd of 4 pictures
                    // shows 75.
                    livePercent = Math.Min(99d, tried * 100d / pictures.Count);
                    try
                    {
                        // One 30-second limit covers both the headers and the body of each
                        // picture.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                        using var request = new HttpRequestMessage(HttpMethod.Get, pic);
                        // The page is sent as the Referer, as a browser loading that page would
                        // send it.
                        request.Headers.Referrer = new Uri(pageUrl);
                        using HttpResponseMessage response = Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                        // ResponseHeadersRead lets the status, type and declared length be checked
                        // before any body is read.
                        if (!response.IsSuccessStatusCode)
                            continue;
                        string type = (response.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
                        // Only media types listed in PictureExts are kept, and the extension comes
                        // from the type, not from the URL.
                        if (!PictureExts.TryGetValue(type, out string ext))
                            continue;
                        // A missing Content-Length compares as false here, so such responses are
                        // size-checked by the read loop below.
                        if (response.Content.Headers.ContentLength > MaxPicture)
                            continue;
                        byte[] bytes;
                        using (Stream stream = response.Content.ReadAsStreamAsync(cts.Token).GetAwaiter().GetResult())
                        using (var buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[81920];
                            int read;
                            // Reading stops once the buffer passes MaxPicture. One chunk can
                            // overshoot it, so the check below discards the picture. The continue
                            // leaves both using blocks, which disposes the streams.
                            while (buffer.Length <= MaxPicture && (read = stream.ReadAsync(chunk, 0, chunk.Length, cts.Token).GetAwaiter().GetResult()) > 0)
                                buffer.Write(chunk, 0, read);
                            if (buffer.Length > MaxPicture)
                                continue;
                            bytes = buffer.ToArray();
                        }
                        // icons, spacers and buttons are not worth keeping
                        if (bytes.Length < 6144)
                            continue;
                        // The file name comes from the URL path's last segment, unescaped and
                        // without its extension. "untitled" or a one-character result becomes
                        // "picture".
                        string name = SafeName(Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(pic.AbsolutePath)));
                        if (name == "untitled" || name.Length < 2)
                            name = "picture";
                        string file = name + ext;
                        // Names are compared ignoring case, so a second photo.jpg becomes "photo
                        // 2.jpg".
                        for (int n = 2; !names.Add(file); n++)
                            file = $"{name} {n}{ext}";
                        string target = Path.Combine(folder, file);
                        File.WriteAllBytes(target, bytes);
                        try
                        {
                            // On Windows, each file is marked as downloaded from the internet
                            // through its Zone.Identifier stream, which records the page and the
                            // picture address. A file system without streams just skips this.
                            if (Path.DirectorySeparatorChar == '\\') File.WriteAllText(target + ":Zone.Identifier", $"[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl={pageUrl}\r\nHostUrl={pic.AbsoluteUri}\r\n");
                        }
                        catch
                        {
                        }
                        // A picture counts only after its file is written. Any failure above skips
                        // that one picture.
                        saved++;
                    }
                    catch
                    {
                    }
                }
                // The log reports pictures saved out of pictures found. Pictures skipped for type,
                // size, errors or cancellation lower the first number.
                AddLog($"[PICTURES] {saved} of {pictures.Count} pictures from {pageUrl} -> {folder}");
            }
            catch (Exception ex)
            {
                AddLog("[PICTURES] " + ex.Message);
            }
            finally
            {
                // Copies are taken for the callback, because the callback runs after this block
                // has ended.
                string done = folder;
                int count = saved;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // EndDocJob runs on the UI thread whether the job succeeded, failed or was
                        // cancelled.
                        EndDocJob();
                        if (count == 0)
                        {
                            if (done != null)
                            {
                                try
                                {
                                    // The non-recursive delete removes the folder only if it is
                                    // empty; otherwise it throws and the folder stays.
                                    Directory.Delete(done, false);
                                }
                                catch
                                {
                                }
                            }
                            ShowOverrideMarquee("NO PICTURES COULD BE SAVED FROM THAT PAGE - SEE LOG", 5000);
                            return;
                        }
                        ShowOverrideMarquee($"{count} PICTURES SAVED - THEY ARE IN THE QUEUE", 6000);
                        autoStartBudget = 0;
                        // The whole folder is queued as one path.
                        QueueUrlOrPath(done);
                    }));
                }
                catch
                {
                }
            }
        });
    }

    // og:image / twitter:image first, then every <img>/<source> (the largest
    // srcset candidate, else the first of data-src, data-lazy-src,
    // data-original, src), then pictures the page links to
    private static List<Uri> PagePictureUrls(string html, Uri page)
    {
        // list keeps the discovery order and seen drops repeats, so the og:image usually comes
        // first and appears once.
        var list = new List<Uri>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Add(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(page, raw.Trim(), out Uri u))
                return;
            // Only http and https results are kept, so data: and other schemes are dropped.
            if ((u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && seen.Add(u.AbsoluteUri))
                list.Add(u);
        }

        foreach (Match meta in Regex.Matches(html, @"<meta[^>]+(?:property|name)\s*=\s*[""'](?:og:image|twitter:image)[""'][^>]*content\s*=\s*[""']([^""']+)", RegexOptions.IgnoreCase))
            Add(meta.Groups[1].Value);

        foreach (Match tag in Regex.Matches(html, @"<(?:img|source)\b[^>]*>", RegexOptions.IgnoreCase))
        {
            string t = tag.Value;
            // Matches both srcset and data-srcset.
            Match srcset = Regex.Match(t, @"\b(?:data-)?srcset\s*=\s*[""']([^""']+)", RegexOptions.IgnoreCase);
            if (srcset.Success)
            {
                string best = null;
                double bestSize = -1d;
                // Splitting on a comma followed by whitespace leaves commas inside a URL alone.
                foreach (string candidate in Regex.Split(srcset.Groups[1].Value, @",\s+"))
                {
                    string[] parts = candidate.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                        continue;
                    // A missing descriptor counts as 1, and an unparsable one as 0, because
                    // TryParse sets size to 0 on failure. For example, "a.jpg 480w, b.jpg 1080w"
                    // picks b.jpg.
                    double size = 1d;
                    if (parts.Length > 1)
                        double.TryParse(parts[1].TrimEnd('w', 'x', 'W', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                    if (size > bestSize)
                    {
                        bestSize = size;
                        best = parts[0];
                    }
                }
                Add(best);
            }
            // The first attribute found wins. Order matters because \bsrc also matches the "src"
            // inside data-src, so the lazy-loading attributes are tried before src.
            foreach (string attr in new[] { "data-src", "data-lazy-src", "data-original", "src" })
            {
                Match m = Regex.Match(t, @"\b" + attr + @"\s*=\s*[""']([^""']+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    Add(m.Groups[1].Value);
                    break;
                }
            }
        }

        // Also takes links whose target ends in a picture extension, with an optional query
        // string.
        foreach (Match a in Regex.Matches(html, @"<a\b[^>]+href\s*=\s*[""']([^""']+\.(?:jpe?g|png|gif|webp|avif)(?:\?[^""']*)?)[""']", RegexOptions.IgnoreCase))
            Add(a.Groups[1].Value);

        return list;
    }

    // ------------------------------------------- calendars and contacts ----

    private static string UnfoldLines(string text) =>
        Regex.Replace(text.Replace("\r\n", "\n"), @"\n[ \t]", "");

    // One pass, so an escaped backslash before an "n" stays a backslash and an "n"
    private static string IcalUnescape(string v) =>
        Regex.Replace(v, @"\\([nN,;\\])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    private static string IcalWhen(string v)
    {
        // Values that match none of the formats are returned trimmed but otherwise unchanged.
        v = (v ?? "").Trim();
        string[] formats = { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" };
        if (!DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime when))
            return v;
        // A trailing Z marks UTC, which is converted to local time. Values without a Z are shown
        // as written.
        if (v.EndsWith("Z"))
            when = DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime();
        // Only the 8-character date-only form is shown as "(all day)"; every other form gets a
        // time.
        if (v.Length != 8)
            return when.ToString("ddd d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        return when.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture) + " (all day)";
    }

    // NAME;PARAMS:VALUE lines; a group prefix (item1.TEL) is dropped from the name
    private static IEnumerable<(string Name, string Params, string Value)> ContentLines(string block)
    {
        // Each line is split at its first colon, so values that contain colons, such as URLs, stay
        // whole. A line with no colon, or one that starts with a colon, is skipped.
        foreach (string line in block.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            string head = line[..colon];
            int semi = head.IndexOf(';');
            string name = (semi < 0 ? head : head[..semi]).ToUpperInvariant();
            // With no dot, LastIndexOf gives -1 and the whole name is kept. For example,
            // "item1.TEL;TYPE=cell" gives name TEL and params "TYPE=cell".
            name = name[(name.LastIndexOf('.') + 1)..];
            yield return (name, semi < 0 ? "" : head[(semi + 1)..], line[(colon + 1)..].Trim());
        }
    }

    private static string IcsToText(string ics)
    {
        var text = new StringBuilder();
        // Folded lines are joined first. Singleline lets each lazy match span lines while stopping
        // at the nearest END.
        MatchCollection events = Regex.Matches(UnfoldLines(ics), "BEGIN:VEVENT(.*?)END:VEVENT", RegexOptions.Singleline);
        text.AppendLine($"CALENDAR: {events.Count} event(s)");
        int number = 0;
        foreach (Match ev in events)
        {
            // When a property repeats within an event, only its first occurrence is used.
            var lines = ContentLines(ev.Groups[1].Value)
                .GroupBy(line => line.Name)
                .ToDictionary(g => g.Key, g => g.First());

            string V(string name) => lines.TryGetValue(name, out var found) ? found.Value : null;

            string Tz(string name)
            {
                if (!lines.TryGetValue(name, out var found))
                    return "";
                // A TZID is shown only when the value has no trailing Z, because Z values are
                // already converted to local time.
                Match tz = Regex.Match(found.Params, "TZID=\"?([^;:\"]+)", RegexOptions.IgnoreCase);
                if (!tz.Success || found.Value.EndsWith("Z"))
                    return "";
                return " (" + tz.Groups[1].Value + ")";
            }

            text.AppendLine();
            text.AppendLine($"{++number}. {IcalUnescape(V("SUMMARY") ?? "(no title)")}");
            string start = V("DTSTART");
            string end = V("DTEND");
            if (start != null)
            {
                string when = IcalWhen(start) + Tz("DTSTART");
                // When both ends are dates only, an end exactly one day after the start keeps the
                // single-day text. An end three days after the start shows the start to the second
                // day after it.
                if (start.Length == 8 && end != null && end.Length == 8
                    && DateTime.TryParseExact(start, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from)
                    && DateTime.TryParseExact(end, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to))
                {
                    // an all-day DTEND is the day after the last day
                    if (to.AddDays(-1d) > from)
                        when = from.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture) + " to " + to.AddDays(-1d).ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture) + " (all day)";
                }
                else if (end != null)
                {
                    // A start and end of different kinds, or two timed ends, are shown as written
                    // start "to" end.
                    when = when + " to " + IcalWhen(end) + Tz("DTEND");
                }
                text.AppendLine("   When:  " + when);
            }
            if (!string.IsNullOrEmpty(V("LOCATION")))
                text.AppendLine("   Where: " + IcalUnescape(V("LOCATION")));
            // A leading mailto: is removed from the organizer.
            if (V("ORGANIZER") != null)
                text.AppendLine("   Who:   " + Regex.Replace(V("ORGANIZER"), "^mailto:", "", RegexOptions.IgnoreCase));
            if (V("URL") != null)
                text.AppendLine("   Link:  " + V("URL"));
            if (!string.IsNullOrEmpty(V("DESCRIPTION")))
                text.AppendLine("   " + IcalUnescape(V("DESCRIPTION")).Replace("\n", "\n   "));
        }
        return text.ToString();
    }

    private static string VcfToText(string vcf)
    {
        var text = new StringBuilder();
        MatchCollection cards = Regex.Matches(UnfoldLines(vcf), "BEGIN:VCARD(.*?)END:VCARD", RegexOptions.Singleline);
        text.AppendLine($"CONTACTS: {cards.Count}");
        foreach (Match card in cards)
        {
            text.AppendLine();
            var lines = ContentLines(card.Groups[1].Value).ToList();
            // When there is no FN line, FirstOrDefault returns a default tuple whose Value is
            // null.
            string name = lines.FirstOrDefault(l => l.Name == "FN").Value;
            if (string.IsNullOrEmpty(name))
            {
                // N's components are reversed with empty ones dropped, so "Family;Given;;;"
                // becomes "Given Family".
                string[] parts = (lines.FirstOrDefault(l => l.Name == "N").Value ?? "").Split(';');
                name = string.Join(" ", Enumerable.Reverse(parts).Where(x => x.Length > 0));
            }
            text.AppendLine(IcalUnescape(string.IsNullOrEmpty(name) ? "(no name)" : name));
            foreach (var (key, parms, value) in lines)
            {
                // Only the first TYPE parameter is shown, lower-cased; TYPE=CELL becomes "(cell)".
                string type = Regex.Match(parms, "TYPE=([^;:]+)", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
                string label = key switch
                {
                    "TEL" => "Phone",
                    "EMAIL" => "Email",
                    "ORG" => "Works at",
                    "TITLE" => "Title",
                    "ADR" => "Address",
                    "URL" => "Web",
                    "BDAY" => "Birthday",
                    "NOTE" => "Note",
                    _ => null
                };
                // Properties not listed above, and empty values, are skipped.
                if (label == null || value.Length == 0)
                    continue;
                string shown = value;
                // Quoted-printable values are decoded with their CHARSET, or with UTF-8 when none
                // is given. An unknown charset leaves the raw text.
                if (parms.IndexOf("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string charset = Regex.Match(parms, "CHARSET=([^;:]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    try
                    {
                        shown = (charset.Length > 0 ? Encoding.GetEncoding(charset) : Encoding.UTF8).GetString(QuotedPrintable(shown));
                    }
                    catch
                    {
                    }
                }
                // Semicolon-separated components are joined with ", " and empty ones are dropped.
                if (key == "ADR" || key == "ORG")
                    shown = string.Join(", ", shown.Split(';').Where(x => x.Length > 0));
                // Unescaping runs last, so escaped semicolons are not split on above.
                text.AppendLine($"   {label}{(type.Length > 0 ? " (" + type + ")" : "")}: {IcalUnescape(shown)}");
            }
        }
        return text.ToString();
    }

    // ---------------------------------------------------------- mail ----

    // =?charset?B|Q?text?= words in mail headers
    private static string DecodeMimeWords(string s) =>
        Regex.Replace(Regex.Replace(s ?? "", @"(\?=)\s+(=\?)", "$1$2"), @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
        {
            // Before matching, the outer replace removes the whitespace between adjacent encoded
            // words, so those words join without a space.
            try
            {
                // An unknown charset or bad Base64 throws, and the encoded word is then left as
                // written.
                Encoding enc = Encoding.GetEncoding(m.Groups[1].Value);
                // B means Base64. Q is quoted-printable in which underscores stand for spaces.
                byte[] bytes = m.Groups[2].Value.ToUpperInvariant() == "B"
                    ? Convert.FromBase64String(m.Groups[3].Value)
                    : QuotedPrintable(m.Groups[3].Value.Replace('_', ' '));
                return enc.GetString(bytes);
            }
            catch
            {
                return m.Value;
            }
        });

    private static byte[] QuotedPrintable(string s)
    {
        var bytes = new MemoryStream();
        // Soft line breaks (an "=" at the end of a line) are removed first.
        s = Regex.Replace(s, "=\r?\n", "");
        for (int i = 0; i < s.Length; i++)
        {
            // An "=" not followed by two hex digits is kept as a literal character.
            if (s[i] == '=' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
            {
                bytes.WriteByte(Convert.ToByte(s.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                // Characters above 255 become '?'. Others are written as their code, one byte
                // each.
                bytes.WriteByte(s[i] <= 255 ? (byte)s[i] : (byte)'?');
            }
        }
        return bytes.ToArray();
    }

    static (Dictionary<string, string> headers, string body) SplitMime(string part)
    {
        // Headers end at the first blank line. Without one, the whole part is treated as headers
        // and the body is empty.
        part = part.Replace("\r\n", "\n");
        int blank = part.IndexOf("\n\n", StringComparison.Ordinal);
        string head = blank < 0 ? part : part[..blank];
        string body = blank < 0 ? "" : part[(blank + 2)..];
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Continuation lines are joined to the line before them with a space.
        foreach (string line in Regex.Replace(head, @"\n[ \t]+", " ").Split('\n'))
        {
            int k = line.IndexOf(':');
            // Header names are compared ignoring case, and the first occurrence of a repeated
            // header is kept.
            if (k > 0 && !headers.ContainsKey(line[..k].Trim()))
                headers[line[..k].Trim()] = line[(k + 1)..].Trim();
        }
        return (headers, body);
    }
}
