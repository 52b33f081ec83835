/*
 * Paints the main, equalizer and playlist windows of a retro media-player style form with GDI+,
 * and stores each clickable rectangle in the shared hitRegions dictionary under a string key while
 * drawing it. Each body method lays out fixed pixel rectangles, offers parts to DrawSkin* helpers
 * first, and draws its own fallback look only when such a helper returns false. Draw3DBevel and
 * DrawTinyButton are the shared primitives the other methods build on. Because regions are written
 * during painting, the rectangles held under a key come from the latest paint of that part.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinampEverything
{
    // ==========================================================
    // MAIN FORM — drawing system
    // ==========================================================
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a window frame in layers: vertical background gradient, 2 px raised bevel, skin
        /// chrome, title bar gradient, grip lines, then the centred title. Only the "main" and
        /// "vid" tags register hit regions, and "main" returns right after registering its buttons.
        /// </summary>
        private void DrawWinampWindowFrame(Graphics g, Rectangle rect, string title, string tag)
        {
            using (var bg = new LinearGradientBrush(rect, Skin.BgPanel, Skin.BgDark, LinearGradientMode.Vertical))
                g.FillRectangle(bg, rect);
            Draw3DBevel(g, rect, Skin.BevelLight, Skin.BevelDark, 2);
            DrawWszChromeBackground(g, rect, tag);

            // Inset 3 px so the bar sits inside the 2 px bevel; its 22 px height is what the
            // button and title offsets below are measured against.
            Rectangle titleBar = new Rectangle(rect.X + 3, rect.Y + 3, rect.Width - 6, 22);
            using (var tb = new LinearGradientBrush(titleBar, Skin.TitleStart, Skin.TitleMid, LinearGradientMode.Horizontal))
            {
                // The three-stop blend replaces the brush's two-colour ramp, so the bar runs
                // TitleStart at both ends and TitleMid at the centre (position 0.5).
                var blend = new ColorBlend(3);
                blend.Colors = new[] { Skin.TitleStart, Skin.TitleMid, Skin.TitleStart };
                blend.Positions = new[] { 0f, 0.5f, 1f };
                tb.InterpolationColors = blend;
                g.FillRectangle(tb, titleBar);
            }
            if (!DrawSkinTitleStrip(g, titleBar))
            {
                using (var hi = new Pen(Color.FromArgb(140, 255, 255, 255)))
                using (var lo = new Pen(Color.FromArgb(140, 0, 0, 0)))
                {
                    for (int ly = titleBar.Y + 5; ly <= titleBar.Y + 15; ly += 3)
                    {
                        g.DrawLine(hi, titleBar.X + 26, ly, titleBar.Right - 56, ly);
                        g.DrawLine(lo, titleBar.X + 26, ly + 1, titleBar.Right - 56, ly + 1);
                    }
                }
            }

            using (var titleFont = PxFont.Of("Consolas", 9.5f, FontStyle.Bold))
            {
                // Centred on the whole window, not the title bar, using the measured width
                // truncated to int. For example, a width of 550 and a title of 100.4 px gives an
                // offset of (550-100)/2 = 225.
                SizeF sz = g.MeasureString(title, titleFont);
                int titleX = rect.X + (rect.Width - (int)sz.Width) / 2;
                // The plate covers the grip lines behind the text, with 6 px of padding on each
                // side.
                using (var plate = new SolidBrush(Skin.TitleStart))
                    g.FillRectangle(plate, titleX - 6, titleBar.Y + 2, sz.Width + 12f, 18f);
                // The black copy is drawn 1 px right and down before the white one, which leaves a
                // drop shadow.
                g.DrawString(title, titleFont, Brushes.Black, titleX + 1, titleBar.Y + 4);
                g.DrawString(title, titleFont, Brushes.White, titleX, titleBar.Y + 3);
            }

            if (tag == "main")
            {
                Rectangle goat = new Rectangle(titleBar.X + 3, titleBar.Y + 3, 22, 16);
                DrawTinyButton(g, goat, "🐐");
                hitRegions["btn_goat_top"] = goat;

                // Buttons are placed leftwards from the bar's right edge: close at -22 (18 wide),
                // shade at -40, pin at -58, UI scale at -86 (26 wide), each separated by 2 px.
                Rectangle uiScale = new Rectangle(titleBar.Right - 86, titleBar.Y + 3, 26, 16);
                Rectangle pin = new Rectangle(titleBar.Right - 58, titleBar.Y + 3, 16, 16);
                Rectangle shade = new Rectangle(titleBar.Right - 40, titleBar.Y + 3, 16, 16);
                Rectangle close = new Rectangle(titleBar.Right - 22, titleBar.Y + 3, 18, 16);
                DrawTinyButton(g, uiScale, UiScaleLabel());
                DrawTinyButton(g, pin, alwaysOnTop ? "★" : "▲");
                if (!DrawSkinTitleButton(g, shade, "shade"))
                    DrawTinyButton(g, shade, "_");
                if (!DrawSkinTitleButton(g, close, "close"))
                    DrawTinyButton(g, close, "×");
                hitRegions["btn_uiscale"] = uiScale;
                hitRegions["btn_pin"] = pin;
                hitRegions["btn_shade"] = shade;
                hitRegions["btn_close"] = close;
                // The drag region starts at X+22 and ends at Right-88, 2 px short of the UI scale
                // button, so the right-hand button cluster lies outside it.
                hitRegions["titlebar_main"] = new Rectangle(titleBar.X + 22, titleBar.Y, titleBar.Width - 110, titleBar.Height);
                return;
            }
            if (tag == "vid")
                hitRegions["titlebar_vid"] = titleBar;
        }

        /// <summary>
        /// Only the vertical position follows rect.Y. The horizontal coordinates (12, 224 and so
        /// on) are absolute form pixels, and the right column is sized for a 550 px wide window.
        /// Every control here records its rectangle in hitRegions.
        /// </summary>
        private void DrawMainWindowBody(Graphics g, Rectangle rect)
        {
            int y0 = rect.Y + 8;
            Rectangle timeBg = new Rectangle(12, y0, 204, 102);
            g.FillRectangle(Brushes.Black, timeBg);
            Draw3DBevel(g, timeBg, Skin.BevelDark, Skin.BevelMid, 2);
            using (var font = PxFont.Of("Consolas", 8f, FontStyle.Bold))
            using (var b = new SolidBrush(Skin.LedBright))
            using (var gr = new Pen(Color.FromArgb(18, 45, 18)))
            {
                // Five letters stacked 18 px apart at offsets 5, 23, 41, 59 and 77, fitting the
                // 102 px panel.
                string[] labels = { "O", "A", "I", "D", "V" };
                for (int i = 0; i < labels.Length; i++)
                    g.DrawString(labels[i], font, b, timeBg.X + 4, timeBg.Y + 5 + i * 18);
                g.DrawLine(gr, timeBg.X + 18, timeBg.Y + 3, timeBg.X + 18, timeBg.Bottom - 3);
            }

            // The same box holds the play-state mark and the clock, and is registered as a single
            // clock_box region.
            Rectangle digBox = new Rectangle(timeBg.X + 22, timeBg.Y + 5, 174, 38);
            hitRegions["clock_box"] = digBox;
            if (!DrawSkinPlayState(g, digBox))
            {
                using (var playFont = PxFont.Of("Consolas", 14f, FontStyle.Bold))
                using (var playBrush = new SolidBrush(Skin.LedBright))
                {
                    // Any playState other than "PLAY" or "PAUSE" shows the stop square.
                    string playMark = playState == "PLAY" ? "▶" : playState == "PAUSE" ? "❚❚" : "■";
                    g.DrawString(playMark, playFont, playBrush, digBox.X + 2, digBox.Y + 7);
                }
            }
            // Remaining-time mode falls back to elapsed time when liveEtaSec is zero or negative.
            // The minus sign appears only when the ETA is actually shown, and otherwise a space
            // takes its place; for example, mode on with an ETA of 95 gives "-" + FormatTime(95).
            int clockSec = clockRemainingMode && liveEtaSec > 0 ? liveEtaSec : liveElapsedSec;
            string clockText = (clockRemainingMode && liveEtaSec > 0 ? "-" : " ") + FormatTime(clockSec);
            if (!DrawSkinClock(g, digBox, clockText))
            {
                using (var shadowFont = PxFont.Of("Consolas", 21f, FontStyle.Bold))
                using (var shadowBrush = new SolidBrush(Skin.LedDim))
                using (var realBrush = new SolidBrush(Skin.LedBright))
                {
                    // Dim "88:88" is painted first as unlit segments. The lit text, which carries
                    // the one-character prefix, starts 16 px to its left.
                    g.DrawString("88:88", shadowFont, shadowBrush, digBox.X + 46, digBox.Y + 2);
                    g.DrawString(clockText, shadowFont, realBrush, digBox.X + 30, digBox.Y + 2);
                }
            }

            Rectangle visBoxSmall = new Rectangle(timeBg.X + 23, timeBg.Y + 46, 173, 50);
            hitRegions["vis_box"] = visBoxSmall;
            // The skin hooks receive the fallback brush. The grid loop then places a 1 px dot
            // every 4 px inside a 2 px margin.
            using (var darkGreen = new SolidBrush(Color.FromArgb(3, 12, 3)))
                g.FillRectangle(SkinVisBg(darkGreen), visBoxSmall);
            for (int x = visBoxSmall.X + 2; x < visBoxSmall.Right - 2; x += 4)
                for (int y = visBoxSmall.Y + 2; y < visBoxSmall.Bottom - 2; y += 4)
                    g.FillRectangle(SkinVisGrid(Brushes.DarkGreen), x, y, 1, 1);

            // Modes 0 and 1 differ only in segment height. Segments step 3 px, so mode 0 (2 px
            // tall) leaves 1 px gaps and mode 1 (3 px) is solid. Bars use a 9 px stride, 7 px wide
            // plus a 2 px gap.
            if (visMode == 0 || visMode == 1)
            {
                int barW = 7, gap = 2;
                for (int i = 0; i < NUM_BARS; i++)
                {
                    int x = visBoxSmall.X + 3 + i * (barW + gap);
                    int sh = (int)Math.Round(barHeights[i]);
                    for (int px = 0; px < sh; px += 3)
                    {
                        int drawY = visBoxSmall.Bottom - 3 - px;
                        float norm = px / 40f;
                        // norm = px/40 picks the colour, so px 30 (0.75) is red, px 18 (0.45) is
                        // yellow and px 9 (0.225) is lime.
                        Brush b = norm > 0.72f ? Brushes.Red : norm > 0.42f ? Brushes.Yellow : Brushes.Lime;
                        g.FillRectangle(SkinVisBar(norm, b), x, drawY, barW, visMode == 0 ? 2 : 3);
                    }
                    // The peak marker is clamped to Y+1 so it cannot rise above the box.
                    int peakY = visBoxSmall.Bottom - 3 - (int)Math.Round(peakHeights[i]);
                    g.FillRectangle(SkinVisPeak(Brushes.White), x, Math.Max(visBoxSmall.Y + 1, peakY), barW, 2);
                }
            }
            else if (visMode == 2) // Oscilloscope Scope
            {
                using var p = new Pen(SkinVisScope(Skin.LedBright), 2);
                // One point per pixel column across the box minus a 3 px margin on each side.
                var pts = new Point[visBoxSmall.Width - 6];
                bool streaming = activeJobId != null || vlcPlayer?.IsPlaying == true;
                for (int xi = 0; xi < pts.Length; xi++)
                {
                    // Two waves drift with tickCount in opposite directions. Amplitudes are 16 and
                    // 6 while a job is active or the player reports playing, and 3 and 1 when
                    // idle, around the box's vertical centre. The result is clamped 2 px inside
                    // the box.
                    double yoff = Math.Sin(xi * 0.12 + tickCount * 0.45) * (streaming ? 16 : 3) +
                                  Math.Cos(xi * 0.27 - tickCount * 0.7) * (streaming ? 6 : 1);
                    int py = visBoxSmall.Y + visBoxSmall.Height / 2 + (int)yoff;
                    pts[xi] = new Point(visBoxSmall.X + 3 + xi, Math.Max(visBoxSmall.Y + 2, Math.Min(visBoxSmall.Bottom - 2, py)));
                }
                g.DrawLines(p, pts);
            }

            // Rich status row — sits above the service strip.
            int detailX = 224;
            // 550 - 224 - 12 = 314 px, the width shared by the status, service and deck rows.
            int detailW = 550 - detailX - 12;
            Rectangle statusDisp = new Rectangle(detailX, y0, detailW, 24);
            g.FillRectangle(Brushes.Black, statusDisp);
            Draw3DBevel(g, statusDisp, Skin.BevelDark, Skin.BevelMid, 2);
            Rectangle statusInner = new Rectangle(statusDisp.X + 4, statusDisp.Y + 2,
                statusDisp.Width - 8, statusDisp.Height - 4);
            using (var statusFont = PxFont.Of("Consolas", 10f, FontStyle.Bold))
            using (var statusBrush = new SolidBrush(Skin.LedBright))
            {
                // The state is saved before clipping so that scrolled text stays inside the inner
                // box. Restore then returns the previous clip for the drawing that follows.
                var priorClip = g.Save();
                g.SetClip(statusInner);
                if (marqueeOverride != null)
                {
                    // The skin text path is drawn 2 px lower than the font fallback. A non-null
                    // marqueeOverride is shown without scrolling.
                    if (!DrawSkinText(g, marqueeOverride, statusInner.X + 2, statusInner.Y + 4))
                        g.DrawString(marqueeOverride, statusFont, statusBrush, statusInner.X + 2, statusInner.Y + 2);
                }
                else
                {
                    // The text is doubled with a three-space gap, so shifting it left by
                    // marqueePixelOffset brings the second copy in behind the first.
                    string scroll = marqueeText + "   " + marqueeText;
                    if (!DrawSkinText(g, scroll, statusInner.X + 2 - marqueePixelOffset,
                            statusInner.Y + 4))
                        g.DrawString(scroll, statusFont, statusBrush,
                            statusInner.X + 2 - marqueePixelOffset, statusInner.Y + 2);
                }
                g.Restore(priorClip);
            }

            int detailY2 = y0 + 28;
            Rectangle serviceDisp = new Rectangle(detailX, detailY2, detailW, 20);
            g.FillRectangle(Brushes.Black, serviceDisp);
            Draw3DBevel(g, serviceDisp, Skin.BevelDark, Skin.BevelMid, 1);

            // With detailW 314 this is max(30, 306/6) = 51, giving six 49 px segments with 2 px
            // gaps that span 310 px.
            int bw = Math.Max(30, (detailW - 8) / 6);
            Rectangle hotMedia = new Rectangle(serviceDisp.X + 4, serviceDisp.Y + 2, bw - 2, 16);
            Rectangle hotImg = new Rectangle(serviceDisp.X + 4 + bw, serviceDisp.Y + 2, bw - 2, 16);
            Rectangle hotDoc = new Rectangle(serviceDisp.X + 4 + bw * 2, serviceDisp.Y + 2, bw - 2, 16);
            Rectangle hotZip = new Rectangle(serviceDisp.X + 4 + bw * 3, serviceDisp.Y + 2, bw - 2, 16);
            Rectangle hotNet = new Rectangle(serviceDisp.X + 4 + bw * 4, serviceDisp.Y + 2, bw - 2, 16);
            Rectangle hotSkin = new Rectangle(serviceDisp.X + 4 + bw * 5, serviceDisp.Y + 2, bw - 2, 16);
            hitRegions["deck_media"] = hotMedia;
            hitRegions["deck_image"] = hotImg;
            hitRegions["deck_doc"] = hotDoc;
            hitRegions["deck_archive"] = hotZip;
            hitRegions["deck_net"] = hotNet;
            hitRegions["deck_skin"] = hotSkin;
            using (var fMode = PxFont.Of("Consolas", 8f, FontStyle.Bold))
            using (var bActive = new SolidBrush(Skin.LedBright))
            using (var bDim = new SolidBrush(Skin.LedDim))
            {
                // The local function captures g and the brushes above. A skin segment replaces the
                // whole segment, and the right flag is passed only to the skin helper.
                void DrawDeck(Rectangle r, string label, bool active, bool right)
                {
                    if (DrawSkinDeckSegment(g, r, label, active, right)) return;
                    g.FillRectangle(active ? bActive : bDim, r);
                    using var fg = new SolidBrush(active ? Color.Black : Skin.LedBright);
                    var sz = g.MeasureString(label, fMode);
                    g.DrawString(label, fMode, fg, r.X + (r.Width - (int)sz.Width) / 2,
                        r.Y + (r.Height - (int)sz.Height) / 2);
                }
                DrawDeck(hotMedia, "MED", activeDeck == DeckCategory.Media, false);
                DrawDeck(hotImg, "IMG", activeDeck == DeckCategory.Image, false);
                DrawDeck(hotDoc, "DOC", activeDeck == DeckCategory.Doc, false);
                DrawDeck(hotZip, "ZIP", activeDeck == DeckCategory.Archive, false);
                DrawDeck(hotNet, "NET", activeDeck == DeckCategory.Net, false);
                DrawDeck(hotSkin, "SKIN", activeDeck == DeckCategory.Skin, true);
            }

            int rightY = y0 + 52;
            Rectangle vBox = new Rectangle(detailX, rightY, 40, 18);
            g.FillRectangle(Brushes.Black, vBox);
            Draw3DBevel(g, vBox, Skin.BevelDark, Skin.BevelMid, 1);

            Rectangle rBox = new Rectangle(detailX + 56, rightY, 44, 18);
            g.FillRectangle(Brushes.Black, rBox);
            Draw3DBevel(g, rBox, Skin.BevelDark, Skin.BevelMid, 1);

            using (var digFont2 = PxFont.Of("Consolas", 9f, FontStyle.Bold))
            using (var unitFont = PxFont.Of("Tahoma", 7f, FontStyle.Bold))
            using (var bGreen = new SolidBrush(Skin.LedBright))
            {
                // The image deck shows its quality setting. Otherwise live download speed in Mbit/s
                // is shown while a job is active, and the audio bitrate when none is.
                string qtxt = activeDeck == DeckCategory.Image
                    ? "Q" + GetImgQuality().ToString() : activeJobId != null
                    ? liveSpeedMbps.ToString() : GetAudioBitrate().ToString();
                g.DrawString(qtxt, digFont2, bGreen, vBox.X + 2, vBox.Y + 2);
                // The unit label follows the same three-way choice as qtxt: "q" for the image
                // deck, "Mbps" while a job is active, "kbps" otherwise.
                g.DrawString(activeDeck == DeckCategory.Image ? "q" : activeJobId != null ? "Mbps" : "kbps", unitFont,
                    Brushes.Silver, vBox.Right + 2, vBox.Y + 3);
                // The image deck shows its scale percent with the unit "scl". Every other deck
                // shows the resolution height with "p".
                string res = activeDeck == DeckCategory.Image
                    ? GetImgScalePct() + "%" : GetResHeight().ToString();
                g.DrawString(res, digFont2, bGreen, rBox.X + 2, rBox.Y + 2);
                g.DrawString(activeDeck == DeckCategory.Image ? "scl" : "p", unitFont,
                    Brushes.Silver, rBox.Right + 2, rBox.Y + 3);
            }

            int volX = detailX + 120, threadX = detailX + 196;
            Rectangle volTrack = new Rectangle(volX, rightY + 2, 70, 12);
            Rectangle threadTrack = new Rectangle(threadX, rightY + 2, 54, 12);
            hitRegions["slider_vol"] = volTrack;
            hitRegions["slider_threads"] = threadTrack;
            // Volume 0–100 is scaled to the slider's 0–1 range. The thread slider's position comes
            // from CurrentEq[10], the same entry the equalizer window shows as band index 10,
            // while its caption reads GetThreads().
            DrawWinampHorizontalSlider(g, volTrack, volume / 100f);
            DrawWinampHorizontalSlider(g, threadTrack, CurrentEq[10]);
            using (var smallFont = PxFont.Of("Tahoma", 6.5f, FontStyle.Bold))
            {
                g.DrawString($"VOL {volume}", smallFont, Brushes.Silver, volTrack.X, rightY - 10);
                g.DrawString($"THRD {GetThreads()}x", smallFont, Brushes.Silver, threadTrack.X, rightY - 10);
            }

            int serY = y0 + 74;
            Rectangle btnEq = new Rectangle(detailX, serY, 42, 22);
            Rectangle btnPl = new Rectangle(detailX + 46, serY, 42, 22);
            Rectangle btnVid = new Rectangle(detailX + 92, serY, 50, 22);
            DrawToggleLedButton(g, btnEq, "EQ", showEq);
            DrawToggleLedButton(g, btnPl, "PL", showPl);
            DrawToggleLedButton(g, btnVid, "VIEW", showVid);
            hitRegions["btn_toggle_eq"] = btnEq;
            hitRegions["btn_toggle_pl"] = btnPl;
            hitRegions["btn_toggle_vid"] = btnVid;

            // The tooling LEDs occupy a 220×14 strip to the right of the three toggles.
            Rectangle toolLedBox = new Rectangle(detailX + 150, serY + 2, 220, 14);
            DrawToolingDoctorLeds(g, toolLedBox);

            int seekY = y0 + 112;
            Rectangle seekRect = new Rectangle(12, seekY, 526, 18);
            hitRegions["slider_seek"] = seekRect;
            // The fallback fill is (526-4) × percent/100 wide, so 50 % gives 261 px. The 38 px
            // thumb travels across 526-42 = 484 px, which at 100 % puts it at X+486..X+524, flush
            // with the bevel's inner edge.
            if (!DrawSkinSeekBar(g, seekRect, livePercent))
            {
                g.FillRectangle(Brushes.Black, seekRect);
                Draw3DBevel(g, seekRect, Skin.BevelDark, Skin.BevelMid, 2);
                int fillW = (int)Math.Round((seekRect.Width - 4) * (livePercent / 100.0));
                if (fillW > 0)
                {
                    using var hatch = new HatchBrush(HatchStyle.Percent75, Skin.TitleMid, Color.Black);
                    g.FillRectangle(hatch, seekRect.X + 2, seekRect.Y + 2, fillW, seekRect.Height - 4);
                }
                int thumbX = seekRect.X + 2 + (int)((seekRect.Width - 42) * (livePercent / 100.0));
                Rectangle thumbRect = new Rectangle(thumbX, seekRect.Y + 2, 38, seekRect.Height - 4);
                DrawGoldThumb(g, thumbRect);
            }

            int transY = seekY + 26;
            // Labels and ids are parallel arrays, so their indexes must stay aligned. Buttons are
            // 46 px wide on a 48 px stride, and eject follows at 12 + 240 + 8 = 260.
            string[] trLabels = { "|<<", "▶", "❚❚", "■", ">>|" };
            string[] trIds = { "tr_prev", "tr_play", "tr_pause", "tr_stop", "tr_next" };
            int transX = 12;
            for (int i = 0; i < trLabels.Length; i++)
            {
                Rectangle br = new Rectangle(transX + i * 48, transY, 46, 32);
                DrawBevelTransportButton(g, br, trLabels[i]);
                hitRegions[trIds[i]] = br;
            }
            Rectangle ejBox = new Rectangle(transX + (5 * 48) + 8, transY, 44, 32);
            DrawBevelTransportButton(g, ejBox, "⏏");
            hitRegions["tr_eject"] = ejBox;

            Rectangle ccSubs = new Rectangle(detailX + 90, transY + 3, 62, 26);
            Rectangle ccSpons = new Rectangle(detailX + 156, transY + 3, 68, 26);
            Rectangle ccSkin = new Rectangle(detailX + 228, transY + 3, 52, 26);
            Rectangle gBolt = new Rectangle(detailX + 286, transY + 2, 28, 28);
            DrawToggleLedButton(g, ccSubs, "SUBS", embedSubs);
            DrawToggleLedButton(g, ccSpons, "SPNSR", sponsorBlock);
            // The SKIN toggle is always drawn lit.
            DrawToggleLedButton(g, ccSkin, "SKIN", true);
            hitRegions["btn_subs"] = ccSubs; hitRegions["btn_spnsr"] = ccSpons;
            // The bolt region gets only a glyph, with no fill or bevel behind it.
            hitRegions["btn_skin"] = ccSkin; hitRegions["btn_bolt"] = gBolt;

            using (var boltFont = PxFont.Of("Segoe UI Emoji", 12f, FontStyle.Bold))
            using (var boltG = new SolidBrush(Skin.TitleMid) )
                g.DrawString("🐐", boltFont, boltG, gBolt.X + 1, gBolt.Y + 2);

        }

        /// <summary>
        /// CurrentEq index 0 is drawn as a horizontal line in the response box, indexes 1–10 as a
        /// smoothed curve, and all 11 entries as sliders. Every mapping treats 0 as the bottom and
        /// 1 as the top.
        /// </summary>
        private void DrawEqualizerBody(Graphics g, Rectangle rect)
        {
            int y0 = rect.Y + 6;
            float[] eq = CurrentEq;
            string[] labels = CurrentLabels;
            
            Rectangle hotEq = new Rectangle(12, y0, 52, 26);
            Rectangle hotAuto = new Rectangle(68, y0, 72, 26);
            DrawToggleLedButton(g, hotEq, "ON", eqEnabled);
            DrawToggleLedButton(g, hotAuto, "AUTO-Q", autoAdvanceQueue);
            hitRegions["eq_on"] = hotEq; hitRegions["eq_auto"] = hotAuto;

            Rectangle respBox = new Rectangle(148, y0 - 1, 224, 28);
            g.FillRectangle(Brushes.Black, respBox);
            Draw3DBevel(g, respBox, Skin.BevelDark, Skin.BevelMid, 2);
            // With a box height of 28, a value of 0.5 gives cy = Bottom - 3 - 11 = Bottom - 14.
            int cy = respBox.Bottom - 3 - (int)(eq[0] * (respBox.Height - 6));
            using (var gridPen = new Pen(Color.FromArgb(90, 90, 120), 1))
                g.DrawLine(gridPen, respBox.X + 3, cy, respBox.Right - 3, cy);

            Point[] curvePoints = new Point[10];
            for (int i = 0; i < 10; i++)
            {
                // The integer step is (224-20)/9 = 22, so the ten points run from X+10 to X+208.
                int px = respBox.X + 10 + i * ((respBox.Width - 20) / 9);
                int py = respBox.Bottom - 4 - (int)(eq[i + 1] * (respBox.Height - 8));
                curvePoints[i] = new Point(px, py);
            }
            // Tension 0.4 keeps the curve close to its points. The curve turns slate gray while
            // the equalizer is off.
            using (var linePen = new Pen(eqEnabled ? SkinEqCurveColor(Skin.LedBright) : Color.DarkSlateGray, 2) )
                g.DrawCurve(linePen, curvePoints, 0.4f);

            Rectangle hotFormat = new Rectangle(380, y0, 72, 26);
            Rectangle hotPresets = new Rectangle(456, y0, 82, 26);
            DrawToggleLedButton(g, hotFormat, GetCurrentFormatString(), true);
            DrawBevelTransportButton(g, hotPresets, "PRESETS");
            hitRegions["eq_format"] = hotFormat; hitRegions["eq_presets"] = hotPresets;

            int sliderY = y0 + 36;
            using (var smallFont = PxFont.Of("Consolas", 8f, FontStyle.Bold))
            using (var labelFont = PxFont.Of("Tahoma", 7f, FontStyle.Bold))
            using (var bLed = new SolidBrush(Skin.LedBright))
            {
                for (int i = 0; i < 11; i++)
                {
                    // Index 0 sits alone at x 16 and the rest start at 76 with a 46 px pitch, so
                    // index 10 lands at 496. Each track is 22×108, placed 8 px in from its column.
                    int x = i == 0 ? 16 : 76 + (i - 1) * 46;
                    Rectangle track = new Rectangle(x + 8, sliderY + 18, 22, 108);
                    hitRegions["eq_slider_" + i] = track;

                    string dispString = GetEqBandDisplayVal(i);
                    Rectangle readBox = new Rectangle(x - 1, sliderY, 40, 15);
                    g.FillRectangle(Brushes.Black, readBox);
                    g.DrawString(dispString, smallFont, bLed, readBox.X + 2, readBox.Y + 1);

                    float val = eq[i];
                    if (!DrawSkinEqSlider(g, track, val))
                    {
                        // The top colour's red rises with val while green peaks at 0.5. For
                        // example, 0.5 gives (120, 210, 25), and 1 gives (240, 84, 25).
                        using (var lg = new LinearGradientBrush(track, Color.FromArgb(Math.Min(255, (int)(val * 240)), Math.Min(255, (int)((1f - Math.Abs(val - 0.5f)*1.2f)*210)), 25), Color.Black, LinearGradientMode.Vertical))
                            g.FillRectangle(lg, track);
                        Draw3DBevel(g, track, Skin.BevelDark, Skin.BevelMid, 2);

                        int midY = track.Y + track.Height / 2;
                        g.DrawLine(Pens.DarkGray, track.X - 3, midY, track.Right + 3, midY);

                        // The 14 px thumb travels 108 - 18 = 90 px. Val 0 puts its top at
                        // Bottom-16, and val 1 at Bottom-106, which is track.Y + 2.
                        int thumbCy = track.Bottom - 16 - (int)(val * (track.Height - 18));
                        Rectangle thumbRect = new Rectangle(track.X + 2, thumbCy, track.Width - 4, 14);
                        DrawSilverThumb(g, thumbRect);
                    }
                    g.DrawString(labels[i], labelFont, Brushes.Silver, x, track.Bottom + 4);
                }
            }
        }

        /// <summary>
        /// In the user edit layout the list grows to rect.Height - 42 and the log box is skipped.
        /// The lower button rectangles are still computed, but they are neither drawn nor
        /// registered.
        /// </summary>
        private void DrawPlaylistBody(Graphics g, Rectangle rect)
        {
            bool userEditLayout = UserPlEditFrame;
            int tx = rect.X + 12, tw = rect.Width - 24;
            // The box leaves 174 px on the right for the two buttons: 82 + 84 plus gaps.
            Rectangle addBox = new Rectangle(tx, rect.Y + 6, tw - 174, 25);
            g.FillRectangle(Brushes.Black, addBox);
            Draw3DBevel(g, addBox, Skin.BevelDark, Skin.BevelMid, 2);

            Rectangle hotAdd = new Rectangle(tx + tw - 170, rect.Y + 6, 82, 25);
            Rectangle hotPaste = new Rectangle(tx + tw - 84, rect.Y + 6, 84, 25);
            DrawGoldButton(g, hotAdd, "+ QUEUE");
            DrawBevelTransportButton(g, hotPaste, "📋 PASTE");
            hitRegions["pl_add_url"] = hotAdd; hitRegions["pl_paste_clip"] = hotPaste;

            int listH = userEditLayout ? rect.Height - 42 : 152;
            Rectangle tLst = new Rectangle(tx, rect.Y + 36, tw, listH);
            g.FillRectangle(Brushes.Black, tLst);
            Draw3DBevel(g, tLst, Skin.BevelDark, Skin.BevelMid, 2);
            DrawQueueRows(g, tLst);

            if (!userEditLayout)
            {
                Rectangle logList = new Rectangle(tx, tLst.Bottom + 6, tw, 66);
                g.FillRectangle(Brushes.Black, logList);
                Draw3DBevel(g, logList, Skin.BevelDark, Skin.BevelMid, 2);
                using (var logFont = PxFont.Of("Consolas", 8f, FontStyle.Regular))
                using (var bLed = new SolidBrush(Skin.LedBright))
                {
                    int visibleLines = 4;
                    // Shows the last four log entries, or all of them when there are fewer, each
                    // cut to 76 characters on a 14 px line pitch.
                    int startLine = Math.Max(0, consoleLogs.Count - visibleLines);
                    for (int i = startLine; i < consoleLogs.Count; i++)
                    {
                        string tLine = consoleLogs[i];
                        if (tLine.Length > 76) tLine = tLine.Substring(0, 76);
                        g.DrawString(tLine, logFont, bLed, logList.X + 5, logList.Y + 4 + (i - startLine) * 14);
                    }
                }
            }

            // Outside edit layout the buttons sit below the 66 px log box with a 7 px gap.
            int abtnY = userEditLayout ? rect.Bottom + 25 : tLst.Bottom + 6 + 66 + 7;
            int[] bw = userEditLayout
                ? new[] { 54, 54, 52, 84, 54, 54 }
                : new[] { 58, 64, 52, 100, 58, 64};
            int abtnX = tx;
            // Each rectangle advances abtnX by its width plus 4. With the default widths that
            // totals 396 + 24 = 420, so the item-count box starts at tx+420 and fills the rest, at
            // least 60 px wide.
            Rectangle abtnFile = new Rectangle(abtnX, abtnY, bw[0], 26); abtnX += bw[0] + 4;
            Rectangle abtnFolder = new Rectangle(abtnX, abtnY, bw[1], 26); abtnX += bw[1] + 4;
            Rectangle abtnRem = new Rectangle(abtnX, abtnY, bw[2], 26); abtnX += bw[2] + 4;
            Rectangle abtnProc = new Rectangle(abtnX, abtnY, bw[3], 26); abtnX += bw[3] + 4;
            Rectangle abtnM3u = new Rectangle(abtnX, abtnY, bw[4], 26); abtnX += bw[4] + 4;
            Rectangle abtnOut = new Rectangle(abtnX, abtnY, bw[5], 26); abtnX += bw[5] + 4;
            if (!userEditLayout)
            {
                DrawBevelTransportButton(g, abtnFile, "+ FILE");
                DrawBevelTransportButton(g, abtnFolder, "+ DIR");
                DrawBevelTransportButton(g, abtnRem, "- REM");
                DrawGoldButton(g, abtnProc, "⬇ PROCESS");
                DrawBevelTransportButton(g, abtnM3u, "💾 M3U");
                DrawBevelTransportButton(g, abtnOut, "📁 OUT");
                hitRegions["pl_btn_file"] = abtnFile; hitRegions["pl_btn_folder"] = abtnFolder;
                hitRegions["pl_btn_rem"] = abtnRem; hitRegions["pl_btn_runall"] = abtnProc;
                hitRegions["pl_btn_savem3u"] = abtnM3u; hitRegions["pl_btn_dir"] = abtnOut;

                int dirX = abtnX;
                Rectangle dirBox = new Rectangle(dirX, abtnY, Math.Max(60, tx + tw - dirX), 26);
                g.FillRectangle(Brushes.Black, dirBox);
                Draw3DBevel(g, dirBox, Skin.BevelDark, Skin.BevelMid, 1);
                using (var pf = PxFont.Of("Consolas", 9f, FontStyle.Bold))
                using (var pb = new SolidBrush(Skin.LedBright))
                    g.DrawString($"{queue.Count} ITEMS", pf, pb, dirBox.X + 12, dirBox.Y + 6);
            }
        }

        /// <summary>
        /// Draws thickness nested 1 px rings, each inset by i. Top and left edges get the first
        /// colour, bottom and right the second, so passing dark first gives a sunken look. Right-1
        /// and Bottom-1 are used because Rectangle.Right and Bottom are exclusive. A thickness of 0
        /// draws nothing.
        /// </summary>
        private void Draw3DBevel(Graphics g, Rectangle r, Color topLeft, Color bottomRight, int thickness)
        {
            using (var pLight = new Pen(topLeft, 1))
            using (var pDark = new Pen(bottomRight, 1))
            {
                for (int i = 0; i < thickness; i++)
                {
                    g.DrawLine(pLight, r.X + i, r.Y + i, r.Right - 1 - i, r.Y + i);
                    g.DrawLine(pLight, r.X + i, r.Y + i, r.X + i, r.Bottom - 1 - i);
                    g.DrawLine(pDark, r.X + i, r.Bottom - 1 - i, r.Right - 1 - i, r.Bottom - 1 - i);
                    g.DrawLine(pDark, r.Right - 1 - i, r.Y + i, r.Right - 1 - i, r.Bottom - 1 - i);
                }
            }
        }

        /// <summary>
        /// Panel fill, a raised 1 px bevel, then gold text at a fixed 2,1 offset. The text is not
        /// centred, so long labels can run past the button.
        /// </summary>
        private void DrawTinyButton(Graphics g, Rectangle r, string text)
        {
            using (var b = new SolidBrush(Skin.BgPanel)) g.FillRectangle(b, r);
            Draw3DBevel(g, r, Skin.BevelLight, Color.Black, 1);
            using (var f = PxFont.Of("Tahoma", 7f, FontStyle.Bold))
                g.DrawString(text, f, Brushes.Gold, r.X + 2, r.Y + 1);
        }
    }
}
