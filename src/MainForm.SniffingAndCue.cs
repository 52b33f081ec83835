using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Media;

namespace WinampEverything;

public partial class MainForm : Form
{
    // ---- file-format sniffing and right names -----------------------------
    // A file is only ever what its extension says it is: one saved as "Track.mp3"
    // that is really a WSZ skin would otherwise open the wrong way with no
    // indication why. The first 64 KB of the file are read (shared, never
    // locked against others) and handed to the content check.
    internal static (string? ext, string? desc) SniffFile(string path)
    {
        try
        {
            byte[] buf;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                buf = new byte[(int)Math.Min(fs.Length, 65536L)];
                int n = 0;
                while (n < buf.Length)
                {
                    int r = fs.Read(buf, n, buf.Length - n);
                    if (r <= 0) break;
                    n += r;
                }
                if (n < buf.Length) Array.Resize(ref buf, n);
            }
            return SniffBytes(buf, path);
        }
        catch { return (null, null); }
    }

    internal static bool AppKnowsExt(string path)
    {
        // An extension that names nothing in particular does not count as known.
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        if (NamelessExts.Contains(ext)) return false;
        return CategoryOfExt(ext) != null
            || RomSystemIndex(path) >= 0
            || Regex.IsMatch(ext, @"^\.(ttf|otf|ttc|url|lnk|wsz|pls|xspf|cue|sub)$");
    }

    // Open a dropped file through what it really is. The real content is what
    // decides, because the name so often decides wrong: a WSZ saved as ".mp3"
    // would otherwise be fed to the music player and fail for reasons that say
    // nothing about the cause. A playlist the content gives away is read as one.
    private bool TryOpenAsSniffed(string path)
    {
        // The link gets the right extension, so opening it sniffs again; this depth guard keeps
        // that second pass from linking the link.
        if (sniffDepth > 0) return false;
        var (ext, desc) = SniffFile(path);
        if (ext == null)
        {
            if (desc != null) AddLog("[KIND] " + Path.GetFileName(path) + " is " + desc);
            return false;
        }
        // The "x" prefix makes the sniffed extension read as a file name, so AppKnowsExt can take
        // it from there.
        if (!AppKnowsExt("x" + ext)) return false;
        if (Regex.IsMatch(ext, @"^\.(m3u8?|pls|xspf|cue)$"))
        {
            AddLog("[KIND] " + Path.GetFileName(path) + " is really " + desc + ": read as one");
            // If the playlist import fails, this falls through to opening the file through a link
            // like anything else.
            if (ImportPlaylistAs(path, ext)) return true;
        }

        // Everything else is opened through a link giving it its right name - a
        // hard link, the same file under the name that names it truly. The
        // dropped file itself is never renamed, moved or touched.
        string? linkPath = AsIsLink(path, ext);
        if (linkPath == null)
        {
            AddLog("[KIND] " + Path.GetFileName(path) + " is " + desc + ": right-click > give it its right name, then drop it again");
            return false;
        }
        AddLog("[KIND] " + Path.GetFileName(path) + " is really " + desc + ": opened as one (the file itself is not changed)");
        // Only the records added from here on come from this open, so only those are pointed back
        // at the dropped file.
        int start = queue.Count;
        sniffDepth++;
        try { QueueUrlOrPath(linkPath); } finally { sniffDepth--; }
        // added records point at the copy, which only lives until the next sweep:
        // they are pointed back at the real file, which is where downloads,
        // identification and the right-click verbs belong.
        for (int i = start; i < queue.Count; i++)
            if (string.Equals(queue[i].Url, linkPath, StringComparison.OrdinalIgnoreCase))
                queue[i].OriginalPath = path;
        ShowOverrideMarquee(Path.GetFileName(path).ToUpperInvariant() + " IS REALLY " + desc!.ToUpperInvariant() + " - OPENED AS ONE", 7000);
        return true;
    }

    private static string AsIsDir => Path.Combine(Path.GetTempPath(), "WinampEverything-asis");

    // The same file under the name that is true of it, in a folder of its own so
    // nothing else in it is disturbed and the same name can exist twice over. A
    // hard link shares the data and nothing else: the link and the original are
    // two names for one copy of the bytes.
    // Where hard links cannot be made (another volume), a copy - but only a small
    // one, so a stray multi-gigabyte file is never silently copied about.
    private static string? AsIsLink(string path, string ext)
    {
        try
        {
            // Eight hex digits of a new GUID give every link its own folder, so two files with the
            // same right name never collide.
            string dir = Path.Combine(AsIsDir, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string link = Path.Combine(dir, RightFileName(path, ext));
            // CreateHardLinkW fails across volumes, and the temp folder is often on a different
            // drive from the dropped file.
            if (TryCreateHardLink(link, path, IntPtr.Zero)) return link;
            // 100L << 20 is 104,857,600 bytes, 100 MB, the largest file copied when a link cannot
            // be made.
            if (new FileInfo(path).Length <= 100L << 20) { File.Copy(path, link); return link; }
            // The empty folder is removed so that a refused copy leaves nothing behind for the
            // sweep.
            try { Directory.Delete(dir); } catch { }
            return null;
        }
        catch { return null; }
    }

    // Sweep old links on launch: each is a hard link or a copy, and without this
    // they would accumulate in the temp folder for ever. Folders older than two
    // days are removed.
    private static void CleanStaleAsIs()
    {
        try
        {
            if (!Directory.Exists(AsIsDir)) return;
            foreach (var d in Directory.GetDirectories(AsIsDir))
            {
                // Last write time is the folder's own, which is set when the link or copy is
                // created inside it.
                try { if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-2))
                        Directory.Delete(d, true); }
                catch { }
            }
        }
        catch { }
    }

    // Renaming the original is the other way of saying what it is - but only
    // where the content agrees, and never silently.
    private void AddRightNameVerb(ContextMenuStrip menu, QueueItem? it, string? path)
    {
        // A record opened through a link renames the real file behind it; a bare path is offered
        // only when its extension is not already known.
        string? from = it?.OriginalPath != null && File.Exists(it.OriginalPath) ? it.OriginalPath
                     : path != null && File.Exists(path) && !AppKnowsExt(path) ? path : null;
        if (from == null) return;
        var (ext, desc) = SniffFile(from);
        if (ext == null) return;
        string to = RightName(from, ext);
        menu.Items.Add("✏ Give it its right name: " + Path.GetFileName(to) + " (it is " + desc + ")", null, (s, e) =>
        {
            try
            {
                File.Move(from, to);   // renaming within the folder: no extra bytes created
                if (it != null)
                {
                    // A record opened through a link keeps its link URL and follows only the
                    // renamed original; a plain local record is re-pointed entirely.
                    if (it.OriginalPath != null) it.OriginalPath = to;
                    else { it.Url = to; it.OutputFilePath = to; it.Title = Path.GetFileName(to); }
                }
                AddLog("[KIND] renamed " + Path.GetFileName(from) + " to " + Path.GetFileName(to));
                ShowOverrideMarquee("RENAMED: " + Path.GetFileName(to).ToUpperInvariant(), 5000);
            }
            catch (Exception ex)
            {
                AddLog("[KIND] not renamed: " + ex.Message);
                ShowOverrideMarquee("IT COULD NOT BE RENAMED - SEE LOG", 4000);
            }
        });
    }

    // The right name, in the file's own folder, numbered over an existing name
    // rather than clobbering it.
    private static string RightName(string path, string ext)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        string to = Path.Combine(dir, RightFileName(path, ext));
        string b = Path.GetFileNameWithoutExtension(to);
        // Numbering starts at 2, so "a.mp3" taken gives "a (2).mp3", then "a (3).mp3".
        for (int n = 2; File.Exists(to); n++) to = Path.Combine(dir, $"{b} ({n}){ext}");
        return to;
    }

    // What a file would be called under the right name: an extension that names
    // nothing is dropped, any other is kept and the right one added after it,
    // unless the name already ends in it.
    private static string RightFileName(string path, string ext)
    {
        string pext = Path.GetExtension(path);
        // "song.bin" sniffed as FLAC becomes "song.flac", while "song.txt" becomes
        // "song.txt.flac", keeping a name that still says something.
        string b = NamelessExts.Contains(pext) ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
        // A name that was only a nameless extension, such as ".dat", leaves an empty stem, which
        // becomes "file".
        if (string.IsNullOrWhiteSpace(b)) b = "file";
        // A name that already ends in the right extension is kept as it is, so nothing like
        // ".mp3.mp3" is produced.
        return b.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? b : b + ext;
    }

    // CUE sheets: one album file and a sheet of track offsets. Importing makes
    // the tracks playable as themselves; splitting writes each track to a real
    // file of its own, tagged and named.
    internal class CueTrack
    {
        public int Number { get; set; }
        public string? Title { get; set; }
        public string? Performer { get; set; }
        public string? File { get; set; }
        public double Start { get; set; }
        public double End { get; set; } = -1;
    }

    internal static (string? album, string? performer, List<CueTrack> tracks) ParseCue(string text, string cueDir, string? cuePath)
    {
        string? album = null, performer = null, cueFile = null;
        bool cueOk = false;
        var tracks = new List<CueTrack>();
        CueTrack? cur = null;
        string Arg(string rest)
        {
            rest = rest.Trim();
            if (!rest.StartsWith("\"")) return rest;
            int s = rest.IndexOf('"', 1);
            // With no closing quote the quotes are trimmed off and the rest kept, so an
            // unterminated title still reads.
            return s <= 0 ? rest.Trim('"') : rest.Substring(1, s - 1);
        }
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            Match m = Regex.Match(line, @"^(\w+)\s*(.*)$");
            if (!m.Success) continue;
            string cmd = m.Groups[1].Value.ToUpperInvariant(), rest = m.Groups[2].Value;
            switch (cmd)
            {
                case "FILE":
                    Match fm = Regex.Match(rest, @"^(""[^""]*""|\S+)\s*(\w*)\s*$");
                    string fn = Arg(fm.Success ? fm.Groups[1].Value : rest);
                    string ft = fm.Success ? fm.Groups[2].Value.ToUpperInvariant() : "";
                    // A FILE of type BINARY or MOTOROLA holds no audio, so every TRACK under it is
                    // skipped until the next FILE line.
                    cueOk = ft != "BINARY" && ft != "MOTOROLA";
                    cueFile = cueOk ? FindCueAudio(fn, cueDir, cuePath) : null;
                    // A FILE line closes the current track, so any TITLE or PERFORMER that follows
                    // before the next TRACK goes to neither the track nor the album.
                    cur = null;
                    break;
                case "TRACK":
                    // Clearing the track first means an unmatched or non-audio TRACK cannot pick
                    // up the TITLE and INDEX lines meant for it.
                    cur = null;
                    Match tm = Regex.Match(rest, @"^(\d+)\s+(\S+)");
                    // Only AUDIO tracks, in a file type that is actually one: a
                    // CUE may cover a data disk (MODE1/MODE2), which nothing
                    // here should try to split.
                    if (!tm.Success || !cueOk || !tm.Groups[2].Value.Equals("AUDIO", StringComparison.OrdinalIgnoreCase)) continue;
                    // Start begins at -1 so a track that never gets an INDEX 01 can be told apart
                    // and dropped after parsing.
                    cur = new CueTrack { Number = int.Parse(tm.Groups[1].Value, CultureInfo.InvariantCulture), File = cueFile, Start = -1 };
                    tracks.Add(cur);
                    break;
                case "TITLE":
                    string t = Arg(rest);
                    // Before the first track a TITLE names the album; one after a skipped track,
                    // with no current track, is dropped.
                    if (cur != null) cur.Title = t; else if (tracks.Count == 0) album = t;
                    break;
                case "PERFORMER":
                    string pf = Arg(rest);
                    if (cur != null) cur.Performer = pf; else if (tracks.Count == 0) performer = pf;
                    break;
                case "INDEX":
                    Match im = Regex.Match(rest, @"^(\d+)\s+(\d+):(\d+):(\d+)");
                    // Only INDEX 01 marks where a track starts to play; INDEX 00 is the pregap
                    // before it and is skipped.
                    if (cur != null && im.Success && int.Parse(im.Groups[1].Value) == 1)
                    {
                        // INDEX times are minutes:seconds:frames at 75 frames a second, so
                        // "03:15:45" is 180 + 15 + 0.6 = 195.6 seconds.
                        cur.Start = int.Parse(im.Groups[2].Value) * 60.0 + int.Parse(im.Groups[3].Value) + int.Parse(im.Groups[4].Value) / 75.0;
                    }
                    break;
            }
        }
        // Without INDEX lines a track has no recoverable extent; drop them
        // rather than guess at making part of one.
        tracks.RemoveAll(t => t.Start < 0);
        // A track runs to the next track of the SAME file - the next file may be
        // a different recording (mixed-mode sheets), so it must not end it.
        for (int i = 0; i + 1 < tracks.Count; i++)
            if (tracks[i].File != null && tracks[i].File == tracks[i+1].File) tracks[i].End = tracks[i+1].Start;
        return (album, performer, tracks);
    }

    private static string? FindCueAudio(string name, string cueDir, string? cuePath)
    {
        // Naming a file that isn't there is the normal case: real sheets often
        // name another computer's rip. So: the name as given, the same stem
        // with a real audio extension, then the sheet's own stem with one - and
        // if none of those, nothing.
        string[] exts = {".flac",".ape",".wv",".wav",".mp3",".m4a",".ogg",".opus",".tta"};
        var candidates = new List<string>();
        // GetFullPath can throw on a name with invalid path characters; the extension-based
        // guesses are still tried.
        try { candidates.Add(Path.GetFullPath(Path.Combine(cueDir, name))); } catch {}
        string stem = Path.GetFileNameWithoutExtension(name);
        foreach (var e in exts) candidates.Add(Path.Combine(cueDir, stem + e));
        if (cuePath != null) foreach (var e in exts) candidates.Add(Path.Combine(cueDir, Path.GetFileNameWithoutExtension(cuePath) + e));
        return candidates.FirstOrDefault(File.Exists);
    }

    // Cue sheets come in any encoding: insist on valid UTF-8 (BOM or not) and
    // fall back to Latin-1.
    private static string ReadTextAnyEncoding(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        // The throwing decoder rejects any invalid byte, which is what sends a Latin-1 sheet to
        // the fallback; the BOM is stripped by hand.
        try { return new UTF8Encoding(false, true).GetString(raw).TrimStart('\uFEFF'); }
        catch { return Encoding.Latin1.GetString(raw); }
    }

    private bool ImportCue(string path)
    {
        List<CueTrack> tracks;
        string? album, performer;
        try { var r = ParseCue(ReadTextAnyEncoding(path), Path.GetDirectoryName(path)!, path); album = r.album; performer = r.performer; tracks = r.tracks; }
        catch (Exception ex) { AddLog("[CUE] " + ex.Message); return false; }
        if (tracks.Count == 0) return false;
        // Tracks whose album file was not found are left out; the sheet still counts as handled so
        // it is not opened another way.
        var audio = tracks.Where(t => t.File != null).ToList();
        if (audio.Count == 0) { AddLog("[CUE] " + Path.GetFileName(path) + ": the album file it names is not beside it"); ShowOverrideMarquee("CUE SHEET: ITS ALBUM FILE IS NOT BESIDE IT", 5000); return true; }
        int before = queue.Count;
        foreach (var t in audio)
        {
            string? who = t.Performer ?? performer;
            queue.Add(new QueueItem
            {
                Title = $"{t.Number:00}. " + (string.IsNullOrWhiteSpace(who) ? "" : who + " - ") + (t.Title ?? "Track " + t.Number),
                Url = t.File!, OutputFilePath = t.File!, IsLocal = true, Category = DeckCategory.Media, Status = "READY", Progress = 100,
                ClipStart = t.Start, ClipEnd = t.End, CueSheet = path
            });
        }
        activeDeck = DeckCategory.Media; showVid = true;
        UpdateWindowGeometry(); SelectQueueItem(before);
        AddLog($"[CUE] {album ?? Path.GetFileName(path)}: {audio.Count} track(s) from {string.Join(", ", audio.Select(t => Path.GetFileName(t.File)).Distinct())}");
        ShowOverrideMarquee($"CUE SHEET: {audio.Count} TRACKS - PLAY ONE, OR RIGHT-CLICK TO SPLIT THE ALBUM", 6000);
        return true;
    }

    // The album is cut into one file per track, in the chosen audio format
    // (FLAC when no audio format or WAV is chosen), in a folder of its own
    // inside the downloads folder.
    private void SplitCueAlbum(string cuePath)
    {
        string? album, artist; List<CueTrack> tracks;
        try { var r = ParseCue(ReadTextAnyEncoding(cuePath), Path.GetDirectoryName(cuePath)!, cuePath); album = r.album; artist = r.performer; tracks = r.tracks; }
        catch (Exception ex) { AddLog("[CUE] " + ex.Message); return; }
        tracks = tracks.Where(t => t.File != null).ToList();
        if (tracks.Count == 0) { ShowOverrideMarquee("CUE SHEET: NOTHING TO SPLIT", 4000); return; }
        if (!BeginRecorderJob("cue-split", "SPLITTING THE ALBUM", false)) return;
        // WAV is passed over for FLAC, which is lossless too but smaller and takes the tags
        // written below.
        string ext = (IsAudioFmt(mediaFmtIdx) && mediaFormats[mediaFmtIdx] != "wav") ? mediaFormats[mediaFmtIdx] : "flac";
        int abr = GetAudioBitrate();
        Task.Run(() =>
        {
            try
            {
                string folder = Path.Combine(downloadsDir, SafeName(album ?? Path.GetFileNameWithoutExtension(cuePath)));
                // An existing album folder is never written into; a numbered one is made beside it
                // instead.
                for (int n = 2; Directory.Exists(folder); n++) folder = Path.Combine(downloadsDir, SafeName(album ?? Path.GetFileNameWithoutExtension(cuePath)) + $" ({n})");
                Directory.CreateDirectory(folder);
                AddLog($"[CUE] splitting {tracks.Count} track(s) into {ext.ToUpperInvariant()} files in {folder}");
                int done = 0;
                foreach (var t in tracks)
                {
                    if (jobCancelled) break;
                    string name = $"{t.Number:00} - {SafeName(t.Title ?? "Track " + t.Number)}.{ext}";
                    string outp = Path.Combine(folder, name);
                    // Putting -ss before -i makes FFmpeg seek the input, and -to is then read on
                    // the same input timeline, so it is an end time, not a length.
                    var args = new List<string> { "-y", "-ss", Secs(t.Start) };
                    // Without an end, the last track of each file runs to the end of the
                    // recording.
                    if (t.End > t.Start) args.AddRange(new[] { "-to", Secs(t.End) });
                    // Mapping only the first audio stream leaves out cover art and other streams,
                    // and -map_metadata -1 drops the album file's own tags so each track carries
                    // only its own.
                    args.AddRange(new[] { "-i", t.File!, "-map", "0:a:0", "-map_metadata", "-1" });
                    args.AddRange(AudioCodecArgs(ext, abr));
                    // Tags for each track: title, artist, album, album artist
                    // and the track number out of the total.
                    foreach (var m in new[] { ("title", t.Title), ("artist", t.Performer ?? artist), ("album", album), ("album_artist", artist), ("track", $"{t.Number}/{tracks.Count}") })
                        if (!string.IsNullOrWhiteSpace(m.Item2)) { args.Add("-metadata"); args.Add($"{m.Item1}={m.Item2}"); }
                    args.Add(outp);
                    livePhase = $"SPLITTING {done+1}/{tracks.Count}";
                    // The first failed track stops the split, so the tracks already written stay
                    // numbered in order with no gaps.
                    if (RunFfmpegBlocking(args) && File.Exists(outp)) { QueueResultFile(outp, DeckCategory.Media, false); done++; }
                    else { AddLog("[CUE] track " + t.Number + " failed"); break; }
                    livePercent = done * 100.0 / tracks.Count;
                }
                if (done > 0) { SystemSounds.Asterisk.Play(); ShowOverrideMarquee($"ALBUM SPLIT: {done} TRACK(S) → {Path.GetFileName(folder)}", 6000); }
                else ShowOverrideMarquee("THE SPLIT FAILED - SEE LOG", 5000);
            }
            catch (Exception le) { AddLog("[CUE ERR] " + le.Message); ShowOverrideMarquee("THE SPLIT FAILED - SEE LOG", 4000); }
            finally { EndRecorderJob(); }
        });
    }

    /// <summary>
    /// Invariant culture keeps a decimal point in the times passed to FFmpeg whatever the system
    /// locale, and "0.###" keeps millisecond precision.
    /// </summary>
    private static string Secs(double s) => s.ToString("0.###", CultureInfo.InvariantCulture);
}
