/*
 * Turns whatever the user types, pastes, drops or picks into queue rows, and decides which new row
 * may start by itself. RouteIntoQueue sorts input into files, folders, links, lists or notes;
 * QueueFile, QueueDirectory and QueueLink build the QueueItem rows, and AddQueueRow or QueueFolder
 * add them. Those adders spend the shared autoStartBudget, which a drop sets to 1 and
 * QueueUrlOrPath always clears afterwards. StartOrPlaySelected and RunSelectedDeckJob act on
 * selectedIndex, and FollowWithWaitingRows uses processChainGen to make PROCESS carry on down the
 * waiting links. SniffBytes and its helpers name a file by its first bytes, and the native
 * declarations at the end back virtual-file drops and hard links.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        private TextBox urlTextBox;
        // No ini existed at start: OnLoad shows what can be dropped
        private bool showHelpAtStart;
        // "Process the whole queue": a newer PROCESS press retires the older chain
        private int processChainGen;
        // .url/.lnk chains are followed at most four deep (TryQueueSpecialFile)
        private int specialFileDepth;
        // TryOpenAsSniffed is not re-entered for the link it queues
        private int sniffDepth;

        // Extensions that say nothing about what a file holds
        private static readonly HashSet<string> NamelessExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".bin", ".dat", ".tmp", ".file", ".download", ".crdownload", ".part", ".unknown", ".data", ""
        };

        /// <summary>
        /// Case-insensitive, so .SRT and .srt are the same entry.
        /// </summary>
        private static readonly HashSet<string> SubtitleExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".srt", ".ass", ".ssa", ".vtt", ".sub", ".idx"
        };

        // Every way something gets into the queue ends here: typed, pasted, dropped, picked in a
        // dialog or handed on by a verb. how is "typed", "pasted" or "dropped" where text came
        // from the user; text that is no link, file or folder is refused when typed and kept as a
        // note when pasted or dropped.
        private void QueueUrlOrPath(string input, string how = null)
        {
            // The budget is for the row this call adds: a call that adds none must not hand it on
            try { RouteIntoQueue(input, how); }
            finally { autoStartBudget = 0; }
        }

        /// <summary>
        /// Tests run in a fixed order: empty input, help, radio search, multi-line text, then a
        /// single item as a file, a folder, a link, and last a note or a refusal. The order
        /// matters. A path that exists always wins over text that would also parse as a link.
        /// Multi-line text is tried as a list before any single-item test sees its line breaks.
        /// </summary>
        private void RouteIntoQueue(string input, string how)
        {
            // Null becomes an empty string, so every later test works on a string.
            string raw = (input ?? "").Trim();
            if (raw.Length == 0)
            {
                // Only a typed empty box earns a hint; an empty paste or drop returns without a
                // word.
                if (how == "typed") ShowOverrideMarquee("TYPE A LINK, A PATH OR  radio <name>  IN THE BOX, THEN ENTER (help: WHAT IT TAKES)", 4000);
                return;
            }
            if (IsHelpRequest(raw)) { ShowWhatToDrop(); return; }
            // If TryRadioSearch takes the text, nothing else runs for it.
            if (TryRadioSearch(raw)) return;
            // File-URI lines are turned into paths first, so a file list delivered as text counts
            // as a list. When the text was typed, or came with no how, and QueueManyIfList
            // declines it, the text falls through to the single-item tests below with its line
            // breaks still in raw.
            if (raw.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                // Typed lines are a list whatever they hold; pasted or dropped prose is kept as text.
                if (QueueManyIfList(FileUrisAsPaths(raw), how != "typed")) return;
                if (how == "pasted" || how == "dropped") { QueueDroppedText(raw, how); return; }
            }

            // "Copy as path" puts quotes around a path; a file: URI is a path too
            string s = raw.Trim('"', '\'', '<', '>');
            if (s.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(s, UriKind.Absolute, out var fu) && fu.IsFile)
                s = fu.LocalPath;

            // GetFullPath resolves a relative typed path against the current directory now, so the
            // row's Url keeps its meaning if that directory changes later.
            if (File.Exists(s)) { QueueFile(Path.GetFullPath(s)); return; }
            if (Directory.Exists(s)) { QueueDirectory(Path.GetFullPath(s)); return; }
            // The link test comes after the file and folder tests, so a string naming an existing
            // path is never queued as a link.
            if (LooksLikeLink(s, out string url)) { QueueLink(url); return; }

            // The note keeps raw, quotes and all, not the trimmed s.
            if (how == "pasted" || how == "dropped") { QueueDroppedText(raw, how); return; }
            // Input that is typed, or comes with no how, and is none of these is refused. It is
            // logged clipped to 120 characters and shown clipped to 40 in upper case.
            AddLog("[QUEUE] not a link, a file or a folder: " + Clip(raw, 120));
            ShowOverrideMarquee("NOT A LINK, A FILE OR A FOLDER: " + Clip(raw, 40).ToUpperInvariant(), 4000);
        }

        // A file list that reached us as text (X11 hands them over so) has file: URIs for lines
        private static string FileUrisAsPaths(string text) =>
            string.Join("\n", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l =>
                l.Trim().StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(l.Trim(), UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : l));

        /// <summary>
        /// Each more specific handler gets the file first: special files (.url and the like),
        /// comics, playlists, then the content check. A handler that returns true has taken the
        /// file, and no row is added here.
        /// </summary>
        private void QueueFile(string path)
        {
            if (TryQueueSpecialFile(path)) return;
            if (TryOpenComic(path)) return;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The extension is already lower case, so .M3U8 matches too. A playlist that
            // ImportPlaylistAs fails on still falls through and becomes an ordinary row.
            if (Regex.IsMatch(ext, @"^\.(m3u8?|pls|xspf|cue)$") && ImportPlaylistAs(path, ext)) return;
            // Only a name that disagrees with the content is opened through the content
            if (sniffDepth == 0)
            {
                // Only the sniffed extension matters here; the description is discarded.
                var (sniffedExt, _) = SniffFile(path);
                // A name whose extension matches the bytes, such as song.mp3 sniffed as .mp3, goes
                // straight on to the plain row. A mismatch is reopened as the sniffed kind only if
                // TryOpenAsSniffed accepts it. If it declines, the file still gets a plain row
                // below.
                if (sniffedExt != null && NameDisagrees(path, sniffedExt) && TryOpenAsSniffed(path)) return;
            }
            var cat = DetectCategory(path);
            // The size stays 0 when the file cannot be read, for example if it vanished or is
            // locked since File.Exists.
            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }
            // A local .torrent waits for the download job like a magnet link
            bool torrent = IsAria2Url(path);
            // A torrent starts QUEUED at 0% so the download job picks it up like a magnet. Any
            // other local file is READY at 100%, because there is nothing to fetch.
            AddQueueRow(new QueueItem
            {
                Title = Path.GetFileName(path), Url = path, OutputFilePath = path, IsLocal = true, Category = cat,
                FileSizeBytes = size, Status = torrent ? "QUEUED" : "READY", Progress = torrent ? 0 : 100
            });
        }

        // A folder of nothing but pictures is its pictures; any other folder is one row to inspect or pack
        private void QueueDirectory(string dir)
        {
            // Stays false if enumeration throws, so an unreadable folder ends as one folder row.
            bool allPictures = false;
            try
            {
                // Thumbs.db, desktop.ini and .DS_Store are ignored, because photo folders often
                // carry them and they would spoil the all-pictures test. Take(5000) means a bigger
                // folder is judged by its first 5000 files only.
                var files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => !Regex.IsMatch(Path.GetFileName(f), @"^(thumbs\.db|desktop\.ini|\.ds_store)$", RegexOptions.IgnoreCase)).Take(5000).ToList();
                // An empty folder has Count 0, so it is not "all pictures" and becomes a single
                // row.
                allPictures = files.Count > 0 && files.All(f => CategoryOfExt(Path.GetExtension(f)) == DeckCategory.Image);
            }
            catch { }
            // If QueueFolder adds nothing (no pictures found, or enumeration failed), the folder
            // still gets its own row below.
            if (allPictures && QueueFolder(dir)) return;
            // Trailing separators are trimmed, so C:\Photos\ is titled Photos; a drive root whose
            // name comes back empty is titled with the whole path. OutputFilePath is empty because
            // a folder has no single output file. Category Archive sends PROCESS to the archive
            // job.
            AddQueueRow(new QueueItem
            {
                Title = Path.GetFileName(dir.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : dir, Url = dir, OutputFilePath = "",
                IsLocal = true, IsDirectory = true, Category = DeckCategory.Archive, Status = "READY", Progress = 100
            });
        }

        /// <summary>
        /// Chooses the row's title by what the link points at, then either adds the row at once or
        /// first looks for a feed behind it on a pool thread.
        /// </summary>
        private void QueueLink(string url)
        {
            var it = new QueueItem { Url = url, Category = DetectCategory(url), Status = "QUEUED" };
            // Title order: the torrent or magnet display name, then the file name of a plain-file
            // link, else the URL itself, marked TitleIsNote.
            if (IsAria2Url(url)) it.Title = Aria2DisplayName(url);
            else if (LinkedFileName(url) is string file) { it.Title = file; it.IsFileLink = true; }
            // yt-dlp names the download after the page's own title
            else { it.Title = url; it.TitleIsNote = true; }

            // Podcast feeds and the puck feed are read off the UI thread; the row is there at once
            // and takes what they find in place.
            bool mayBeFeed = !it.IsFileLink && !IsAria2Url(url) && (LooksLikeFeedUrl(url) && !IsMediaHost(url) || IsPuckPredictor(url));
            // start is read before the budget is spent. The background work below uses this copy,
            // because QueueUrlOrPath clears the field as soon as this method returns.
            bool start = autoStartBudget > 0;
            // A link that cannot be a feed goes through AddQueueRow, which spends the budget and
            // makes the start decision itself.
            if (!mayBeFeed) { AddQueueRow(it); return; }
            // This branch repeats AddQueueRow's budget and selection steps by hand but puts off
            // the start until the feed lookup is done.
            if (start) autoStartBudget--;
            queue.Add(it);
            if (start || selectedIndex < 0) SelectQueueItem(queue.Count - 1);
            AddLog("[QUEUE] " + url + ": looking for a feed behind it");
            Invalidate();
            // The lookup runs on a pool thread and fills in the same QueueItem object; the UI
            // works with it again only inside BeginInvoke.
            Task.Run(() =>
            {
                bool puck = false, feed = false;
                // The podcast lookup runs only if the puck lookup did not claim the link. An
                // exception from either is logged and leaves both flags false, which makes the row
                // an ordinary page link.
                try { puck = TryPuckPredictor(it, url); if (!puck) feed = TryPodcastFeed(it, url); }
                catch (Exception ex) { AddLog("[QUEUE] " + ex.Message); }
                try
                {
                    // BeginInvoke throws if the window's handle is gone, for example after the
                    // form closed; the empty catch swallows that.
                    BeginInvoke(new Action(() =>
                    {
                        // The row is found again by reference because rows may have been added or
                        // removed meanwhile; -1 means it was removed, and nothing is done for it.
                        int at = queue.IndexOf(it);
                        // Selecting the still-selected row again makes the deck pick up what the
                        // lookup wrote into it.
                        if (at >= 0 && at == selectedIndex) SelectQueueItem(at);
                        // An episode streams when it starts; a page link goes to the download job
                        if (start && !puck && at >= 0) { SelectQueueItem(at); if (feed || activeJobId == null) StartOrPlaySelected(); }
                        Invalidate();
                    }));
                }
                catch { }
            });
        }

        // The file name a link to a plain file (an archive, a picture, a document...) ends in, or
        // null for a page or a media link, which go to yt-dlp.
        private static string LinkedFileName(string url)
        {
            // A relative or malformed URL makes new Uri throw, which counts as "not a plain file".
            try
            {
                // The last path segment is unescaped: a path ending /files/My%20Pics.zip gives My
                // Pics.zip. The query string is not part of AbsolutePath.
                string name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
                var cat = CategoryOfExt(Path.GetExtension(name));
                // An extension with no category, or a media one, leaves the link to the page
                // downloader.
                if (cat == null || cat == DeckCategory.Media) return null;
                // Web-page extensions always mean a page, whatever category CategoryOfExt gives
                // them.
                if (Regex.IsMatch(name, @"\.(html?|xml|json|mht|mhtml)$", RegexOptions.IgnoreCase)) return null;
                return name;
            }
            catch { return null; }
        }

        // Adds the row; one the budget allows is selected and, if it can, starts by itself
        private void AddQueueRow(QueueItem it)
        {
            queue.Add(it);
            // A drop sets the budget to 1, so of several files dropped together only the first row
            // takes it: it is selected and may start.
            bool start = autoStartBudget > 0;
            if (start) autoStartBudget--;
            // With no selection yet, a new row is selected even without budget, so the deck always
            // has a current row.
            if (start || selectedIndex < 0) SelectQueueItem(queue.Count - 1);
            AddLog("[QUEUE] " + (it.IsLocal ? it.Url : it.Title) + " -> " + it.Category.ToString().ToUpperInvariant());
            // A row that had budget but may not start is still selected; only the marquee shows
            // QUEUED.
            if (start && MayStartByItself(it)) StartOrPlaySelected();
            else ShowOverrideMarquee("QUEUED: " + Clip(it.Title, 60).ToUpperInvariant(), 2500);
            Invalidate();
        }

        // Playing a local song or video, or fetching a page link; downloads of plain files and
        // torrents wait for PLAY, and nothing starts over a running job.
        private bool MayStartByItself(QueueItem it)
        {
            // Only Media starts by itself, and never a torrent, a magnet or a plain-file link.
            if (it.Category != DeckCategory.Media || IsAria2Url(it.Url) || it.IsFileLink) return false;
            // A local song or video starts only if its file is still on disk.
            if (it.IsLocal) return File.Exists(it.Url);
            // A media page link starts only when no job holds activeJobId, since the deck runs one
            // job at a time.
            return activeJobId == null;
        }

        /// <summary>
        /// Whether the extension in path names a different kind than the sniffed extension.
        /// </summary>
        private static bool NameDisagrees(string path, string sniffed)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The same extension means the name is right.
            if (sniffed == ext) return false;
            // A name the app does not know always disagrees, even when the bytes are plain text.
            if (!AppKnowsExt(path)) return true;
            // Text is what a great many named kinds are made of
            if (sniffed == ".txt") return false;
            // A known name with different bytes disagrees only across categories. A .png holding
            // JPEG bytes is let stand, because both extensions are pictures.
            return CategoryOfExt(ext) != CategoryOfExt(sniffed);
        }

        private void OnDragEnterQueue(object sender, DragEventArgs e)
        {
            var d = e.Data;
            // Copy is offered only for the formats the drop handler can use; FileGroupDescriptorW
            // is the virtual-file format.
            e.Effect = d != null && (d.GetDataPresent(DataFormats.FileDrop) || d.GetDataPresent(DataFormats.UnicodeText)
                || d.GetDataPresent(DataFormats.Text) || d.GetDataPresent("FileGroupDescriptorW"))
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// Virtual files are tried first, then real paths, then text.
        /// </summary>
        private void OnDragDropQueue(object sender, DragEventArgs e)
        {
            var d = e.Data;
            if (d == null) return;
            try
            {
                // Mail and archive-viewer items have no path; Windows hands their bytes over instead
                if (TryDropVirtualFiles(d)) return;
                if (d.GetDataPresent(DataFormats.FileDrop) && d.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                {
                    // One budget unit for the whole drop. The first QueueUrlOrPath clears it in
                    // its finally, so dropping three songs plays the first and only queues the
                    // other two.
                    autoStartBudget = 1;
                    // No how is passed, so a dropped path that neither exists nor is a link is
                    // refused rather than saved as a note.
                    foreach (var f in files) QueueUrlOrPath(f);
                    return;
                }
                // Unicode text is preferred; ANSI text is the fallback.
                string text = (d.GetData(DataFormats.UnicodeText) ?? d.GetData(DataFormats.Text)) as string;
                if (string.IsNullOrWhiteSpace(text)) return;
                autoStartBudget = 1;
                // The list attempt comes first. Only if it declines is the whole text routed as
                // one item, and "dropped" lets leftover prose become a note.
                if (!QueueManyIfList(FileUrisAsPaths(text), true)) QueueUrlOrPath(text, "dropped");
            }
            catch (Exception ex) { AddLog("[DROP] " + ex.Message); }
        }

        private void StartOrPlaySelected()
        {
            // An out-of-range selection falls back to the first row; an empty queue only shows a
            // hint.
            if (selectedIndex < 0 || selectedIndex >= queue.Count)
            {
                if (queue.Count == 0) { ShowOverrideMarquee("NOTHING TO PLAY: DROP A FILE, LINK OR FOLDER ON THE WINDOW", 3000); return; }
                SelectQueueItem(0);
            }
            var it = queue[selectedIndex];
            string src = SourceFileOf(it);
            // The first match wins: a live stream, a ROM, a font, playable media, else the deck
            // job.
            if (it.Status == "LIVE") { PlayLive(it); return; }
            if (src != null && IsRomFile(src)) { LaunchRom(it); return; }
            if (src != null && IsFontFile(src)) { ShowFontSpecimen(src); return; }
            // Torrents and magnets are left out here, so they reach the deck job and are
            // downloaded.
            if (it.Category == DeckCategory.Media && !IsAria2Url(it.Url))
            {
                // A fetched or local file plays; so does an episode, which streams until downloaded
                if (src != null || (it.IsEpisode && it.Status == "READY")) { PlayMediaInVlc(it); return; }
            }
            // PLAY runs the deck job without chaining on to later rows.
            RunSelectedDeckJob(false);
        }

        // PROCESS: the selected row's deck job. A download that ends well goes on with the links
        // still waiting after it, one after another: that is "process the whole queue". PLAY
        // fetches only its own row.
        private void ProcessSelectedItem() => RunSelectedDeckJob(true);

        private void RunSelectedDeckJob(bool thenTheRest)
        {
            // Both guards keep one job at a time; a running ISO flash counts as a job.
            if (selectedIndex < 0 || selectedIndex >= queue.Count) { ShowOverrideMarquee("NOTHING SELECTED: DROP A FILE, LINK OR FOLDER ON THE WINDOW", 3000); return; }
            // Nothing is queued or remembered; the user must press again after STOP.
            if (activeJobId != null || isoFlashing) { ShowOverrideMarquee("TASK ALREADY RUNNING — HIT STOP FIRST!", 1800); return; }
            var it = queue[selectedIndex];
            switch (it.Category)
            {
                case DeckCategory.Media:
                    RunYtDlpAndFfmpegJob(it);
                    // Only media downloads chain on to later rows; other categories run their own
                    // row alone.
                    if (thenTheRest) FollowWithWaitingRows(it);
                    break;
                case DeckCategory.Image:
                    RunImageLabJob(it);
                    break;
                case DeckCategory.Archive:
                    // Disk images are flashed to USB; every other Archive row, folders included,
                    // goes to the archive job.
                    if (SelectedIsDiskImage()) BeginIsoFlash(); else RunArchiveJob(it);
                    break;
                case DeckCategory.Skin:
                    SelectQueueItem(selectedIndex);
                    break;
                default:
                    // Doc rows, and any row of a category not listed, show their text and point
                    // the user to the right-click menu.
                    ShowDocumentText(it);
                    ShowOverrideMarquee("RIGHT-CLICK IT FOR WHAT CAN BE DONE WITH IT", 3000);
                    break;
            }
            Invalidate();
        }

        /// <summary>
        /// Waits off the UI thread for the current job to end, then on the UI thread starts the
        /// next remote link still QUEUED after the started row.
        /// </summary>
        private void FollowWithWaitingRows(QueueItem started)
        {
            // The generation is taken on the UI thread; a later PROCESS press bumps it and so
            // retires this chain.
            int gen = ++processChainGen;
            // Polls activeJobId every 500 ms; the chain goes on only once it is null.
            Task.Run(async () =>
            {
                while (activeJobId != null) await Task.Delay(500);
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // STOP, or another PROCESS press, ends the chain
                        if (gen != processChainGen || jobCancelled || activeJobId != null) return;
                        // The started row is found by reference. A result of -1 means it was
                        // removed, and then the chain stops.
                        int at = queue.IndexOf(started);
                        // Only rows after the started one are looked at. Local, finished or failed
                        // rows and non-media rows are skipped.
                        var next = queue.Skip(at + 1).FirstOrDefault(q => q.Category == DeckCategory.Media && !q.IsLocal && q.Status == "QUEUED");
                        if (at < 0 || next == null) return;
                        SelectQueueItem(queue.IndexOf(next));
                        // ProcessSelectedItem calls FollowWithWaitingRows again under a new
                        // generation. With links A, B and C queued, A finishing starts B, and B
                        // finishing starts C.
                        ProcessSelectedItem();
                    }));
                }
                catch { }
            });
        }

        // The deck's own verbs for the selected row, by what the row is
        private void AddDeckItems(ContextMenuStrip m)
        {
            // The verbs are for the selected row only; nothing is added when no row is selected.
            if (selectedIndex < 0 || selectedIndex >= queue.Count) return;
            var sel = queue[selectedIndex];
            string src = SourceFileOf(sel);
            // The ROM and font checks come before the category switch, and their menus replace the
            // category verbs.
            if (src != null && IsRomFile(src))
            {
                m.Items.Add("▶ Play it in RetroArch", null, (s, e) => LaunchRom(sel));
                m.Items.Add("🌐 Get RetroArch (free, open source)", null, (s, e) => OpenInBrowser("https://www.retroarch.com/?page=platforms"));
                return;
            }
            if (src != null && IsFontFile(src))
            {
                m.Items.Add("🖼 A sample picture of the font (Image Lab)", null, (s, e) => ShowFontSpecimen(src));
                m.Items.Add("🔤 Install it for you (no admin needed)", null, (s, e) => InstallFontForMe(src));
                return;
            }
            switch (sel.Category)
            {
                case DeckCategory.Media: AddMediaVerbs(m, sel); break;
                // Photo verbs need a file on disk; a picture link that is not fetched yet gets
                // none.
                case DeckCategory.Image: if (src != null) AddPhotoVerbs(m); break;
                case DeckCategory.Doc:
                    AddOfficeVerbs(m, src);
                    AddTextVerbs(m, src);
                    AddSnippetVerbs(m, src);
                    // Speech needs a source file, so it is offered only once the document is on
                    // disk.
                    if (src != null) m.Items.Add("🔊 Read it aloud (an MP3; the SPEECH slider sets the pace)", null, (s, e) => RunDocToSpeechJob());
                    break;
                case DeckCategory.Archive:
                    // What the inspector promises on the right-click: extract an archive, pack a folder
                    if (sel.IsDirectory && Directory.Exists(sel.Url))
                        m.Items.Add("🗜 Pack it as a .zip (into Downloads)", null, (s, e) => PackVerb(sel.Url, "zip"));
                    else if (src != null && Regex.IsMatch(Path.GetExtension(src), @"^\.(zip|7z|rar|apk|jar|deb|rpm|dmg|vhd|vhdx|cpio|xz|bz2|txz|tbz2|cab|wim|tar|tgz|gz)$", RegexOptions.IgnoreCase))
                        m.Items.Add("📦 Extract it (into Downloads)", null, (s, e) =>
                        {
                            // The click may come long after the menu opened, so the row is found
                            // again by reference and skipped if it has since been removed.
                            int at = queue.IndexOf(sel);
                            if (at < 0) return;
                            SelectQueueItem(at);
                            // The archive format choice is set to "extract" before PROCESS, so
                            // this verb always extracts, whatever format was picked before.
                            archiveFmtIdx = Array.IndexOf(archiveFormats, "extract");
                            ProcessSelectedItem();
                        });
                    break;
            }
        }

        // One Image row per picture in the folder and below, in page order (2 before 10)
        private bool QueueFolder(string dir)
        {
            List<string> pics;
            try
            {
                // Sort key: the path below dir, lower-cased, with every run of digits left-padded
                // to ten places and compared ordinally. p2.jpg becomes p0000000002.jpg and p10.jpg
                // becomes p0000000010.jpg, so page 2 comes first. Runs longer than ten digits are
                // left as they are.
                pics = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => CategoryOfExt(Path.GetExtension(f)) == DeckCategory.Image)
                    .OrderBy(f => Regex.Replace(f.Substring(dir.Length).ToLowerInvariant(), @"\d+", d => d.Value.PadLeft(10, '0')), StringComparer.Ordinal)
                    .ToList();
            }
            catch (Exception ex) { AddLog("[FOLDER] " + ex.Message); return false; }
            if (pics.Count == 0) return false;
            // first is the index of the first picture row added.
            int first = queue.Count;
            foreach (var p in pics)
            {
                long size = 0;
                try { size = new FileInfo(p).Length; } catch { }
                // Rows are added directly instead of through AddQueueRow. The whole folder spends
                // at most one budget unit, and no picture starts by itself.
                queue.Add(new QueueItem
                {
                    Title = Path.GetFileName(p), Url = p, OutputFilePath = p, IsLocal = true, Category = DeckCategory.Image,
                    FileSizeBytes = size, Status = "READY", Progress = 100, FromFolder = dir
                });
            }
            // The budget selects the first picture, the page a reader opens on.
            bool start = autoStartBudget > 0;
            if (start) autoStartBudget--;
            if (start || selectedIndex < 0) SelectQueueItem(first);
            AddLog($"[FOLDER] {Path.GetFileName(dir.TrimEnd('\\', '/'))}: {pics.Count} picture(s) queued");
            ShowOverrideMarquee($"{pics.Count} PICTURES QUEUED", 3000);
            Invalidate();
            return true;
        }

        // Text that is no link or path is kept as a small .txt in Downloads, a Doc row of its own
        private void QueueDroppedText(string text, string how)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // "pasted" becomes "Pasted"; with no how the file is called Dropped text.
            string what = string.IsNullOrEmpty(how) ? "Dropped" : char.ToUpperInvariant(how[0]) + how.Substring(1);
            string path;
            try
            {
                Directory.CreateDirectory(downloadsDir);
                // The stamp has a resolution of one second. A second note within the same second
                // gets " 2", then " 3" and so on, from the loop below.
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
                path = Path.Combine(downloadsDir, what + " text " + stamp + ".txt");
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(downloadsDir, what + " text " + stamp + " " + n + ".txt");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch (Exception ex) { AddLog("[TEXT] not saved: " + ex.Message); ShowOverrideMarquee("THAT TEXT COULD NOT BE SAVED - SEE LOG", 4000); return; }
            AddLog("[TEXT] " + what.ToLowerInvariant() + " text saved as " + Path.GetFileName(path) + ": right-click it for what it holds");
            // Always shown: the text is the answer to what was dropped
            autoStartBudget = Math.Max(autoStartBudget, 1);
            AddQueueRow(new QueueItem
            {
                Title = Path.GetFileName(path), Url = path, OutputFilePath = path, IsLocal = true, Category = DeckCategory.Doc,
                FileSizeBytes = new FileInfo(path).Length, Status = "READY", Progress = 100
            });
        }

        // Every page a roundup row links to, queued here; none starts by itself
        private void OpenAllLinks(QueueItem list)
        {
            // Does nothing for a row with no links.
            if (list?.Links == null || list.Links.Count == 0) return;
            // Budget 0, so none of the queued pages starts; each waits for PLAY.
            autoStartBudget = 0;
            int n = 0;
            // At most 200 links. n counts only those LooksLikeLink accepts, and each is queued in
            // its cleaned form.
            foreach (var l in list.Links.Take(200))
                if (LooksLikeLink(l, out string url)) { QueueUrlOrPath(url); n++; }
            AddLog($"[LINKS] {n} page(s) from {list.Title} queued");
            ShowOverrideMarquee($"{n} PAGES QUEUED - PLAY ONE TO FETCH IT", 4000);
        }

        // The Media rows as a playlist in the downloads folder: the file where there is one, else the link
        private void SaveQueueAsM3u()
        {
            // Only Media rows are written; other categories are left out of the playlist.
            var rows = queue.Where(q => q.Category == DeckCategory.Media).ToList();
            if (rows.Count == 0) { ShowOverrideMarquee("NO SONGS OR VIDEOS IN THE QUEUE TO SAVE", 2500); return; }
            try
            {
                Directory.CreateDirectory(downloadsDir);
                string path = Path.Combine(downloadsDir, "Queue " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".m3u");
                var sb = new StringBuilder("#EXTM3U\r\n");
                int n = 0;
                foreach (var q in rows)
                {
                    // The downloaded file if it is still on disk, else the link.
                    string loc = !string.IsNullOrEmpty(q.OutputFilePath) && File.Exists(q.OutputFilePath) ? q.OutputFilePath : q.Url;
                    // A row with neither a file nor a link is skipped and not counted.
                    if (string.IsNullOrWhiteSpace(loc)) continue;
                    // Line breaks in a title become one space; a break would end the #EXTINF line
                    // early.
                    string title = Regex.Replace(q.Title ?? "", @"[\r\n]+", " ");
                    // An unknown duration is written as -1. A 215-second row titled Song gives
                    // #EXTINF:215,Song followed by its location on the next line.
                    sb.Append("#EXTINF:").Append(q.DurationSec > 0 ? q.DurationSec : -1).Append(',').Append(title).Append("\r\n").Append(loc).Append("\r\n");
                    n++;
                }
                // CRLF line ends, UTF-8 without a byte-order mark.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                AddLog($"[M3U] {n} row(s) saved to {path}");
                ShowOverrideMarquee($"PLAYLIST SAVED: {Path.GetFileName(path).ToUpperInvariant()} ({n} ROWS)", 4000);
            }
            catch (Exception ex) { AddLog("[M3U] not saved: " + ex.Message); ShowOverrideMarquee("THE PLAYLIST COULD NOT BE SAVED - SEE LOG", 4000); }
        }

        private void ShowWhatToDrop()
        {
            ShowDocText("WHAT YOU CAN DROP ON IT", string.Join("\n", new[]
            {
                "Drop it on the window, paste it (Ctrl+V), or type it",
                "in the box and press Enter.",
                "",
                "LINKS: a video or song page: PLAY downloads it (see OUT).",
                "  A podcast feed: its episodes.",
                "  A magnet link or a .torrent: downloaded.",
                "  radio <name or genre>: stations to hear or record.",
                "MEDIA: songs, videos, MIDI, chiptunes,",
                "  .m3u .pls .xspf playlists, .cue sheets.",
                "IMAGE LAB: PNG, JPEG, WebP, HEIC...: filters, resize,",
                "  convert, .ICO.",
                "DOC: PDF, Word, Excel, PowerPoint, e-mails, text:",
                "  read, OCR, make a PDF.",
                "ARCHIVE: ZIP, 7z, RAR, disk images, programs, folders:",
                "  look inside, extract, pack, fingerprint, ISO to USB.",
                "Winamp skins (.wsz): worn at once.",
                "Comics (.cbz .cbr): page by page.",
                "Fonts: a sample picture. Game ROMs: RetroArch.",
                "Shortcuts (.url): what they point at.",
                "Subtitles while a video plays: shown on it.",
                "A file with the wrong name: opened as what it is.",
                "A list of links or paths: one row each.",
                "Other text: a note of its own.",
                "",
                "RIGHT-CLICK a row for all that can be done with it.",
                "Type  help  in the box to see this again."
            }), 2000);
        }

        // What the first bytes say a file is: its extension (lower case, with the dot) and words
        // for it; ".txt" is plain text, and a null extension with words is a kind known here
        // but not opened. A path lets a kind keep its own spelling (.jpeg, .dll, .m4b...).
        internal static (string ext, string desc) SniffBytes(byte[] head, string path)
        {
            // A null head is treated as empty and comes back as "an empty file".
            var (ext, desc) = SniffKind(head ?? new byte[0]);
            if (ext != null && path != null)
            {
                string own = Path.GetExtension(path).ToLowerInvariant();
                // Swaps in the file's own spelling when it is an alias of the sniffed kind.
                // photo.jpeg sniffed as .jpg returns .jpeg, so a name check sees a match;
                // photo.png sniffed as .jpg keeps .jpg.
                if (SniffAliases.TryGetValue(ext, out var same) && Array.IndexOf(same, own) >= 0) ext = own;
            }
            return (ext, desc);
        }

        /// <summary>
        /// Keys are sniffed extensions. The values are other names for the same content, which
        /// SniffBytes lets a file keep.
        /// </summary>
        private static readonly Dictionary<string, string[]> SniffAliases = new Dictionary<string, string[]>
        {
            [".jpg"] = new[] { ".jpeg", ".jfif", ".jpe" }, [".tif"] = new[] { ".tiff" },
            [".mp4"] = new[] { ".m4v", ".mov", ".3gp" }, [".m4a"] = new[] { ".m4b", ".mp4", ".aac" },
            [".mkv"] = new[] { ".mka", ".webm" }, [".ogg"] = new[] { ".oga", ".ogv", ".opus" },
            [".mid"] = new[] { ".midi", ".rmi", ".kar" }, [".gz"] = new[] { ".tgz" }, [".xz"] = new[] { ".txz" },
            [".bz2"] = new[] { ".tbz2" }, [".html"] = new[] { ".htm", ".mht", ".mhtml" }, [".iso"] = new[] { ".img" },
            [".exe"] = new[] { ".dll", ".sys", ".scr", ".cpl", ".ocx", ".efi", ".mui" },
            [".zip"] = new[] { ".cbz", ".jar", ".apk", ".xpi", ".kmz", ".nupkg", ".vsix", ".ipa", ".crx" },
            [".docx"] = new[] { ".docm", ".dotx" }, [".xlsx"] = new[] { ".xlsm", ".xltx" }, [".pptx"] = new[] { ".pptm", ".ppsx" },
            [".ttf"] = new[] { ".ttc", ".otf" }, [".ass"] = new[] { ".ssa" }, [".rar"] = new[] { ".cbr" }, [".7z"] = new[] { ".cb7" },
        };

        /// <summary>
        /// Tests run from most specific to least, and the first match wins. Container formats are
        /// looked into further (an ftyp brand, ZIP entry names, Ogg codec markers), and whatever
        /// matches no signature is tried as text.
        /// </summary>
        private static (string ext, string desc) SniffKind(byte[] b)
        {
            if (b.Length == 0) return (null, "an empty file");
            // At checks bounds first, so a short head never reads past its end; it simply fails to
            // match.
            bool At(int o, params byte[] sig) { if (o + sig.Length > b.Length) return false; for (int i = 0; i < sig.Length; i++) if (b[o + i] != sig[i]) return false; return true; }
            bool Asc(int o, string sig) => At(o, Encoding.ASCII.GetBytes(sig));
            // Latin1 maps every byte to one character, so markers inside the first 64 KiB can be
            // found with string Contains.
            string latin = Encoding.Latin1.GetString(b, 0, Math.Min(b.Length, 65536));
            // A UTF-8/UTF-16 byte-order mark means text: FF FE would pass for an MPEG frame sync below
            if (At(0, 0xEF, 0xBB, 0xBF) || At(0, 0xFF, 0xFE) || At(0, 0xFE, 0xFF)) goto text;

            if (At(0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return (".png", "a PNG picture");
            if (At(0, 0xFF, 0xD8, 0xFF)) return (".jpg", "a JPEG picture");
            if (Asc(0, "GIF87a") || Asc(0, "GIF89a")) return (".gif", "a GIF animation");
            if (Asc(0, "RIFF") && Asc(8, "WEBP")) return (".webp", "a WebP picture");
            if (Asc(0, "RIFF") && Asc(8, "WAVE")) return (".wav", "a WAV sound");
            if (Asc(0, "RIFF") && Asc(8, "AVI ")) return (".avi", "an AVI video");
            // "BM" alone is too common, so the 32-bit value at offset 14 must also be one of the
            // listed ones, and the head must be at least 18 bytes.
            if (Asc(0, "BM") && b.Length >= 18 && Array.IndexOf(new[] { 12, 40, 52, 56, 108, 124 }, BitConverter.ToInt32(b, 14)) >= 0) return (".bmp", "a BMP picture");
            if (At(0, 0x49, 0x49, 0x2A, 0x00) || At(0, 0x4D, 0x4D, 0x00, 0x2A)) return (".tif", "a TIFF picture");
            if (Asc(0, "8BPS")) return (".psd", "a Photoshop picture");
            // The brand is the four bytes at offset 8; an ftyp file whose brand is none of these
            // is taken as MP4.
            if (Asc(4, "ftyp") && b.Length >= 12)
            {
                string brand = Encoding.ASCII.GetString(b, 8, 4);
                if (brand.StartsWith("M4A") || brand.StartsWith("M4B")) return (".m4a", "an M4A song");
                if (brand == "qt  ") return (".mov", "a QuickTime video");
                if (brand == "heic" || brand == "heix" || brand == "mif1" || brand == "msf1") return (".heic", "a HEIC photo");
                if (brand == "avif") return (".avif", "an AVIF picture");
                if (brand.StartsWith("3g")) return (".3gp", "a 3GP video");
                return (".mp4", "an MP4 video");
            }
            // Any "webm" within the first 64 KiB picks WebM over MKV.
            if (At(0, 0x1A, 0x45, 0xDF, 0xA3)) return latin.Contains("webm") ? (".webm", "a WebM video") : (".mkv", "an MKV video");
            if (Asc(0, "fLaC")) return (".flac", "a FLAC song");
            if (Asc(0, "ID3")) return (".mp3", "an MP3 song");
            // Codec markers inside the head decide between Opus, Ogg video and Ogg audio.
            if (Asc(0, "OggS")) return latin.Contains("OpusHead") ? (".opus", "an Opus song") : latin.Contains("theora") ? (".ogv", "an Ogg video") : (".ogg", "an Ogg song");
            if (Asc(0, "MThd")) return (".mid", "a MIDI song");
            if (Asc(0, "FORM") && (Asc(8, "AIFF") || Asc(8, "AIFC"))) return (".aif", "an AIFF sound");
            if (Asc(0, "FLV")) return (".flv", "a Flash video");
            if (At(0, 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11)) return (".wmv", "a Windows Media file");
            if (At(0, 0x00, 0x00, 0x01, 0xBA)) return (".mpg", "an MPEG video");
            // The byte must repeat at offsets 0, 188 and 376, so one chance match at the start is
            // not enough.
            if (b[0] == 0x47 && b.Length > 376 && b[188] == 0x47 && b[376] == 0x47) return (".ts", "an MPEG-TS video");
            // The AAC mask needs two bits to be zero that the MP3 test needs to be non-zero, so no
            // header passes both tests.
            if (b[0] == 0xFF && b.Length > 1 && (b[1] & 0xF6) == 0xF0) return (".aac", "an AAC sound");
            if (b[0] == 0xFF && b.Length > 1 && (b[1] & 0xE0) == 0xE0 && (b[1] & 0x06) != 0) return (".mp3", "an MP3 song");
            if (Asc(0, "%PDF-")) return (".pdf", "a PDF document");
            if (Asc(0, "{\\rtf")) return (".rtf", "an RTF document");
            // The ZIP family is told apart by names visible in the head: a mimetype entry's name
            // followed by its content, Office part folders, manifests or a skin bitmap.
            if (Asc(0, "PK\x03\x04"))
            {
                if (latin.Contains("mimetypeapplication/epub+zip")) return (".epub", "an e-book (EPUB)");
                if (latin.Contains("mimetypeapplication/vnd.oasis.opendocument.text")) return (".odt", "an OpenDocument text");
                if (latin.Contains("mimetypeapplication/vnd.oasis.opendocument.spreadsheet")) return (".ods", "an OpenDocument spreadsheet");
                if (latin.Contains("mimetypeapplication/vnd.oasis.opendocument.presentation")) return (".odp", "an OpenDocument presentation");
                // A package whose part folders lie past the first 64 KiB falls to the tests below
                // and may end as a plain ZIP.
                if (latin.Contains("[Content_Types].xml") || latin.Contains("_rels/.rels"))
                {
                    if (latin.Contains("word/")) return (".docx", "a Word document");
                    if (latin.Contains("xl/")) return (".xlsx", "an Excel workbook");
                    if (latin.Contains("ppt/")) return (".pptx", "a PowerPoint deck");
                }
                if (latin.Contains("AndroidManifest.xml")) return (".apk", "an Android app");
                if (latin.Contains("META-INF/MANIFEST.MF")) return (".jar", "a Java archive");
                if (Regex.IsMatch(latin, @"main\.bmp", RegexOptions.IgnoreCase)) return (".wsz", "a Winamp skin");
                return (".zip", "a ZIP archive");
            }
            if (Asc(0, "Rar!\x1A\x07")) return (".rar", "a RAR archive");
            if (At(0, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C)) return (".7z", "a 7-Zip archive");
            if (At(0, 0x1F, 0x8B)) return (".gz", "a GZIP archive");
            if (At(0, 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00)) return (".xz", "an XZ archive");
            if (Asc(0, "BZh")) return (".bz2", "a BZIP2 archive");
            if (Asc(0, "MSCF")) return (".cab", "a cabinet archive");
            // These offsets need a long head: the TAR test needs 262 bytes and the ISO test 32774,
            // so a shorter head never matches them.
            if (Asc(257, "ustar")) return (".tar", "a TAR archive");
            if (Asc(0x8001, "CD001")) return (".iso", "a disk image (ISO)");
            // The kind is known but has no extension of its own, so the extension is null and only
            // the description is returned.
            if (Asc(0x9319, "CD001")) return (null, "a raw CD image (BIN, read with its .cue)");
            if (Asc(0, "MZ")) return (".exe", "a Windows program");
            // This one signature covers several kinds, so no extension is chosen.
            if (At(0, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1)) return (null, "an Office 97-2003 file, an Outlook e-mail or an installer");
            if (At(0, 0x00, 0x01, 0x00, 0x00, 0x00)) return (".ttf", "a TrueType font");
            if (Asc(0, "OTTO")) return (".otf", "an OpenType font");
            if (Asc(0, "ttcf")) return (".ttc", "a font collection");
            if (Asc(0, "wOFF") || Asc(0, "wOF2")) return (null, "a web font (WOFF)");
            if (Asc(0, "SQLite format 3")) return (null, "an SQLite database");
            // A torrent is a bencoded dictionary that starts with one of these keys.
            if (Asc(0, "d8:announce") || Asc(0, "d13:announce-list") || Asc(0, "d4:info")) return (".torrent", "a torrent");

            text:
            string text = TextOrNull(b);
            // Bytes that are neither a known signature nor text give (null, null).
            if (text == null) return (null, null);
            // A leading byte-order-mark character and white space are skipped, so an indented or
            // BOM-led file still matches.
            string t = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (t.StartsWith("#EXTM3U")) return (".m3u", "a playlist (M3U)");
            if (t.StartsWith("[playlist]", StringComparison.OrdinalIgnoreCase)) return (".pls", "a playlist (PLS)");
            if (Regex.IsMatch(t, @"^(<\?xml[^>]*>\s*)?<playlist[^>]*xspf\.org", RegexOptions.IgnoreCase)) return (".xspf", "a playlist (XSPF)");
            // A CUE sheet needs both a FILE line with a known type and a TRACK line.
            if (Regex.IsMatch(t, @"^\s*FILE\s+.+\s+(WAVE|MP3|AIFF|BINARY|MOTOROLA)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                && Regex.IsMatch(t, @"^\s*TRACK\s+\d+", RegexOptions.Multiline | RegexOptions.IgnoreCase)) return (".cue", "a CUE sheet");
            if (t.StartsWith("[InternetShortcut]", StringComparison.OrdinalIgnoreCase)) return (".url", "a web shortcut");
            if (t.StartsWith("WEBVTT")) return (".vtt", "subtitles (WebVTT)");
            if (t.StartsWith("[Script Info]", StringComparison.OrdinalIgnoreCase)) return (".ass", "subtitles (ASS)");
            // SRT: a cue number line followed by a start time and an arrow.
            if (Regex.IsMatch(t, @"^\d+\r?\n\d\d:\d\d:\d\d[,.]\d{3} --> ")) return (".srt", "subtitles (SRT)");
            if (t.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase)) return (".ics", "a calendar invite");
            if (t.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) return (".vcf", "a contact card");
            // SVG may have an XML declaration and any number of comments before <svg.
            if (Regex.IsMatch(t, @"^(<\?xml[^>]*>\s*)?(<!--.*?-->\s*)*<svg[\s>]", RegexOptions.IgnoreCase | RegexOptions.Singleline)) return (".svg", "an SVG drawing");
            if (Regex.IsMatch(t, @"^(<!doctype html|<html[\s>])", RegexOptions.IgnoreCase)) return (".html", "a web page");
            // Any other decodable text counts as plain text.
            return (".txt", "text");
        }

        // The first n bytes start with a UTF-16 byte-order mark (little- or big-endian)
        private static bool HasUtf16Mark(byte[] b, int n) => n >= 2 && (b[0] == 0xFF && b[1] == 0xFE || b[0] == 0xFE && b[1] == 0xFF);

        // The head read as text, or null where it holds control bytes that text never does
        private static string TextOrNull(byte[] b)
        {
            // A UTF-16 head is decoded without its mark, with the length rounded down to even. An
            // 11-byte head decodes (11 - 2) & ~1 = 8 bytes.
            if (HasUtf16Mark(b, b.Length))
                return (b[0] == 0xFF ? Encoding.Unicode : Encoding.BigEndianUnicode).GetString(b, 2, (b.Length - 2) & ~1);
            // Only the first 8 KiB is scanned. Any NUL byte means binary outright.
            int n = Math.Min(b.Length, 8192), bad = 0;
            for (int i = 0; i < n; i++)
            {
                byte c = b[i];
                if (c == 0) return null;
                if (c < 0x20 && c != '\t' && c != '\n' && c != '\r' && c != '\f' && c != 0x1B) bad++;
            }
            // More than 2% of other control bytes means binary. In 8192 bytes, 163 are allowed,
            // since 163 × 50 = 8150, and 164 are not, since 8200 > 8192.
            if (bad * 50 > n) return null;
            // The second true makes invalid UTF-8 throw instead of being replaced.
            var utf8 = new UTF8Encoding(false, true);
            // The strict decode of the whole head comes first. After it, the same decode without
            // the last three bytes is tried, and Latin-1, which never fails, is the last resort.
            try { return utf8.GetString(b); } catch { }
            // A multi-byte character cut at the end of the head is no reason to call it binary
            try { return utf8.GetString(b, 0, Math.Max(0, b.Length - 3)); }
            catch { return Encoding.Latin1.GetString(b); }
        }

        // The selected row's own file or folder; null for a link
        private string SelectedItemPath()
        {
            // A row's own file is tried first; failing that, a folder row returns its Url while
            // the folder exists; a link gives null.
            string f = SelectedFilePath();
            if (f != null) return f;
            if (selectedIndex < 0 || selectedIndex >= queue.Count) return null;
            var q = queue[selectedIndex];
            return Directory.Exists(q.Url) ? q.Url : null;
        }

        // A plain web or magnet link; cleaned is the form that gets queued
        private static bool LooksLikeLink(string s, out string cleaned)
        {
            // Quotes and angle brackets are trimmed, as with a copied path. Any white space inside
            // rejects the text.
            cleaned = null;
            string t = (s ?? "").Trim().Trim('"', '\'', '<', '>');
            if (t.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(t, @"\s"))
            { cleaned = t; return true; }
            cleaned = WebUrlOrNull(t);
            // cleaned can be non-null while this returns false, so callers use it only on true.
            return cleaned != null && !Regex.IsMatch(t, @"\s");
        }

        // The virtual-file drop (Windows OLE); Mono never offers these formats

        [ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IStorage
        {
            /// <summary>
            /// A ComImport interface is called by slot position, so these methods must stay in this
            /// order, with none removed. Moving or dropping one would make every later call reach
            /// the wrong native method.
            /// </summary>
            void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream stm);
            void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr reserved1, uint mode, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream stm);
            void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out IStorage stg);
            void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string name, IStorage priority, uint mode, IntPtr exclude, uint reserved, out IStorage stg);
            void CopyTo(uint ciidExclude, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgiidExclude, IntPtr snbExclude, IStorage dest);
            void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string name, IStorage dest, [MarshalAs(UnmanagedType.LPWStr)] string newName, uint flags);
            void Commit(uint flags);
            void Revert();
            void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IntPtr enumerator);
            void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string name);
            void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string oldName, [MarshalAs(UnmanagedType.LPWStr)] string newName);
            void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr ctime, IntPtr atime, IntPtr mtime);
            void SetClass(ref Guid clsid);
            void SetStateBits(uint bits, uint mask);
            void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, uint flags);
        }

        /// <summary>
        /// The byte store under an in-memory compound storage; the slot-order rule above holds here
        /// too.
        /// </summary>
        [ComImport, Guid("0000000A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ILockBytes
        {
            /// <summary>
            /// SizeParamIndex ties the marshalled array's length to cb.
            /// </summary>
            void ReadAt(long offset, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb, out int read);
            void WriteAt(long offset, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb, out int written);
            void Flush();
            void SetSize(long cb);
            void LockRegion(long offset, long cb, int lockType);
            void UnlockRegion(long offset, long cb, int lockType);
            void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags);
        }

        /// <summary>
        /// GlobalLock returns a pointer to the memory block and must be matched by GlobalUnlock.
        /// </summary>
        [DllImport("kernel32")] private static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32")] private static extern IntPtr GlobalSize(IntPtr h);
        [DllImport("kernel32")] private static extern bool GlobalUnlock(IntPtr h);
        /// <summary>
        /// Wraps a global memory handle as ILockBytes; deleteOnRelease decides whether releasing it
        /// also frees the handle.
        /// </summary>
        [DllImport("ole32")] private static extern int CreateILockBytesOnHGlobal(IntPtr h, bool deleteOnRelease, out ILockBytes lb);
        /// <summary>
        /// Creates a compound storage on top of the ILockBytes.
        /// </summary>
        [DllImport("ole32")] private static extern int StgCreateDocfileOnILockBytes(ILockBytes lb, uint mode, uint reserved, out IStorage stg);
        /// <summary>
        /// Frees a STGMEDIUM received from a data object, along with what it holds.
        /// </summary>
        [DllImport("ole32")] private static extern void ReleaseStgMedium(ref System.Runtime.InteropServices.ComTypes.STGMEDIUM m);

        /// <summary>
        /// The Windows call takes the new link first and the existing file second.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLinkWin(string link, string existing, IntPtr sa);
        /// <summary>
        /// link(2) takes the existing file first, the reverse of the Windows order;
        /// TryCreateHardLink swaps the arguments.
        /// </summary>
        [DllImport("libc", EntryPoint = "link", SetLastError = true)]
        private static extern int PosixLink(string existing, string link);

        // kernel32 on Windows; link(2) elsewhere (Mono). False sends AsIsLink to its copy.
        private static bool TryCreateHardLink(string link, string existing, IntPtr sa)
        {
            // A missing native library or entry point throws; the catch turns that into false.
            try
            {
                // Win32NT uses kernel32. Anywhere else, link(2) returns 0 on success.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) return CreateHardLinkWin(link, existing, sa);
                return PosixLink(existing, link) == 0;
            }
            catch { return false; }
        }
    }
}
