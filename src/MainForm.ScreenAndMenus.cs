using System.Diagnostics;
using Microsoft.Win32;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // Main + EQ + playlist (+ video) stack size at scale s, so a size can be tested BEFORE it is shown
        private Size StackSizeAt(float s)
        {
            // In the shaded state only the 550×28 strip is shown, whatever EQ, playlist or video
            // are set to.
            if (mainShaded) return new Size((int)Math.Round(550 * s), (int)Math.Round(28 * s));
            int stackH = 232 + (showEq ? 232 : 0) + (showPl ? PL_HEIGHT : 0);
            int w = 550 + (showVid ? 550 : 0);
            // The video window sits beside the stack, so the width doubles and the height is at
            // least 452. Example at scale 2 with only the main window and video shown: 1100×904.
            int h = showVid ? Math.Max(stackH, 452) : stackH;
            return new Size((int)Math.Round(w * s), (int)Math.Round(h * s));
        }
        // Usable Windows desktop (e.g. Taskbar bar subtracted, unlike Screen.Bounds) of the monitor this window is in
        private Rectangle WorkArea()
        {
            // The point is 40,20 inside the top-left corner, so it picks the monitor under the
            // title bar.
            try { return Screen.FromPoint(new Point(Left + 40, Top + 20)).WorkingArea; }
            catch { return Screen.PrimaryScreen.WorkingArea; }
        }
        private bool FitsAt(int idx)
        {
            var size = StackSizeAt(UiScaleSteps[idx]); var wa = WorkArea();
            return size.Width <= wa.Width && size.Height <= wa.Height;
        }
        // Start size: the saved step, or one picked from the old scale setting times the screen scaling.
        // Stepped down until the stack fits the working area; if even the smallest does not fit, the EQ
        // starts hidden and then the playlist shrinks - BEFORE the window is kept on the screen
        private void FitToScreenOnStart()
        {
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            if (!fitScreen)
            {
                uiScaleChosen = uiScaleIndex;
                fitDone = true;
                KeepOnScreen();
                return;
            }
            int wanted = uiScaleIndex;
            if (!scaleFromIni)
            {
                // Worked example: a legacy index of 1 on a 150% screen gives a target of 1.5 × 1.5
                // = 2.25. The 0.13 margin lets a step up to 2.38 still count, so a step that sits
                // just above the product is picked rather than the one below. Without the legacy
                // setting the base is 1.
                float target = (legacyScaleIndex >= 0 ? new[] { 1f, 1.5f, 2f }[Math.Min(2, legacyScaleIndex)] : 1f) * DpiFactor;
                wanted = 0;
                for (int i = 0; i < UiScaleSteps.Length; i++)
                    if (UiScaleSteps[i] <= target + 0.13f) wanted = i;
            }
            // uiScaleChosen keeps the size the user asked for, not the one that fits.
            // RefitToScreen returns to it when a larger display allows.
            uiScaleChosen = wanted;
            int idx = wanted;
            while (idx > 0 && !FitsAt(idx)) idx--;
            // Hiding the EQ comes before shrinking the playlist. It removes 232 logical rows in
            // one go, while each playlist step only takes 58.
            if (!FitsAt(idx) && showEq)
            {
                showEq = false;
                AddLog("[SIZE] this screen is too short for main + EQ + playlist, so the EQ starts hidden (Alt+E shows it)");
            }
            const int minPlHeight = 348;
            while (!FitsAt(idx) && plHeightLogical - 58 >= minPlHeight) plHeightLogical -= 58;
            uiScaleIndex = idx;
            ApplyGeometry();
            KeepOnScreen();
            fitDone = true;
            AddLog($"[SIZE] classic {UiScaleLabel()} (screen scaling {DpiFactor * 100f:0}%)" + (idx < wanted ? ", the largest that fits" : ""));
        }
        // After a display or DPI change: back to the chosen size, or the largest step below it that fits
        private void RefitToScreen(bool grew)
        {
            // This does nothing until the first fit is done. A display event fired during start-up
            // would otherwise refit against geometry that isn't final yet.
            if (!fitDone) return;
            bool changed = false;
            if (fitScreen)
            {
                // The index is clamped to the step table, because the saved chosen value may be
                // out of range or -1. A negative value falls back to the current index.
                int idx = Math.Max(0, Math.Min(UiScaleSteps.Length - 1, uiScaleChosen >= 0 ? uiScaleChosen : uiScaleIndex));
                while (idx > 0 && !FitsAt(idx)) idx--;
                if (idx != uiScaleIndex)
                {
                    uiScaleIndex = idx;
                    ApplyGeometry();
                    Invalidate();
                    changed = true;
                    AddLog("[SIZE] classic " + UiScaleLabel() + (idx < uiScaleChosen ? " (the chosen size does not fit here)" : ""));
                }
            }
            // grew is true from both display-change paths. The window is pulled back on screen
            // even when the step is unchanged, because the work area may have moved.
            if (changed || grew) KeepOnScreen();
        }
        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            try
            {
                // SystemEvents can raise this on a thread other than the UI thread. BeginInvoke
                // moves the refit to the form's thread. It needs a live handle, and exceptions
                // from a closing form are swallowed.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => RefitToScreen(true)));
            }
            catch { }
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // SystemEvents is static and holds a reference to this handler. Without unsubscribing,
            // the closed form stays reachable and keeps receiving display events.
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            base.OnFormClosed(e);
        }
        // Windows' own rescaling is refused: the window sizes itself in scale steps
#if WINDOWS_DPI
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            // Cancelling stops Windows from applying its suggested bounds. The posted work then
            // rebuilds the geometry in whole scale steps instead.
            e.Cancel = true;
            base.OnDpiChanged(e);
            try
            {
                // This runs after the DPI message has finished, so DeviceDpi already holds the new
                // value when ApplyGeometry reads it.
                BeginInvoke(new Action(() =>
                {
                    ApplyGeometry();
                    RefitToScreen(true);
                    Invalidate();
                }));
            }
            catch { }
        }
#endif
        // Drag target: X as wanted, Y kept so the title bar stays on the working area of the screen under the mouse
        private Point DragTarget(Point mouse, Point want)
        {
            var wa = Screen.FromPoint(mouse).WorkingArea;
            // The bottom limit keeps a 28-logical-pixel title-bar strip above the work area's
            // bottom edge. X is not limited at all.
            return new Point(want.X, Math.Max(wa.Top, Math.Min(wa.Bottom - Px(28), want.Y)));
        }

        // Pulls the window back inside the working area of its monitor
        private void KeepOnScreen()
        {
            var wa = WorkArea();
            // When the window is wider than the work area, Max wins and the left edge is pinned to
            // wa.Left.
            int x = Math.Max(wa.Left, Math.Min(Left, wa.Right - Width));
            int y = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - Height));
            if (x != Left || y != Top)
            {
                // Manual start position is set so the new Location is kept when the form has not
                // been shown yet.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
            }
        }
        // The next size step, round the steps; with screen fitting on, steps that don't fit are skipped (the smallest always stays)
        private void CycleUiScale()
        {
            int next = (uiScaleIndex + 1) % UiScaleSteps.Length;
            if (fitScreen)
                while (next != 0 && !FitsAt(next)) next = (next + 1) % UiScaleSteps.Length;
            uiScaleIndex = next;
            // A manual step becomes the new wish, so later display changes refit towards it.
            uiScaleChosen = next;
            ApplyGeometry();
            KeepOnScreen();
            ShowOverrideMarquee("WINDOW SIZE: CLASSIC " + UiScaleLabel(), 1800);
        }

        // Relative luminance (sRGB to linear): what decides READABLE contrast (ContrastRatio)
        private static double RelLum(Color c)
        {
            // This is the sRGB transfer curve. Values at or below 0.03928 are linear; above that,
            // the power-2.4 segment applies.
            static double Linearize(int v) { double u = v / 255.0; return u <= 0.03928 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4); }
            return 0.2126 * Linearize(c.R) + 0.7152 * Linearize(c.G) + 0.0722 * Linearize(c.B);
        }
        private static double ContrastRatio(Color a, Color b)
        {
            double la = RelLum(a), lb = RelLum(b);
            if (la < lb) (la, lb) = (lb, la);
            // Example: white on black gives (1 + 0.05) / (0 + 0.05) = 21. Identical colours give
            // 1.
            return (la + 0.05) / (lb + 0.05);
        }

        // The readable pixel-font ink for this back colour: the preferred one if it reaches 4.5:1
        // (WCAG AA text contrast), else the dark or the light ink - whichever contrasts more
        private static Color ReadableInk(Color back, Color preferred)
        {
            if (ContrastRatio(preferred, back) >= 4.5) return preferred;
            // On a tie, the dark ink wins.
            return ContrastRatio(BsInk, back) >= ContrastRatio(LightInk, back) ? BsInk : LightInk;
        }

        // Average colour of a few pixels of a skin sheet
        private Color SampleAvg(Func<WszSprites, Bitmap> pick, params Point[] pts)
        {
            int r = 0, g = 0, b = 0;
            foreach (var pt in pts)
            {
                var c = SheetPixel(pick, pt.X, pt.Y);
                r += c.R; g += c.G; b += c.B;
            }
            // An empty point list gives black instead of a division by zero.
            int n = Math.Max(1, pts.Length);
            return Color.FromArgb(r / n, g / n, b / n);
        }

        // 5x7 pixel font at double size; returns the width drawn
        private int DrawGlyphText(Graphics g, string text, int x, int y, Color ink, int maxChars = int.MaxValue)
        {
            int drawn = 0;
            using var brush = new SolidBrush(ink);
            string t = text ?? "";
            for (int ci = 0; ci < t.Length; ci++)
            {
                char c = t[ci];
                if (drawn >= maxChars) break;
                // Characters with no glyph still take up their 10-pixel cell, so the spacing stays
                // even.
                if (Glyphs.TryGetValue(char.ToUpperInvariant(c), out var rows))
                    for (int ry = 0; ry < rows.Length; ry++)
                        for (int rx = 0; rx < rows[ry].Length; rx++)
                            if (rows[ry][rx] == '#') g.FillRectangle(brush, x + rx * 2, y + ry * 2, 2, 2);
                x += 10;
                drawn++;
            }
            // The returned width is 10 px per character, including the gap, so it is wider than
            // the glyphs themselves. It counts only the characters drawn, up to maxChars.
            return drawn * 5 * 2;
        }

        // Context menus of the one dark look, one place
        private static ContextMenuStrip NewDeckMenu()
        {
            var cms = new ContextMenuStrip();
            cms.BackColor = Color.FromArgb(30, 30, 44);
            cms.ForeColor = Color.Lime;
            cms.Font = new Font("Consolas", 9.5f, FontStyle.Bold);
            return cms;
        }
        // Right click with its own rule per area:
        // a playlist row is selected and gets the file menu, the main window the main menu,
        // everything else the file menu
        private void HandleRightClick(Point logical)
        {
            string? rowHit = null;
            foreach (var kv in hitRegions)
            {
                // Only the first row region that contains the point counts. The row number is
                // whatever follows "pl_row_" in the key.
                if (kv.Key.StartsWith("pl_row_") && kv.Value.Contains(logical)) { rowHit = kv.Key; break; }
            }
            if (rowHit != null)
            {
                SelectQueueItem(int.Parse(rowHit["pl_row_".Length..]));
                ShowFileMenu(Cursor.Position);
                return;
            }
            // && binds tighter than ||: either shaded, or inside the top-left 550×232 area.
            if (mainShaded || logical.Y < 232 && logical.X < 550)
            {
                // Shaded main window, or the main window itself: the main menu
                ShowMainMenu(Cursor.Position);
                return;
            }
            ShowFileMenu(Cursor.Position);
        }
        /// <summary>
        /// Strings longer than n are cut to n-1 characters plus an ellipsis, so the result is
        /// exactly n long. Null becomes "".
        /// </summary>
        private static string Clip(string s, int n) => string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s[..(n - 1)] + "…";
        // The right-click FILE menu: the SELECTED item first,
        // then the deck`s own entries, then the general ones
        internal ContextMenuStrip BuildFileMenu()
        {
            var m = NewDeckMenu();
            // An index that is out of range after the queue has changed counts as no selection.
            var sel = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
            m.Items.Add(sel != null
                ? $"{selectedIndex + 1}. {Clip(string.IsNullOrWhiteSpace(sel.Title) ? sel.Url : sel.Title, 52)}"
                : "Nothing selected: drop a file, link or folder on the window").Enabled = false;
            if (sel?.Links is { Count: > 0 } links)
            {
                // A list of links: open them all at once (called recipes when most of them are)
                bool recipes = links.Count(l => l.IndexOf("recipe", StringComparison.OrdinalIgnoreCase) >= 0) * 2 >= links.Count;
                m.Items.Add($"🍳 Open all {links.Count} {(recipes ? "recipes" : "pages")} from this list here", null, (s, e) => OpenAllLinks(sel));
            }
            if (!string.IsNullOrEmpty(sel?.SourceUrl))
            {
                var src = sel.SourceUrl;
                m.Items.Add("🌐 Open the original page in the browser", null, (_, _) => OpenInBrowser(src));
                if (sel.PuckGames == null)  // Items with games play them itself: no video to find there
                    m.Items.Add("🎬 Download a video from that page instead", null, (_, _) => QueueAsVideo(src));
            }
            AddPuckItems(m, sel);
            m.Items.Add(new ToolStripSeparator());
            AddDeckItems(m);
            AddLinkExtras(m, sel);
            var selPath = SelectedItemPath();
            bool isFile = selPath != null && File.Exists(selPath);
            // A URL item has no local path. The "://" test separates links from plain titles.
            bool isUrl = sel != null && selPath == null && (sel.Url ?? "").Contains("://");
            if (selPath != null || isUrl) m.Items.Add(new ToolStripSeparator());
            if (isFile)
            {
                m.Items.Add("🛡️ Scan this file with Windows Defender", null, (_, _) => ScanSelectedWithDefender());
                m.Items.Add("🌐 Check VirusTotal's verdict (sends only the fingerprint)", null, (_, _) => OpenSelectedOnVirusTotal());
                m.Items.Add("⬆️ Upload this file to VirusTotal (public: anyone can see it)", null, (_, _) => UploadToVirusTotal(selPath));
                m.Items.Add("#️⃣ Copy its SHA-256 (to compare with a download page's)", null, (_, _) => CopySha256(selPath));
            }
            if (selPath != null)
            {
                // The origin file when a conversion produced this item, else the item's own path
                string ownPath = sel != null && sel.OriginalPath != null && File.Exists(sel.OriginalPath) ? sel.OriginalPath : selPath;
                    m.Items.Add("📂 Show in Explorer", null, (_, _) => ShowInExplorer(ownPath));
                m.Items.Add("📋 Copy the path", null, (_, _) => CopyText(ownPath, "PATH COPIED"));
                AddRightNameVerb(m, sel, selPath);
            }
            // The folder the item came from, zipped as a whole
            if (sel != null && !string.IsNullOrEmpty(sel.FromFolder) && Directory.Exists(sel.FromFolder))
            {
                string folder = sel.FromFolder;
                m.Items.Add("🗜 Zip the whole folder it came from (" + Path.GetFileName(folder.TrimEnd('\\', '/')) + ")",
                    null, (_, _) => PackVerb(folder, "zip"));
            }
            else if (isUrl)
            {
                var url = sel!.Url;
                m.Items.Add("📋 Copy the link", null, (_, _) => CopyText(url, "LINK COPIED"));
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("≡  Winamp Everything menu", null, (_, _) => ShowMainMenu(Cursor.Position));
            return m;
        }

        private void ShowFileMenu(Point screen) => BuildFileMenu().Show(screen);

        // The context menu at the EQ presets button: the deck`s own entries, shown below the button
        private void ShowPresetsContextMenu()
        {
            var m = NewDeckMenu();
            AddDeckItems(m);
            // With no deck entries, the menu is not shown at all.
            if (m.Items.Count == 0) return;  // (Nothing on the deck: no empty box is left standing)
            var pt = Cursor.Position;
            // The eq_presets region is in logical units, so Px converts it before PointToScreen.
            if (hitRegions.TryGetValue("eq_presets", out var r)) pt = PointToScreen(new Point(Px(r.Left), Px(r.Bottom)));
            m.Show(pt);
        }

        // Headless: no clipboard, no-op
        private static void SetClipboard(string text) { if (!Headless && !string.IsNullOrEmpty(text)) try { Clipboard.SetText(text); } catch { } }

        // Headless: shell verbs are no-ops
        // (no process start, no window, no dialog)
        private static void ShellOpen(string fileOrUrl, string? args = null)
        {
            if (Headless) return;
            // With arguments, shell execute is not used, so fileOrUrl must be an executable path.
            // Mono's shell-open finds no opener for a link or a document; the desktop's xdg-open is that opener.
            if (args == null && Environment.OSVersion.Platform == PlatformID.Unix) { args = ArgsText(new[] { fileOrUrl }); fileOrUrl = "xdg-open"; }
            try { if (args == null) Process.Start(new ProcessStartInfo(fileOrUrl) { UseShellExecute = true }); else Process.Start(fileOrUrl, args); } catch { }
        }
        private void ShowInExplorer(string path)
        {
            if (Headless) { AddLog("[EXPLORER] (headless) would open " + path); return; }
            // ONE place for "open this folder / show this file"
            try
            {
                if (Directory.Exists(path)) ShellOpen(ExplorerExe, "\"" + path + "\"");
                // xdg-open has no /select: on Linux the file's folder opens
                else if (Environment.OSVersion.Platform == PlatformID.Unix) ShellOpen(ExplorerExe, "\"" + Path.GetDirectoryName(path) + "\"");
                else ShellOpen(ExplorerExe, "/select,\"" + path + "\"");
            }
            catch (Exception ex) { AddLog("[EXPLORER] " + ex.Message); }
        }
        // Only web links (http/https): a file or odd path handed to the default browser would be understood there as something of its own
        private void OpenInBrowser(string url)
        {
            // Only absolute http and https links get through. Files and other schemes are only
            // logged.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) { AddLog("[BROWSER] not a web link, not opened: " + url); return; }
            if (Headless) { AddLog("[BROWSER] (headless) would open " + url); return; }
            try { ShellOpen(url); }
            catch (Exception ex) { AddLog("[BROWSER] " + ex.Message); }
        }
        // Queues the page link as a media item: playing it lets yt-dlp look for a video on the page
        private void QueueAsVideo(string url)
        {
            // LooksLikeLink can rewrite url to its cleaned form, and that form is what gets
            // queued.
            if (!LooksLikeLink(url, out url)) { AddLog("[VIDEO] not a link: nothing queued"); return; }
            var it = new QueueItem { Title = url, Url = url, Category = DeckCategory.Media, Status = "QUEUED" };
            queue.Add(it); SelectQueueItem(queue.Count - 1);
            AddLog("[VIDEO] " + url + ": PLAY downloads whatever video yt-dlp finds on the page");
            ShowOverrideMarquee("QUEUED AS A VIDEO: PRESS PLAY", 4000);
        }
        // Opens VirusTotal's upload page and shows the file in Explorer to drag onto it;
        // uploaded files are visible to VirusTotal's users
        private void UploadToVirusTotal(string path)
        {
            OpenInBrowser("https://www.virustotal.com/gui/home/upload");
            ShowInExplorer(path);  // The file open: drag it onto the page
            AddLog("[VIRUSTOTAL] drag " + Path.GetFileName(path) + " from Explorer onto the upload page. Uploaded files are visible to VirusTotal's users.");
            ShowOverrideMarquee("DRAG THE FILE FROM EXPLORER ONTO VIRUSTOTAL'S UPLOAD PAGE", 9000);
        }
        private void CopyText(string text, string marquee)
        {
            if (Headless) { ShowOverrideMarquee(marquee, 2000); return; }
            try { SetClipboard(text); ShowOverrideMarquee(marquee, 2000); }
            catch (Exception ex) { AddLog("[CLIPBOARD] " + ex.Message); }
        }

        // Several lines at once (links or paths): each queued, at most 200; false for a single line
        private bool QueueManyIfList(string raw, bool textOk = false)
        {
            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // A single line is left to the caller's single-item path.
            if (lines.Length <= 1) return false;
            if (textOk)  // Plain text allowed: only a list when more than half the lines are links or existing paths
            {
                var sample = lines.Take(400).ToArray();
                // Up to the first 400 lines are sampled. They count as a list only when more than
                // half are links or existing paths; exactly half counts as text. Quotes and angle
                // brackets are stripped before testing.
                if (sample.Count(p => { var u = p.Trim('\"', '\'', '<', '>'); return LooksLikeLink(u, out _) || File.Exists(u) || Directory.Exists(u); }) * 2 <= sample.Length) return false;  // Text, not a list
            }
            // Only the first 200 lines are queued; the rest are reported in the log.
            foreach (var l in lines.Take(200)) QueueUrlOrPath(l);
            if (lines.Length > 200) AddLog($"[DROP] {lines.Length} lines dropped; the first 200 were queued");
            return true;
        }

        private void ShowPlaylistMenu(string kind)
        {
            var m = new ContextMenuStrip();
            switch (kind)
            {
                case "add":
                    m.Items.Add("Add a file…   (L)", null, (_, _) => HandleRegionClick("pl_btn_file", DummyClick));
                    m.Items.Add("Add a folder…", null, (_, _) => HandleRegionClick("pl_btn_folder", DummyClick));
                    m.Items.Add("Queue the link in the box   (Enter)", null, (_, _) => HandleRegionClick("pl_add_url", DummyClick));
                    m.Items.Add("Paste the clipboard", null, (_, _) => HandleRegionClick("pl_paste_clip", DummyClick));
                    m.Items.Add("A QR code of the copied link or text", null, (_, _) => QrFromClipboard());
                    break;
                case "rem":
                    m.Items.Add("Remove the selected item   (Del)", null, (_, _) => HandleRegionClick("pl_btn_rem", DummyClick));
                    m.Items.Add("Remove everything that is not running", null, (_, _) => RemoveAllIdle());
                    break;
                case "sel":
                    m.Items.Add("Next item", null, (_, _) => { if (queue.Count > 0) SelectQueueItem(Math.Min(queue.Count - 1, selectedIndex + 1)); });
                    m.Items.Add("Previous item", null, (_, _) => { if (queue.Count > 0) SelectQueueItem(Math.Max(0, selectedIndex - 1)); });
                    m.Items.Add("First item", null, (_, _) => { if (queue.Count > 0) SelectQueueItem(0); });
                    m.Items.Add("Last item", null, (_, _) => { if (queue.Count > 0) SelectQueueItem(queue.Count - 1); });
                    break;
                case "misc":
                    m.Items.Add("Save the queue as .m3u", null, (_, _) => HandleRegionClick("pl_btn_savem3u", DummyClick));
                    m.Items.Add("Open the output folder", null, (_, _) => HandleRegionClick("pl_btn_dir", DummyClick));
                    m.Items.Add(plShowLog ? "Show the queue here" : "Show the log here", null, (s, e) => { plShowLog = !plShowLog; Invalidate(); });
                    m.Items.Add(new ToolStripSeparator());
                    m.Items.Add("Tooling doctor: " + (string.IsNullOrEmpty(toolStatusLine) ? "not run yet" : toolStatusLine), null, (s, e) => { RunToolingDoctor(); ShowOverrideMarquee(toolStatusLine, 4000); });
                    m.Items.Add("Update the downloader now", null, (s, e) => UpdateYtDlp());
                    break;
                default:
                    m.Items.Add("Process the whole queue", null, (_, _) => HandleRegionClick("pl_btn_runall", DummyClick));
                    m.Items.Add("Stop the current job", null, (_, _) => { StopActiveJob(false); ShowOverrideMarquee("STOP", 1500); });
                    break;
            }
            string hit = $"pl_menu_{kind}";
            // Without a known button region, the menu opens near the window's top-left corner.
            var hr = hitRegions.ContainsKey(hit) ? hitRegions[hit] : new Rectangle(0, 0, 10, 10);
            // At the menu button: hit regions are logical, Px turns them into window pixels
            m.Show(this, new Point(Px(hr.X), Px(hr.Y)), ToolStripDropDownDirection.AboveRight);
        }

        private void PlaylistScrollTrackClick(MouseEventArgs e)
        {
            var loc = ToLogical(e.Location);
            // A page moves one row less than the visible rows, so one row stays in view. It is at
            // least 1 when only a single row is visible.
            int step = Math.Max(1, plVisibleRows - 1);
            // maxOffset is 0 when the whole queue fits, so a click below the handle can't scroll
            // past the end.
            int maxOffset = Math.Max(0, queue.Count - plVisibleRows);
            if (loc.Y < plScrollHandleRect.Y)
                plScrollOffset = Math.Max(0, plScrollOffset - step);
            else if (loc.Y > plScrollHandleRect.Bottom)
                plScrollOffset = Math.Min(maxOffset, plScrollOffset + step);
            Invalidate();
        }

        // Insets between the video window's frame and the picture area
        private void VideoInsets(out int top, out int left, out int right, out int bottom)
        {
            // 40/22/16/28 are the classic VID frame`s own geometry; the other layout uses a thinner frame
            if (!classicLayout) { top = 32; left = 12; right = 12; bottom = 18; }
            else { top = 40; left = 22; right = 16; bottom = 28; }
        }

        // The video window`s own caption text, verbatim per tab
        private string ClassicVideoTitle() => activeDeck == DeckCategory.Image
            ? "IMAGE LAB"
            : activeDeck == DeckCategory.Net
                ? "NETWORK"
                : activeDeck switch
                {
                    DeckCategory.Doc => "DOCUMENT",
                    DeckCategory.Archive => SelectedIsDiskImage() ? "ISO TO USB" : "ARCHIVE",
                    DeckCategory.Skin => "SKINS",
                    _ => "VIDEO",
                };

        private void DrawClassicVideoFrame(Graphics g, Rectangle win, string title)
        {
            // Video.bmp cells drawn at double size: V maps sheet units onto the window
            Bitmap P(WszSprites s) => s.Video ?? s.Gen;
            Rectangle V(int x, int y, int w, int h) => new Rectangle(win.X + x * 2, win.Y + y * 2, w * 2, h * 2);
            // Row 0 of the sheet is used while the form has focus or is top-most. Otherwise the
            // row at 21 is used.
            int titleRowY = (base.ContainsFocus || base.Focused || base.TopMost) ? 0 : 21;  // Focus cue: the focused title bar row of Video.bmp, else the one below
            // w and h are in sheet units, half the window pixels. Everything below is laid out in
            // those units and doubled by V.
            int w = win.Width / 2, h = win.Height / 2;
            BlitOr(g, P, 0, titleRowY, 25, 20, V(0, 0, 25, 20));            // Left corner
            BlitOr(g, P, 26, titleRowY, 25, 20, V(25, 0, 25, 20));          // Left corner, second cell
            // Top edge with the caption, with ITS panel
            var stt = g.Save(); g.SetClip(V(50, 0, w - 100, 20)); for (int x0 = 50; x0 < w - 50; x0 += 25) BlitOr(g, P, 52, titleRowY, 25, 20, V(x0, 0, 25, 20)); g.Restore(stt);
            BlitOr(g, P, 78, titleRowY, 25, 20, V(w - 50, 0, 25, 20));      // Right corner, first cell
            BlitOr(g, P, 130, titleRowY, 25, 20, V(w - 25, 0, 25, 20));     // Right corner
            string cap = title ?? "";
            // capW is 5 units per character minus the trailing gap, and capX centres it. Example:
            // "VIDEO" gives capW 24; in a window 275 units wide that puts capX at 125.
            int capW = Math.Max(0, cap.Length * 5 - 1), capX = (w - capW) / 2;
            var capAvg = SampleAvg(P, new Point(60, titleRowY + 6), new Point(60, titleRowY + 9), new Point(60, titleRowY + 12));
            // The caption panel is filled with the sampled title-bar colour, 3 units wider on each
            // side, so the repeated tiles do not show through the text.
            using (var pnl = new SolidBrush(capAvg)) g.FillRectangle(pnl, V(capX - 3, 5, capW + 6, 9));
            // The caption is capped at 40 characters. Its ink is checked for contrast against the
            // panel colour.
            DrawGlyphText(g, cap, win.X + capX * 2, win.Y + 14, ReadableInk(capAvg, BsInk), 40);
            BlitOr(g, P, 148, 42, 9, 9, V(w - 13, 4, 9, 9));         // Video close button
            // Hit regions are stored in window pixels here, the same rectangles used for drawing.
            hitRegions["vp_close"] = V(w - 13, 4, 9, 9);
            hitRegions["titlebar_vid"] = V(0, 0, w - 16, 20);
            // Side edges, repeated down the window
            var stl = g.Save(); g.SetClip(V(0, 20, w, h - 34)); for (int y0 = 20; y0 < h - 14; y0 += 29) { BlitOr(g, P, 127, 42, 11, 29, V(0, y0, 11, 29)); BlitOr(g, P, 139, 42, 8, 29, V(w - 8, y0, 8, 29)); } g.Restore(stl);
            // Bottom edge: left and right 125-pixel pieces, filler between
            BlitOr(g, P, 0, 42, 125, 14, V(0, h - 14, 125, 14));
            // The clip keeps the last 25-wide filler tile from running under the right 125-unit
            // piece when the width is not a multiple of 25.
            var stb = g.Save(); g.SetClip(V(125, h - 14, w - 250, 14)); for (int x0 = 125; x0 < w - 125; x0 += 25) BlitOr(g, P, 127, 72, 25, 14, V(x0, h - 14, 25, 14)); g.Restore(stb);
            BlitOr(g, P, 0, 57, 125, 14, V(w - 125, h - 14, 125, 14));
        }

        private float DpiFactor
        {
            get
            {
                // Never below 1, so a DPI under 96 doesn't shrink the start size.
                try { return Math.Max(1f, DeviceDpi / 96f); }
                catch { return 1f; }
            }
        }
    }
}
