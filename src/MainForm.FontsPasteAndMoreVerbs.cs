/*
 * Turns font files into sample pictures, installs them for the current user and lists what Windows
 * can read from them. It also follows shortcut files, attaches subtitle files to the playing
 * video, pastes from the clipboard and adds ffmpeg-based context-menu verbs for video, audio and
 * pictures. The font code reads the full name straight from the file's name table (FontFullName)
 * and falls back to the GDI+ family name. Every paste branch sets autoStartBudget to 1 before
 * handing a path or text to QueueUrlOrPath. Verbs that need a media length go through
 * WithDuration, which probes on a worker thread and returns to the UI thread before building
 * ffmpeg arguments for RunFfmpegJob.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Media;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // A picture of a FONT FILE: its name, every letter and digit and a sample sentence at several
        // pixel sizes, drawn from the FONT FILE itself and saved as a PNG.
        private string MakeFontSpecimen(string fontPath, out string family)
        {
            // family stays null when the collection is empty or loading throws, so it is only
            // usable when a path comes back.
            family = null;
            try
            {
                // The collection is disposed at the end of this block, after all drawing; the
                // FontFamily taken from it is used only inside the block.
                using (var pfc = new PrivateFontCollection())
                {
                    pfc.AddFontFile(fontPath);
                    if (pfc.Families.Length == 0) return null;
                    var fam = pfc.Families[0]; family = fam.Name;
                    // Takes the first available style in the order Regular, Bold, Italic, and
                    // otherwise Bold|Italic, so a font that ships only a bold or italic face can
                    // still be drawn.
                    var style = fam.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular
                        : fam.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold
                        : fam.IsStyleAvailable(FontStyle.Italic) ? FontStyle.Italic : FontStyle.Bold | FontStyle.Italic;
                    // Each row is a text and a pixel size; the first row shows the family name
                    // itself at 72 px.
                    var rows = new List<(string, float)>
                    {
                        (family, 72), ("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 44), ("abcdefghijklmnopqrstuvwxyz", 44),
                        ("0123456789 !?&@#%$()[]{}.,;:'\"-+=/*", 36), ("The quick brown fox jumps over the lazy dog.", 32),
                        ("The quick brown fox jumps over the lazy dog.", 24), ("The quick brown fox jumps over the lazy dog.", 18),
                        ("The quick brown fox jumps over the lazy dog.", 14)
                    };
                    // The height is summed before the bitmap exists: 40 px at the top, each row's
                    // size*1.45 truncated plus 10, and 50 px for the footer. For these eight rows:
                    // 104+63+63+52+46+34+26+20 = 408, plus 80 gives 488, so h = 578.
                    int h = 40; foreach (var r in rows) h += (int)(r.Item2 * 1.45f) + 10; h += 50;
                    using (var bmp = new Bitmap(1600, h, PixelFormat.Format24bppRgb))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        // Drawing starts at 30 and y advances by the untruncated amount, so in the
                        // example the last row starts near 491 and the footer sits lower, at h-34
                        // = 544.
                        float y = 30;
                        foreach (var r in rows)
                        {
                            // Pixel units make the listed sizes the sizes on the image; the
                            // rectangle is 1520 wide and 1.6 times the size tall, so long text
                            // stays inside 40 px margins.
                            using (var f = new Font(fam, r.Item2, style, GraphicsUnit.Pixel))
                                g.DrawString(r.Item1, f, Brushes.Black, new RectangleF(40, y, 1520, r.Item2 * 1.6f));
                            y += r.Item2 * 1.45f + 10;
                        }
                        // The caption uses a fixed font, not the one being shown, so it does not
                        // depend on the font being shown.
                        using (var f2 = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel))
                            g.DrawString(Path.GetFileName(fontPath) + "  ·  sizes 72 / 44 / 36 / 32 / 24 / 18 / 14 px  ·  Winamp Everything",
                                f2, Brushes.Gray, 40, h - 34);
                        // ShowFontSpecimen looks for "<name> (font sample).png" in downloadsDir,
                        // so its reuse check depends on the name built here.
                        string outp = UniqueOut(Path.GetFileNameWithoutExtension(fontPath), "font sample", "png");
                        bmp.Save(outp, ImageFormat.Png);
                        return outp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure (an unreadable file, a font GDI+ cannot load, a save error) is
                // logged and returned as null, which ShowFontSpecimen reports in the marquee.
                AddLog("[FONT] " + Path.GetFileName(fontPath) + ": " + ex.Message);
                return null;
            }
        }

        // A font file's sample picture in the IMAGE library, made again only when the font is newer
        private void ShowFontSpecimen(string fontPath)
        {
            // The picture is reused only when it is at least as new as the font file, so replacing
            // the font with a newer copy makes a fresh one.
            var made = Path.Combine(downloadsDir, Path.GetFileNameWithoutExtension(fontPath) + " (font sample).png");
            if (File.Exists(made) && File.GetLastWriteTimeUtc(made) >= File.GetLastWriteTimeUtc(fontPath))
            {
                // If the picture is already queued it is selected instead of being queued a second
                // time; the path match ignores case.
                int at = queue.FindIndex(q => string.Equals(q.Url, made, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) SelectQueueItem(at); else QueueResultFile(made, DeckCategory.Image, true);
                return;
            }
            string family;
            var path = MakeFontSpecimen(fontPath, out family);
            // Null means the font could not be loaded or drawn; family may be null then, so it is
            // not used on this branch.
            if (path == null) { ShowOverrideMarquee("WINDOWS CANNOT DRAW THIS FONT HERE - TRY DOUBLE-CLICKING IT IN EXPLORER", 6000); return; }
            AddLog("[FONT] " + family + ": sample picture " + Path.GetFileName(path));
            // family is non-null here because MakeFontSpecimen sets it before any step that can
            // return a path.
            ShowOverrideMarquee("FONT: " + family.ToUpperInvariant() + " - SAMPLE PICTURE IN THE IMAGE LAB (RIGHT-CLICK THE FONT TO INSTALL IT)", 7000);
            QueueResultFile(path, DeckCategory.Image, true);
        }

        // INSTALLS A FONT FOR THIS USER ONLY: THE USER'S FONT FOLDER AND REGISTRY, NO ADMIN RIGHTS.
        private void InstallFontForMe(string fontPath)
        {
            // The registry name comes from the font's own full name, then the GDI+ family name,
            // then the file name, so it is never empty.
            string family = FontFullName(fontPath);
            if (string.IsNullOrEmpty(family))
                try { using (var pc = new PrivateFontCollection()) { pc.AddFontFile(fontPath); if (pc.Families.Length > 0) family = pc.Families[0].Name; } } catch { }
            if (string.IsNullOrEmpty(family)) family = Path.GetFileNameWithoutExtension(fontPath);
            // The per-user font folder under local application data; together with HKCU it needs
            // no elevation.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            string dest = Path.Combine(dir, Path.GetFileName(fontPath));
            // In headless mode nothing is written; the log shows the name and target path that
            // would be used.
            if (Headless) { AddLog("[FONT] (headless) would install " + family + " to " + dest); return; }
            // copied records whether this call created dest, so cleanup after a failure deletes
            // only a file put there here and never a font that was already installed.
            bool copied = false;
            try
            {
                // Creating the folder first lets the copy work on a profile that has never had a
                // per-user font. In the loop below, a name taken by a file with different bytes
                // moves on to name_2, name_3 and so on; a file with identical bytes is reused.
                Directory.CreateDirectory(dir);
                // A DIFFERENT FONT CAN SHARE A FILE NAME.
                int n = 2; while (File.Exists(dest) && !SameBytes(dest, fontPath))
                    dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(fontPath) + "_" + (n++) + Path.GetExtension(fontPath));
                // When dest already holds the same bytes no copy is made and copied stays false,
                // so a rejection below leaves that file alone.
                if (!File.Exists(dest)) { File.Copy(fontPath, dest); copied = true; }
                // A zero return means Windows did not load the file; the copy is removed and no
                // registry value is written.
                if (AddFontResourceW(dest) == 0)
                { if (copied) try { File.Delete(dest); } catch { } AddLog("[FONT] Windows did not accept " + Path.GetFileName(fontPath) + " as a font; nothing installed"); ShowOverrideMarquee("WINDOWS DID NOT ACCEPT THAT FONT - NOTHING INSTALLED", 6000); return; }
                // Only .otf is labelled OpenType; every other extension, .ttc included, gets the
                // TrueType label.
                string kind = fontPath.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) ? "OpenType" : "TrueType";
                // The value name is "Family (TrueType)" or "Family (OpenType)" and its data is the
                // full path of the file in the per-user folder.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                    key.SetValue(family + " (" + kind + ")", dest);
                // The call waits at most 1000 ms and its result is discarded, so the install
                // carries on whatever the reply.
                SendMessageTimeout((IntPtr)0xFFFF, 0x001D, IntPtr.Zero, IntPtr.Zero, 2, 1000, out _);
                AddLog("[FONT] installed " + family + " for this user: " + dest);
                ShowOverrideMarquee("FONT INSTALLED: " + family.ToUpperInvariant() + " (OTHER APPS SEE IT AFTER THEY RESTART)", 7000);
            }
            catch (Exception ex) { if (copied) try { File.Delete(dest); } catch { } AddLog("[FONT] install failed: " + ex.Message); ShowOverrideMarquee("FONT NOT INSTALLED - SEE LOG", 5000); }
        }

        /// <summary>
        /// Files count as the same only when their lengths match and then their Sha256File hashes
        /// match; the length test skips hashing files that cannot be equal. Any I/O error counts as
        /// different, which makes InstallFontForMe move on to a numbered name.
        /// </summary>
        private static bool SameBytes(string a, string b)
        {
            try { return new FileInfo(a).Length == new FileInfo(b).Length && Sha256File(a) == Sha256File(b); } catch { return false; }
        }
        /// <summary>
        /// Reads the full name from the raw bytes: the table directory is scanned for the "name"
        /// table, whose records are searched for name ID 4. Every read is big-endian. An offset
        /// past the array throws inside the try and gives null, as does a file with no "name"
        /// table.
        /// </summary>
        private static string FontFullName(string path)
        {
            try
            {
                byte[] f = File.ReadAllBytes(path);
                ushort Ushort(int o) { return (ushort)((f[o] << 8) | f[o + 1]); }
                uint Uint(int o) { return (uint)((f[o] << 24) | (f[o + 1] << 16) | (f[o + 2] << 8) | f[o + 3]); }
                // A COLLECTION (.TTC) LISTS ITS FONTS FIRST: THE FIRST FONT IS READ
                int start = f.Length > 16 && f[0] == 't' && f[1] == 't' && f[2] == 'c' && f[3] == 'f' ? (int)Uint(12) : 0;
                // numTables sits 4 bytes into the header; table records start 12 bytes in, 16
                // bytes each, with the tag first and the table offset at +8.
                int numTables = Ushort(start + 4);
                for (int i = 0; i < numTables; i++)
                {
                    int rec = start + 12 + i * 16;
                    if (!(f[rec] == 'n' && f[rec + 1] == 'a' && f[rec + 2] == 'm' && f[rec + 3] == 'e')) continue;
                    int table = (int)Uint(rec + 8);
                    // In the name table the record count is at +2 and the string storage offset,
                    // relative to the table, at +4; records follow from +6, 12 bytes each.
                    int count = Ushort(table + 2), storage = table + Ushort(table + 4);
                    string best = null; int bestScore = -1;
                    for (int k = 0; k < count; k++)
                    {
                        int nameRec = table + 6 + k * 12;
                        // Each record holds platform, encoding, language, name ID, length and
                        // offset; the encoding at +2 is not read.
                        int pid = Ushort(nameRec), lang = Ushort(nameRec + 4), id = Ushort(nameRec + 6), len = Ushort(nameRec + 8), off = Ushort(nameRec + 10);
                        if (id != 4) continue;
                        // Scores pick one record when several exist: platform 3 with language 1033
                        // scores 3, other platform 3 records 2, platform 1 scores 1, the rest 0. A
                        // record is decoded only if it beats the best so far, so for scores 1, 3,
                        // 2 the second wins and the third is skipped.
                        int score = pid == 3 ? (lang == 1033 ? 3 : 2) : (pid == 1 ? 1 : 0);
                        if (score <= bestScore) continue;
                        // Platform 1 strings are read as single-byte ASCII, all others as
                        // big-endian UTF-16.
                        string s = pid == 1 ? Encoding.ASCII.GetString(f, storage + off, len)
                                            : Encoding.BigEndianUnicode.GetString(f, storage + off, len);
                        // A blank name is not taken and bestScore is not raised, so a later record
                        // with the same score can still fill in.
                        if (s.Trim().Length > 0) { best = s.Trim(); bestScore = score; }
                    }
                    // The method returns after the first "name" table found, giving null if none
                    // of its records was usable.
                    return best;
                }
            }
            catch { }
            return null;
        }
        // WHAT WINDOWS CAN SEE IN A FONT FILE: EVERY FAMILY INSIDE IT AND THE STYLES EACH HAS.
        private List<string> FontInspectorLines(QueueItem item)
        {
            // Uses the item's output or local file, falling back to Url as given; a path that does
            // not exist leads to the fallback lines in the catch blocks below.
            string path = SourceFileOf(item) ?? item.Url;
            var lines = new List<string> { "=== FONT ===", "ITEM: " + item.Title };
            string full = FontFullName(path);
            if (full != null) lines.Add("FULL NAME: " + full);
            try
            {
                using (var pfc = new PrivateFontCollection())
                {
                    // A file Windows cannot load throws here, and one "cannot read it" line
                    // replaces all FAMILY lines.
                    pfc.AddFontFile(path);
                    foreach (System.Drawing.FontFamily fam in pfc.Families)
                    {
                        var styles = new List<string>();
                        // Each family is tested for the four style combinations, giving lines such
                        // as "FAMILY: Example (Regular, Bold)".
                        foreach (FontStyle st in new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic })
                            if (fam.IsStyleAvailable(st)) styles.Add(st.ToString());
                        lines.Add("FAMILY: " + fam.Name + "  (" + string.Join(", ", styles) + ")");
                    }
                }
            }
            catch { lines.Add("FAMILY: (Windows cannot read it here)"); }
            // Size is in whole kilobytes: 153600 bytes reads "150 KB"; a file that cannot be read
            // leaves the line out.
            try { lines.Add("SIZE: " + (new FileInfo(path).Length / 1024.0).ToString("N0") + " KB"); } catch { }
            lines.Add("PLAY: a sample picture in the Image Lab. RIGHT-CLICK: install it for you.");
            return lines;
        }
        /// <summary>
        /// Handles files that are not queued as themselves: .url and .lnk shortcuts are followed
        /// into QueueUrlOrPath, and subtitle files are attached to the video in the player. True
        /// means the file was dealt with here, including the refusal and missing-target cases;
        /// false means nothing was done.
        /// </summary>
        private bool TryQueueSpecialFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // specialFileDepth counts the shortcut hops being followed; if following a target
            // leads back here, a chain or loop stops at depth 4 and is reported instead of
            // recursing.
            if ((ext == ".url" || ext == ".lnk") && specialFileDepth >= 4)
            { AddLog("[SHORTCUT] " + Path.GetFileName(path) + ": shortcuts that point at each other; stopped"); ShowOverrideMarquee("THOSE SHORTCUTS POINT AT EACH OTHER", 4000); return true; }
            if (ext == ".url")
            {
                try
                {
                    // Only the first "URL=" line with text after it is used; the depth is raised
                    // around the nested call and lowered in finally, so an exception inside still
                    // restores it.
                    foreach (string line in File.ReadLines(path))
                        if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase) && line.Length > 4)
                        { string t = line.Substring(4).Trim(); AddLog("[SHORTCUT] " + Path.GetFileName(path) + " -> " + t); specialFileDepth++; try { QueueUrlOrPath(t); } finally { specialFileDepth--; } return true; }
                }
                catch { }
                // A .url file with no usable URL line, or one that cannot be read, returns false.
                return false;
            }
            else if (ext == ".lnk")
            {
                // ResolveShellLink gives null on any failure, and a null or empty target falls
                // through to return false.
                string target = ResolveShellLink(path);
                if (!string.IsNullOrEmpty(target) && (File.Exists(target) || Directory.Exists(target)))
                { AddLog("[SHORTCUT] " + Path.GetFileName(path) + " -> " + target); specialFileDepth++; try { QueueUrlOrPath(target); } finally { specialFileDepth--; } return true; }
                // A target that is neither a file nor a folder is reported by its last path part;
                // trailing slashes are trimmed first so a folder target shows its name.
                if (!string.IsNullOrEmpty(target)) { AddLog("[SHORTCUT] " + Path.GetFileName(path) + " points at " + target + ", which is not there"); ShowOverrideMarquee("THAT SHORTCUT POINTS AT SOMETHING THAT IS GONE: " + Path.GetFileName(target.TrimEnd('\\', '/')), 6000); return true; }
                return false;
            }
            else if (SubtitleExts.Contains(ext) && vlcPlayer != null)
            {
                // SUBTITLES GO ON THE VIDEO THAT IS PLAYING OR PAUSED.
                if (vlcPlayer.IsPlaying || vlcPlayer.State == VLCState.Paused)
                {
                    // Subtitles are attached only when the current media has a video track;
                    // AddSlave gets a file URI built from the path, and a false return falls
                    // through to return false.
                    if (vlcPlayer.VideoTrackCount > 0)
                        try { if (vlcPlayer.AddSlave(MediaSlaveType.Subtitle, new Uri(path).AbsoluteUri, true))
                            { AddLog("[SUBTITLES] " + Path.GetFileName(path) + " on " + currentPlayingTitle); ShowOverrideMarquee("SUBTITLES ON: " + Path.GetFileName(path).ToUpperInvariant(), 5000); return true; } }
                        catch (Exception ex) { AddLog("[SUBTITLES] " + ex.Message); }
                }
            }
            // Every other extension ends here, as do subtitles with no player, no playing or
            // paused video, or a refused attach.
            return false;
        }
        // A SHORTCUT FILE'S TARGET, READ THROUGH WSCRIPT.SHELL
        private static string ResolveShellLink(string lnk)
        {
            try
            {
                // The shell object is created by ProgID and driven by late-bound calls; a missing
                // ProgID returns null.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;
                object shell = Activator.CreateInstance(shellType);
                try
                {
                    // CreateShortcut opens the .lnk and TargetPath reads its target; both COM
                    // objects are released in finally blocks, the shortcut first.
                    object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                    try { return sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string; }
                    finally { Marshal.FinalReleaseComObject(sc); }
                }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch { return null; }
        }

        /// <summary>
        /// Pastes the clipboard as if it had been dropped on the window, trying a file list first,
        /// then a picture, then text.
        /// </summary>
        private void PasteLikeDrop()
        {
            try
            {
                // COPIED FILES FROM EXPLORER (CTRL+C ON A FILE) ARE THE SAME AS DRAGGING THEM IN
                // The data itself is asked for: Mono's ContainsFileDropList/ContainsImage say yes
                // whatever the clipboard holds, and its file list throws on a picture, so the other
                // kinds are tried after that.
                object dropped = null;
                Image pasted = null;
                // Errors reading the file-drop format are swallowed so the picture and text checks
                // still run.
                try { dropped = System.Windows.Forms.Clipboard.GetData(System.Windows.Forms.DataFormats.FileDrop); } catch (Exception) { }
                // Only a non-empty string array counts as files; the list is then read again with
                // GetFileDropList and each entry queued.
                if (dropped is string[] { Length: > 0 })
                {
                    autoStartBudget = 1;
                    foreach (string f in System.Windows.Forms.Clipboard.GetFileDropList()) QueueUrlOrPath(f);
                }
                // On Linux Mono's clipboard gives no pictures: xclip reads the PNG another program offers
                else if ((pasted = Environment.OSVersion.Platform == PlatformID.Unix ? ClipboardPngViaXclip() : System.Windows.Forms.Clipboard.GetImage()) != null)
                {
                    // A SCREENSHOT (WIN+SHIFT+S, PRINT SCREEN) BECOMES A PICTURE FILE
                    using (Image img = pasted) QueuePastedImage(img, "Pasted picture");
                }
                else if (System.Windows.Forms.Clipboard.ContainsText())
                {
                    autoStartBudget = 1;
                    // Surrounding whitespace and line breaks are trimmed, so a link copied with a
                    // trailing newline is queued as one entry.
                    QueueUrlOrPath(System.Windows.Forms.Clipboard.GetText().Trim(), "pasted");
                }
                else
                    ShowOverrideMarquee("THE CLIPBOARD HOLDS NOTHING TO PASTE (COPY A FILE, A PICTURE OR A LINK)", 4000);
            }
            catch (Exception ex) { AddLog("[PASTE] " + ex.Message); }
        }

        // The clipboard's image/png through xclip, or null when it offers none
        private static Image ClipboardPngViaXclip()
        {
            try
            {
                // Asks xclip which formats the clipboard offers and stops unless one line is
                // exactly "image/png"; a null result becomes an empty string with no such line.
                var targets = RunWithTimeout(ToolStart("xclip", new[] { "-selection", "clipboard", "-t", "TARGETS", "-o" }), 5000, out _, out _) ?? "";
                if (!targets.Split('\n').Any(t => t.Trim() == "image/png")) return null;
                var psi = ToolStart("xclip", new[] { "-selection", "clipboard", "-t", "image/png", "-o" });
                // Standard output is redirected so the PNG bytes can be read from the process
                // stream.
                psi.RedirectStandardOutput = true;
                using (var p = System.Diagnostics.Process.Start(psi))
                using (var ms = new MemoryStream())
                {
                    // All output is copied before WaitForExit, so the child is not left blocked on
                    // a full pipe while this side waits for it to exit.
                    p.StandardOutput.BaseStream.CopyTo(ms);
                    p.WaitForExit();
                    ms.Position = 0;
                    // The picture is copied into a new Bitmap before the stream is disposed,
                    // because an Image from FromStream needs its stream open for as long as it
                    // lives.
                    using (var img = Image.FromStream(ms)) return new Bitmap(img);
                }
            }
            catch (Exception) { return null; }
        }

        // ANY BITMAP (SCREENSHOT, COPIED PICTURE) -> A PICTURE FILE -> THE QUEUE (IN THE DOWNLOADS FOLDER, NEVER OVER AN EXISTING FILE)
        private void QueuePastedImage(Image img, string what)
        {
            // A null image does nothing and logs nothing.
            if (img == null) return;
            string path;
            try
            {
                Directory.CreateDirectory(downloadsDir);
                // The name is the label plus local time to the second; a second paste in the same
                // second gets " 2", " 3" and so on instead of overwriting.
                path = Path.Combine(downloadsDir, what + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png");
                int n = 2; while (File.Exists(path)) path = Path.Combine(downloadsDir, what + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + " " + (n++) + ".png");
                img.Save(path, ImageFormat.Png);
            }
            catch (Exception ex) { AddLog("[PASTE] the picture could not be saved: " + ex.Message); ShowOverrideMarquee("THAT PICTURE COULD NOT BE SAVED - SEE LOG", 4000); return; }
            // img is not disposed here; PasteLikeDrop's using block does that after this returns.
            AddLog("[PASTE] " + what.ToLowerInvariant() + " " + img.Width + "x" + img.Height + " saved as " + Path.GetFileName(path));
            autoStartBudget = 1; QueueUrlOrPath(path);
        }

        // THE LENGTH IN SECONDS: THE CONTAINER'S DURATION FROM ffprobe, OTHERWISE THE LAST PACKET TIME STAMP.
        private double ProbeDurationSec(string path)
        {
            // The container duration comes first, parsed with the invariant culture so the decimal
            // point reads the same under any locale; only a positive value is accepted.
            double dur;
            if (double.TryParse(RunCapture("ffprobe", new[] { "-v", "error", "-show_entries", "format=duration",
                "-of", "csv=p=0", path }, 20000).Trim(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dur) && dur > 0)
                return dur;
            // Otherwise every packet time stamp is listed, with a longer 60 s limit, and the
            // largest is kept after a trailing comma is trimmed. Stamps 0.0, 1.96, 3.98 give 3.98;
            // no stamps give 0, which the callers treat as an unknown length.
            string stamps = RunCapture("ffprobe", new[] { "-v", "error", "-show_entries", "packet=pts_time",
                "-of", "csv=p=0", path }, 60000);
            double last = 0;
            foreach (string ln in stamps.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(ln.Trim().TrimEnd(','), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dur) && dur > last) last = dur;
            return last;
        }

        // READING A VIDEO'S LENGTH CAN TAKE SECONDS: IT RUNS IN THE BACKGROUND AND SAYS SO, THEN CARRIES ON ON THE UI THREAD.
        private void WithDuration(string src, Action<double> then)
        {
            // The 20 s marquee stands as a busy message while the probe runs.
            ShowOverrideMarquee("READING " + Path.GetFileName(src).ToUpperInvariant() + "...", 20000);
            // The probe runs on a thread-pool thread and the result returns through BeginInvoke;
            // if the form is gone BeginInvoke throws and the result is dropped.
            Task.Run(() => { double d = ProbeDurationSec(src); try { BeginInvoke(() => then(d)); } catch { } });
        }

        // TURN A QUEUE ITEM INTO A FILE ON DISK: ITS OUTPUT FILE OR ITS OWN LOCAL FILE, OTHERWISE NULL
        private string SourceFileOf(QueueItem it)
        {
            // An existing output file wins over the item's own path; a remote item with no output
            // file gives null.
            string p = it != null ? it.OutputFilePath : null;
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) p = it != null && it.IsLocal ? it.Url : null;
            if (p == null || !File.Exists(p)) return null;
            return p;
        }

        // --- VIDEO: shrink to a size, contact sheet ---
        private void AddMoreVideoVerbs(ContextMenuStrip menu, QueueItem it, bool gifFile)
        {
            if (gifFile) return;   // NONE OF THESE FOR A GIF
            // The lambdas capture this QueueItem, so each verb acts on the item the menu was
            // opened for.
            menu.Items.Add("📦 Shrink it to fit 10 MB (Discord)", null, (s, e) => ShrinkVideoTo(it, 10));
            menu.Items.Add("📧 Shrink it to fit 25 MB (email)", null, (s, e) => ShrinkVideoTo(it, 25));
            menu.Items.Add("🖼 Contact sheet: 16 frames on one picture", null, (s, e) => VideoContactSheet(it));
            AddMoreVideoFixes(menu, it, gifFile);
        }

        // RE-ENCODE TO FIT A SIZE: THE VIDEO BIT RATE COMES FROM THE LENGTH, LESS 96 kbit/s FOR THE AUDIO.
        private void ShrinkVideoTo(QueueItem it, int mb)
        {
            string src = SourceFileOf(it);
            if (src == null) { ShowOverrideMarquee("DOWNLOAD IT FIRST, THEN SHRINK IT", 4000); return; }
            // A file within 98% of the target, 9,800,000 bytes or less for 10 MB, is left alone;
            // megabytes here are decimal.
            if (new FileInfo(src).Length <= (mb * 1000000L) * 0.98)
            { ShowOverrideMarquee($"IT IS ALREADY UNDER {mb} MB ({new FileInfo(src).Length / 1000000.0:0.0} MB)", 5000); return; }
            // The size check runs before the probe, so a file that is already small never starts
            // ffprobe.
            WithDuration(src, dur => ShrinkVideoTo(src, mb, dur));
        }
        private void ShrinkVideoTo(string src, int mb, double dur)
        {
                if (dur <= 0) { ShowOverrideMarquee("COULD NOT TELL HOW LONG IT IS - SEE LOG", 4000); return; }
                // mb x 8000 kbit with an 8% margin is spread over the length, less 96 kbit/s for
                // audio: 10 MB over 120 s gives 73600 / 120 = 613, minus 96 = 517 kbit/s.
                int br = (int)((mb * 8000.0 * 0.92) / dur) - 96;
            // Below 80 kbit/s the job is refused and the user is told to trim; for 10 MB that
            // happens above about 418 s.
            if (br < 80) { ShowOverrideMarquee($"{dur / 60.0:0} MIN IS TOO LONG FOR {mb} MB - TRIM IT FIRST (TRM-S / TRM-E SLIDERS, THEN MP4)", 8000); return; }
            // The height cap follows the bit rate: 517 kbit/s gets 480 lines, 1800 or more gets
            // 1080.
            int cap = br < 350 ? 360 : br < 800 ? 480 : br < 1800 ? 720 : 1080;
            string outFile = UniqueOut(BaseWithoutOurSuffix(src), mb + " MB", "mp4");
            // The scale keeps the aspect ratio with an even width and takes the smaller of the
            // source height and the cap, rounded down to even, so 1080 lines at cap 480 become 480
            // and a 360-line source stays 360; the escaped comma keeps it out of the filter
            // separators. maxrate is 15% over target and the buffer twice it: 594k and 1034k for
            // 517k.
            string[] args = new[] { "-y", "-i", src, "-vf", $"scale=-2:2*trunc(min(ih\\,{cap})/2)", "-pix_fmt", "yuv420p",
                "-c:v", "libx264", "-preset", "veryfast", "-b:v", br + "k", "-maxrate", ((int)(br * 1.15)) + "k", "-bufsize", (br * 2) + "k",
                "-c:a", "aac", "-b:a", "96k", "-ac", "2", "-movflags", "+faststart", outFile };
            AddLog($"[SHRINK] {Path.GetFileName(src)}: {dur:0} s at {br} kbit/s video, up to {cap}p, to fit {mb} MB");
            RunFfmpegJob("shrink", "SHRINK TO " + mb + " MB", args, outFile, dur, false, f =>
            {
                // The size is measured after encoding because a bit-rate target is not exact; an
                // overshoot is reported but the file is still queued.
                double mbOut = new FileInfo(f).Length / 1000000.0;
                AddLog($"[SHRINK] {Path.GetFileName(f)}: {mbOut:0.0} MB" + (mbOut > mb ? $" - over {mb} MB, trim it or shrink this copy again" : ""));
                ShowOverrideMarquee(mbOut > mb ? $"CAME OUT AT {mbOut:0.0} MB - OVER {mb} MB, SHRINK THIS COPY AGAIN" : $"SHRUNK TO {mbOut:0.0} MB - FITS {mb} MB", 7000);
                QueueResultFile(f, DeckCategory.Media, true);
            });
        }

        private void VideoContactSheet(QueueItem it)
        {
            string src = SourceFileOf(it);
            if (src == null) { ShowOverrideMarquee("DOWNLOAD IT FIRST, THEN MAKE THE SHEET", 4000); return; }
            WithDuration(src, dur => VideoContactSheet(src, dur));
        }
        private void VideoContactSheet(string src, double dur)
        {
                // A length of zero or less means both probe methods failed.
                if (dur <= 0) { ShowOverrideMarquee("COULD NOT TELL HOW LONG IT IS - SEE LOG", 4000); return; }
                string outFile = UniqueOut(BaseWithoutOurSuffix(src), "contact sheet", "png");
                // 16 FRAMES SPREAD OVER THE VIDEO ON A 4x4 TILE; ABOVE 120 SECONDS ONLY KEYFRAMES ARE DECODED.
                var args = new List<string> { "-y" };
                if (dur > 120) args.AddRange(new[] { "-skip_frame", "nokey" });
                // fps spreads 16 frames over 95% of the length so the tile fills before the end:
                // 300 s gives 16 / 285, written as 0.05614. Each frame is 480 wide, and the 4x4
                // tile with one output frame writes a single picture.
                args.AddRange(new[] { "-i", src,
                    "-vf", "fps=" + (16.0 / (dur * 0.95)).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ",scale=480:-2,tile=4x4:padding=6:margin=6:color=white",
                    "-frames:v", "1", "-update", "1", outFile });
                RunFfmpegJob("sheet", "CONTACT SHEET", args.ToArray(), outFile, dur, false, f =>
                {
                    AddLog("[SHEET] " + Path.GetFileName(f));
                    ShowOverrideMarquee("CONTACT SHEET MADE - IT IS IN THE IMAGE LAB", 5000);
                    QueueResultFile(f, DeckCategory.Image, true);
                });
        }

        // --- AUDIO: loudness match, ringtone ---
        private void AddMoreAudioVerbs(ContextMenuStrip menu, QueueItem it)
        {
            menu.Items.Add("📏 Even out the loudness (a copy at streaming level)", null, (s, e) => NormalizeLoudness(it));
            menu.Items.Add("📱 iPhone ringtone (.m4r, 30 seconds)", null, (s, e) => MakeRingtone(it));
        }
        private void NormalizeLoudness(QueueItem it)
        {
            string src = SourceFileOf(it);
            if (src == null) return;
            // THE FILE KEEPS ITS OWN FORMAT WHERE IT CAN, OTHERWISE IT BECOMES AN MP3.
            string outCodec = System.IO.Path.GetExtension(src).TrimStart('.').ToLowerInvariant();
            // Any other extension becomes mp3, so an .ogg or .mp4 source gives an .mp3 copy.
            if (Array.IndexOf(new[] { "mp3", "m4a", "opus", "flac", "wav" }, outCodec) < 0) outCodec = "mp3";
            string outFile = UniqueOut(BaseWithoutOurSuffix(src), "loudness", outCodec);
            // The arguments are fixed before the probe: loudnorm at -16 integrated, -1.5 true peak
            // and range 11, 44.1 kHz for mp3 and 48 kHz otherwise, and a codec bit rate of at
            // least 192.
            string[] args = new[] { "-y", "-i", src }.Concat(ChipLengthArgs(src)).Concat(new[]
                { "-vn", "-af", "loudnorm=I=-16:TP=-1.5:LRA=11", "-ar", outCodec == "mp3" ? "44100" : "48000" }.Concat(AudioCodecArgs(outCodec, Math.Max(192, GetAudioBitrate()))).Append(outFile)).ToArray();
            // The probed length goes only to RunFfmpegJob; the arguments do not depend on it.
            WithDuration(src, dur => RunFfmpegJob("loudness", "EVENING OUT THE LOUDNESS", args, outFile, dur, false, f =>
            {
                ShowOverrideMarquee("LOUDNESS EVENED OUT - A COPY IS PLAYING", 5000);
                QueueResultFile(f, DeckCategory.Media, true);
                PlayQueuedResult(f);
            }));
        }
        private void MakeRingtone(QueueItem it)
        {
            string src = SourceFileOf(it);
            if (src == null) return;
            // THE LENGTH IS NEEDED FOR THE START CLAMP BELOW
            WithDuration(src, dur => MakeRingtone(src, dur));
        }
        private void MakeRingtone(string src, double dur)
        {
                // The start is the trim-start slider's percentage of the length, or 0 when the
                // length is unknown.
                double start = dur > 0 ? dur * GetTrimStartPct() / 100.0 : 0;
                // A start less than 5 s from the end moves to the last 30 s, or to 0 for a shorter
                // file: 200 s at 99% gives 198, past 195, so the start becomes 170.
                if (dur > 0 && start > dur - 5) start = Math.Max(0, dur - 30);
                string outFile = UniqueOut(BaseWithoutOurSuffix(src), "ringtone", "m4r");
                // -ss before -i seeks in the input, -t 30 caps the clip, the fade starts at 28 s
                // for 2 s, and the ipod muxer writes the .m4r in its MP4-family format.
                string[] args = new[] { "-y", "-ss", start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "-t", "30", "-i", src,
                    "-vn", "-af", "afade=t=out:st=28:d=2", "-c:a", "aac", "-b:a", "192k", "-f", "ipod", outFile };
                // The job length passed is 30 s, or the whole file when it is shorter; an unknown
                // length counts as 30.
                RunFfmpegJob("ringtone", "MAKING A RINGTONE", args, outFile, Math.Min(30, dur > 0 ? dur : 30), false, f =>
                {
                    AddLog("[RINGTONE] " + Path.GetFileName(f) + ": copy it to the iPhone with Finder, iTunes or the Apple Devices app");
                    ShowOverrideMarquee("RINGTONE MADE (.M4R) - SEE LOG FOR HOW IT GETS ON THE PHONE", 6000);
                    QueueResultFile(f, DeckCategory.Media, true);
                });
        }

        // --- IMAGE: wallpaper, palette ---
        private void AddMorePhotoVerbs(ContextMenuStrip menu)
        {
            // Picture verbs read SelectedItemPath when clicked instead of capturing an item as the
            // video and audio verbs do.
            menu.Items.Add("🖥 Set it as the desktop wallpaper", null, (s, e) => SetAsWallpaper(SelectedItemPath()));
            menu.Items.Add("🎨 Its colours as a palette (hex codes copied)", null, (s, e) => MakePalette(SelectedItemPath()));
            menu.Items.Add("📝 Copy the text in it (Windows OCR)", null, (s, e) => CopyTextInPicture(SelectedItemPath()));
            menu.Items.Add("🔍 Read the QR code or barcode in it", null, (s, e) => ReadCodesInPicture(SelectedItemPath()));
            menu.Items.Add("🔼 Make it twice the size (smooth)", null, (s, e) => RunPhotoVerb("twice the size", TwiceTheSize));
            menu.Items.Add("⬜ Square for Instagram (1080 x 1080, white edges)", null, (s, e) => RunPhotoVerb("square", b => SquareOnWhite(b, 1080)));
            // The slideshow and collage entries appear only when two or more local image items are
            // queued.
            if (queue.Count(q => q.IsLocal && q.Category == DeckCategory.Image) >= 2)
            {
                menu.Items.Add("🎞 A slideshow video of the queued photos (3 s each)", null, (s, e) => PhotoSlideshow());
                menu.Items.Add("🧩 A collage of the queued photos (one picture)", null, (s, e) => PhotoCollage());
            }
        }
    }
}
