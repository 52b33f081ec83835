namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // Title-bar text of the base sheet, in the pixel font (upper case only).
        private const string Brand = "WINAMP EVERYTHING";

        // The built-in black-and-gold sheet colours.
        private static readonly Color BsPanel = Color.FromArgb(26, 26, 32);
        private static readonly Color BsLcd = Color.FromArgb(4, 8, 4);
        private static readonly Color BsLed = Color.FromArgb(0, 232, 0);
        private static readonly Color BsLedDim = Color.FromArgb(0, 52, 0);
        private static readonly Color BsInk = Color.FromArgb(24, 18, 6);
        private static readonly Color LightInk = Color.FromArgb(244, 236, 214);
        private static readonly Color BsLabel = Color.FromArgb(212, 178, 84);
        private static readonly Color BsText = Color.FromArgb(0, 224, 0);
        private static readonly Color BsLampOff = Color.FromArgb(36, 72, 36);
        private static readonly Color BsBevelHi = Color.FromArgb(112, 108, 96);
        private static readonly Color BsBevelLo = Color.FromArgb(6, 6, 8);
        private static readonly Color BsGoldA = Color.FromArgb(120, 86, 22);
        private static readonly Color BsGoldB = Color.FromArgb(236, 202, 104);
        private static readonly Color BsSilverA = Color.FromArgb(206, 204, 196);
        private static readonly Color BsSilverB = Color.FromArgb(118, 116, 110);

        // text.bmp cell rows (5x6 cells): letters, digits and punctuation, then the accented row.
        private static readonly string TextRow0 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ\"@";
        private static readonly string TextRow1 = "0123456789….:()-'!_+\\/[]^&%,=$#";
        private static readonly string TextRow2 = "ÅÖÄ?*";

        // The 5x6 pixel font the base sheets are painted with ('#' = ink).
        private static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            ['A'] = new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#" },
            ['B'] = new[] { "####.", "#...#", "####.", "#...#", "#...#", "####." },
            ['C'] = new[] { ".###.", "#...#", "#....", "#....", "#...#", ".###." },
            ['D'] = new[] { "####.", "#...#", "#...#", "#...#", "#...#", "####." },
            ['E'] = new[] { "#####", "#....", "####.", "#....", "#....", "#####" },
            ['F'] = new[] { "#####", "#....", "####.", "#....", "#....", "#...." },
            ['G'] = new[] { ".###.", "#....", "#.###", "#...#", "#...#", ".###." },
            ['H'] = new[] { "#...#", "#...#", "#####", "#...#", "#...#", "#...#" },
            ['I'] = new[] { ".###.", "..#..", "..#..", "..#..", "..#..", ".###." },
            ['J'] = new[] { "..###", "...#.", "...#.", "...#.", "#..#.", ".##.." },
            ['K'] = new[] { "#...#", "#..#.", "###..", "#..#.", "#...#", "#...#" },
            ['L'] = new[] { "#....", "#....", "#....", "#....", "#....", "#####" },
            ['M'] = new[] { "#...#", "##.##", "#.#.#", "#...#", "#...#", "#...#" },
            ['N'] = new[] { "#...#", "##..#", "#.#.#", "#..##", "#...#", "#...#" },
            ['O'] = new[] { ".###.", "#...#", "#...#", "#...#", "#...#", ".###." },
            ['P'] = new[] { "####.", "#...#", "#...#", "####.", "#....", "#...." },
            ['Q'] = new[] { ".###.", "#...#", "#...#", "#.#.#", "#..#.", ".##.#" },
            ['R'] = new[] { "####.", "#...#", "#...#", "####.", "#..#.", "#...#" },
            ['S'] = new[] { ".####", "#....", ".###.", "....#", "....#", "####." },
            ['T'] = new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#.." },
            ['U'] = new[] { "#...#", "#...#", "#...#", "#...#", "#...#", ".###." },
            ['V'] = new[] { "#...#", "#...#", "#...#", "#...#", ".#.#.", "..#.." },
            ['W'] = new[] { "#...#", "#...#", "#...#", "#.#.#", "##.##", "#...#" },
            ['X'] = new[] { "#...#", ".#.#.", "..#..", "..#..", ".#.#.", "#...#" },
            ['Y'] = new[] { "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.." },
            ['Z'] = new[] { "#####", "...#.", "..#..", ".#...", "#....", "#####" },
            ['"'] = new[] { ".#.#.", ".#.#.", ".....", ".....", ".....", "....." },
            ['@'] = new[] { ".###.", "#...#", "#.###", "#.##.", "#....", ".###." },
            ['0'] = new[] { ".###.", "#..##", "#.#.#", "##..#", "#...#", ".###." },
            ['1'] = new[] { "..#..", ".##..", "..#..", "..#..", "..#..", ".###." },
            ['2'] = new[] { ".###.", "#...#", "...#.", "..#..", ".#...", "#####" },
            ['3'] = new[] { "####.", "....#", ".###.", "....#", "....#", "####." },
            ['4'] = new[] { "#..#.", "#..#.", "#####", "...#.", "...#.", "...#." },
            ['5'] = new[] { "#####", "#....", "####.", "....#", "....#", "####." },
            ['6'] = new[] { ".###.", "#....", "####.", "#...#", "#...#", ".###." },
            ['7'] = new[] { "#####", "....#", "...#.", "..#..", "..#..", "..#.." },
            ['8'] = new[] { ".###.", "#...#", ".###.", "#...#", "#...#", ".###." },
            ['9'] = new[] { ".###.", "#...#", "#...#", ".####", "....#", ".###." },
            ['…'] = new[] { ".....", ".....", ".....", ".....", ".....", "#.#.#" },
            ['.'] = new[] { ".....", ".....", ".....", ".....", ".....", "..#.." },
            [':'] = new[] { ".....", "..#..", ".....", ".....", "..#..", "....." },
            ['('] = new[] { "...#.", "..#..", "..#..", "..#..", "..#..", "...#." },
            [')'] = new[] { ".#...", "..#..", "..#..", "..#..", "..#..", ".#..." },
            ['-'] = new[] { ".....", ".....", ".###.", ".....", ".....", "....." },
            ['\''] = new[] { "..#..", "..#..", ".....", ".....", ".....", "....." },
            ['!'] = new[] { "..#..", "..#..", "..#..", "..#..", ".....", "..#.." },
            ['_'] = new[] { ".....", ".....", ".....", ".....", ".....", "#####" },
            ['+'] = new[] { ".....", "..#..", ".###.", "..#..", ".....", "....." },
            ['\\'] = new[] { "#....", "#....", ".#...", "..#..", "...#.", "....#" },
            ['/'] = new[] { "....#", "....#", "...#.", "..#..", ".#...", "#...." },
            ['['] = new[] { ".###.", ".#...", ".#...", ".#...", ".#...", ".###." },
            [']'] = new[] { ".###.", "...#.", "...#.", "...#.", "...#.", ".###." },
            ['^'] = new[] { "..#..", ".#.#.", ".....", ".....", ".....", "....." },
            ['&'] = new[] { ".##..", "#..#.", ".##..", "#.#.#", "#..#.", ".##.#" },
            ['%'] = new[] { "##..#", "##.#.", "..#..", ".#...", "#.##.", "#..##" },
            [','] = new[] { ".....", ".....", ".....", ".....", "..#..", ".#..." },
            ['='] = new[] { ".....", "#####", ".....", "#####", ".....", "....." },
            ['$'] = new[] { ".####", "#.#..", ".###.", "..#.#", "####.", "..#.." },
            ['#'] = new[] { ".#.#.", "#####", ".#.#.", ".#.#.", "#####", ".#.#." },
            ['Å'] = new[] { "..#..", ".###.", "#...#", "#####", "#...#", "#...#" },
            ['Ö'] = new[] { "#...#", ".###.", "#...#", "#...#", "#...#", ".###." },
            ['Ä'] = new[] { "#...#", ".###.", "#...#", "#####", "#...#", "#...#" },
            ['?'] = new[] { ".###.", "#...#", "...#.", "..#..", ".....", "..#.." },
            ['*'] = new[] { ".....", "#.#.#", ".###.", "#.#.#", ".....", "....." },
        };

        // Sheet names a .wsz may carry (file name without extension, lower case).
        private static readonly string[] SpriteNames =
        {
            "main", "titlebar", "cbuttons", "numbers", "nums_ex", "text", "posbar", "volume",
            "eqmain", "playpaus", "balance", "monoster", "shufrep", "pledit", "video", "gen"
        };

        private int skinIndex;
        private WszSprites wsz;
        private WszSprites baseSprites;
        private string loadedWszPath;

        private SkinPalette Skin => SkinPalette.Presets[skinIndex];
        // A worn .wsz shows only on the base palette (index 0).
        private bool SkinSpritesOn => UserSprites != null;
        private bool UserPlEditFrame => UserHas(s => s.PlEdit);

        // The tools the doctor checks, as its summary line names them, and their LED captions.
        private static readonly string[] ToolLedNames = { "YT-DLP", "FFMPEG", "FFPROBE", "ARIA2C", "CURL", "7Z" };
        private static readonly string[] ToolLedLabels = { "YTD", "FFM", "FFP", "AR2", "CRL", "7Z" };

        private void LoadWszSkinFile(string path)
        {
            WszSprites before = wsz;
            LoadWszSprites(path);
            // LoadWszSprites keeps the worn skin when the file can't be read, so only a swap
            // counts; the sprites show only on palette 0.
            if (wsz != before)
            {
                loadedWszPath = path;
                skinIndex = 0;
            }
            Invalidate();
        }

        private Color SheetPixel(Func<WszSprites, Bitmap> pick, int x, int y)
        {
            Bitmap b = Sheet(pick);
            // A point off a small skin sheet reads as the base panel instead of throwing.
            if (b == null || x < 0 || y < 0 || x >= b.Width || y >= b.Height) return BsPanel;
            return b.GetPixel(x, y);
        }

        private void DrawToolingDoctorLeds(Graphics g, Rectangle box)
        {
            // The strip stops at the main window's right margin, where the readouts above end.
            box.Width = Math.Min(box.Width, 550 - 12 - box.X);
            g.FillRectangle(Brushes.Black, box);
            Draw3DBevel(g, box, Skin.BevelDark, Skin.BevelMid, 1);
            int slot = (box.Width - 4) / ToolLedNames.Length;
            using (var f = PxFont.Of("Tahoma", 6f, FontStyle.Bold))
            using (var lit = new SolidBrush(Skin.LedBright))
            using (var dim = new SolidBrush(Skin.LedDim))
            using (var missing = new SolidBrush(Color.FromArgb(210, 40, 30)))
            {
                for (int i = 0; i < ToolLedNames.Length; i++)
                {
                    var r = new Rectangle(box.X + 2 + i * slot, box.Y + 1, slot, box.Height - 2);
                    // The LEDs read the doctor's last summary ("FFMPEG OK · CURL MISSING ..."); before
                    // it has run, yt-dlp and aria2 still show whether a path is known.
                    string sum = toolStatusLine ?? "";
                    bool? found = sum.Contains(ToolLedNames[i] + " OK") ? true
                        : sum.Contains(ToolLedNames[i] + " MISSING") ? false
                        : i == 0 && ytDlpFile != null ? true : i == 3 && aria2File != null ? true : (bool?)null;
                    g.FillRectangle(found == true ? lit : found == false ? missing : dim, r.X + 1, r.Y + (r.Height - 4) / 2, 4, 4);
                    g.DrawString(ToolLedLabels[i], f, found == true ? Brushes.Silver : Brushes.Gray, r.X + 5, r.Y + 1);
                    // The yt-dlp LED updates the downloader; the rest of the strip runs the doctor.
                    if (i == 0) ytDlpLedRect = r;
                }
            }
            hitRegions["btn_doctor"] = box;
        }

        // The caption the EQ shows for the active deck, as the omni EQ frame's title.
        private string ClassicEqTitle() => activeDeck == DeckCategory.Image ? "IMAGE LAB EQUALIZER"
            : activeDeck == DeckCategory.Archive ? (SelectedIsDiskImage() ? "ISO TO USB FLASHER" : "ARCHIVE EQUALIZER")
            : activeDeck == DeckCategory.Doc ? "DOCUMENT EQUALIZER" : "MEDIA EQUALIZER";

        // Classic EqMain at 2x: title, ON/AUTO/PRESETS, response graph, eleven sliders, the output
        // format under the first slider and the band labels under the others.
        private void DrawClassicEq(Graphics g, int top)
        {
            Rectangle At(int x, int y, int w, int h) => new Rectangle(x * 2, top + y * 2, w * 2, h * 2);
            bool active = ContainsFocus || Focused || TopMost;
            int bar = active ? 134 : 149;
            BlitOr(g, s => s.EqMain, 0, 0, 275, 116, At(0, 0, 275, 116));
            BlitOr(g, s => s.EqMain, 0, bar, 275, 14, At(0, 0, 275, 14));

            // The deck's caption goes on a plate of the bar's own colour, like the video frame's.
            string cap = ClassicEqTitle();
            int capW = cap.Length * 5 - 1, capX = (275 - capW) / 2;
            Color plate = SampleAvg(s => s.EqMain, new Point(110, bar + 3), new Point(110, bar + 6), new Point(110, bar + 9));
            using (var pb = new SolidBrush(plate)) g.FillRectangle(pb, At(capX - 3, 3, capW + 6, 8));
            DrawGlyphText(g, cap, capX * 2, top + 8, ReadableInk(plate, BsInk), 40);

            BlitOr(g, s => s.EqMain, 0, 116, 9, 9, At(264, 3, 9, 9));
            hitRegions["eq_close"] = At(264, 3, 9, 9);

            // ON and AUTO: the lit cells sit 59 px right of the unlit ones.
            BlitOr(g, s => s.EqMain, eqEnabled ? 69 : 10, 119, 26, 12, At(14, 18, 26, 12));
            BlitOr(g, s => s.EqMain, autoAdvanceQueue ? 95 : 36, 119, 32, 12, At(40, 18, 32, 12));
            BlitOr(g, s => s.EqMain, 224, 164, 44, 12, At(217, 18, 44, 12));
            hitRegions["eq_on"] = At(14, 18, 26, 12);
            hitRegions["eq_auto"] = At(40, 18, 32, 12);
            hitRegions["eq_presets"] = At(217, 18, 44, 12);

            float[] eq = CurrentEq;
            string[] labels = CurrentLabels;

            // Response graph: band 0 as a flat line, bands 1..10 as the curve, each segment in the
            // sheet's colour for its height (column 115, rows 294..312).
            var graph = At(86, 17, 113, 19);
            BlitOr(g, s => s.EqMain, 0, 294, 113, 19, graph);
            int Row(float v) => (int)Math.Round((1f - Math.Max(0f, Math.Min(1f, v))) * 18);
            using (var pre = new Pen(Color.FromArgb(90, 90, 120), 2))
                g.DrawLine(pre, graph.X, graph.Y + Row(eq[0]) * 2 + 1, graph.Right - 1, graph.Y + Row(eq[0]) * 2 + 1);
            for (int i = 1; i < 10; i++)
            {
                int y1 = Row(eq[i]), y2 = Row(eq[i + 1]);
                Color c = eqEnabled ? SheetPixel(s => s.EqMain, 115, 294 + Math.Max(y1, y2)) : Color.DarkSlateGray;
                using var pen = new Pen(c, 2);
                g.DrawLine(pen, graph.X + (2 + (i - 1) * 12) * 2, graph.Y + y1 * 2 + 1, graph.X + (2 + i * 12) * 2, graph.Y + y2 * 2 + 1);
            }

            for (int i = 0; i < 11; i++)
            {
                int x = i == 0 ? 21 : 78 + (i - 1) * 18;
                var slot = At(x, 38, 14, 63);
                hitRegions["eq_slider_" + i] = slot;
                float v = Math.Max(0f, Math.Min(1f, eq[i]));
                if (!DrawSkinEqSlider(g, slot, v))
                {
                    // Same ladder as DrawSkinEqSlider, read from the base sheet.
                    int frame = (int)Math.Round(v * 27);
                    BlitOr(g, s => s.EqMain, 13 + frame % 14 * 15, 164 + frame / 14 * 65, 14, 63, slot);
                    BlitOr(g, s => s.EqMain, 0, 164, 11, 11, At(x + 1, 38 + (int)Math.Round((1f - v) * 51), 11, 11));
                }
                if (i > 0)
                {
                    // Three glyphs (15 px) fit the 18-px band pitch.
                    string lb = (labels[i] ?? "").Trim();
                    if (lb.Length > 3) lb = lb.Substring(0, 3);
                    DrawClassicText(g, lb, (x + (14 - lb.Length * 5) / 2) * 2, top + 105 * 2, 3);
                }
            }

            // Output format in the box under the first slider: six glyphs fill its 30 px.
            string fmt = GetCurrentFormatString().TrimStart('.');
            if (fmt.Length > 6) fmt = fmt.Substring(0, 6);
            DrawClassicText(g, fmt, (13 + (30 - fmt.Length * 5) / 2) * 2, top + 105 * 2, 6);
            hitRegions["eq_format"] = At(13, 103, 30, 10);
        }

        // The PlEdit frame at 2x over win (logical px): title pieces, side tiles and the bottom bar.
        private void DrawPlEditFrame(Graphics g, Rectangle win, bool active)
        {
            Rectangle V(int x, int y, int w, int h) => new Rectangle(win.X + x * 2, win.Y + y * 2, w * 2, h * 2);
            int cw = win.Width / 2, ch = win.Height / 2, ty = active ? 0 : 21;
            var st = g.Save();
            g.SetClip(V(25, 0, cw - 50, 20));
            for (int x0 = 25; x0 < cw - 25; x0 += 25) BlitOr(g, s => s.PlEdit, 127, ty, 25, 20, V(x0, 0, 25, 20));
            g.Restore(st);
            BlitOr(g, s => s.PlEdit, 0, ty, 25, 20, V(0, 0, 25, 20));
            BlitOr(g, s => s.PlEdit, 26, ty, 100, 20, V((cw - 100) / 2, 0, 100, 20));
            BlitOr(g, s => s.PlEdit, 153, ty, 25, 20, V(cw - 25, 0, 25, 20));
            // The side tiles repeat every 29 px; the clip keeps the last one off the bottom bar.
            st = g.Save();
            g.SetClip(V(0, 20, cw, ch - 58));
            for (int y0 = 20; y0 < ch - 38; y0 += 29)
            {
                BlitOr(g, s => s.PlEdit, 0, 42, 12, 29, V(0, y0, 12, 29));
                BlitOr(g, s => s.PlEdit, 31, 42, 20, 29, V(cw - 20, y0, 20, 29));
            }
            g.Restore(st);
            BlitOr(g, s => s.PlEdit, 0, 72, 125, 38, V(0, ch - 38, 125, 38));
            BlitOr(g, s => s.PlEdit, 126, 72, 150, 38, V(cw - 150, ch - 38, 150, 38));
        }

        // Classic playlist, PL_HEIGHT tall: the URL box sits at (30, top+45) over the list's first
        // line, rows (or the log) below it, the scrollbar in the right tile and the menu buttons
        // in the bottom bar.
        private void DrawClassicPlaylist(Graphics g, int top)
        {
            Rectangle At(int x, int y, int w, int h) => new Rectangle(x * 2, top + y * 2, w * 2, h * 2);
            int h = PL_HEIGHT / 2;
            DrawPlEditFrame(g, new Rectangle(0, top, 550, h * 2), ContainsFocus || Focused || TopMost);

            BlitOr(g, s => s.TitleBar, 0, 0, 9, 9, At(6, 5, 9, 9));
            hitRegions["btn_menu_pl"] = At(6, 5, 9, 9);
            // A worn pledit.bmp has its close box where the classic player has it; the base sheet
            // paints it 3 px further left and 2 lower.
            hitRegions["pl_close"] = UserHas(s => s.PlEdit) ? At(264, 3, 9, 9) : At(261, 5, 9, 9);

            using (var ground = new SolidBrush(SheetPixel(s => s.Text, 27, 14)))
                g.FillRectangle(ground, At(12, 20, 243, h - 58));
            DrawClassicText(g, "+QUEUE", 342, top + 47, 6);
            hitRegions["pl_add_url"] = new Rectangle(338, top + 43, 68, 20);

            var rows = At(12, 33, 243, h - 71);
            if (plShowLog)
            {
                string[] lines = SnapLines(consoleLogs);
                using var f = PxFont.Of("Consolas", 8f, FontStyle.Regular);
                using var b = new SolidBrush(Skin.LedBright);
                int n = Math.Max(1, (rows.Height - 6) / 14);
                int first = Math.Max(0, lines.Length - n);
                for (int i = first; i < lines.Length; i++)
                    g.DrawString(Clip(lines[i], 78), f, b, rows.X + 4, rows.Y + 3 + (i - first) * 14);
            }
            else DrawQueueRows(g, rows);

            // Scrollbar: the thumb's travel stands for the scroll offset.
            int trackH = h - 58;
            int maxOff = Math.Max(0, queue.Count - plVisibleRows);
            int hy = 20 + (maxOff == 0 ? 0 : (trackH - 18) * Math.Min(plScrollOffset, maxOff) / maxOff);
            plScrollHandleRect = At(260, hy, 8, 18);
            BlitOr(g, s => s.PlEdit, 52, 53, 8, 18, plScrollHandleRect);
            hitRegions["pl_scroll_track"] = At(259, 20, 12, trackH);

            string[] menus = { "add", "rem", "sel", "misc" };
            for (int i = 0; i < 4; i++) hitRegions["pl_menu_" + menus[i]] = At(11 + i * 29, h - 30, 25, 18);
            hitRegions["pl_menu_list"] = At(228, h - 30, 23, 18);

            // Selected row and count in the info box of the bottom bar.
            string info = $"SEL {(selectedIndex >= 0 && selectedIndex < queue.Count ? selectedIndex + 1 : 0)}/{queue.Count}";
            DrawClassicText(g, info, 140 * 2, top + (h - 24) * 2, 16);
            hitRegions["pl_sel_hint"] = At(137, h - 30, 84, 18);
            hitRegions["pl_resize"] = At(260, h - 14, 15, 14);
        }

        // A worn skin's chrome behind an omni frame, at the classic 2x; the omni body covers most
        // of it and the skin shows in between.
        private void DrawWszChromeBackground(Graphics g, Rectangle r, string tag)
        {
            if (!SkinSpritesOn) return;
            int h = Math.Min(116, r.Height / 2);
            if (tag == "main") Sprite(g, wsz.Main, 0, 0, 275, h, new Rectangle(r.X, r.Y, 550, h * 2));
            else if (tag == "eq") Sprite(g, wsz.EqMain, 0, 0, 275, h, new Rectangle(r.X, r.Y, 550, h * 2));
            else if (tag == "pl" && wsz.PlEdit != null) DrawPlEditFrame(g, r, true);
            else if (tag == "vid" && wsz.Video != null)
            {
                Bitmap v = wsz.Video;
                Rectangle V(int x, int y, int w, int hh) => new Rectangle(r.X + x * 2, r.Y + y * 2, w * 2, hh * 2);
                int cw = r.Width / 2, ch = r.Height / 2;
                for (int x0 = 50; x0 < cw - 50; x0 += 25) Sprite(g, v, 52, 0, 25, 20, V(x0, 0, 25, 20));
                Sprite(g, v, 0, 0, 25, 20, V(0, 0, 25, 20));
                Sprite(g, v, 26, 0, 25, 20, V(25, 0, 25, 20));
                Sprite(g, v, 78, 0, 25, 20, V(cw - 50, 0, 25, 20));
                Sprite(g, v, 130, 0, 25, 20, V(cw - 25, 0, 25, 20));
                for (int y0 = 20; y0 < ch - 14; y0 += 29)
                {
                    Sprite(g, v, 127, 42, 11, 29, V(0, y0, 11, 29));
                    Sprite(g, v, 139, 42, 8, 29, V(cw - 8, y0, 8, 29));
                }
                for (int x0 = 125; x0 < cw - 125; x0 += 25) Sprite(g, v, 127, 72, 25, 14, V(x0, ch - 14, 25, 14));
                Sprite(g, v, 0, 42, 125, 14, V(0, ch - 14, 125, 14));
                Sprite(g, v, 0, 57, 125, 14, V(cw - 125, ch - 14, 125, 14));
            }
        }

        // One deck badge of the omni service strip in the worn skin's font on its text ground; the
        // active one is framed in the skin's scope colour. false = the caller draws its own.
        private bool DrawSkinDeckSegment(Graphics g, Rectangle r, string label, bool active, bool right)
        {
            if (!SkinSpritesOn || wsz.Text == null || wsz.Text.Height < 18) return false;
            using (var gb = new SolidBrush(SheetPixel(s => s.Text, 27, 14))) g.FillRectangle(gb, r);
            DrawSkinText(g, label, r.X + (r.Width - SkinTextWidth(label)) / 2, r.Y + (r.Height - 12) / 2);
            Color lit = wsz.VisScope?.Color ?? Skin.LedBright;
            if (active)
                using (var p = new Pen(lit, 2)) g.DrawRectangle(p, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
            // Every badge but the rightmost closes with a divider toward its neighbour.
            if (!right)
                using (var d = new Pen(wsz.VisGrid?.Color ?? Color.DarkGreen))
                    g.DrawLine(d, r.Right, r.Y, r.Right, r.Bottom - 1);
            return true;
        }
    }
}
