using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // ===== PODCASTS: a feed URL becomes its episodes =====

        // A URL that is not playable media might be a podcast feed. The first episode takes over
        // the given item; the rest are queued right behind it.
        // False means "not a feed at all", and the caller carries on with the URL as it was.
        private bool TryPodcastFeed(QueueItem first, string url)
        {
            if (!LooksLikeFeedUrl(url) || IsMediaHost(url))
                return false;

            string body;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // Only the headers are awaited first, so a large media response can be turned away
                // before its body is downloaded.
                using var resp = Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                    return false;
                string type = resp.Content.Headers.ContentType?.MediaType ?? "";
                // A file the server says is AUDIO is not a list of audio: it is some audio, which
                // is what ffmpeg is for.
                if (type.StartsWith("audio/") || type.StartsWith("video/") || type.StartsWith("image/")
                    || (resp.Content.Headers.ContentLength ?? 0) > 15 * 1024 * 1024)
                    return false;
                using var stream = resp.Content.ReadAsStreamAsync(cts.Token).GetAwaiter().GetResult();
                using var ms = new MemoryStream();
                byte[] buf = new byte[81920];
                int n;
                // A podcast's XML is tens of KB; the cap keeps the decode below from ever
                // meaning "turn an hour of audio into a string".
                while (ms.Length <= 15 * 1024 * 1024 && (n = stream.ReadAsync(buf, 0, buf.Length, cts.Token).GetAwaiter().GetResult()) > 0)
                    ms.Write(buf, 0, n);
                if (ms.Length > 15 * 1024 * 1024)
                    return false;
                body = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
            catch { return false; }

            (string title, List<(string Title, string Url, DateTime? Published, int Duration)> eps) feed;
            try { feed = ParsePodcastFeed(body); }
            catch (Exception ex) { AddLog("[PODCAST] not a readable feed: " + ex.Message); return false; }
            if (feed.eps == null || feed.eps.Count == 0)
                return false;

            var list = feed.eps;
            // The given item becomes the newest episode in place, keeping its row and selection.
            first.Url = list[0].Url;            // plays and downloads as usual from here on
            first.Title = EpisodeTitle(list[0]);
            first.DurationSec = list[0].Duration;
            first.Category = DeckCategory.Media;
            first.IsFileLink = true;
            first.IsEpisode = true;
            first.SourceUrl = url;
            first.Status = "READY";
            if (list.Count > 1)
                BeginInvoke(new Action(() =>
                {
                    // The track's POSITION is looked up at the moment the episodes arrive, not
                    // captured when they were parsed: an item can be deleted first, and pasting
                    // them at the old index would scatter them across the deck.
                    int at = queue.IndexOf(first);
                    var more = list.Skip(1).Select(e => new QueueItem
                    {
                        Title = EpisodeTitle(e),
                        Url = e.Url,
                        DurationSec = e.Duration,
                        Category = DeckCategory.Media,
                        Status = "READY",
                        IsFileLink = true,
                        IsEpisode = true,
                        SourceUrl = url,
                    }).ToList();
                    // If the item is gone from the queue by then, the remaining episodes go to the
                    // end instead.
                    if (at >= 0) queue.InsertRange(at + 1, more); else queue.AddRange(more);
                    Invalidate();
                }));
            AddLog($"[PODCAST] {feed.title}: {list.Count} episode(s), newest first. PLAY streams one; right-click downloads it.");
            ShowOverrideMarquee($"PODCAST: {feed.title.ToUpperInvariant()} - {list.Count} EPISODES QUEUED", 6000);
            return true;
        }

        // Downloads THIS row, which is the one the user chose.
        private void DownloadEpisode(QueueItem it)
        {
            // A row no longer in the queue is ignored.
            int idx = queue.IndexOf(it);
            if (idx < 0)
                return;
            // Only one job runs at a time; starting a download during another would clash with it.
            if (activeJobId != null)
            {
                ShowOverrideMarquee("TASK ALREADY RUNNING — HIT STOP FIRST!", 1800);
                return;
            }
            it.Status = "QUEUED";
            SelectQueueItem(idx);
            ProcessSelectedItem();
        }

        // ===== RADIO: the public station directory (radio-browser.info) =====

        // One server per run: the directory lists its mirrors and one is picked at random; when
        // that list cannot be had, a fixed mirror stands in.
        private string RadioServer()
        {
            if (radioServer != null)
                return radioServer;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var serverList = JsonDocument.Parse(Http.GetStringAsync(RadioDirectoryUrl + "/json/servers", cts.Token).GetAwaiter().GetResult());
                var servers = serverList.RootElement.EnumerateArray()
                    .Select(e => e.TryGetProperty("name", out var n) ? n.GetString() : null)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct().ToList();
                if (servers.Count > 0)
                    return radioServer = servers[new Random().Next(servers.Count)];  // random pick spreads the load over the mirrors
            }
            catch { }
            return radioServer = "de1.api.radio-browser.info";
        }

        // A failed query is tried once more on a freshly picked server: a refused or timed-out
        // connection is what a retired mirror looks like.
        private List<QueueItem> RadioQuery(string pathAndQuery)
        {
            try { return RadioQueryOnce(pathAndQuery); }
            catch { radioServer = null; return RadioQueryOnce(pathAndQuery); }
        }

        private List<QueueItem> RadioQueryOnce(string pathAndQuery)
        {
            var rows = new List<QueueItem>();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // radio-browser.info asks for a User-Agent that names the app, so every request
            // is sent with one.
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://" + RadioServer() + pathAndQuery);
            // Any default User-Agent is replaced so only the app's name is sent.
            request.Headers.UserAgent.Clear();
            request.Headers.UserAgent.ParseAdd("WinampEverything/" + AppVersionString());
            using var response = Http.SendAsync(request, cts.Token).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult());

            // Stations are kept one per name, ignoring case; later rows with the same name are
            // dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var st in doc.RootElement.EnumerateArray())
            {
                string S(string k) => st.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
                int N(string k) => st.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
                // The resolved stream address is preferred, and the listed url is used when that
                // is missing or not a web address.
                string url = WebUrlOrNull(S("url_resolved")) ?? WebUrlOrNull(S("url"));
                // Runs of whitespace and control characters in a station name become single
                // spaces, so one row shows one line.
                string name = Regex.Replace(S("name"), @"[\s\x00-\x1f]+", " ").Trim();
                if (url == null || name.Length == 0 || !seen.Add(name))
                    continue;
                // The country code, codec and bitrate follow the name.
                string codec = S("codec");
                // For example, countrycode "DE", codec "MP3" and bitrate 128 give "DE, MP3 128k";
                // the bitrate is shown only with a codec.
                string desc = string.Join(", ", new[] { S("countrycode"), codec.Length > 0 ? codec + (N("bitrate") > 0 ? " " + N("bitrate") + "k" : "") : "" }.Where(x => x.Length > 0));
                rows.Add(new QueueItem { Title = name + (desc.Length > 0 ? $" ({desc})" : "") + " (live)",
                                         Url = url, Category = DeckCategory.Media, Status = "LIVE", IsFileLink = true,
                                         SourceUrl = WebUrlOrNull(S("homepage")) ?? "" });
            }
            return rows;
        }

        // Asks the directory each query in turn on a worker, keeps one row per station title,
        // adds up to 40 stations to the end of the queue and plays the first. Never throws.
        private void FindRadio(string what, params string[] queries)
        {
            if (!BeginDocJob("radio", "FINDING RADIO STATIONS"))
                return;
            ShowOverrideMarquee("LOOKING UP " + what.ToUpperInvariant() + "...", 20000);
            Task.Run(() =>
            {
                var rows = new List<QueueItem>();
                string error = null;
                try
                {
                    foreach (string q in queries)
                    {
                        foreach (var r in RadioQuery(q))
                            if (!rows.Any(x => x.Title == r.Title)) rows.Add(r);
                        // Once 20 stations are in hand, the remaining queries are not sent.
                        if (rows.Count >= 20) break;   // no point asking something else
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                // BeginInvoke throws if the form has closed meanwhile; the results are then
                // dropped.
                try { BeginInvoke(new Action(() =>
                {
                    EndDocJob();
                    if (rows.Count == 0)
                    {
                        AddLog("[RADIO] " + (error ?? "no stations for " + what));
                        ShowOverrideMarquee(error != null ? "THE RADIO DIRECTORY DID NOT ANSWER - SEE LOG" : "NO STATIONS FOUND FOR " + what.ToUpperInvariant(), 5000);
                        return;
                    }
                    // The first new row's index is taken before adding, so it points at the first
                    // station found.
                    int at = queue.Count;
                    queue.AddRange(rows.Take(40));
                    AddLog($"[RADIO] {Math.Min(40, rows.Count)} station(s) for {what} (radio-browser.info). PLAY a row to listen; right-click records it.");
                    SelectQueueItem(at);        // PLAY listens; right-click records
                    PlayLive(queue[at]);
                    Invalidate();
                })); }
                catch { }
            });
        }

        private void RadioByTag(string tag) => FindRadio(tag + " radio",
            "/json/stations/search?tag=" + Uri.EscapeDataString(tag) + "&tagExact=false" + RadioSearchFields);

        // "radio <words>" in the URL box: the words are asked of the directory as a station name
        // first, then as a tag. Anything that looks like a URL is not a radio search.
        private bool TryRadioSearch(string typed)
        {
            // The words after "radio" must be 2 to 60 characters; anything else is left to the
            // normal URL handling.
            var m = Regex.Match((typed ?? "").Trim(), @"^radio\s+(.{2,60})$", RegexOptions.IgnoreCase);
            if (!m.Success || m.Groups[1].Value.Contains("://"))
                return false;
            string term = Uri.EscapeDataString(m.Groups[1].Value.Trim());
            FindRadio("\"" + m.Groups[1].Value.Trim() + "\"",
                "/json/stations/search?name=" + term + RadioSearchFields,
                "/json/stations/search?tag=" + term + RadioSearchFields);
            return true;
        }

        // The radio menu: the most listened stations, the user's own country, one entry per
        // genre tag, and a hint for typed searches.
        private System.Windows.Forms.ToolStripMenuItem RadioMenu()
        {
            var radio = new System.Windows.Forms.ToolStripMenuItem("📻 Internet radio (thousands of stations)");
            radio.DropDownItems.Add("Most listened, worldwide", null, (s, e) => FindRadio("the most listened stations",
                "/json/stations/topclick/40?hidebroken=true"));
            string cc = "";
            // The current region can be unavailable; the country entry is then left out.
            try { cc = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { }
            if (cc.Length == 2)
                radio.DropDownItems.Add("Stations from " + System.Globalization.RegionInfo.CurrentRegion.EnglishName, null, (s, e) => FindRadio("stations from " + cc,
                    "/json/stations/search?countrycode=" + cc + RadioSearchFields));
            radio.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            foreach (string tag in RadioGenres)
            {
                radio.DropDownItems.Add(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(tag), null, (s, e) => RadioByTag(tag));
            }
            radio.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            radio.DropDownItems.Add("Search: type  radio <name or genre>  in the URL box, Enter", null, (s, e) =>
            {
                try
                {
                    urlTextBox.Text = "radio ";
                    urlTextBox.Focus();
                    urlTextBox.SelectionStart = urlTextBox.Text.Length;
                }
                catch { }
            });
            return radio;
        }

        // ===== MP3 INFO: container tags + cover art =====

        // The formats an advanced tagger actually offers, and the ones this build can write.
        private static bool IsTaggableAudio(string path)
            => path != null &&
               new[] { ".mp3", ".m4a", ".flac", ".ogg", ".opus" }.Contains(Path.GetExtension(path).ToLowerInvariant()) &&
               File.Exists(path);

        // Cover art is only written to MP3, M4A and FLAC files.
        private static bool CoverSupported(string path)
            => new[] { ".mp3", ".m4a", ".flac" }.Contains(Path.GetExtension(path).ToLowerInvariant());

        // Every tag in the file, first-seen-wins across the container and its audio streams.
        // Null when ffprobe gives nothing readable.
        private Dictionary<string, string> ReadSongTags(string path, out bool hasCover)
        {
            hasCover = false;
            var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Take(JsonElement t)
            {
                foreach (var prop in t.EnumerateObject())
                {
                    string k = prop.Name.ToLowerInvariant();
                    // The same tag may come spelled differently depending on whose tag wrote it.
                    if (k == "year" || k == "tdrc" || k == "tyer") k = "date";
                    if (k == "albumartist" || k == "album artist") k = "album_artist";
                    if (k == "tracknumber") k = "track";
                    // Keys already seen win, so the container's tags beat the same keys from any
                    // audio stream read after it.
                    if (!tags.ContainsKey(k))            // container wins over a stream
                        tags[k] = prop.Value.ToString();
                }
            }

            string json = RunCapture("ffprobe", new[] { "-v", "error", "-show_entries",
                "format_tags:stream=codec_type:stream_tags:stream_disposition=attached_pic", "-of", "json", path }, 20000);
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                bool any = false;
                if (doc.RootElement.TryGetProperty("format", out var fmt))
                {
                    any = true;
                    if (fmt.TryGetProperty("tags", out var t)) Take(t);
                }
                if (doc.RootElement.TryGetProperty("streams", out var streams))
                    foreach (var s in streams.EnumerateArray())
                    {
                        any = true;
                        // A stream marked as an attached picture is the cover image; its tags are
                        // not read as song tags.
                        if (s.TryGetProperty("disposition", out var d) && d.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1)
                        {
                            hasCover = true;             // the picture is a video stream; not a text tag
                            continue;
                        }
                        if (s.TryGetProperty("codec_type", out var ct) && ct.GetString() == "audio" && s.TryGetProperty("tags", out var st))
                            Take(st);
                    }
                // Output with neither a format nor any streams means ffprobe read nothing usable,
                // which is reported as null rather than as an empty tag set.
                if (!any)
                    return null;
            }
            catch { return null; }
            return tags;
        }

        private static void TryDelete(string f)
        { try { if (f != null && File.Exists(f)) File.Delete(f); } catch { } }

        // Rewrites the file's tags with ffmpeg (the streams are copied), checks that the new copy
        // plays as long as the song did, and swaps it in. Null on success, else the reason.
        private string WriteSongTags(string path, Dictionary<string, string> tags, string coverPath, bool removeCover)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            bool oggLike = ext == ".ogg" || ext == ".opus";
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            // Eight hex characters keep the working and backup names distinct from another save of
            // the same song.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string working = Path.Combine(dir, stem + ".song-info-" + id + ext);
            string backup  = Path.Combine(dir, stem + ".song-info-" + id + ".bak");
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                    return "the file is read-only";
            }
            catch (Exception ex) { return ex.Message; }

            bool coverSupported = CoverSupported(path);
            var args = new List<string> { "-y", "-v", "error", "-i", path };
            // A cover is added only for formats that hold one and only when the picture file
            // exists; otherwise the file's own cover is kept or dropped.
            bool addCover = coverSupported && coverPath != null && File.Exists(coverPath);
            if (addCover)
                args.AddRange(new[] { "-i", coverPath });
            // Only audio streams from the song are kept; a cover stream is added below from the
            // new picture, the old one, or neither.
            args.AddRange(new[] { "-map", "0:a" });
            if (addCover)
                args.AddRange(new[] { "-map", "1:0" });
            else if (coverSupported && !removeCover)
                args.AddRange(new[] { "-map", "0:v?" });   // keep whatever cover was already there
            // Streams are copied without re-encoding, and the song's existing metadata is carried
            // over so tags not set below survive.
            args.AddRange(new[] { "-c", "copy", "-map_metadata", "0" });
            foreach (string k in SongTagKeys)
                if (tags.TryGetValue(k, out string v))
                    args.AddRange(new[] { oggLike ? "-metadata:s:a:0" : "-metadata", k + "=" + (v ?? "").Trim() });
            if (addCover)
                args.AddRange(new[] { "-disposition:v:0", "attached_pic",
                                      "-metadata:s:v:0", "title=Album cover",
                                      "-metadata:s:v:0", "comment=Cover (front)" });
            if (ext == ".mp3")
                args.AddRange(new[] { "-id3v2_version", "3", "-write_id3v1", "1" });   // v1 tags are what old hardware shows
            args.Add(working);

            try
            {
                var psi = ToolStart("ffmpeg", args);
                psi.RedirectStandardError = true;
                int code; string err;
                using (var p = Process.Start(psi))
                {
                    // Standard error is read asynchronously before waiting, so a chatty ffmpeg
                    // cannot fill the pipe and stall while the wait runs.
                    var errTask = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(120000))
                    {
                        // A killed ffmpeg may leave a half-written working copy; it is removed so
                        // no stray file is left beside the song.
                        try { p.Kill(true); p.WaitForExit(5000); } catch { }
                        TryDelete(working);
                        return "ffmpeg took over two minutes";
                    }
                    // The untimed wait returns only once the redirected standard error has been
                    // drained, so the exit code and the collected text are complete.
                    p.WaitForExit();   // the timed wait does not wait for redirected output; this one does
                    code = p.ExitCode; err = errTask.Wait(2000) ? errTask.Result : "";
                }
                if (code != 0 || !File.Exists(working) || new FileInfo(working).Length == 0)
                { TryDelete(working); return "ffmpeg could not write it: " + LastLine(err); }

                // Never replace a file with a copy whose length differs from the song's.
                double before = ProbeDurationSec(path), after = ProbeDurationSec(working);
                // A copy is rejected when its length differs from the song's by more than 1 s or 1
                // %, whichever is larger: for a 300 s song up to 3 s is allowed, for a 60 s song
                // up to 1 s. When the song's own length cannot be probed (0 or less), any copy is
                // accepted.
                if (before > 0 && (after <= 0 || Math.Abs(before - after) > Math.Max(1.0, before * 0.01)))
                { TryDelete(working); return $"the new copy plays {after:0.0} s, the song {before:0.0} s: it was not used"; }

                // The working copy sits in the song's own folder so the replace stays on one
                // volume; the original is moved to the .bak name while the new copy takes its
                // place.
                File.Replace(working, path, backup);       // the original is kept as .bak until the swap is done
                TryDelete(backup);
                return null;
            }
            catch (Exception ex)
            {
                try
                {
                    // If the swap left the song's name empty, the backup (or else the new copy)
                    // is put back under it; a leftover working copy is removed.
                    if (!File.Exists(path))
                    {
                        if (File.Exists(backup)) File.Move(backup, path);
                        else if (File.Exists(working)) File.Move(working, path);
                    }
                    if (File.Exists(path))
                        TryDelete(working);
                }
                catch { }
                // An IOException here is usually the player holding the file open, which is why
                // the message asks the user to stop playback first.
                return ex is IOException ? "the file is in use (stop it playing, then save): " + ex.Message : ex.Message;
            }
        }

        private string ExtractCover(string path)
        {
            string png = Path.Combine(Path.GetTempPath(), "WinampEverything-cover-" + Guid.NewGuid().ToString("N") + ".png");
            // Only the first video frame is written, and the audio is dropped; a missing or empty
            // PNG means no cover.
            RunCapture("ffmpeg", new[] { "-y", "-v", "error", "-i", path, "-an", "-frames:v", "1", png }, 20000);
            return File.Exists(png) && new FileInfo(png).Length > 0 ? png : null;
        }

        private void OpenSongInfoForSelected()
        {
            var it = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
            string path = SourceFileOf(it);
            if (!IsTaggableAudio(path))
            {
                ShowOverrideMarquee("SELECT AN MP3, M4A, FLAC, OGG OR OPUS FILE FIRST (ALT+3 EDITS ITS INFO)", 5000);
                return;
            }
            ShowSongInfoDialog(path);
        }

        // Reads the tags (and the cover, when there is one) on a worker, then opens the editor.
        private void ShowSongInfoDialog(string path)
        {
            ShowOverrideMarquee("READING THE SONG'S INFO...", 20000);
            Task.Run(() =>
            {
                var tags = ReadSongTags(path, out bool hasCover);
                // The cover is extracted only after the tags were read and a cover stream was
                // seen.
                string coverFile = tags != null && hasCover ? ExtractCover(path) : null;
                try { BeginInvoke(new Action(() =>
                {
                    if (tags == null)
                    {
                        ShowOverrideMarquee("COULD NOT READ THE SONG'S INFO (IS FFPROBE THERE?) - NOTHING CHANGED", 6000);
                        return;
                    }
                    // The reading message is cleared before the editor opens.
                    ShowOverrideMarquee("", 1);
                    ShowSongInfoDialogWith(path, tags, coverFile);
                })); }
                catch { }
            });
        }
    }
}
