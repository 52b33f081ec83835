/*
 * Runs the document jobs on the currently selected queue file: document to PDF, PDF pages to PNG,
 * and document text to speech. It also fetches web pages and turns recipe or article markup into
 * readable text. Each Run…Job method checks the selection on the calling thread, claims the job
 * slot with BeginDocJob, and does its work inside Task.Run. EndDocJob is called in the finally
 * block, so early returns and exceptions also release the slot. Finished files go back into the
 * queue through QueueResultFile and are announced with the log and the marquee. RenderPdfPages
 * serves both the PNG export and PdfOcrText, and FetchHtml records each URL's outcome in
 * fetchNote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using NAudio.Wave;

namespace WinampEverything;

public partial class MainForm : Form
{
    private void ShowDocText(string header, string text, int maxLines = 2000)
    {
        // The result is the header, an optional reading-time line, a blank line, and then the
        // wrapped body. The list can end up one line longer than maxLines, because the "more"
        // marker is added after the cap is reached.
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(header))
        {
            lines.Add(header);
            // A null text counts as zero words. The header is still shown, but the reading-time
            // line is left out.
            int words = Regex.Matches(text ?? "", @"\S+").Count;
            // Reading time is based on 230 words per minute, with a minimum of 1. For example,
            // 1000 words gives 1000/230 = 4.35, which rounds to "1,000 words · about 4 min to
            // read".
            if (words >= 50) lines.Add($"{words:N0} words · about {Math.Max(1, (int)Math.Round(words / 230.0))} min to read");
            lines.Add("");
        }
        foreach (var l in WrapLines(text, DocWrapCols))
        {
            lines.Add(l);
            // The count is checked after each add, so exactly maxLines lines are kept before the
            // marker is appended and the loop stops.
            if (lines.Count >= maxLines) { lines.Add("…[more in the clipboard / saved file]"); break; }
        }
        // Set the text and force a real repaint.
        BeginInvoke(() => { docViewportLines = lines; docScrollOffset = 0; if (activeDeck != DeckCategory.Doc) SwitchDeckMode(DeckCategory.Doc); showVid = true; UpdateWindowGeometry(); Invalidate(); });
    }

    private void RunDocToPdfJob()
    {
        string? path = SelectedFilePath();
        if (path == null) { ShowOverrideMarquee("DOC: SELECT A DOCUMENT IN THE QUEUE", 1800); return; }
        // A PDF input is refused before BeginDocJob. Because of this, no job slot is taken and
        // there is nothing to release.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) { ShowOverrideMarquee("THAT IS ALREADY A PDF", 1800); return; }
        // If BeginDocJob refuses, the method returns before Task.Run, so the finally block that
        // calls EndDocJob never runs for this call.
        if (!BeginDocJob("doc-topdf", "DOC → PDF")) return;
        Task.Run(() =>
        {
            try
            {
                string outPath = Path.Combine(downloadsDir, Path.GetFileNameWithoutExtension(path) + ".pdf");
                // On a name clash, a clock suffix is added: if report.pdf exists, the output
                // becomes report_142305.pdf. The suffix has one-second resolution.
                if (File.Exists(outPath)) outPath = Path.Combine(downloadsDir, Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("HHmmss") + ".pdf");
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Because && short-circuits, WordConvert is only attempted for these extensions.
                // If WordConvert returns false, the job also falls through to the plain-text PDF
                // path below.
                bool viaWord = (ext == ".docx" || ext == ".doc" || ext == ".rtf" || ext == ".odt" || ext == ".html" || ext == ".htm" || ext == ".txt") && WordConvert(path, outPath, 17);
                if (!viaWord)
                {
                    // This return happens inside the try, so the finally block still calls
                    // EndDocJob.
                    if (!TryExtractDocumentText(path, out var text)) { ShowOverrideMarquee("DOC → PDF: UNSUPPORTED TYPE", 1800); return; }
                    WriteTextToPdf(text, outPath, Path.GetFileName(path));
                }
                QueueResultFile(outPath, DeckCategory.Doc, reveal: true);
                SystemSounds.Asterisk.Play();
                // The log suffix tells the user which path produced the file: Word layout or
                // text-only.
                AddLog($"[DOC → PDF] {outPath}" + (viaWord ? " (Microsoft Word)" : " (plain-text PDF; install Word for layout)"));
                ShowOverrideMarquee("PDF SAVED: " + Path.GetFileName(outPath) + (viaWord ? "  (VIA WORD)" : ""), 4000);
            }
            catch (Exception ex) { AddLog("[DOC → PDF ERR] " + ex.Message); ShowOverrideMarquee("DOC → PDF FAILED — SEE LOG", 1800); }
            finally { EndDocJob(); }
        });
    }

    private void RunPdfToPngJob()
    {
        string? path = SelectedFilePath();
        if (path == null || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { ShowOverrideMarquee("DOC: SELECT A PDF IN THE QUEUE", 1800); return; }
        if (!BeginDocJob("doc-png", "PDF → PNG")) return;
        // The page width is read on the calling thread before the work moves to the background
        // task.
        int width = GetDocPageWidth();
        Task.Run(() =>
        {
            try
            {
                string outDir = Path.Combine(downloadsDir, Path.GetFileNameWithoutExtension(path) + "_pages");
                // The loop probes "name_pages", then "name_pages 2", "name_pages 3" and so on
                // until it finds a folder name that does not exist. This keeps earlier exports
                // from being overwritten.
                for (int i = 2; Directory.Exists(outDir); i++) outDir = Path.Combine(downloadsDir, Path.GetFileNameWithoutExtension(path) + "_pages " + i);
                // Each page is queued as soon as the script reports it. Progress rises by 5 per
                // page and is capped at 95, so 19 pages reach the cap.
                var pages = RenderPdfPages(path, outDir, width, png => { QueueResultFile(png, DeckCategory.Image, reveal: false); livePercent = Math.Min(95, livePercent + 5); }, out string err);
                // A run that produced no pages counts as a failure. Only the last line of the
                // script's stderr is logged.
                if (pages.Count == 0) { AddLog("[PDF → PNG] " + (string.IsNullOrWhiteSpace(err) ? "no pages rendered" : LastLine(err))); ShowOverrideMarquee("PDF → PNG FAILED — SEE LOG", 4000); return; }
                SystemSounds.Asterisk.Play();
                AddLog($"[PDF → PNG] {pages.Count} page(s) at {width}px wide -> {outDir}");
                ShowOverrideMarquee($"PDF → PNG: {pages.Count} PAGES QUEUED ({width}px)", 4000);
            }
            catch (Exception ex) { activeProcess = null; AddLog("[PDF → PNG ERR] " + ex.Message); ShowOverrideMarquee("PDF → PNG FAILED — SEE LOG", 1800); }
            finally { EndDocJob(); }
        });
    }

    // Shared by PDF→PNG and PDF→Text : the PowerShell script rasterizes each page with Windows'
    // PDF renderer and emits the saved filenames to stdout.
    // Drains stdout live so pages can be queued/OCR'd the moment they land; reaps after 3 minutes.
    private static List<string> RenderPdfPages(string pdfPath, string outDir, int width, Action<string>? onPage, out string error)
    {
        // If the run fails, the list is still returned, holding whatever pages were found before
        // the failure.
        var pages = new List<string>();
        error = "";
        // Both paths are made absolute before they are handed to the script. If that fails, the
        // original strings are used unchanged.
        try { pdfPath = Path.GetFullPath(pdfPath); outDir = Path.GetFullPath(outDir); } catch { }
        // A fresh GUID gives every call its own script file, so parallel renders never overwrite
        // each other's script.
        string scriptPath = Path.Combine(Path.GetTempPath(), "we_pdf_" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {
            Directory.CreateDirectory(outDir);
            File.WriteAllText(scriptPath, PdfRenderScript);
            // ArgumentList passes each argument separately, so paths with spaces reach PowerShell
            // intact. The width is formatted with the invariant culture.
            var psi = new ProcessStartInfo
            {
                FileName = PowerShellExe,
                ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath,
                                 "-PdfPath", pdfPath, "-OutDir", outDir, "-Width", width.ToString(CultureInfo.InvariantCulture) },
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi)!;
            bool killed = false;
            // This watchdog kills the process after 3 minutes. Killing it closes stdout, which
            // ends the read loop below. The killed flag then replaces the error text with a
            // timeout message.
            _ = Task.Delay(TimeSpan.FromMinutes(3)).ContinueWith(_ => { try { if (!p.HasExited) { killed = true; p.Kill(); } } catch { } });
            // Stderr is read in the background while stdout is read line by line. If stderr were
            // left unread and its pipe filled, the script could stall.
            var errTask = p.StandardError.ReadToEndAsync();
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                line = line.Trim();
                // Only output lines ending in .png count as pages. Each name is joined to outDir
                // and must exist on disk before it is added and reported.
                if (!line.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                string full = Path.Combine(outDir, line);
                if (File.Exists(full))
                {
                    pages.Add(full);
                    onPage?.Invoke(full);
                }
            }
            p.WaitForExit();
            // The stderr text is collected only after the process has exited, so the read task has
            // finished by this point.
            error = errTask.Result ?? "";
            if (killed) error = "Windows' PDF renderer did not finish within 3 minutes";
        }
        catch (Exception ex) { error = ex.Message; }
        finally { try { File.Delete(scriptPath); } catch { } }
        return pages;
    }

    // On-device text recognition with Windows' own OCR engine: pages → PNG → OCR, page by page.
    private string PdfOcrText(string pdfPath, int maxPages)
    {
        // Each OCR call renders into its own GUID folder under temp. The finally block deletes
        // that folder, page images included.
        string workDir = Path.Combine(Path.GetTempPath(), "WinampEverything", "pdfocr", Guid.NewGuid().ToString("N"));
        try
        {
            // OCR pages are always rendered 1600 px wide, whatever the user's PNG width setting
            // is.
            var pageFiles = RenderPdfPages(pdfPath, workDir, width: 1600, onPage: null, out string err);
            if (pageFiles.Count == 0) { AddLog("[PDF OCR] could not render: " + LastLine(err)); return ""; }
            var combined = new StringBuilder();
            int done = 0;
            foreach (var png in pageFiles)
            {
                // The counter is incremented before the check. With maxPages = 3 and five rendered
                // pages, pages 1–3 are read, the marker is written at done = 4, and the loop
                // stops. That overshoot is why the log below uses Math.Min.
                if (++done > maxPages)
                {
                    combined.AppendLine("…[OCR stopped after " + maxPages + " pages]");
                    break;
                }
                string text = TryWindowsOcr(png) ?? "";
                // Only an empty first page is logged, so a document with blank pages later on does
                // not flood the log.
                if (done == 1 && string.IsNullOrWhiteSpace(text))
                    AddLog("[PDF OCR] Windows OCR returned nothing (no OCR language pack?)");
                combined.AppendLine("--- page " + done + " ---");
                combined.AppendLine(text);
                combined.AppendLine();
            }
            AddLog($"[PDF OCR] {Math.Min(done, maxPages)} page(s) read from {Path.GetFileName(pdfPath)}");
            // The method returns an empty string when no page could be rendered. Otherwise it
            // returns the page-labelled text, trimmed.
            return combined.ToString().Trim();
        }
        finally { try { Directory.Delete(workDir, recursive: true); } catch { } }
    }

    private void RunDocToSpeechJob()
    {
        string? path = SelectedFilePath();
        if (path == null) { ShowOverrideMarquee("DOC: SELECT A DOCUMENT IN THE QUEUE", 1800); return; }
        if (!BeginDocJob("doc-speech", "TEXT → SPEECH")) return;
        // The speech rate and audio bitrate are read on the calling thread before the background
        // work starts.
        int rate = GetDocSpeechRate();
        int abr = GetAudioBitrate();
        Task.Run(() =>
        {
            string? wav = null;
            try
            {
                if (!TryExtractDocumentText(path, out string text) || string.IsNullOrWhiteSpace(text)) { ShowOverrideMarquee("TEXT → SPEECH: NO READABLE TEXT IN THAT FILE", 4000); return; }
                // Runs of spaces and tabs collapse to one space. Newlines are kept.
                text = Regex.Replace(text, @"[ \t]+", " ");
                // Only the first 120,000 characters are spoken. The truncation is noted in the log
                // line.
                bool truncated = text.Length > 120_000;
                if (truncated) text = text.Substring(0, 120_000);
                string baseName = Path.GetFileNameWithoutExtension(path);
                wav = UniqueOut(baseName, "spoken", "wav");
                string mp3 = UniqueOut(baseName, "read aloud", "mp3");
                livePhase = "SPEAKING";
                // The using block ends before ffmpeg reads the WAV, which releases the
                // synthesizer's hold on the output file.
                using (var synth = new System.Speech.Synthesis.SpeechSynthesizer())
                {
                    synth.Rate = rate;
                    synth.Volume = 100;
                    // The WAV is 22,050 Hz, 16-bit, mono.
                    synth.SetOutputToWaveFile(wav, new System.Speech.AudioFormat.SpeechAudioFormatInfo(22050, System.Speech.AudioFormat.AudioBitsPerSample.Sixteen, System.Speech.AudioFormat.AudioChannel.Mono));
                    // Speak blocks until the whole text has been written to the WAV file.
                    synth.Speak(text);
                }
                livePhase = "FFMPEG MP3"; livePercent = 80;
                bool ok = false;
                try
                {
                    // The bitrate is capped at 192 kbps: a setting of 320 becomes "192k". The -y
                    // flag lets ffmpeg overwrite the mp3 path. "ffmpeg" is found by the process
                    // launcher, not by a configured path.
                    var psi = new ProcessStartInfo("ffmpeg") { ArgumentList = { "-y", "-i", wav, "-c:a", "libmp3lame", "-b:a", Math.Min(abr, 192) + "k", mp3 }, CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true };
                    using var f = Process.Start(psi)!;
                    // Stderr is drained to the end before WaitForExit, so a full pipe cannot hang
                    // ffmpeg.
                    f.StandardError.ReadToEnd();
                    f.WaitForExit();
                    // Success requires both a zero exit code and an existing mp3. A launch failure
                    // is swallowed, leaving ok false.
                    ok = f.ExitCode == 0 && File.Exists(mp3);
                }
                catch { }
                // If the conversion failed, the WAV itself becomes the result. The WAV is deleted
                // only when the MP3 succeeded.
                string result = ok ? mp3 : wav;
                if (ok) { try { File.Delete(wav); } catch { } }
                QueueResultFile(result, DeckCategory.Media, reveal: true);
                SystemSounds.Asterisk.Play();
                // The rate is shown with an explicit sign: +3, -2 or 0.
                AddLog("[TEXT → SPEECH] " + result + (truncated ? " (first 120k characters)" : "") + $"  rate {rate:+0;-0;0}");
                ShowOverrideMarquee("AUDIOBOOK READY: " + Path.GetFileName(result).ToUpperInvariant(), 4000);
                BeginInvoke(() =>
                {
                    // Back on the UI thread, the newest queue entry whose Url matches the result
                    // is played. If none is found, nothing plays.
                    var qi = queue.LastOrDefault(q => q.Url == result);
                    if (qi != null) { SwitchDeckMode(DeckCategory.Media); PlayMediaInVlc(qi); }
                });
            }
            catch (Exception ex) { AddLog("[TEXT → SPEECH ERR] " + ex.Message); ShowOverrideMarquee("TEXT → SPEECH FAILED — SEE LOG", 1800); }
            finally { EndDocJob(); }
        });
    }

    // ---------- Web page / recipe → text ----------
    private static bool IsMediaHost(string url)
    {
        try
        {
            // A host matches a listed name exactly or as a subdomain. With "example.com" listed,
            // "m.example.com" matches but "notexample.com" does not, because of the dot prefix.
            string host = new Uri(url).Host.ToLowerInvariant();
            foreach (var h in MediaHosts)
                if (host == h || host.EndsWith("." + h)) return true;
        }
        catch { return true; }
        // A URL that fails to parse is treated as a media host by the catch above, not as a page.
        return false;
    }

    // Raw bytes → text. Honor the charset (response header, then a <meta> prefix scan) and
    // decode as UTF-8 when neither is usable.
    internal static string DecodePage(byte[] bytes, string? charsetOrType)
    {
        // Registering the code-pages provider makes legacy names such as windows-1252 resolvable
        // by Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string labeled = charsetOrType ?? "";
        // The argument can be either a full content type or a bare charset. "text/html;
        // charset=ISO-8859-1" gives "ISO-8859-1", and a bare "text/html" is cleared to an empty
        // label.
        Match cm = Regex.Match(labeled, @"charset\s*=\s*""?([\w.:-]+)", RegexOptions.IgnoreCase);
        if (cm.Success) labeled = cm.Groups[1].Value;
        else if (labeled.Contains("/")) labeled = ""; // a bare media type label, not a charset
        if (labeled.Length == 0)
        {
            int head = Math.Min(bytes.Length, 4096); // charset normally sits in the first couple kB
            // The first 4096 bytes are read as ASCII, which is enough to find a <meta charset> or
            // http-equiv charset value.
            Match meta = Regex.Match(Encoding.ASCII.GetString(bytes, 0, head), @"<meta[^>]+charset\s*=\s*[""']?([\w.:-]+)", RegexOptions.IgnoreCase);
            if (meta.Success) labeled = meta.Groups[1].Value;
        }
        try
        {
            // UTF-8 and empty labels go straight to the final line. An unknown encoding name
            // throws, the catch swallows it, and the page is decoded as UTF-8.
            if (labeled.Length > 0 && !labeled.Equals("utf-8", StringComparison.OrdinalIgnoreCase))
                return Encoding.GetEncoding(labeled.Trim('"')).GetString(bytes);
        }
        catch { }
        return Encoding.UTF8.GetString(bytes);
    }

    // HTML only (other replies skip the 6 MB body read):
    private string? FetchHtml(string url)
    {
        // Hosts that prefer curl go straight to it.
        if (PrefersCurl(url)) return FetchHtmlViaCurl(url, statusCode: 0);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead returns as soon as the headers arrive. This is what lets a
            // non-HTML reply be rejected without downloading its body.
            using var resp = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).Result;
            string type = resp.Content.Headers.ContentType?.MediaType ?? "";
            // On an error status, retry the page via the Windows curl client before giving up.
            if (!resp.IsSuccessStatusCode) { AddLog($"[PAGE] HTTP {(int)resp.StatusCode} for {url}; trying Windows curl"); return FetchHtmlViaCurl(url, (int)resp.StatusCode); }
            // Radio stat.xml-style links point straight at an Icecast/SHOUTcast stream;
            // surface that distinctly instead of a generic "not that type of page".
            if (!type.Contains("html") && !type.Contains("xml"))
            {
                // The station name is the first icy-name header value, or empty if there is none.
                string icy = resp.Headers.TryGetValues("icy-name", out var iv) ? iv.FirstOrDefault()! : "";
                bool isIcy = icy.Length > 0 || resp.Headers.Contains("icy-br") || resp.Headers.Contains("icy-metaint");
                // The fetchNote entry is pipe-separated: "not a page", the media type, the
                // declared length (empty if unknown), "icy" or empty, and the station name. An
                // example is "not a page|audio/mpeg||icy|Jazz FM".
                fetchNote[url] = "not a page|" + type + "|" + (resp.Content.Headers.ContentLength?.ToString() ?? "") + "|" + (isIcy ? "icy" : "") + "|" + icy;
                return null;
            }
            // A declared length over 6 MiB is refused before reading. With no Content-Length, the
            // `is >` pattern is false and the loop below enforces the cap instead.
            if (resp.Content.Headers.ContentLength is > 6 * 1024 * 1024) return null;
            using var stream = resp.Content.ReadAsStreamAsync(cts.Token).Result;
            using var ms = new MemoryStream();
            var buf = new byte[65536];
            int read, total = 0;
            // The limit is checked after each write, so up to one extra 64 KB buffer past 6 MiB
            // can be kept. The 30-second token covers headers and body together.
            while ((read = stream.ReadAsync(buf, 0, buf.Length, cts.Token).Result) > 0)
            {
                ms.Write(buf, 0, read);
                total += read;
                if (total > 6 * 1024 * 1024) break;
            }
            fetchNote[url] = "ok";
            return DecodePage(ms.ToArray(), resp.Content.Headers.ContentType?.CharSet);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred because .Result wraps failures in an
            // AggregateException. Timeouts and network errors both fall through to curl.
            AddLog("[PAGE] " + url + ": " + (ex.InnerException?.Message ?? ex.Message) + "; trying Windows curl");
            return FetchHtmlViaCurl(url, statusCode: 0);
        }
    }

    /// <summary>
    /// Flattens a JSON-LD value into text. Strings pass through HtmlToText, numbers keep their raw
    /// text, and arrays are joined with ", " after dropping empties. Objects yield their "name", or
    /// else their "text". For example, ["Ann", {"name":"Bob"}] gives "Ann, Bob", while booleans and
    /// null give "".
    /// </summary>
    private static string JsonStr(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => HtmlToText(e.GetString()),
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.Array => string.Join(", ", e.EnumerateArray().Select(JsonStr).Where(s => s.Length > 0)),
        JsonValueKind.Object => e.TryGetProperty("name", out var n) ? JsonStr(n) : (e.TryGetProperty("text", out var t) ? JsonStr(t) : ""),
        _ => ""
    };

    private static bool HasType(JsonElement obj, string type)
    {
        // @type can be a single string or an array of strings. Both forms are compared
        // case-insensitively.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty("@type", out var t)) return false;
        if (t.ValueKind == JsonValueKind.String) return string.Equals(t.GetString(), type, StringComparison.OrdinalIgnoreCase);
        return t.ValueKind == JsonValueKind.Array && t.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && string.Equals(x.GetString(), type, StringComparison.OrdinalIgnoreCase));
    }

    // Yields every JSON-LD object in the page, descending through @graph, arrays and mainEntity.
    private static IEnumerable<JsonElement> JsonLdNodes(string html)
    {
        // The lazy match with Singleline captures each ld+json script body, even across lines. A
        // body that fails to parse is skipped without stopping the scan.
        foreach (Match m in Regex.Matches(html, @"<script[^>]*type\s*=\s*[""']application/ld\+json[""'][^>]*>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(m.Groups[1].Value.Trim(), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch { continue; }
            var stack = new Stack<JsonElement>();
            // Cloning detaches the root element from the parsed document so it can be yielded and
            // used independently, and the document gives its pooled buffers back at once.
            stack.Push(doc.RootElement.Clone());
            // Disposing right after Clone is safe because the cloned element no longer depends on
            // the document.
            doc.Dispose();
            // This is a depth-first walk using a stack. Arrays push their items, scalars are
            // dropped, and objects are yielded before their @graph and mainEntity are pushed.
            // Array items pushed in order come back out last-first.
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                if (cur.ValueKind == JsonValueKind.Array) { foreach (var c in cur.EnumerateArray()) stack.Push(c); continue; }
                if (cur.ValueKind != JsonValueKind.Object) continue;
                // The iterator is lazy. A caller that returns on its first match never parses the
                // remaining scripts.
                yield return cur;
                if (cur.TryGetProperty("@graph", out var g)) stack.Push(g);
                if (cur.TryGetProperty("mainEntity", out var me)) stack.Push(me);
            }
        }
    }

    private static string IsoDuration(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.String) return "";
        // For example, "PT1H30M" becomes "1 h 30 min" and "P2DT4H" becomes "2 d 4 h". Seconds only
        // appear when there are no days, hours or minutes: "PT45S" becomes "45 s".
        Match m = Regex.Match(e.GetString() ?? "", @"P(?:(\d+)D)?T?(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?", RegexOptions.IgnoreCase);
        // A string without any "P" is returned as-is. A match with no captured parts, such as
        // "P1W", yields "", which callers treat as absent.
        if (!m.Success) return e.GetString() ?? "";
        var parts = new List<string>();
        if (m.Groups[1].Success) parts.Add(m.Groups[1].Value + " d");
        if (m.Groups[2].Success) parts.Add(m.Groups[2].Value + " h");
        if (m.Groups[3].Success) parts.Add(m.Groups[3].Value + " min");
        if (parts.Count == 0 && m.Groups[4].Success) parts.Add(m.Groups[4].Value + " s");
        return string.Join(" ", parts);
    }

    private static void CollectSteps(JsonElement e, List<string> steps, string? section)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            // A string instruction is split on newlines into separate steps. Each step gets a
            // "[Section] " prefix when it is inside a named HowToSection.
            foreach (string part in Regex.Split(HtmlToText(e.GetString()), @"\n+")) if (part.Trim().Length > 0) steps.Add((section != null ? "[" + section + "] " : "") + part.Trim());
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in e.EnumerateArray()) CollectSteps(c, steps, section);
        }
        else if (e.ValueKind == JsonValueKind.Object)
        {
            if (HasType(e, "HowToSection") && e.TryGetProperty("itemListElement", out var items))
            {
                // A section takes its own name as the label. Without a name, it inherits the
                // enclosing label.
                string? sec = e.TryGetProperty("name", out var n) ? JsonStr(n) : section;
                CollectSteps(items, steps, sec);
            }
            else if (e.TryGetProperty("text", out var t)) steps.Add((section != null ? "[" + section + "] " : "") + JsonStr(t));
            else if (e.TryGetProperty("itemListElement", out var il)) CollectSteps(il, steps, section);
            else if (e.TryGetProperty("name", out var nm)) steps.Add(JsonStr(nm));
        }
    }

    private static bool TryParseRecipe(string html, string url, out string title, out string text)
    {
        // On failure, both outs stay null.
        title = null; text = null;
        // The first node typed Recipe builds the result. Any later recipe nodes on the page are
        // ignored.
        foreach (var node in JsonLdNodes(html))
        {
            if (!HasType(node, "Recipe")) continue;
            title = node.TryGetProperty("name", out var nm) ? JsonStr(nm) : "Recipe";
            var sb = new StringBuilder();
            sb.AppendLine("=== " + title.ToUpperInvariant() + " ===");
            var meta = new List<string>();
            if (node.TryGetProperty("author", out var au) && JsonStr(au).Length > 0) meta.Add("by " + JsonStr(au));
            if (node.TryGetProperty("recipeYield", out var yld) && JsonStr(yld).Length > 0) meta.Add("Makes " + JsonStr(yld));
            if (node.TryGetProperty("prepTime", out var pt) && IsoDuration(pt).Length > 0) meta.Add("Prep " + IsoDuration(pt));
            if (node.TryGetProperty("cookTime", out var ct) && IsoDuration(ct).Length > 0) meta.Add("Cook " + IsoDuration(ct));
            if (node.TryGetProperty("totalTime", out var tt) && IsoDuration(tt).Length > 0) meta.Add("Total " + IsoDuration(tt));
            // The rating is always shown out of 5, whatever scale the page itself declares.
            if (node.TryGetProperty("aggregateRating", out var ar) && ar.ValueKind == JsonValueKind.Object && ar.TryGetProperty("ratingValue", out var rv)) meta.Add("Rated " + JsonStr(rv) + "/5");
            if (meta.Count > 0) sb.AppendLine(string.Join("  ·  ", meta));
            if (node.TryGetProperty("description", out var dsc) && JsonStr(dsc).Length > 0) { sb.AppendLine(); sb.AppendLine(JsonStr(dsc)); }
            sb.AppendLine();
            sb.AppendLine("INGREDIENTS");
            if (node.TryGetProperty("recipeIngredient", out var ing) && ing.ValueKind == JsonValueKind.Array)
                foreach (var i in ing.EnumerateArray()) sb.AppendLine("  - " + JsonStr(i));
            else sb.AppendLine("  (none listed)");
            sb.AppendLine();
            sb.AppendLine("STEPS");
            var steps = new List<string>();
            if (node.TryGetProperty("recipeInstructions", out var ins)) CollectSteps(ins, steps, null);
            if (steps.Count == 0) sb.AppendLine("  (none listed)");
            // Steps are numbered from 1 in the order they were collected.
            for (int i = 0; i < steps.Count; i++) sb.AppendLine("  " + (i + 1) + ". " + steps[i]);
            sb.AppendLine();
            sb.AppendLine("Source: " + url);
            text = sb.ToString();
            return true;
        }
        return false;
    }

    // Schema.org Article / BlogPosting / NewsArticle: articleBody is the publisher's own structured body copy.
    // Without it, fall back to the page's <article>, its paragraphs, <main> or the whole page.
    private static bool TryParseArticle(string html, string url, out string title, out string text)
    {
        // On failure, text stays null, but title may already hold the page title.
        title = null; text = null;
        foreach (var node in JsonLdNodes(html))
        {
            if (!(HasType(node, "Article") || HasType(node, "NewsArticle") || HasType(node, "BlogPosting") || HasType(node, "TechArticle"))) continue;
            // Nodes whose articleBody is under 200 characters are skipped, and the search moves on
            // to the next JSON-LD node.
            if (!node.TryGetProperty("articleBody", out var articleBody) || JsonStr(articleBody).Length < 200) continue;
            // The title comes from headline, then name, then the literal "Article".
            title = node.TryGetProperty("headline", out var hl) ? JsonStr(hl) : (node.TryGetProperty("name", out var nm) ? JsonStr(nm) : "Article");
            text = "=== " + title.ToUpperInvariant() + " ===\n\n" + JsonStr(articleBody) + "\n\nSource: " + url;
            return true;
        }
        // The og:title pattern only matches when the property attribute comes before content.
        // Otherwise the <title> element is used, and "Page" if neither is found.
        Match og = Regex.Match(html, @"<meta[^>]*property\s*=\s*[""']og:title[""'][^>]*content\s*=\s*[""']([^""']+)", RegexOptions.IgnoreCase);
        if (!og.Success) og = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        title = og.Success ? HtmlToText(og.Groups[1].Value) : "Page";
        // The lazy match takes the first <article> and stops at the first closing tag, so a nested
        // article cuts the body short.
        Match art = Regex.Match(html, @"<article\b.*?</article>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string body = art.Success ? HtmlToText(art.Value) : "";
        // Under 300 characters of article text, the code tries paragraphs longer than DocWrapCols.
        // Three or more of these are joined with blank lines.
        if (body.Length < 300)
        {
            var paras = Regex.Matches(html, @"<p\b[^>]*>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Cast<Match>()
                .Select(m => HtmlToText(m.Groups[1].Value)).Where(p => p.Length > DocWrapCols).ToList();
            if (paras.Count >= 3) body = string.Join("\n\n", paras);
            else
            {
                Match main = Regex.Match(html, @"<main\b.*?</main>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // <main> is used only when its text exceeds 300 characters. Otherwise the whole
                // page is converted.
                body = main.Success && HtmlToText(main.Value).Length > 300 ? HtmlToText(main.Value) : HtmlToText(html);
            }
        }
        // The final body must be at least 200 characters. Shorter pages report false.
        if (body.Length < 200) return false;
        // Bodies over 60,000 characters are cut and marked as truncated.
        if (body.Length > 60_000) body = body.Substring(0, 60_000) + "\n…[truncated]";
        text = "=== " + title.ToUpperInvariant() + " ===\n\n" + body + "\n\nSource: " + url;
        return true;
    }



    /// <summary>
    /// The test checks only the file extension against VideoExts and never looks at the file
    /// contents.
    /// </summary>
    private static bool IsVideoFile(string? p) => !string.IsNullOrEmpty(p) && VideoExts.Contains(Path.GetExtension(p));

    /// <summary>
    /// Files count as audio by extension, or when IsChipMusic accepts them.
    /// </summary>
    private static bool IsAudioFile(string? p) => !string.IsNullOrEmpty(p) && (AudioExts.Contains(Path.GetExtension(p)) || IsChipMusic(p));
}
