using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WinampEverything;

public partial class MainForm : Form
{
    // Built-in silver/grey button sheet: two rows of six gold-faced cells
    // (normal, then darkened pressed), the frame bevels and two small buttons.
    private static Bitmap MakeGenSheet()
    {
        var bmp = NewSheet(200, 90, BsPanel);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.None;
            foreach (int top in new[] { 0, 21 })
            {
                bool normal = top == 0;
                for (int i = 0; i < 6; i++)
                {
                    // Cells are 26 px apart and 25 wide, leaving a 1-px gap; the rows are 21 px
                    // apart.
                    var cell = new Rectangle(i * 26, top, 25, 20);
                    var face = new Rectangle(cell.X, top + 3, 25, 14);
                    GoldFill(g, face);
                    if (!normal)
                    {
                        using var dark = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
                        g.FillRectangle(dark, face);
                    }
                    // Cells 2 and 3 are drawn without ridges.
                    if (i != 2 && i != 3) Ridges(g, new Rectangle(cell.X, top + 5, 25, 10));
                    using (var black = new Pen(Color.Black)) g.DrawLine(black, cell.X, top + 17, cell.Right - 1, top + 17);
                    using (var cellHi = new Pen(BsBevelHi)) g.DrawLine(cellHi, cell.X, top, cell.Right - 1, top);
                }
                using (var rowHi = new Pen(BsBevelHi)) g.DrawLine(rowHi, 0, top, 0, top + 19);
                using (var rowLo = new Pen(BsBevelLo)) g.DrawLine(rowLo, 154, top, 154, top + 19);
            }
            using (var frameLo = new Pen(BsBevelLo))
            {
                g.DrawLine(frameLo, 0, 55, 124, 55);
                g.DrawLine(frameLo, 0, 70, 124, 70);
                g.DrawLine(frameLo, 124, 57, 124, 70);
                g.DrawLine(frameLo, 127, 85, 151, 85);
            }
            using (var frameHi = new Pen(BsBevelHi))
            {
                g.DrawLine(frameHi, 0, 42, 0, 55);
                g.DrawLine(frameHi, 127, 42, 127, 70);
            }
            using (var edgeLo = new Pen(BsBevelLo)) g.DrawLine(edgeLo, 146, 42, 146, 70);
            SilverButton(g, new Rectangle(148, 42, 9, 9), false);
            SilverButton(g, new Rectangle(148, 51, 9, 9), true);
            using var ink = new SolidBrush(BsInk);
            // Small "x" glyph on both button states.
            foreach (int y in new[] { 42, 51 })
            {
                g.FillRectangle(ink, 150, y + 2, 1, 1);
                g.FillRectangle(ink, 154, y + 2, 1, 1);
                g.FillRectangle(ink, 151, y + 3, 1, 1);
                g.FillRectangle(ink, 153, y + 3, 1, 1);
                g.FillRectangle(ink, 152, y + 4, 1, 1);
                g.FillRectangle(ink, 151, y + 5, 1, 1);
                g.FillRectangle(ink, 153, y + 5, 1, 1);
                g.FillRectangle(ink, 150, y + 6, 1, 1);
                g.FillRectangle(ink, 154, y + 6, 1, 1);
            }
        }
        return bmp;
    }

    // Built-in horizontal slider sheet: 28 LCD frames filled progressively in
    // gold, then the handle (normal at x 15, pressed at x 0) on row 422.
    private static Bitmap SliderSheet(int width)
    {
        var bmp = NewSheet(width, 433, BsPanel);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.None;
            for (int frame = 0; frame < 28; frame++)
            {
                Lcd(g, new Rectangle(0, frame * 15, width, 13));
                // Each frame fills proportionally across the inner trough, 2 px inside each edge.
                // For width 68, frame 27 gives fillRight 66 and frame 0 gives 2, so the frame-0
                // fill would be zero wide and is skipped.
                int fillRight = 2 + (width - 4) * frame / 27;
                if (frame > 0) GoldFill(g, new Rectangle(2, frame * 15 + 2, fillRight - 2, 9));
            }
            SilverButton(g, new Rectangle(15, 422, 14, 11), false);
            SilverButton(g, new Rectangle(0, 422, 14, 11), true);
            using var ink = new Pen(BsInk);
            g.DrawLine(ink, 21, 424, 21, 430);
            g.DrawLine(ink, 6, 424, 6, 430);
        }
        return bmp;
    }

    // Scaled-by-2 rect form of the classic sprite cells.
    private static Rectangle ClassicRect(int x, int y, int w, int h) => new(x * 2, y * 2, w * 2, h * 2);
    // Inline "UI SCALE 2x" caption value — the current factor read off the slider.
    private string UiScaleLabel() => $"{(int)Math.Round(UiScale * 2)}x";
    // Sprites — prefer the user skin's, fall back to the built-in.
    private WszSprites? UserSprites => wsz != null && skinIndex == 0 ? wsz : null;
    /// <summary>
    /// Built on first use and cached for the life of the form.
    /// </summary>
    private WszSprites Base => baseSprites ??= BuildBaseSprites();
    // Visualizer assets — prefer the user skin's, else the built-in base.
    private WszSprites VisSprites => UserSprites is { VisBrushes: not null } ? UserSprites : Base;
    private Bitmap Sheet(Func<WszSprites, Bitmap?> pick)
    { var u = UserSprites; return (u != null ? pick(u) : null) ?? pick(Base)!; }
    private bool UserHas(Func<WszSprites, Bitmap?> pick) => UserSprites != null && pick(UserSprites) != null;

    // Draw one sprite from the user skin; falls back to the base sprites
    // per-sprite when the user skin lacks that sheet or the blit fails.
    private void BlitOr(Graphics g, Func<WszSprites, Bitmap?> pick, int sx, int sy, int sw, int sh, Rectangle dst)
    {
        var u = UserSprites;
        // Sprite reports failure as false. A missing or failed user sheet then falls through to
        // the base sheet for this sprite only.
        if (u != null && pick(u) is { } b && Sprite(g, b, sx, sy, sw, sh, dst)) return;
        Sprite(g, pick(Base)!, sx, sy, sw, sh, dst);
    }
    private int DrawClassicText(Graphics g, string text, int x, int y, int maxChars = int.MaxValue)
    {
        var u = UserSprites;
        // A user text sheet is used only if it is at least 155×18, enough for 31 columns by 3 rows
        // of 5×6 cells. Smaller sheets fall back to the base font.
        Bitmap sheet = u is { Text: { Height: >= 18, Width: >= 155 } } ? u.Text! : Base.Text;
        int drawn = 0;
        foreach (char raw in text ?? "")
        {
            if (drawn >= maxChars) break;
            char ch = char.ToUpperInvariant(raw);
            int row, col;
            if (ch == ' ') { row = 2; col = 5; }
            else
            {
                int i0 = TextRow0.IndexOf(ch);
                // Row 0 matches count only in its first 28 columns. Any later position in TextRow0
                // falls through to rows 1 and 2.
                if (i0 >= 0 && i0 < 28) { row = 0; col = i0; }
                else
                {
                    // Characters found in no row, or beyond column 4 of row 2, are drawn from row
                    // 2 column 5, the same cell as a space.
                    int i1 = TextRow1.IndexOf(ch);
                    if (i1 >= 0) { row = 1; col = i1; }
                    else { int i2 = TextRow2.IndexOf(ch); row = 2; col = i2 is >= 0 and < 5 ? i2 : 5; }
                }
            }
            // 5×6 glyph cells drawn at double size.
            Sprite(g, sheet, col * 5, row * 6, 5, 6,
                    new Rectangle(x, y, 10, 12));
            x += 10; drawn++;
        }
        // Width consumed in canvas px, so 3 glyphs return 30. A cut off by maxChars counts only
        // the drawn glyphs.
        return drawn * 5 * 2;    // advance width: 5 classic px per glyph, twice
    }

    private void DrawClassicDigit(Graphics g, int idx, int cx, int cy)
    {
        var u = UserSprites;
        Bitmap sheet = u is { Numbers: { Height: >= 13 } } ? u.Numbers! : Base.Numbers;
        // The minus-sign cell is trusted when there is no user numbers sheet (base is used) or the
        // skin reports NumbersEx.
        bool hasEx = u == null || u.Numbers == null || u.NumbersEx;
        // Without the extended cell, index 11 is replaced by the blank cell 10.
        if (idx == 11 && !hasEx) idx = 10;
        // Cells are 9 px wide, so index 11 needs a sheet at least 108 px wide. A narrower sheet
        // drops to the blank cell, and if that is also missing nothing is drawn.
        if (idx * 9 + 9 > sheet.Width) idx = 10;      // skin without the minus sign
        if (idx * 9 + 9 > sheet.Width) return;        // not even a blank cell
        Sprite(g, sheet, idx * 9, 0, 9, 13, ClassicRect(cx, cy, 9, 13));
    }

    // The base font's uppercase glyphs, drawn with the given opacity.
    private void DrawBaseGlyph(Graphics g, char ch, int x, int y, float alpha)
    {
        int i = TextRow0.IndexOf(char.ToUpperInvariant(ch));
        if (i < 0) return;
        using var attrs = new ImageAttributes();
        // Matrix33 scales only the alpha channel, so 0.6 dims the glyph without changing its
        // colour.
        attrs.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
        // The caller's interpolation and offset modes are restored after drawing, so other
        // painting keeps its scaling.
        var interp = g.InterpolationMode; var offset = g.PixelOffsetMode;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(Base.Text, new Rectangle(x, y, 10, 12), i * 5, 0, 5, 6,
                    GraphicsUnit.Pixel, attrs);
        g.InterpolationMode = interp; g.PixelOffsetMode = offset;
    }

    // Classic HORIZONTAL slider — 28-frame background ladder, handle cell at row 422.
    private void DrawClassicHSlider(Graphics g, Func<WszSprites, Bitmap?> pick, int w,
                                    int cx, int cy, float norm)
    {
        norm = Math.Max(0f, Math.Min(1f, norm));
        // norm maps onto the 28 background frames. For example, 0.5 gives 13.5, which rounds to
        // frame 14 under Math.Round's default to-even rule.
        int frame = (int)Math.Round(norm * 27);
        BlitOr(g, pick, 0, frame * 15, w, 13, ClassicRect(cx, cy, w, 13));
        // The handle slides inside the trough: x = X+1 + norm*(W-16).
        int handleX = cx + 1 + (int)Math.Round(norm * (w - 16));
        BlitOr(g, pick, 15, 422, 14, 11, ClassicRect(handleX, cy + 1, 14, 11));
    }

    private void DrawClassicMain(Graphics g)
    {
        // The title bar shows the lit frame (row 0) while focused or pinned on top, otherwise the
        // dim frame at row 15.
        bool active = ContainsFocus || Focused || TopMost;
        BlitOr(g, s => s.Main, 0, 0, 275, 116, ClassicRect(0, 0, 275, 116));
        BlitOr(g, s => s.TitleBar, 27, active ? 0 : 15, 275, 14, ClassicRect(0, 0, 275, 14));
        // System buttons (titlebar unpressed sprites)
        BlitOr(g, s => s.TitleBar, 0, 0, 9, 9, ClassicRect(6, 3, 9, 9));       // menu
        BlitOr(g, s => s.TitleBar, 9, 0, 9, 9, ClassicRect(244, 3, 9, 9));     // minimize
        BlitOr(g, s => s.TitleBar, 0, 18, 9, 9, ClassicRect(254, 3, 9, 9));    // shade
        BlitOr(g, s => s.TitleBar, 18, 0, 9, 9, ClassicRect(264, 3, 9, 9));    // close
        hitRegions["btn_menu"] = ClassicRect(6, 3, 9, 9);
        hitRegions["btn_minimize"] = ClassicRect(244, 3, 9, 9);
        hitRegions["btn_shade"] = ClassicRect(254, 3, 9, 9);
        hitRegions["btn_close"] = ClassicRect(264, 3, 9, 9);
        hitRegions["titlebar_main"] = ClassicRect(16, 0, 226, 14);

        // Deck badges M·I·D·Z·N·S: one 8×7 base-font glyph each on the
        // visualizer backdrop; the selected deck lights green.
        string decks = "MIDZNS";
        string[] deckNames = { "deck_media", "deck_image", "deck_doc", "deck_archive", "deck_net", "deck_skin" };
        DeckCategory[] deckCats = { DeckCategory.Media, DeckCategory.Image, DeckCategory.Doc, DeckCategory.Archive, DeckCategory.Net, DeckCategory.Skin };

        // Backdrop covers 43 classic px, which is the six 7-px badge rows (42) plus one row.
        g.FillRectangle(Base.VisBg, ClassicRect(10, 22, 8, 43));
        for (int i = 0; i < 6; i++)
        {
            var db = ClassicRect(10, 22 + i * 7, 8, 7);
            hitRegions[deckNames[i]] = db;
            bool lit = activeDeck == deckCats[i];
            if (lit)
            {
                using var hl = new SolidBrush(Color.FromArgb(70, 0, 255, 0));
                g.FillRectangle(hl, db);
            }
            DrawBaseGlyph(g, decks[i], db.X + 3, db.Y + 1, lit ? 1f : 0.6f);
        }

        // Play status picto: PLAY/PAUSE/IDLE 9-px frames
        int ps = playState == "PLAY" ? 0 : playState == "PAUSE" ? 9 : 18;
        BlitOr(g, s => s.PlayPaus, ps, 0, 9, 9, ClassicRect(24, 28, 9, 9));

        // Clock digits: elapsed time, or the remaining time with a minus sign
        // when remaining mode is on and an ETA is known.
        int secs = (clockRemainingMode && liveEtaSec > 0) ? liveEtaSec : liveElapsedSec;
        bool neg = clockRemainingMode && liveEtaSec > 0;
        int cm = Math.Max(0, Math.Min(99, secs / 60)), cs = Math.Max(0, secs % 60);
        DrawClassicDigit(g, neg ? 11 : 10, 36, 26);     // sign slot (minus sign when stored)
        DrawClassicDigit(g, cm / 10, 48, 26);
        DrawClassicDigit(g, cm % 10, 60, 26);
        DrawClassicDigit(g, cs / 10, 78, 26);
        DrawClassicDigit(g, cs % 10, 90, 26);
        hitRegions["clock_box"] = ClassicRect(36, 26, 63, 13);

        // Visualizer canvas — 76x16 at (24,43):
        // mode 0/1 (bars) / 2 (scope wave).
        var canvas = ClassicRect(24, 43, 76, 16);
        hitRegions["vis_box"] = canvas;
        var vis = VisSprites;
        g.FillRectangle(vis.VisBg, canvas);
        if (visMode == 0 || visMode == 1)
        {
            // Dotted backdrop grid at every second canvas px over the fill.
            for (int gx = 1; gx < 76; gx += 2) for (int gy = 1; gy < 16; gy += 2)
                g.FillRectangle(vis.VisGrid, canvas.X + gx * 2, canvas.Y + gy * 2, 1, 1);
            for (int i = 0; i < NUM_BARS; i++)
            {
                // Bar height is clamped to 0..40 and scaled to 16 segments. For example, 20 gives
                // 8 segments.
                int bh = (int)Math.Round(Math.Max(0f, Math.Min(40f, barHeights[i])) / 40f * 16);
                // Bars sit 4 classic px apart and are drawn 6 canvas px wide, leaving a 2-px gap
                // between bars.
                int bx = canvas.X + i * 4 * 2;
                for (int s = 0; s < bh; s++)
                {
                    float ht = s / 15f;
                    // 16 discrete levels off the skin's visualizer colours.
                    g.FillRectangle(SkinVisBar(ht, vis.VisBrushes![15 - (int)Math.Round(ht * 15)]),
                                    bx, canvas.Bottom - (s + 1) * 2, 6, 2);
                }
                int ph = (int)Math.Round(Math.Max(0f, Math.Min(40f, peakHeights[i])) / 40f * 16);
                // The peak marker is a 1-px line at the top of the clamped peak height and is
                // omitted when the peak is 0.
                if (ph > 0) g.FillRectangle(vis.VisPeak, bx, canvas.Bottom - ph * 2, 6, 1);
            }
        }
        else if (visMode == 2)
        {
            // Synthetic wave — larger swing while a job runs or media plays.
            using var pen = new Pen(vis.VisScope!.Color, 2f);
            bool work = activeJobId != null || (vlcPlayer != null && vlcPlayer.IsPlaying);
            var pts = new Point[76];
            for (int i = 0; i < 76; i++)
            {
                double y = Math.Sin(i * 0.25 + tickCount * 0.45) * (work ? 6 : 1.2) + Math.Cos(i * 0.5 - tickCount * 0.7) * (work ? 2 : 0.4);
                // Y + 16 is the vertical middle of the 32-px-tall canvas. At most the swing
                // reaches ±16 px, 8 classic each way.
                pts[i] = new Point(canvas.X + i * 2, canvas.Y + 16 + (int)Math.Round(y * 2));
            }
            g.DrawLines(pen, pts);
        }

        // Title marquee over the track-info strip
        var mBox = ClassicRect(112, 27, 154, 6);
        // Saving and restoring the state confines only the marquee to the clip box.
        var mState = g.Save();
        g.SetClip(mBox);
        if (marqueeOverride != null)
        {
            // Static override — no scroll.
            DrawClassicText(g, marqueeOverride, mBox.X, mBox.Y, 34);
        }
        else
        {
            // Text is doubled with a three-space gap so the scroll wraps without a blank stretch.
            // col0 is capped at the length so the slice never goes out of range.
            string doubled = marqueeText + "   " + marqueeText;
            int advance = 10;                                // one glyph = 10 canvas px
            int col0 = Math.Min(doubled.Length, marqueePixelOffset / advance);
            // Whole glyphs are skipped and the remainder shifts the text left. An offset of 25
            // skips 2 glyphs and shifts by 5 px.
            DrawClassicText(g, doubled[col0..], mBox.X - marqueePixelOffset % advance, mBox.Y, 34);
        }
        g.Restore(mState);

        // Stat caption + second caption. The image deck shows quality and
        // scale; otherwise live speed (or configured bitrate) and resolution.
        string statTxt, secondTxt;
        if (activeDeck == DeckCategory.Image)
        {
            statTxt = GetImgQuality().ToString().PadLeft(3);            // JPEG quality
            // Scale percent is shown in tens and capped at 99, so 150 shows as 15.
            secondTxt = Math.Min(99, GetImgScalePct() / 10).ToString().PadLeft(2);     // scale tens
        }
        else
        {
            statTxt = (activeJobId != null ? liveSpeedMbps : GetAudioBitrate()).ToString().PadLeft(3);
            // Output resolution bucket: height/10, or 4K/2K/1K from 1080 up.
            int oh = GetResHeight();
            // Below 1080 the height is shown divided by ten, so 720 shows as 72.
            secondTxt = oh >= 2160 ? "4K" : oh >= 1440 ? "2K" : oh >= 1080 ? "1K" : (oh / 10).ToString();
        }
        // Only the last three characters fit, so "1234" shows as "234".
        if (statTxt.Length > 3) statTxt = statTxt[^3..];
        DrawClassicText(g, statTxt, 222, 86, 3);
        DrawClassicText(g, secondTxt, 312, 86, 2);

        // Toggle badges: pin → AlwaysOnTop, VID → video window.
        BlitOr(g, s => s.MonoSter, 29, alwaysOnTop ? 0 : 12, 27, 12, ClassicRect(212, 41, 27, 12)); // pin on top
        BlitOr(g, s => s.MonoSter, 0, showVid ? 0 : 12, 29, 12, ClassicRect(239, 41, 29, 12)); // VID
        hitRegions["btn_pin"] = ClassicRect(212, 41, 27, 12);
        hitRegions["btn_toggle_vid"] = ClassicRect(239, 41, 29, 12);

        // Volume and balance-position sliders.
        DrawClassicHSlider(g, s => s.Volume, 68, 107, 57, volume / 100f);
        DrawClassicHSlider(g, s => s.Balance, 38, 177, 57, CurrentEq[10]);
        hitRegions["slider_vol"] = ClassicRect(107, 57, 68, 13);
        hitRegions["slider_threads"] = ClassicRect(177, 57, 38, 13);

        // EQ / PLAYLIST toggles.
        BlitOr(g, s => s.ShufRep, 0, showEq ? 73 : 61, 23, 12, ClassicRect(219, 58, 23, 12));  // EQ
        BlitOr(g, s => s.ShufRep, 23, showPl ? 73 : 61, 23, 12, ClassicRect(242, 58, 23, 12)); // PL
        hitRegions["btn_toggle_eq"] = ClassicRect(219, 58, 23, 12);
        hitRegions["btn_toggle_pl"] = ClassicRect(242, 58, 23, 12);

        // Seek bar and its handle.
        var seekB = ClassicRect(16, 72, 248, 10);
        hitRegions["slider_seek"] = seekB;
        BlitOr(g, s => s.PosBar, 0, 0, 248, 10, seekB);
        // Travel is 219 classic px, the bar width 248 minus the 29-px handle. At 50% this gives 16
        // + 110 after to-even rounding of 109.5.
        int seekX = 16 + (int)Math.Round(219 * Math.Max(0, Math.Min(100, livePercent)) / 100.0);
        BlitOr(g, s => s.PosBar, 248, 0, 29, 10, ClassicRect(seekX, 72, 29, 10));

        // Transport buttons (prev/play/pause/stop/next + eject).
        int[] xs = { 16, 39, 62, 85, 108 };
        string[] btns = { "tr_prev", "tr_play", "tr_pause", "tr_stop", "tr_next" };
        for (int i = 0; i < 5; i++)
        {
            // The fifth (next) button is 22 px wide; the others are 23 at a 23-px stride.
            int w = i == 4 ? 22 : 23;
            var br = ClassicRect(xs[i], 88, w, 18);
            BlitOr(g, s => s.CButtons, i * 23, 0, w, 18, br);
            hitRegions[btns[i]] = br;
        }
        BlitOr(g, s => s.CButtons, 114, 0, 22, 16, ClassicRect(136, 89, 22, 16));
        hitRegions["tr_eject"] = ClassicRect(136, 89, 22, 16);
        // Right pair: SUBS · skip-segments toggle.
        BlitOr(g, s => s.ShufRep, 28, embedSubs ? 30 : 0, 46, 15, ClassicRect(164, 89, 46, 15));     // SUBS
        BlitOr(g, s => s.ShufRep, 0, sponsorBlock ? 30 : 0, 28, 15, ClassicRect(210, 89, 28, 15));   // S·E
        hitRegions["btn_subs"] = ClassicRect(164, 89, 46, 15);
        hitRegions["btn_spnsr"] = ClassicRect(210, 89, 28, 15);
    }

    private void DrawClassicShade(Graphics g)
    {
        bool active = ContainsFocus || Focused || TopMost;
        // Shade mode uses the title bar rows 29 (focused or pinned) and 42 (inactive).
        BlitOr(g, s => s.TitleBar, 27, active ? 29 : 42, 275, 14, ClassicRect(0, 0, 275, 14));
        BlitOr(g, s => s.TitleBar, 0, 0, 9, 9, ClassicRect(6, 3, 9, 9));       // system menu
        BlitOr(g, s => s.TitleBar, 9, 0, 9, 9, ClassicRect(244, 3, 9, 9));     // minimize
        BlitOr(g, s => s.TitleBar, 0, 18, 9, 9, ClassicRect(254, 3, 9, 9));    // shade
        BlitOr(g, s => s.TitleBar, 18, 0, 9, 9, ClassicRect(264, 3, 9, 9));    // close
        hitRegions["btn_menu"] = ClassicRect(6, 3, 9, 9);
        hitRegions["btn_minimize"] = ClassicRect(244, 3, 9, 9);
        hitRegions["btn_shade"] = ClassicRect(254, 3, 9, 9);
        hitRegions["btn_close"] = ClassicRect(264, 3, 9, 9);
        hitRegions["titlebar_main"] = ClassicRect(16, 0, 226, 14);

        // Compact readout: elapsed time + percent in the bar.
        g.FillRectangle(Base.VisBg, ClassicRect(126, 4, 60, 6));
        // Capped at 11 glyphs; the 3-wide percent keeps the readout aligned.
        DrawClassicText(g, $"{FormatTime(liveElapsedSec)} {livePercent,3:0}%", 254, 8, 11);
    }
}
