/*
 * Each UI tick updates the shared progress, marquee and spectrum-bar state and then calls
 * Invalidate, so OnPaint redraws the whole client area from that state. OnUiTick copies VLC time
 * into the live progress fields when no background job is running. It also rebuilds and scrolls
 * the marquee text, and animates bars with a fast rise, slow fall and falling peaks when
 * TryApplyLiveSpectrumBars returns false. OnPaint clears hitRegions and stacks the main, equalizer
 * and playlist windows downward in 1x logical coordinates, with the viewport column at x=550. Each
 * drawing routine registers the rectangles it draws as clickable keys in hitRegions.
 * DrawFilteredImage is one color, geometry and pixelate pipeline shared by the live preview and
 * RenderFilteredExport. lastPreviewImageW carries the preview's width over to exports so their
 * pixel blocks match.
 */
namespace WinampEverything;

public partial class MainForm : Form
{
    // ==========================================
    // UI TICK AND PAINTING
    // ==========================================
    private void OnUiTick(object? sender, EventArgs e)
    {
        // tickCount sets the phase of every sine wave below and paces the marquee to move on every
        // other tick.
        tickCount++;

        // Drop the temporary marquee message once it has expired
        if (marqueeOverride != null && DateTime.UtcNow > marqueeOverrideUntil)
            marqueeOverride = null;

        // If no background job is running but VLC is actively playing, show VLC transport progress
        if (vlcPlayer != null && vlcPlayer.IsPlaying && activeJobId == null)
        {
            isVlcPlaying = true;
            // Time and Length are in milliseconds and are cut to whole seconds by integer
            // division. A Length of 0 still gives vlcLengthSec 1, so the later time display and
            // ETA never divide by or show a zero length.
            long currentMs = vlcPlayer.Time;
            long totalMs = vlcPlayer.Length;
            vlcTimeSec = (int)Math.Max(0, currentMs / 1000);
            vlcLengthSec = (int)Math.Max(1, totalMs / 1000);

            // While the seek slider is being dragged, progress is not overwritten, so the thumb
            // stays under the pointer. The totalMs > 0 guard avoids dividing by zero. Example:
            // 30000 of 120000 ms gives 25.0%.
            if (activeSliderDrag != "seek" && totalMs > 0)
                livePercent = Math.Min(100.0, Math.Max(0.0, (double)currentMs / totalMs * 100.0));

            liveElapsedSec = vlcTimeSec;
            // Remaining time is the clamped length minus the position, floored at 0. Example: a
            // 240 s length at 65 s gives an ETA of 175 s.
            liveEtaSec = Math.Max(0, vlcLengthSec - vlcTimeSec);
        }

        // While an override message is active, marqueeText is left as it was. If none of the three
        // cases below applies, the previous text also stays.
        if (marqueeOverride == null)
        {
            // An index outside the queue, including the -1 for no selection, gives null instead of
            // throwing.
            var selectedItem = (selectedIndex >= 0 && selectedIndex < queue.Count) ? queue[selectedIndex] : null;

            if (activeJobId != null)
            {
                // If the job id is not found in the queue, the selected item is used instead. If
                // there is no selected item either, the label falls back to "TASK".
                var task = queue.Find(x => x.Id == activeJobId) ?? selectedItem;
                string tName = task?.Title.ToUpperInvariant() ?? "TASK";
                // The trailing spaces put a gap between the end of the text and its next repeat as
                // it scrolls.
                marqueeText = $"*** [{livePhase}] {tName} — {livePercent:0.0}% ***     ";
            }
            else if (isVlcPlaying && !string.IsNullOrEmpty(currentPlayingTitle))
            {
                marqueeText = $"*** [VLC PLAYING] {currentPlayingTitle.ToUpperInvariant()} ({FormatTime(vlcTimeSec)} / {FormatTime(vlcLengthSec)}) ***     ";
            }
            else if (selectedItem != null)
            {
                // The position shown is 1-based, so selectedIndex 0 appears as "1.".
                marqueeText = $"*** [{selectedItem.Category.ToString().ToUpper()} DECK] {selectedIndex + 1}. {selectedItem.Title.ToUpperInvariant()} [{selectedItem.Status}] ***     ";
            }
        }

        if (tickCount % 2 == 0)
        {
            // The marquee moves 3 px every second tick, which is 1.5 px per tick on average.
            marqueePixelOffset += 3;
            // Wrap distance depends on the font in use. The classic or sprite font allows 10 px
            // per character plus 3 characters of slack; otherwise it is 8 px per character plus
            // 200. Example: 40 characters wraps at 430 px in the classic case and at 520 px
            // otherwise.
            int maxOff = (classicLayout || (SkinSpritesOn && wsz.Text != null)) ? (marqueeText.Length + 3) * 10 : marqueeText.Length * 8 + 200;
            if (marqueePixelOffset > maxOff) marqueePixelOffset = 0;
        }

        TryApplyIsoFlashProgress();

        // A true return means the bars were already filled from real data, and this whole
        // synthetic animation is skipped.
        if (!TryApplyLiveSpectrumBars())
        {
            // Fallback animation when no live spectrum is available
            bool vlcActive = vlcPlayer != null && vlcPlayer.IsPlaying;
            // Any ping result counts as activity even outside the Net deck.
            bool anyActivity = goatSynthPlaying || activeJobId != null || vlcActive || lastPingMs > 0;
            // Each dB value divided by 24 is added to a 0.55 base. Example: +12 dB gives 1.05, 0
            // dB gives 0.55 and -12 dB gives 0.05.
            float bassB = 0.55f + (float)(GetBassDb() / 24.0);
            float trebB = 0.55f + (float)(GetTrebleDb() / 24.0);
            for (int b = 0; b < NUM_BARS; b++)
            {
                float target = 2f;
                // Low bars follow the bass setting, high bars the treble setting
                float bandGain = b < 6 ? bassB : (b > 12 ? trebB : 1.0f);
                // The Net deck with a ping result is checked before general activity, so ping
                // animation takes priority there.
                if (activeDeck == DeckCategory.Net && lastPingMs > 0)
                {
                    // NET DECK: bars pulse with the ping round-trip time
                    float pingNorm = Math.Max(0.05f, Math.Min(1.0f, lastPingMs / 200.0f));
                    // A shorter round trip gives more energy. Example: 100 ms gives pingNorm 0.5,
                    // so the peak is 17 before the 0..1 sine factor. At 200 ms or more the energy
                    // is 0. The 0.05 floor caps the energy at 32.3.
                    float pingEnergy = (1 - pingNorm) * 34f * (float)(0.5 + 0.5 * Math.Sin(tickCount * 0.25 + b * 0.4));
                    // Boost from recently found open ports
                    float portBoost = lastPortOpenBoost[b];
                    // A per-bar boost of 1.0 adds 18, so a recently found open port can lift a bar
                    // to full height on its own.
                    target = 4f + pingEnergy + (portBoost * 18f);
                }
                else if (anyActivity)
                {
                    // Playback or job activity drives the bars
                    float intensity = activeJobId != null ? 0.85f : (vlcActive ? (volume / 100f) : 0.5f);
                    // During VLC playback the envelope ranges from 0.35 to 1.0 and changes with
                    // the playback second, so bars vary with position instead of only with ticks.
                    double phaseEnvelope = vlcActive ? (0.35 + 0.65 * Math.Abs(Math.Sin(vlcTimeSec * 2.1 + b * 0.33))) : 1.0;
                    // The three terms reach at most 0.5 + 0.35 + 0.45 = 1.3. With gain and
                    // intensity at 1 that gives a target of 49.8, which the 38 cap below limits.
                    double v = (Math.Abs(Math.Sin(tickCount * 0.32 + b * 0.52)) * 0.5 +
                                Math.Abs(Math.Cos(tickCount * 0.47 - b * 0.85)) * 0.35 +
                                (rng.NextDouble() * (vlcActive ? 0.45 : 0.25))) *
                               phaseEnvelope * intensity * bandGain;
                    target = 3f + (float)(v * 36.0);
                }
                else
                {
                    // Idle: gentle low wave
                    target = 2f + (float)Math.Max(0, Math.Sin(tickCount * 0.08 + b * 0.4) * 2.0);
                }

                // Fast rise, slower fall
                if (target > barHeights[b])
                    barHeights[b] = Math.Min(38, target);
                else
                    barHeights[b] = Math.Max(1, barHeights[b] - 1.6f);

                // Floating decaying peaks
                if (barHeights[b] >= peakHeights[b])
                {
                    // A peak that the bar reaches or passes snaps to the bar, and its fall speed
                    // resets.
                    peakHeights[b] = barHeights[b];
                    peakVel[b] = 0;
                }
                else
                {
                    // The fall speeds up like gravity: the peak drops 0.12, then 0.24, then 0.36,
                    // so it is 0.72 lower after three ticks, never going below 1.
                    peakVel[b] += 0.12f;
                    peakHeights[b] = Math.Max(1, peakHeights[b] - peakVel[b]);
                }
            }
        }
        // Invalidate only queues a repaint, so OnPaint runs once per tick with the state set
        // above.
        Invalidate();
    }

    private string FormatTime(int sec)
    {
        // Negative input shows as 00:00.
        if (sec < 0) sec = 0;
        // Minutes are not capped at 59. Example: 3725 s shows as "62:05".
        int m = sec / 60;
        int s = sec % 60;
        return $"{m:D2}:{s:D2}";
    }

    /// <summary>
    /// Everything below is laid out in 1x logical units on a fixed 550 px column grid. The
    /// ScaleTransform maps it to the real pixels, which is why client sizes are divided by UiScale.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;	// PIXEL ART: no anti-alias on pixel art
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

        // Scale for HiDPI readable UI
        float sc = UiScale;
        // Scales within 0.01 of 1 skip the transform, so drawing is not resampled at almost 1x.
        if (Math.Abs(sc - 1f) > 0.01f) g.ScaleTransform(sc, sc);
        // hitRegions is rebuilt on every paint, so only what this frame draws can be clicked.
        hitRegions.Clear();

        if (classicLayout)
        {
            // In classic shade mode only the shade bar is drawn; the early return skips the
            // equalizer, playlist and viewport.
            if (mainShaded)
            {
                DrawClassicShade(g);
                return;
            }
            DrawClassicMain(g);
        }
        else
        {
            // ==========================================
            // OMNI-DECK: framed main window
            // ==========================================
            var mainRect = new Rectangle(0, 0, 550, mainShaded ? 28 : 232);
            // The frame's title bar takes the top 26 px, which is why the bodies here start at y +
            // 26.
            DrawWinampWindowFrame(g, mainRect, "WINAMP EVERYTHING v2.91 [OMNI-DECK]", "main");

            if (!mainShaded)
            {
                var mainBody = new Rectangle(0, 26, 550, mainRect.Height - 26);
                DrawMainWindowBody(g, mainBody);
            }
            else
            {
                // Title only for shade mode
                using var f = PxFont.Of("Consolas", 9f, FontStyle.Bold);
                using var b = new SolidBrush(Skin.LedBright);
                // In shaded mode the title bar shows elapsed time and percent. The return skips
                // every window below, as in the classic shade.
                g.DrawString($"{FormatTime(liveElapsedSec)} | {livePercent:0}%", f, b, 370, 6);
                return;
            }
        }

        // Each window shown moves the next one down by 232. The playlist therefore sits at 232
        // without the equalizer and at 464 with it.
        int yOffset = 232;
        if (showEq)
        {
            // The title follows the deck. It is used only by the framed layout, since
            // DrawClassicEq takes no label.
            var eqLabel = activeDeck == DeckCategory.Image ? "WINAMP PHOTO / IMAGE LAB EQUALIZER"
                : (activeDeck == DeckCategory.Archive
                    ? (SelectedIsDiskImage() ? "WINAMP ISO → USB DD FLASHER" : "WINAMP ARCHIVE / ZIP / HASH EQUALIZER")
                    : "WINAMP 10-BAND MEDIA TRANSCODER EQ");
            if (classicLayout) DrawClassicEq(g, yOffset);
            else
            {
                var eqRect = new Rectangle(0, yOffset, 550, 232);
                DrawWinampWindowFrame(g, eqRect, eqLabel, "eq");
                DrawEqualizerBody(g, new Rectangle(0, yOffset + 26, 550, 206));
            }
            yOffset += 232;
        }

        if (showPl)
        {
            if (classicLayout) DrawClassicPlaylist(g, yOffset);
            else
            {
                // The playlist uses PL_HEIGHT rather than 232 and is last in the column, so
                // yOffset is not advanced after it.
                var plRect = new Rectangle(0, yOffset, 550, PL_HEIGHT);
                DrawWinampWindowFrame(g, plRect, "WINAMP UNIVERSAL QUEUE (DROP ANYTHING)", "pl");
                DrawPlaylistBody(g, new Rectangle(0, yOffset + 26, 550, PL_HEIGHT - 26));
            }
        }

        if (showVid)
        {
            // VIDEO / VIEWPORT WINDOW
            var vidRect = new Rectangle(550, 0, 550, (int)(ClientSize.Height / UiScale));
            // The viewport column sits at x=550 and spans the full logical client height. Its
            // title follows the active deck, falling back to the VLC title for Media or any other
            // deck.
            string vidTitle = "WINAMP VIDEO [OPEN-SOURCE VLC ENGINE]";
            if (activeDeck == DeckCategory.Image) vidTitle = "WINAMP IMAGE LAB [LIVE EQ FILTER PREVIEW]";
            else if (activeDeck == DeckCategory.Doc) vidTitle = "WINAMP DOC [PDF · OCR · BATCH RENAME]";
            else if (activeDeck == DeckCategory.Archive) vidTitle = SelectedIsDiskImage() ? "WINAMP ISO → USB [DD FLASH]" : "WINAMP ARCHIVE & SHA-256 INSPECTOR";
            else if (activeDeck == DeckCategory.Net) vidTitle = "WINAMP NET [LAN PING & PORT SCANNER]";
            else if (activeDeck == DeckCategory.Skin) vidTitle = "WINAMP SKIN LOADER [.WSZ + BUILT-IN PALETTES]";

            // The classic layout takes its title from ClassicVideoTitle, so the title chosen above
            // is used only in the framed layout.
            if (classicLayout) DrawClassicVideoFrame(g, vidRect, ClassicVideoTitle());
            else DrawWinampWindowFrame(g, vidRect, vidTitle, "vid");

            // VIEWPORT BODY (fit client + toolbar)
            DrawViewportBody(g, new Rectangle(550, 26, 550, (int)(ClientSize.Height / UiScale) - 26));
        }
    }

    /// <summary>
    /// Fills the black display area with deck-specific content, then draws a shared five-button
    /// toolbar under it. It registers the buttons as vp_fs and vp_btn1–4 and the skin cards as
    /// skin_card_N.
    /// </summary>
    private void DrawViewportBody(Graphics g, Rectangle body)
    {
        // The insets shrink the display area and the toolbar on each side, so a skin frame edge
        // does not cover them.
        VideoInsets(out int vt, out int vl, out int vr, out int vb);
        // 36 px at the bottom is kept free for the toolbar row drawn at the logical height - vb -
        // 28.
        var displayArea = new Rectangle(550 + vl, vt, 550 - vl - vr, (int)(ClientSize.Height / UiScale) - vt - vb - 36); // 36 = toolbar strip
        g.FillRectangle(Brushes.Black, displayArea);
        Draw3DBevel(g, displayArea, Skin.BevelDark, Skin.BevelMid, 2);
        // Decks not matched here, such as Media, leave the area black for the video output.
        if (activeDeck == DeckCategory.Image)
        {
            if (loadedPreviewSource != null)
            {
                DrawLiveFilteredImagePreview(g, new Rectangle(displayArea.X + 4, displayArea.Y + 4, displayArea.Width - 8, displayArea.Height - 8));
            }
            else
            {
                using var f = PxFont.Of("Consolas", 10f, FontStyle.Bold);
                using var b = new SolidBrush(Skin.LedBright);
                g.DrawString("[DROP ANY IMAGE TO PREVIEW LIVE EQ FILTERS]", f, b, displayArea.X + 40, displayArea.Y + displayArea.Height / 2);
            }
        }
        else if (activeDeck == DeckCategory.Doc)
        {
            using var ffdoc = PxFont.Of("Consolas", 9.5f, FontStyle.Bold);
            using var bbdoc = new SolidBrush(Skin.LedBright);
            int y = displayArea.Y + 12;
            docScreenRect = displayArea;
            var lines = SnapLines(docViewportLines);
            // The scroll offset is clamped so at least three lines stay visible. Example: with 10
            // lines the offset stops at 7.
            if (docScrollOffset > Math.Max(0, lines.Length - 3))
                docScrollOffset = Math.Max(0, lines.Length - 3);
            for (int i = docScrollOffset; i < lines.Length; i++)
            {
                var line = lines[i] ?? "";
                // Lines longer than DocWrapCols + 2 are cut to DocWrapCols - 1 characters plus
                // "...". Example: with 60 columns, a 62-character line is kept whole and a
                // 63-character line shows 59 characters and "...".
                g.DrawString(line.Length > DocWrapCols + 2 ? line.Substring(0, DocWrapCols - 1) + "..." : line, ffdoc, bbdoc, displayArea.X + 10, y);
                y += 18;
                // Drawing stops 24 px above the bottom, leaving room for the scroll counter.
                if (y > displayArea.Bottom - 24) break;
            }
            // The counter shows when the view is scrolled or when the loop stopped on overflow.
            // Example: offset 3 of 20 lines shows "[4/20]".
            if (docScrollOffset > 0 || y > displayArea.Bottom - 24)
                g.DrawString($"[{docScrollOffset + 1}/{lines.Length}] WHEEL TO SCROLL", ffdoc, bbdoc, displayArea.Right - 185, displayArea.Bottom - 20);
        }
        else if (activeDeck == DeckCategory.Archive)
        {
            using (var ff = PxFont.Of("Consolas", 9.5f, FontStyle.Bold))
            using (var bb = new SolidBrush(Skin.LedBright))
            {
                int y = displayArea.Y + 12;
                // Uses the same truncation rule as the Doc view but has no scrolling, so extra
                // lines are not shown.
                foreach (var line in SnapLines(inspectorLines))
                {
                    g.DrawString((line ?? "").Length > DocWrapCols + 2 ? (line ?? "").Substring(0, DocWrapCols - 1) + "..." : (line ?? ""), ff, bb, displayArea.X + 10, y);
                    y += 18;
                    if (y > displayArea.Bottom - 24) break;
                }
            }
        }
        else if (activeDeck == DeckCategory.Net)
        {
            using var ff = PxFont.Of("Consolas", 9.5f, FontStyle.Bold);
            using var bb = new SolidBrush(Skin.LedBright);
            int y = displayArea.Y + 12;
            foreach (var line in SnapLines(netScanLines))
            {
                var lineText = line ?? "";
                // Lines containing "[OPEN]" are cyan and lines containing "CLOSED" are gray.
                // "[OPEN]" is checked first, so a line containing both is cyan.
                Brush lineBrush = lineText.Contains("[OPEN]") ? Brushes.Cyan : (lineText.Contains("CLOSED") ? Brushes.Gray : bb);
                g.DrawString(lineText, ff, lineBrush, displayArea.X + 10, y);
                y += 20;
                if (y > displayArea.Bottom - 24) break;
            }
        }
        else if (activeDeck == DeckCategory.Skin)
        {
            using var ff = PxFont.Of("Consolas", 9.5f, FontStyle.Bold);
            using var fnTitle = PxFont.Of("Consolas", 10.5f, FontStyle.Bold);
            using var fnDesc = PxFont.Of("Tahoma", 8.5f, FontStyle.Regular);
            g.DrawString("DROP A CLASSIC .WSZ SKIN — OR CLICK A BUILT-IN PALETTE:", ff, Brushes.Gold, displayArea.X + 10, displayArea.Y + 8);
            int py = displayArea.Y + 32;
            int palCount = SkinPalette.Presets.Length;
            // The preset cards share the height left under the heading, with a minimum of 58 px.
            // Example: a 500 px area with 5 presets gives (444 / 5) - 6 = 82 px each.
            int cellH = Math.Max(58, (displayArea.Height - 56) / palCount - 6);
            for (int i = 0; i < palCount; i++)
            {
                var pal = SkinPalette.Presets[i];
                var cellRect = new Rectangle(displayArea.X + 10, py, displayArea.Width - 20, cellH);
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(cellRect, pal.BgPanel, pal.BgDark, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillRectangle(b, cellRect);
                Draw3DBevel(g, cellRect, pal.BevelLight, pal.BevelDark, 1);
                bool hilite = (i == skinIndex);
                using (var tb = new SolidBrush(pal.LedBright))
                    g.DrawString((hilite ? "▶ " : "  ") + pal.Name.ToUpperInvariant(), fnTitle, tb, cellRect.X + 12, cellRect.Y + 10);
                g.DrawString(hilite ? "ACTIVE SKIN" : "CLICK TO APPLY", fnDesc, Brushes.Silver, cellRect.X + 14, cellRect.Y + 32);
                using (var db = new SolidBrush(pal.TitleMid)) g.FillRectangle(db, cellRect.Right - 48, cellRect.Y + 12, 32, cellH - 24);
                // The key carries the preset index, so a click can be mapped straight back to
                // SkinPalette.Presets.
                hitRegions["skin_card_" + i] = cellRect;
                py += cellH + 6;
            }
            using (var tb = new SolidBrush(Skin.LedBright))
                g.DrawString("Tip: drag any Winamp 2 .wsz onto this window", fnDesc, tb, displayArea.X + 12, displayArea.Bottom - 22);
        }

        // The toolbar is placed 28 px above the bottom inset, inside the 36 px strip that the
        // display area leaves free.
        int btnY = (int)(ClientSize.Height / UiScale) - vb - 28;
        var btnPlayPause = new Rectangle(550 + vl, btnY, 96, 28);
        var btnSnapOrExport = new Rectangle(550 + vl + 100, btnY, 108, 28);
        var btnConvOrNumber = new Rectangle(550 + vl + 212, btnY, 76, 28);
        var btnInfoOrFlash = new Rectangle(550 + vl + 292, btnY, 72, 28);
        // The fullscreen button is anchored to the right edge at 1100, while the other four run
        // left to right from the left inset with 4 px gaps.
        var btnFull = new Rectangle(1100 - vr - 50, btnY, 50, 28);
        DrawBevelTransportButton(g, btnFull, fullscreenForm != null ? "⛶ EXIT" : "⛶ FS");
        hitRegions["vp_fs"] = btnFull;

        // The labels change with the deck, but the hit-region keys registered after this chain are
        // the same generic vp_btn1–4 for every deck.
        if (activeDeck == DeckCategory.Image)
        {
            DrawGoldButton(g, btnPlayPause, "⬇ EXPORT IMG");
            DrawBevelTransportButton(g, btnSnapOrExport, "🔄 RESET EQ");
            DrawBevelTransportButton(g, btnConvOrNumber, "🎨 .ICO");
            DrawBevelTransportButton(g, btnInfoOrFlash, "⛶ VIEW");
        }
        else if (activeDeck == DeckCategory.Doc)
        {
            DrawGoldButton(g, btnPlayPause, "📄 → PDF");
            DrawBevelTransportButton(g, btnSnapOrExport, "🔤 OCR");
            DrawBevelTransportButton(g, btnConvOrNumber, "🔢 NUMBER");
            DrawBevelTransportButton(g, btnInfoOrFlash, "📁 OPEN");
        }
        else if (activeDeck == DeckCategory.Archive)
        {
            if (SelectedIsDiskImage())
            {
                DrawGoldButton(g, btnPlayPause, "⚡ FLASH USB");
                DrawBevelTransportButton(g, btnSnapOrExport, "◀ USB");
                DrawBevelTransportButton(g, btnConvOrNumber, "USB ▶");
                DrawBevelTransportButton(g, btnInfoOrFlash, "📋 HASH");
            }
            else
            {
                // archiveFmtIdx 2 turns the main action into extraction; any other value creates a
                // ZIP.
                DrawGoldButton(g, btnPlayPause, archiveFmtIdx == 2 ? "📦 EXTRACT" : "📦 CREATE ZIP");
                DrawBevelTransportButton(g, btnSnapOrExport, "➕ ADD FOLDER");
                DrawBevelTransportButton(g, btnConvOrNumber, "📋 HASH");
                DrawBevelTransportButton(g, btnInfoOrFlash, "📁 OPEN");
            }
        }
        else if (activeDeck == DeckCategory.Net)
        {
            DrawGoldButton(g, btnPlayPause, "⚡ SCAN HOST");
            DrawBevelTransportButton(g, btnSnapOrExport, "🏠 NAS .174");
            DrawBevelTransportButton(g, btnConvOrNumber, "🌐 1.1.1.1");
            DrawBevelTransportButton(g, btnInfoOrFlash, "📋 COPY");
        }
        else if (activeDeck == DeckCategory.Skin)
        {
            DrawGoldButton(g, btnPlayPause, "▶ APPLY SKIN");
            DrawBevelTransportButton(g, btnSnapOrExport, "◀ PREV");
            DrawBevelTransportButton(g, btnConvOrNumber, "NEXT ▶");
            DrawBevelTransportButton(g, btnInfoOrFlash, "📁 .WSZ");
        }
        else if (activeDeck == DeckCategory.Media)
        {
            DrawGoldButton(g, btnPlayPause, (vlcPlayer != null && vlcPlayer.IsPlaying) ? "❚❚ PAUSE" : "▶ PLAY");
            DrawBevelTransportButton(g, btnSnapOrExport, "⚡ STREAM URL");
            DrawBevelTransportButton(g, btnConvOrNumber, "📸 SNAP");
            DrawBevelTransportButton(g, btnInfoOrFlash, "ℹ STREAMS");
        }
        hitRegions["vp_btn1"] = btnPlayPause;
        hitRegions["vp_btn2"] = btnSnapOrExport;
        hitRegions["vp_btn3"] = btnConvOrNumber;
        hitRegions["vp_btn4"] = btnInfoOrFlash;

        // Status counter / right slot in viewport transport bar, between the fourth button and the
        // fullscreen button
        var statusSlotRect = new Rectangle(btnInfoOrFlash.Right + 4, btnY, btnFull.X - btnInfoOrFlash.Right - 8, 28);
        // The status slot fills whatever width is left between the fourth button and the
        // fullscreen button, minus 4 px of margin on each side.
        g.FillRectangle(Brushes.Black, statusSlotRect); Draw3DBevel(g, statusSlotRect, Skin.BevelDark, Skin.BevelMid, 1);
        using (var f = PxFont.Of("Consolas", 8.5f, FontStyle.Bold))
        using (var b = new SolidBrush(Skin.LedBright))
        {
            // "VLC READY" is also the text for a deck not matched below.
            string statusText = "VLC READY";
            if (activeDeck == DeckCategory.Media) statusText = (vlcPlayer != null && vlcPlayer.IsPlaying) ? $"{FormatTime(vlcTimeSec)}/{FormatTime(vlcLengthSec)}" : "VLC READY";
            else if (activeDeck == DeckCategory.Image) statusText = $"SCALE {GetImgScalePct()}%";
            else if (activeDeck == DeckCategory.Doc) statusText = "DOC READY";
            else if (activeDeck == DeckCategory.Archive) statusText = SelectedIsDiskImage() ? (CurrentUsbTarget != null ? "USB D" + CurrentUsbTarget.DiskNumber : "NO USB") : "ZIP LV " + GetZipLevel();
            else if (activeDeck == DeckCategory.Net) statusText = "PORTS READY";
            else if (activeDeck == DeckCategory.Skin) statusText = UiScale.ToString("0.##") + "x UI";
            g.DrawString(statusText, f, b, statusSlotRect.X + 6, statusSlotRect.Y + 7);
        }
    }

    /// <summary>
    /// Any exception from filtering or drawing is swallowed, so a bad image leaves the black area
    /// instead of breaking the paint.
    /// </summary>
    private void DrawLiveFilteredImagePreview(Graphics g, Rectangle bounds)
    {
        if (loadedPreviewSource == null) return;
        try
        {
            DrawFilteredImage(g, loadedPreviewSource, bounds, letterbox: true, drawHud: true, geometry: true);
        }
        catch { }
    }

    /// <summary>
    /// The HUD reports loadedPreviewFullSize when drawing the loaded preview and that size is set,
    /// rather than the bitmap's own size.
    /// </summary>
    private void DrawFilteredImage(Graphics g, Bitmap source, Rectangle bounds, bool letterbox, bool drawHud, bool geometry = false)
    {
        // Same pipeline for the on-screen preview and the export.
        // geometry:true applies rotate/flip to the source before drawing (preview only).
        var fullSize = (source == loadedPreviewSource && !loadedPreviewFullSize.IsEmpty)
            ? loadedPreviewFullSize : source.Size;
        // With the EQ off, rotation, flip, the color matrix, gamma and pixelate are all bypassed.
        int rot = eqEnabled ? GetImgRotateDeg() : 0;
        bool flip = eqEnabled && GetImgFlipX();
        if (geometry && (rot != 0 || flip)) source = OrientedPreview(source, rot, flip);
        // Brightness becomes an additive offset where 100 adds 1.0 to each channel. Contrast
        // multiplies the color terms, so 0 leaves them as they are.
        float brightf = GetImgBrightness() / 100f;
        float contrastf = 1.0f + GetImgContrast() / 100f;
        float sf = GetImgSaturationPct() / 100f;
        float sep = GetImgSepiaPct() / 100f;

        // Saturation blends each channel toward a weighted gray. At sf = 1 the diagonal is 1 and
        // the rest 0, which is the identity; at sf = 0 every output channel gets 0.3086 R + 0.6094
        // G + 0.0820 B.
        float r_r = (0.3086f * (1f - sf)) + sf;
        float r_g = (0.6094f * (1f - sf));
        float r_b = (0.0820f * (1f - sf));

        float g_r = (0.3086f * (1f - sf));
        float g_g = (0.6094f * (1f - sf)) + sf;
        float g_b = (0.0820f * (1f - sf));

        float b_r = (0.3086f * (1f - sf));
        float b_g = (0.6094f * (1f - sf));
        float b_b = (0.0820f * (1f - sf)) + sf;

        // Combine saturation, contrast, sepia and brightness into one ColorMatrix
        var cm = new System.Drawing.Imaging.ColorMatrix(
            new float[][]
            {
                new float[] { r_r * contrastf + sep * 0.39f, g_r * contrastf + sep * 0.34f, b_r * contrastf + sep * 0.27f, 0f, 0f },
                new float[] { r_g * contrastf + sep * 0.76f, g_g * contrastf + sep * 0.68f, b_g * contrastf + sep * 0.53f, 0f, 0f },
                new float[] { r_b * contrastf + sep * 0.18f, g_b * contrastf + sep * 0.16f, b_b * contrastf + sep * 0.13f, 0f, 0f },
                new float[] { 0f, 0f, 0f, 1.0f, 0f },
                new float[] { brightf, brightf, brightf, 0f, 1f }
            }
        );

        using var ia = new System.Drawing.Imaging.ImageAttributes();
        if (eqEnabled)
        {
            // GDI+ multiplies a row vector by this matrix. Row i is how much input channel i adds
            // to each output column, and the fifth row adds brightf to R, G and B.
            ia.SetColorMatrix(cm);
            ia.SetGamma((float)GetImgGamma());
        }

        // Calculations for preview size and letterbox positioning
        int dx = bounds.X; int dy = bounds.Y; int dw = bounds.Width; int dh = bounds.Height;
        // Fits the source inside the bounds and keeps its aspect ratio. Example: 1600x900 in
        // 400x300 gives 400x225 at dy + 37. A 900x1600 source overflows the height, so it becomes
        // 168x300 at dx + 116.
        if (letterbox)
        {
            var srcRatio = (float)source.Width / Math.Max(1, source.Height);
            dw = bounds.Width;
            dh = (int)(dw / srcRatio);
            if (dh > bounds.Height)
            {
                dh = bounds.Height;
                dw = (int)(dh * srcRatio);
            }
            dx = bounds.X + (bounds.Width - dw) / 2;
            dy = bounds.Y + (bounds.Height - dh) / 2;
        }

        // Pixelate: downscale, then nearest-neighbor scale-up
        int px = eqEnabled ? GetImgPixelate() : 1;
        if (px > 1)
        {
            // The preview records its width so the export, drawn without the HUD, uses the same
            // block size.
            if (drawHud) lastPreviewImageW = dw;
            // Without HUD (export), reuse the last preview width so the block size matches the preview
            int baseW = drawHud ? dw : (lastPreviewImageW > 0 ? lastPreviewImageW : dw);
            // Example: pixelate 8 at width 400 with height 225 gives a 50x28 buffer. Both sides
            // are held to at least 8 px.
            int tw = Math.Max(8, baseW / px);
            // The product is taken in long so large sizes cannot overflow int before the division.
            int th = Math.Max(8, (int)((long)tw * dh / Math.Max(1, dw)));
            using var small = new Bitmap(tw, th);
            using (var ig = Graphics.FromImage(small))
            {
                ig.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                // Filters are applied while drawing into the small buffer, so the nearest-neighbor
                // upscale below needs no attributes.
                ig.DrawImage(source, new Rectangle(0, 0, tw, th), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, ia);
            }
            // The caller's interpolation mode is restored, because export and paint depend on the
            // mode they set.
            var prev = g.InterpolationMode;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImage(small, new Rectangle(dx, dy, dw, dh));
            g.InterpolationMode = prev;
        }
        else
        {
            g.DrawImage(source, new Rectangle(dx, dy, dw, dh),
                        0, 0, source.Width, source.Height, GraphicsUnit.Pixel, ia);
        }

        // Draw dimensions diagnostics watermark overlay
        if (drawHud)
        {
            using var f = PxFont.Of("Consolas", 8.5f, FontStyle.Bold);
            using var b = new SolidBrush(Skin.LedBright);
            // 90/270 rotation swaps output width and height
            bool swap = rot == 90 || rot == 270;
            // Example: a 1920x1080 source at 90° and 50% scale gives 540x960.
            int outW = (swap ? fullSize.Height : fullSize.Width) * GetImgScalePct() / 100;
            int outH = (swap ? fullSize.Width : fullSize.Height) * GetImgScalePct() / 100;
            string final = $"{fullSize.Width}x{fullSize.Height} -> {outW}x{outH} {GetCurrentFormatString()}";
            if (rot != 0) final += $" ROT {rot}"; if (flip) final += " MIRROR";
            if (!eqEnabled) final += "  (EQ OFF: SLIDERS BYPASSED)";
            // The HUD strip is as wide as its text plus 10 px, but no wider than the preview
            // bounds.
            int hw = Math.Min(bounds.Width - 8, (int)g.MeasureString(final, f).Width + 10);
            g.FillRectangle(Brushes.Black, bounds.X + 4, bounds.Bottom - 20, hw, 18);
            g.DrawString(final, f, b, bounds.X + 8, bounds.Bottom - 18);
        }
    }

    /// <summary>Centers the bitmap on a transparent square canvas of the given size.</summary>
    private static Bitmap CenterOnSquare(Bitmap b, int size)
    {
        // A bitmap larger than size gets negative offsets, so it is cropped evenly on all sides.
        // The caller owns the returned bitmap.
        var sq = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(sq)) { g.Clear(Color.Transparent); g.DrawImage(b, (size - b.Width) / 2, (size - b.Height) / 2, b.Width, b.Height); }
        return sq;
    }

    /// <summary>
    /// letterbox:false stretches the source to the full target. Rotation is applied after drawing,
    /// so targetW and targetH are the size before rotation; 800x600 rotated 90° is returned as
    /// 600x800.
    /// </summary>
    private Bitmap? RenderFilteredExport(Bitmap source, int targetW, int targetH)
    {
        // Same DrawFilteredImage pipeline as the on-screen preview, so the export
        // matches what is shown; rotate/flip are applied afterwards.
        var export = new Bitmap(targetW, targetH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(export))
        {
            // Clearing to transparent keeps the alpha channel empty wherever nothing is drawn.
            g.Clear(Color.Transparent);
            // Pixelated exports keep hard block edges. Otherwise, and with the EQ off, the scale-up
            // is bicubic.
            g.InterpolationMode = eqEnabled && GetImgPixelate() > 1
                ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // geometry is left false here so rotate and flip happen only once, after drawing, on
            // the export bitmap.
            DrawFilteredImage(g, source,
                new Rectangle(0, 0, targetW, targetH), letterbox: false, drawHud: false);
        }
        int rot = eqEnabled ? GetImgRotateDeg() : 0;
        if (rot == 90) export.RotateFlip(RotateFlipType.Rotate90FlipNone);
        else if (rot == 180) export.RotateFlip(RotateFlipType.Rotate180FlipNone);
        else if (rot == 270) export.RotateFlip(RotateFlipType.Rotate270FlipNone);
        // The mirror runs after the rotation, in the same order as the preview, where
        // OrientedPreview takes both rot and flip.
        if (eqEnabled && GetImgFlipX()) MirrorX(export);
        return export;
    }
}
