/*
 * Sorts each input into a deck (Media, Image, Doc, Archive or Skin) and reacts when a queue entry
 * is selected: it loads an image preview, fills the inspector, shows text or wears a skin. It also
 * turns the 0–1 slider values in mediaEq, imageEq and archiveEq into concrete settings and short
 * labels. DetectCategory sets the category stored on each QueueItem, and SelectQueueItem copies it
 * into activeDeck, which then decides how GetEqBandDisplayVal and GetCurrentFormatString read the
 * sliders. Archive inspection runs on a worker thread and posts its lines back through
 * BeginInvoke, with a generation counter that drops stale results. Window geometry is worked out
 * in logical units and scaled to pixels through Px.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
    /// <summary>
    /// Draws on a 16×16 grid scaled by u = size/16, so every coordinate below is in grid cells. For
    /// size 32, u is 2 and the title bar covers x 2 to 30, y 2 to 8 in pixels. Smoothing is off so
    /// edges stay hard. The caller owns the returned bitmap and must dispose it.
    /// </summary>
    internal static Bitmap DrawAppIconBitmap(int size)
    {
        var bmp = new Bitmap(size, size);
        float u = size / 16f;
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.None;
            g.Clear(Color.FromArgb(3, 12, 3));
            using (var titleBrush = new SolidBrush(Color.FromArgb(230, 198, 101)))
            {
                g.FillRectangle(titleBrush, u, u, 14f * u, 3f * u);
            }
            // The width is floored at 1 so the stripe still shows at size 16, where u/2 would be
            // only 0.5.
            using (var titlePen = new Pen(Color.FromArgb(110, 80, 20), Math.Max(1f, u / 2f)))
            {
                g.DrawLine(titlePen, 2f * u, 2.5f * u, 15f * u, 2.5f * u);
            }
            // Thirteen outline points in grid cells, filled as one polygon below.
            var letter = new[]
            {
                new PointF(2f * u, 6f * u), new PointF(4f * u, 6f * u), new PointF(5f * u, 12f * u),
                new PointF(6f * u, 6f * u), new PointF(8f * u, 6f * u), new PointF(9f * u, 12f * u),
                new PointF(10f * u, 6f * u), new PointF(12f * u, 6f * u), new PointF(10f * u, 14f * u),
                new PointF(8f * u, 14f * u), new PointF(7f * u, 9f * u), new PointF(6f * u, 14f * u),
                new PointF(4f * u, 14f * u)
            };
            using (var letterBrush = new SolidBrush(Color.FromArgb(0, 255, 0)))
            {
                g.FillPolygon(letterBrush, letter);
            }
            using (var light = new Pen(Color.FromArgb(115, 115, 150), Math.Max(1f, u / 2f)))
            using (var dark = new Pen(Color.FromArgb(17, 17, 24), Math.Max(1f, u / 2f)))
            {
                // The bevel is drawn last so it sits over the fill: light on the top and left,
                // dark on the right and bottom. Using size - 1 keeps each line inside the bitmap.
                g.DrawLine(light, 0, 0, size - 1, 0);
                g.DrawLine(light, 0, 0, 0, size - 1);
                g.DrawLine(dark, size - 1, 0, size - 1, size - 1);
                g.DrawLine(dark, 0, size - 1, size - 1, size - 1);
            }
        }
        return bmp;
    }

    public static DeckCategory DetectCategory(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return DeckCategory.Media;
        if (Directory.Exists(pathOrUrl)) return DeckCategory.Archive;
        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            pathOrUrl.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            return DeckCategory.Media;
        }
        // CategoryOfExt lowercases the extension again, so the lowercase here only keeps the two
        // steps in step.
        var category = CategoryOfExt(Path.GetExtension(pathOrUrl).ToLowerInvariant());
        if (category == null)
        {
            // Unknown or missing extension: a file that exists on disk goes to Archive, where the
            // inspector can sniff it. A path that does not exist falls back to Media.
            return File.Exists(pathOrUrl) ? DeckCategory.Archive : DeckCategory.Media;
        }
        return category.Value;
    }

    /// <summary>
    /// Returns null for any extension it does not list, including "" for a null input, so callers
    /// can apply their own fallback.
    /// </summary>
    internal static DeckCategory? CategoryOfExt(string ext)
    {
        ext = (ext ?? "").ToLowerInvariant();
        // ChipMusicExts is checked before the switch, so an extension in that set is Media
        // whatever the switch says.
        if (ChipMusicExts.Contains(ext)) return DeckCategory.Media;
        switch (ext)
        {
            case ".png": case ".jpg": case ".jpeg": case ".webp": case ".bmp": case ".ico":
            case ".tif": case ".tiff": case ".jfif": case ".avif": case ".heic": case ".heif":
            case ".svg": case ".tga": case ".dds": case ".psd": case ".exr": case ".pcx":
                return DeckCategory.Image;
            case ".pdf": case ".txt": case ".log": case ".md": case ".csv": case ".doc":
            case ".docx": case ".rtf": case ".odt": case ".epub": case ".html": case ".htm":
            case ".xml": case ".json": case ".ini": case ".yaml": case ".yml": case ".srt":
            case ".vtt": case ".ass": case ".ssa": case ".ics": case ".vcf": case ".eml":
            case ".mht": case ".mhtml": case ".sub": case ".idx": case ".gpx": case ".kml":
            case ".ps1": case ".psm1": case ".bat": case ".cmd": case ".vbs": case ".js":
            case ".py": case ".sh": case ".reg": case ".ahk": case ".toml": case ".conf":
            case ".cfg": case ".nfo": case ".pls": case ".xspf": case ".cue": case ".xlsx":
            case ".xlsm": case ".pptx": case ".ods": case ".odp": case ".msg":
                return DeckCategory.Doc;
            case ".zip": case ".7z": case ".rar": case ".tar": case ".gz": case ".tgz":
            case ".iso": case ".img": case ".bin": case ".exe": case ".dll": case ".msi":
            case ".sys": case ".xz": case ".bz2": case ".txz": case ".tbz2": case ".cab":
            case ".wim": case ".vhd": case ".vhdx": case ".jar": case ".apk": case ".dmg":
            case ".rpm": case ".deb": case ".cpio":
                return DeckCategory.Archive;
            // Animated and container formats such as .gif, .ts and .torrent are deliberately
            // grouped with playable media here.
            case ".mid": case ".midi": case ".rmi": case ".kar": case ".mp4": case ".mkv":
            case ".webm": case ".avi": case ".mov": case ".mp3": case ".flac": case ".wav":
            case ".m4a": case ".ogg": case ".gif": case ".m3u": case ".m3u8": case ".ts":
            case ".m2ts": case ".mts": case ".wmv": case ".flv": case ".3gp": case ".mpg":
            case ".mpeg": case ".m4v": case ".vob": case ".ogv": case ".opus": case ".aac":
            case ".wma": case ".aif": case ".aiff": case ".mka": case ".weba": case ".oga":
            case ".amr": case ".ac3": case ".dts": case ".ape": case ".wv": case ".dsf":
            case ".dff": case ".tak": case ".mpc": case ".tta": case ".shn": case ".torrent":
                return DeckCategory.Media;
            case ".wsz":
                return DeckCategory.Skin;
            default:
                return null;
        }
    }

    /// <summary>
    /// An out-of-range index is ignored and leaves the current selection alone. Otherwise it
    /// switches activeDeck to the item's category, runs that deck's loader and repaints.
    /// </summary>
    private void SelectQueueItem(int index)
    {
        if (index < 0 || index >= queue.Count) return;
        selectedIndex = index;
        var item = queue[selectedIndex];
        activeDeck = item.Category;
        
        if (vlcVideoView != null)
        {
            // The embedded video surface shows only for the Media deck, and only when the video
            // pane is on.
            vlcVideoView.Visible = showVid && activeDeck == DeckCategory.Media;
        }
        
        if (activeDeck == DeckCategory.Image)
        {
            // The processed output is preferred when it exists on disk; otherwise the source Url
            // is previewed.
            string fileToLoad = (!string.IsNullOrEmpty(item.OutputFilePath) && File.Exists(item.OutputFilePath)) ? item.OutputFilePath : item.Url;
            LoadImageForPreview(fileToLoad);
        }
        else if (activeDeck == DeckCategory.Archive)
        {
            // Known archive suffixes set the format to index 2 and anything else, such as a folder
            // or a single file, to index 0. GetCurrentFormatString and the inspector's ACTION line
            // both read archiveFmtIdx.
            if (item.Url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || 
                item.Url.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ||
                item.Url.EndsWith(".7z", StringComparison.OrdinalIgnoreCase) ||
                item.Url.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ||
                item.Url.EndsWith(".tar", StringComparison.OrdinalIgnoreCase) ||
                item.Url.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
            {
                archiveFmtIdx = 2;
            }
            else
            {
                archiveFmtIdx = 0;
            }
            // After the format is set, as the inspector's worker names it
            PopulateArchiveInspector(item);
        }
        else if (activeDeck == DeckCategory.Doc)
        {
            ShowDocumentText(item);
        }
        else if (activeDeck == DeckCategory.Skin)
        {
            string skinFile = (!string.IsNullOrEmpty(item.OutputFilePath) && File.Exists(item.OutputFilePath)) ? item.OutputFilePath : item.Url;
            // Comparing against loadedWszPath stops reselecting the worn skin from reloading it
            // and logging again.
            if (File.Exists(skinFile) && skinFile.EndsWith(".wsz", StringComparison.OrdinalIgnoreCase) && skinFile != loadedWszPath)
            {
                LoadWszSkinFile(skinFile);
                AddLog("[SKIN] wearing " + Path.GetFileName(skinFile));
                // The skin notice stays up for 5000 ms instead of the 1800 ms default.
                ShowOverrideMarquee("SKIN ON: " + item.Title.ToUpperInvariant(), 5000);
            }
        }
        // The repaint is needed because every branch changes state that the painter reads.
        Invalidate();
    }

    /// <summary>
    /// Keeps at most one preview bitmap, capped at 1600 px on its longest side.
    /// loadedPreviewFullSize keeps the real dimensions for display.
    /// </summary>
    private void LoadImageForPreview(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        // The same path is already loaded, so nothing is decoded again.
        if (loadedPreviewPath == path) return;
        try
        {
            // The old bitmap is disposed before the new load. If loading throws, the catch nulls
            // both fields, so the disposed bitmap is not left referenced.
            loadedPreviewSource?.Dispose();
            using (var src = LoadOrientedBitmap(path))
            {
                loadedPreviewFullSize = src.Size;
                // Example: a 4000×3000 source gives f = 1600/4000 = 0.4, so the stored copy is
                // 1600×1200. Images of 1600 px or less keep f = 1 and are copied at full size.
                float f = Math.Min(1f, 1600f / Math.Max(src.Width, src.Height));
                loadedPreviewSource = f < 1f
                    ? new Bitmap(src, Math.Max(1, (int)(src.Width * f)), Math.Max(1, (int)(src.Height * f)))
                    : new Bitmap(src);
            }

            ClearOrientedPreview();
            // The path is recorded only after success, so a path that failed to load is tried
            // again on the next selection.
            loadedPreviewPath = path;
        }
        catch { loadedPreviewSource = null; loadedPreviewPath = null; }
    }
    
    /// <summary>
    /// Shows a placeholder at once, then replaces it with the worker's full report.
    /// </summary>
    private void PopulateArchiveInspector(QueueItem item)
    {
        // Each call bumps inspectorGen. A worker whose captured gen no longer matches knows a
        // newer selection has started and discards its lines.
        int gen = ++inspectorGen;
        inspectorLines = new List<string>
        {
            "=== WINAMP OMNI-INSPECTOR ===",
            "ITEM: " + item.Title,
            "Looking inside..."
        };

        // Never touch the filesystem on the message pump. The panel answers at once; numbers follow.
        _ = Task.Run(() =>
        {
            List<string> lines;
            // Any failure becomes a short error report, so the placeholder is always replaced.
            try { lines = BuildArchiveInspectorLines(item); }
            catch (Exception ex) { lines = new List<string> { "=== WINAMP OMNI-INSPECTOR ===", "ITEM: " + item.Title, "ERROR: " + ex.Message }; }
            // The result is applied on the UI thread. The outer catch covers BeginInvoke throwing
            // when the window handle is already gone.
            try { BeginInvoke(() => { if (gen == inspectorGen) { inspectorLines = lines; Invalidate(); } }); } catch { }
        });
    }

    /// <summary>
    /// Runs off the UI thread and returns lines only; it reads archiveFmtIdx but touches no
    /// controls.
    /// </summary>
    private List<string> BuildArchiveInspectorLines(QueueItem item)
    {
        string? src = SourceFileOf(item);

        // ROM and font files get their own reports, and the generic report below is skipped for
        // them.
        if (src != null && IsRomFile(src)) return RomInspectorLines(item);
        if (src != null && IsFontFile(src)) return FontInspectorLines(item);

        var lines = new List<string>();
        string target = item.Url;
        lines.Add("=== WINAMP OMNI-INSPECTOR ===");
        lines.Add("ITEM: " + item.Title);

        try
        {
            if (Directory.Exists(target))
            {
                var dir = new DirectoryInfo(target);
                // Recursive listing. Total size is in MiB, so 3,145,728 bytes shows as "3.00 MB".
                var files = dir.GetFiles("*", SearchOption.AllDirectories);
                long totalSize = 0;
                foreach (var f in files) totalSize += f.Length;
                lines.Add($"TYPE: DIRECTORY ({files.Length} files)");
                lines.Add($"TOTAL SIZE: {(totalSize / (1024.0 * 1024.0)):0.00} MB");
                lines.Add("ACTION: Hit ▶ or ⬇ PROCESS to compress to ." + archiveFormats[archiveFmtIdx].ToUpper());
                AppendFolderSizeLines(lines, target);
                lines.Add("--- CONTENTS PREVIEW ---");
                // Only the first 8 files, in the order GetFiles returned them, are previewed.
                for (int i = 0; i < Math.Min(8, files.Length); i++)
                {
                    lines.Add($"  {files[i].Name} ({(files[i].Length / 1024.0):0.0} KB)");
                }
            }
            else if (File.Exists(target))
            {
                var fi = new FileInfo(target);
                lines.Add($"SIZE: {(fi.Length / 1024.0):0.0} KB ({fi.Length:N0} bytes)");
                lines.Add($"MODIFIED: {fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}");

                // Content sniffing runs only when the extension is not one the app recognises.
                if (!AppKnowsExt(target))
                {
                    var (sniffExt, desc) = SniffFile(target);
                    if (desc != null)
                    {
                        lines.Add("WHAT IT IS: " + desc + (sniffExt != null ? (" (its right name ends " + sniffExt + ": right-click to rename it)") : ""));
                    }
                    else
                    {
                        lines.Add("WHAT IT IS: not a kind this app knows (yet): its name and its first bytes say nothing it recognises. " +
                                  "Right-click: Defender scan, VirusTotal, its SHA-256, show in Explorer. PLAY zips it.");
                    }
                }

                // Hashing is skipped for files of 157,286,400 bytes (150 × 1024 × 1024) or more,
                // to keep the worker from reading huge files end to end.
                if (fi.Length < 157286400)
                {
                    using var sha = SHA256.Create();
                    using var s = File.OpenRead(target);
                    // Gives 64 lowercase hex characters with no separators.
                    string hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    lines.Add("SHA-256: " + hash);
                }

                string ext = fi.Extension.ToLowerInvariant();
                // PE details are added alongside, not instead of, the container listing below.
                if (ext == ".exe" || ext == ".dll" || ext == ".sys" || ext == ".msi")
                {
                    AppendPeInspectorLines(lines, target);
                }

                // Disk images, ZIP (read in process) and the 7-Zip set are mutually exclusive.
                // Other extensions get no member listing.
                if (ext == ".iso" || ext == ".img" || ext == ".bin")
                {
                    AppendIsoInspectorLines(lines, target);
                }
                else if (ext == ".zip")
                {
                    using var archive = ZipFile.OpenRead(target);
                    lines.Add($"ZIP ARCHIVE: {archive.Entries.Count} entries");
                    lines.Add("ACTION: Hit ▶ to EXTRACT to downloads/");
                    for (int i = 0; i < Math.Min(8, archive.Entries.Count); i++)
                    {
                        lines.Add("  - " + archive.Entries[i].FullName);
                    }
                }
                else if (Regex.IsMatch(ext, @"^\.(7z|rar|apk|jar|deb|rpm|dmg|vhd|vhdx|cpio|xz|bz2|txz|tbz2|cab|wim|tar|tgz|gz)$"))
                {
                    // The regex is anchored with ^ and $, so ".tar.gz" files match through their
                    // final ".gz" only.
                    AppendSevenZipListing(lines, target);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure part way through keeps the lines gathered so far and adds the message at
            // the end.
            lines.Add("INSPECT NOTE: " + ex.Message);
        }

        return lines;
    }

    /// <summary>
    /// Lists an archive's members by parsing 7-Zip's technical listing. It reports the file count,
    /// the first 8 names with sizes, and a remainder line.
    /// </summary>
    private void AppendSevenZipListing(List<string> lines, string target)
    {
        string? sevenZip = Find7ZipExe();
        if (sevenZip == null)
        {
            lines.Add("ARCHIVE: 7-Zip is missing (tools\\7z.exe), so it cannot be listed or unpacked");
            return;
        }

        try
        {
            var psi = new ProcessStartInfo(sevenZip)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // "l" lists, "-ba" drops header and footer text, and "-slt" prints one "Key = value"
            // record per entry, separated by blank lines. ArgumentList quotes each item, so paths
            // with spaces pass intact.
            foreach (var a in new[] { "l", "-ba", "-slt", target }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child. Standard error is redirected but not read.
            string output = p.StandardOutput.ReadToEnd();
            // Waits at most 20 seconds after output ends before ExitCode is read.
            p.WaitForExit(20000);

            // Only file records count as members; folders and the archive's own record are skipped.
            var names = new List<string>();
            string? cur = null;
            long size = 0;
            bool isDir = false;
            int total = 0;
            // CloseRecord counts the record just finished, but only a file whose path differs from the
            // archive itself. It then clears cur, so calling it twice in a row (at a blank line
            // and again at the next Path) counts the record once.
            void CloseRecord()
            {
                if (cur != null && !isDir && !string.Equals(cur, target, StringComparison.OrdinalIgnoreCase))
                {
                    total++;
                    if (names.Count < 8) names.Add($"  - {cur} ({SizeWords(size)})");
                }
                cur = null;
            }
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                // Offsets 7 and 13 are the lengths of "Path = " and "Attributes = ". A new Path
                // closes any record still open, then resets size and the folder flag. Attributes
                // starting with "D" mark a folder.
                if (line.StartsWith("Path = "))       { CloseRecord(); cur = line.Substring(7); size = 0; isDir = false; }
                else if (line.StartsWith("Size = "))    long.TryParse(line.Substring(7), out size);
                else if (line.StartsWith("Attributes = ")) isDir = line.Substring(13).StartsWith("D");
                else if (line.Length == 0)              CloseRecord();
            }
            // Closes the last record when the output does not end with a blank line.
            CloseRecord();

            // A nonzero exit is reported as failure only when nothing was listed, so partly
            // readable archives still show their members.
            if (total == 0 && p.ExitCode != 0)
            {
                lines.Add("ARCHIVE: 7-Zip could not read it (exit " + p.ExitCode + ")");
                return;
            }
            lines.Add($"ARCHIVE ({Path.GetExtension(target).TrimStart('.').ToUpperInvariant()}): {total:N0} file(s) inside");
            lines.Add("ACTION: right-click > Extract it (into Downloads)");
            lines.AddRange(names);
            // Example: 20 files show 8 names, then "... and 12 more".
            if (total > 8) lines.Add($"  ... and {total - 8:N0} more");
        }
        catch (Exception ex)
        {
            lines.Add("ARCHIVE: " + ex.Message);
        }
    }

    /// <summary>
    /// Seeds the queue with up to 15 of the newest finished files from the downloads folder, each
    /// marked READY at 100%. The catch ignores a missing or unreadable folder.
    /// </summary>
    private void LoadExistingDownloads()
    {
        try
        {
            var files = new DirectoryInfo(downloadsDir).GetFiles();
            // Sorts newest first by last write time, so the 15-item cap keeps the most recent
            // files.
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));

            int limit = 15;
            int count = 0;
            foreach (var f in files)
            {
                // Partial download files are skipped and do not count toward the limit.
                if (f.Name.EndsWith(".part") || f.Name.EndsWith(".ytdl")) continue;
                var cat = DetectCategory(f.FullName);
                queue.Add(new QueueItem
                {
                    Title = Path.GetFileName(f.Name),
                    Url = f.FullName,
                    OutputFilePath = f.FullName,
                    IsLocal = true,
                    Category = cat,
                    FileSizeBytes = f.Length,
                    Status = "READY",
                    Progress = 100.0
                });
                count++;
                if (count >= limit) break;
            }
        }
        catch { }
    }

        /// <summary>
        /// Scales a logical unit to device pixels: with UiScale 1.5, Px(550) is 825.
        /// </summary>
        private int Px(int logical) => (int)Math.Round(logical * UiScale);
        /// <summary>
        /// The inverse of Px, rounding down, so a click at pixel 826 with scale 1.5 maps to logical
        /// 550.
        /// </summary>
        private System.Drawing.Point ToLogical(System.Drawing.Point client)
            => new((int)Math.Floor(client.X / UiScale), (int)Math.Floor(client.Y / UiScale));

    /// <summary>
    /// Tells RefitToScreen whether the window size actually changed.
    /// </summary>
    private void UpdateWindowGeometry()
    {
        Size before = Size;
        ApplyGeometry();
        RefitToScreen(Size != before);
    }

    /// <summary>
    /// Sizes the window and places its child controls, all in logical units passed through Px. A
    /// shaded window is a 550×28 strip with both child controls hidden.
    /// </summary>
    private void ApplyGeometry()
    {
        float scale = UiScale;
        if (mainShaded)
        {
            ClientSize = new Size(Px(550), Px(28));
            if (urlTextBox != null) urlTextBox.Visible = false;
            if (vlcVideoView != null) vlcVideoView.Visible = false;
            return;
        }

        // Main panel 232 high, EQ another 232, then the playlist. The video pane adds 550 in width
        // and needs at least 452 in height.
        int stackHeight = 232 + (showEq ? 232 : 0) + (showPl ? PL_HEIGHT : 0);
        int width = 550 + (showVid ? 550 : 0);
        // Example: video on with EQ and playlist off gives 1100×452 logical; with EQ and playlist
        // on, the stack height wins whenever it is taller.
        int height = showVid ? Math.Max(stackHeight, 452) : stackHeight;
        ClientSize = new Size(Px(width), Px(height));

        if (urlTextBox != null)
        {
            urlTextBox.Visible = showPl;
            // The URL box sits inside the playlist, which starts below the main panel and the EQ
            // when it is shown.
            int playlistTop = 232 + (showEq ? 232 : 0);
            if (classicLayout)
                urlTextBox.Bounds = new Rectangle(Px(30), Px(playlistTop + 45), Px(304), Math.Max(16, Px(17)));
            else
                urlTextBox.Bounds = new Rectangle(Px(16), Px(playlistTop + 35), Px(344), Math.Max(16, Px(19)));
            // The font never drops below 8 pt, so text stays readable at small scales.
            urlTextBox.Font = PxFont.Of("Consolas", Math.Max(8f, 10f * scale), FontStyle.Bold);
        }

        if (vlcVideoView != null)
        {
            vlcVideoView.Visible = showVid && activeDeck == DeckCategory.Media;
            VideoInsets(out int top, out int left, out int right, out int bottom);
            // Subtracts the skin's insets plus 36 + 4 units from the window height.
            int videoHeight = height - top - bottom - 36 - 4;
            // The video fills the right-hand 550-wide half inside the insets and is never less
            // than 220 logical units tall.
            vlcVideoView.Bounds = new Rectangle(Px(550 + left + 2), Px(top + 2), Px(550 - left - right - 4), Math.Max(Px(220), Px(videoHeight)));
        }
    }

    /// <summary>
    /// The slider maps 0..1 to -12..+12 dB, with the centre 0.5 at 0 dB.
    /// </summary>
    private int GetPreampDb() => (int)Math.Round((mediaEq[0] - 0.5f) * 24f);

    private int GetResHeight()
    {
        int[] heights = { 360, 480, 720, 1080, 1440, 2160 };
        // Picks one of 6 entries. Math.Round rounds half to even, so a slider at 0.5 gives 2.5,
        // which rounds to 2, giving 720.
        int i = Math.Min(heights.Length - 1, Math.Max(0, (int)Math.Round(mediaEq[1] * (heights.Length - 1))));
        return heights[i];
    }

    private int GetFpsCap()
    {
        // The last entry, 0, means no cap; the display shows it as "MAX".
        int[] caps = { 24, 30, 60, 0 };
        int i = Math.Min(caps.Length - 1, Math.Max(0, (int)Math.Round(mediaEq[2] * (caps.Length - 1))));
        return caps[i];
    }

    /// <summary>
    /// Higher slider, lower CRF: 0 gives 32 and 1 gives 14.
    /// </summary>
    private int GetCrf() => 32 - (int)Math.Round(mediaEq[3] * 18f);

    private int GetAudioBitrate()
    {
        int[] rates = { 64, 128, 192, 256, 320 };
        int i = Math.Min(rates.Length - 1, Math.Max(0, (int)Math.Round(mediaEq[4] * (rates.Length - 1))));
        return rates[i];
    }

    /// <summary>
    /// Maps 0..1 to 0.5x..2.0x playback speed, kept to two decimals.
    /// </summary>
    private double GetSpeed() => Math.Round(0.5 + mediaEq[5] * 1.5, 2);
    private int GetBassDb() => (int)Math.Round((mediaEq[6] - 0.5f) * 24f);
    private int GetTrebleDb() => (int)Math.Round((mediaEq[7] - 0.5f) * 24f);
    private int GetTrimStartPct() => (int)Math.Round(mediaEq[8] * 45f);
    private int GetTrimEndPct() => (int)Math.Round(mediaEq[9] * 45f);
    /// <summary>
    /// Reads band 10 of whichever deck is current, not mediaEq, so every deck shares this thread
    /// count of 1 to 16.
    /// </summary>
    private int GetThreads() => Math.Max(1, Math.Min(16, 1 + (int)Math.Round(CurrentEq[10] * 15f)));

    /// <summary>
    /// Gamma runs from 0.4 to 2.0. Scale runs from 10% to 200% and quality from 10 to 100.
    /// </summary>
    private double GetImgGamma() => Math.Round(0.4 + imageEq[0] * 1.6, 2);
    private int GetImgScalePct() => Math.Max(10, (int)Math.Round(10f + imageEq[1] * 190f));
    private int GetImgQuality() => Math.Max(10, (int)Math.Round(10f + imageEq[2] * 90f));
    /// <summary>
    /// Brightness and contrast map 0..1 to -80..+80, with 0.5 meaning no change.
    /// </summary>
    private int GetImgBrightness() => (int)Math.Round((imageEq[3] - 0.5f) * 160f);
    private int GetImgContrast() => (int)Math.Round((imageEq[4] - 0.5f) * 160f);
    private int GetImgSaturationPct() => (int)Math.Round(imageEq[5] * 200f);
    /// <summary>
    /// Block size runs from 1 (off) to 25 px.
    /// </summary>
    private int GetImgPixelate() => 1 + (int)Math.Round(imageEq[6] * 24f);
    /// <summary>
    /// Quarter turns only: 0.5 gives round(1.5) = 2, which is 180°, and 1 gives 270°.
    /// </summary>
    private int GetImgRotateDeg() => (int)Math.Round(imageEq[7] * 3f) * 90;
    private int GetImgSepiaPct() => (int)Math.Round(imageEq[8] * 100f);
    private bool GetImgFlipX() => imageEq[9] >= 0.5f;

    /// <summary>
    /// Maps 0..1 to compression levels 0–9.
    /// </summary>
    private int GetZipLevel() => (int)Math.Round(archiveEq[0] * 9f);

    /// <summary>
    /// Archive names carry no leading dot. Doc and Skin decks fall through to the media format.
    /// </summary>
    private string GetCurrentFormatString()
    {
        if (activeDeck == DeckCategory.Image) return "." + imageFormats[imageFmtIdx].ToUpperInvariant();
        if (activeDeck == DeckCategory.Archive) return archiveFormats[archiveFmtIdx].ToUpperInvariant();
        return "." + mediaFormats[mediaFmtIdx].ToUpperInvariant();
    }

    /// <summary>
    /// Builds the short value label for one EQ band in the current deck. Doc has its own labels,
    /// while Skin and any band index the image or archive switch lacks fall through to the media
    /// formulas.
    /// </summary>
    private string GetEqBandDisplayVal(int idx)
    {
        if (activeDeck == DeckCategory.Doc) return DocBandVal(idx);

        // In audio context, the resolution and fps bands show a dash because they have no effect
        // there.
        if (activeDeck == DeckCategory.Media && AudioContext())
        {
            if (idx == 1 || idx == 2) return "-";
        }

        if (activeDeck == DeckCategory.Image)
        {
            switch (idx)
            {
                case 0: return GetImgGamma().ToString("0.0");
                case 1: return GetImgScalePct() + "%";
                case 2: return "Q" + GetImgQuality();
                case 3: { int v = GetImgBrightness(); return (v > 0 ? "+" : "") + v; }
                case 4: { int v = GetImgContrast(); return (v > 0 ? "+" : "") + v; }
                case 5: return GetImgSaturationPct() + "%";
                case 6: return GetImgPixelate() + "px";
                case 7: return GetImgRotateDeg() + "°";
                case 8: return GetImgSepiaPct() + "%";
                case 9: return GetImgFlipX() ? "FLIP" : "NORM";
                case 10: return GetThreads() + "x";
            }
        }

        if (activeDeck == DeckCategory.Archive)
        {
            switch (idx)
            {
                case 0: return "LV" + GetZipLevel();
                // Index 1 shows "TGZ" and every other format shows "ZIP".
                case 1: return archiveFmtIdx != 1 ? "ZIP" : "TGZ";
                case 2: return archiveEq[2] >= 0.5f ? "FLAT" : "TREE";
                case 3: return archiveEq[3] >= 0.5f ? "HASH" : "OFF";
                case 4: return archiveEq[4] >= 0.5f ? "CLN" : "KEEP";
                case 5: return archiveEq[5] >= 0.5f ? "DATE" : "ORIG";
                case 6: return archiveEq[6] >= 0.5f ? "OPEN" : "STAY";
                case 7: return archiveEq[7] >= 0.5f ? "VER" : "FAST";
                case 8: return archiveEq[8] >= 0.5f ? "SKIP" : "ALL";
                case 9: return archiveEq[9] >= 0.5f ? "BAK" : "NONE";
                case 10: return GetThreads() + "x";
            }
        }

        switch (idx)
        {
            case 0: { int db = GetPreampDb(); return (db > 0 ? "+" : "") + db + "dB"; }
            // 2160 is the top entry and shows as "4K".
            case 1: { int h = GetResHeight(); return h != 2160 ? h + "p" : "4K"; }
            case 2: { int fps = GetFpsCap(); return fps != 0 ? fps + "f" : "MAX"; }
            case 3: return "Q:" + GetCrf();
            case 4: return GetAudioBitrate() + "k";
            case 5: return GetSpeed().ToString("0.0") + "x";
            case 6: { int db = GetBassDb(); return (db > 0 ? "+" : "") + db + "dB"; }
            case 7: { int db = GetTrebleDb(); return (db > 0 ? "+" : "") + db + "dB"; }
            case 8: return GetTrimStartPct() + "%";
            case 9: return GetTrimEndPct() + "%";
            case 10: return GetThreads() + "x";
            default: return "";
        }
    }

    /// <summary>
    /// Combines the deck name, band label and current value, for example "[MEDIA EQ] &lt;label&gt;:
    /// +3dB".
    /// </summary>
    private string GetEqBandFullDescription(int idx)
    {
        string label = CurrentLabels[idx];
        string val = GetEqBandDisplayVal(idx);
        return $"[{activeDeck.ToString().ToUpper()} EQ] {label}: {val}";
    }

    /// <summary>
    /// Pushes volume, speed and tone to the live player. Failures are swallowed, so a player in a
    /// bad state never breaks the UI.
    /// </summary>
    private void ApplyLiveVlcDsp()
    {
        if (vlcPlayer == null) return;
        try
        {
            vlcPlayer.Volume = volume;
            if (eqEnabled)
            {
                vlcPlayer.SetRate((float)GetSpeed());
                vlcEqualizer!.SetPreamp(GetPreampDb());
                float bass = GetBassDb();
                float treble = GetTrebleDb();
                // Bass drives bands 0 and 1 and treble drives bands 8 and 9, with the inner band
                // of each pair at 80%, so a +10 dB bass gives +10 and +8.
                vlcEqualizer.SetAmp(bass, 0u);
                vlcEqualizer.SetAmp(bass * 0.8f, 1u);
                vlcEqualizer.SetAmp(treble * 0.8f, 8u);
                vlcEqualizer.SetAmp(treble, 9u);
                // The equalizer is set again after changing amps, so the new values take effect.
                vlcPlayer.SetEqualizer(vlcEqualizer);
            }
            else
            {
                // With EQ off, speed returns to 1x and the equalizer is removed; volume still
                // applies.
                vlcPlayer.SetRate(1f);
                vlcPlayer.UnsetEqualizer();
            }
        }
        catch { }
    }

    /// <summary>
    /// Overrides the scrolling title until the expiry time. The painter compares
    /// marqueeOverrideUntil against UtcNow.
    /// </summary>
    private void ShowOverrideMarquee(string text, int durationMs = 1800)
    {
        marqueeOverride = "*** " + text.ToUpperInvariant() + " ***";
        marqueeOverrideUntil = DateTime.UtcNow.AddMilliseconds(durationMs);
        Invalidate();
    }

    private void AddLog(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        // Calls from worker threads are re-posted to the UI thread, so consoleLogs is only ever
        // changed there.
        if (InvokeRequired) { BeginInvoke(new Action(() => AddLog(line))); return; }
        // Only the newest 40 trimmed lines are kept; blank lines were dropped above.
        consoleLogs.Add(line.Trim());
        while (consoleLogs.Count > 40) consoleLogs.RemoveAt(0);
        Invalidate();
    }
    }
}
