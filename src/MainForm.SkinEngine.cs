/*
 * Loads a Winamp .wsz skin archive into sprite sheets and visualizer brushes, then draws the
 * clock, scrolling text, transport buttons, seek, volume and EQ sliders and title-bar parts by
 * cropping fixed cells from those sheets and scaling them up with nearest-neighbour sampling. Each
 * draw helper returns false, or hands back the caller's fallback, when the needed sheet or cell is
 * missing, so the caller paints its own look instead. The same partial class handles form
 * start-up, closing and keyboard shortcuts. OnLoad reads settings and starts a two-minute
 * autosave, OnFormClosing waits briefly for running jobs before a final save, and SaveSettings
 * writes everything as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using LibVLCSharp.Shared;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;

namespace WinampEverything
{
    public partial class MainForm
    {
        // ───────── Winamp skin engine (.wsz support) ─────────
        // .wsz skins are zip archives of sprite sheets (BMP or PNG) with canonical pixel layouts.
        // Each control is cropped from the active skin when it has the sheet.

        void LoadWszSprites(string wszPath)
        {
            // The skin is built in a local object and only swapped into wsz once every entry has
            // been read, so an exception part-way leaves the current skin in place and the catch
            // disposes the half-built one.
            WszSprites ws = new WszSprites { Name = Path.GetFileNameWithoutExtension(wszPath) };
            try
            {
                using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.OpenRead(wszPath))
                {
                    foreach (System.IO.Compression.ZipArchiveEntry e in z.Entries)
                    {
                        // Folder entries in a zip archive have an empty Name, so skipping them
                        // leaves only files; because Name drops the folder path, a sheet stored in
                        // a subfolder still matches.
                        if (String.IsNullOrEmpty(e.Name))
                        {
                            continue;
                        }

                        // Lowercasing makes "Main.BMP" and "main.bmp" select the same case below.
                        string nm = Path.GetFileNameWithoutExtension(e.Name).ToLowerInvariant();
                        string ext = Path.GetExtension(e.Name).ToLowerInvariant();
                        // viscolor.txt is text, not an image, so it is read before the sprite-name
                        // filter would reject it.
                        if (nm == "viscolor" && ext == ".txt")
                        {
                            using (StreamReader r = new StreamReader(e.Open()))
                            {
                                ws.VisColors = ParseVisColors(r.ReadToEnd());
                            }
                            continue;
                        }

                        if (Array.IndexOf(SpriteNames, nm) < 0 || (ext != ".bmp" && ext != ".png"))
                        {
                            continue;
                        }

                        Bitmap sheet;
                        // The entry is copied into memory first, so the bitmap decoder gets a
                        // seekable stream rather than the zip entry stream.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (Stream es = e.Open())
                            {
                                es.CopyTo(ms);
                            }

                            ms.Position = 0;
                            using (Bitmap src = new Bitmap(ms))
                            {
                                // Copying into a fresh Bitmap detaches the pixels from the
                                // MemoryStream; a GDI+ bitmap built straight on a stream needs
                                // that stream to stay open, and this one is disposed at the end of
                                // the using block.
                                sheet = new Bitmap(src);
                            }
                        }

                        switch (nm)
                        {
                            case "main": ws.Main = sheet; break;
                            case "titlebar": ws.TitleBar = sheet; break;
                            case "cbuttons": ws.CButtons = sheet; break;
                            // A plain numbers sheet is kept only if no nums_ex sheet arrived
                            // first, and nums_ex always replaces it. Either archive order
                            // therefore ends with the nums_ex sheet and NumbersEx set.
                            case "numbers":
                                if (ws.Numbers == null)
                                {
                                    ws.Numbers = sheet;
                                }
                                else
                                {
                                    sheet.Dispose();
                                }

                                break;
                            case "nums_ex": // the digits plus a '-' (minus sign)
                                ws.Numbers?.Dispose();
                                ws.Numbers = sheet;
                                // NumbersEx lets DrawSkinClock take the minus sign from cell 11 of
                                // this sheet.
                                ws.NumbersEx = true;
                                break;
                            case "text": ws.Text = sheet; break;
                            case "posbar": ws.PosBar = sheet; break;
                            case "volume": ws.Volume = sheet; break;
                            case "eqmain": ws.EqMain = sheet; break;
                            case "playpaus": ws.PlayPaus = sheet; break;
                            case "balance": ws.Balance = sheet; break;
                            case "monoster": ws.MonoSter = sheet; break;
                            case "shufrep": ws.ShufRep = sheet; break;
                            case "pledit": ws.PlEdit = sheet; break;
                            case "video": ws.Video = sheet; break;
                            case "gen": ws.Gen = sheet; break;
                        }
                    }
                }

                // ParseVisColors returns either null or at least 24 colours, so indices up to 23
                // are in range. Entry 0 is the background, 1 the grid, 2 to 17 the sixteen bar
                // colours, 20 the scope and 23 the peak; entries 18, 19, 21 and 22 are not read
                // here.
                if (ws.VisColors != null)
                {
                    ws.VisBrushes = new SolidBrush[16];
                    for (int i = 0; i < 16; i++)
                    {
                        ws.VisBrushes[i] = new SolidBrush(ws.VisColors[2 + i]);
                    }

                    ws.VisBg = new SolidBrush(ws.VisColors[0]);
                    ws.VisGrid = new SolidBrush(ws.VisColors[1]);
                    ws.VisScope = new SolidBrush(ws.VisColors[20]);
                    ws.VisPeak = new SolidBrush(ws.VisColors[23]);
                }

                // Parts is just the number of non-null entries in this list and is used only in
                // the log line below.
                ws.Parts = new object[] { ws.Main, ws.TitleBar, ws.CButtons, ws.Numbers, ws.Text, ws.PosBar,
                                          ws.Volume, ws.EqMain, ws.PlayPaus, ws.VisColors, ws.Balance, ws.MonoSter,
                                          ws.ShufRep, ws.PlEdit, ws.Video }.Count(o => o != null);
                // The previous skin is disposed only after its replacement is fully built, and
                // then the field is pointed at the new one.
                wsz?.Dispose();
                wsz = ws;
                AddLog($"[WSZ SKIN] {ws.Parts} sprite sheets from {Path.GetFileName(wszPath)}: " +
                       string.Join(" ", new[] { ws.Numbers != null ? "numbers" : null, ws.Text != null ? "text" : null,
                           ws.CButtons != null ? "cbuttons" : null, ws.PosBar != null ? "posbar" : null,
                           ws.Volume != null ? "volume" : null, ws.EqMain != null ? "eqmain" : null,
                           ws.PlayPaus != null ? "playpaus" : null, ws.TitleBar != null ? "titlebar" : null,
                           ws.VisColors != null ? "viscolor" : null }.Where(x => x != null)));
            }
            catch (Exception ex)
            {
                // Sheets and brushes already loaded into the partial skin are released; wsz still
                // refers to the earlier skin.
                ws.Dispose();
                AddLog("[WSZ SKIN] sprites not loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes the first "r,g,b" triple on each line after stripping any // comment, clamps each
        /// channel to 255 and stops at 24 colours. For example "24,33,41, // background" gives
        /// RGB(24,33,41), and "300,0,0" gives RGB(255,0,0).
        /// </summary>
        static Color[] ParseVisColors(string text)
        {
            List<Color> list = new List<Color>();
            // Splitting on '\n' leaves a trailing '\r' on CRLF files; the regex ignores it.
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line;
                // The comment is cut off before matching so that numbers written inside a comment
                // are not taken as colours.
                int comment = trimmed.IndexOf("//", StringComparison.Ordinal);
                if (comment >= 0)
                {
                    trimmed = trimmed.Substring(0, comment);
                }

                Match m = Regex.Match(trimmed, @"(\d+)\s*,\s*(\d+)\s*,\s*(\d+)");
                if (m.Success)
                {
                    list.Add(Color.FromArgb(Math.Min(255, int.Parse(m.Groups[1].Value)),
                                            Math.Min(255, int.Parse(m.Groups[2].Value)),
                                            Math.Min(255, int.Parse(m.Groups[3].Value))));
                    // Stopping at 24 keeps the array at exactly the indices LoadWszSprites reads.
                    if (list.Count == 24)
                    {
                        break;
                    }
                }
            }

            // With fewer than 24 colours the result is null, no visualizer brushes are built, and
            // every SkinVis helper returns its fallback.
            return list.Count >= 24 ? list.ToArray() : null;
        }

        /// <summary>
        /// Copies the source cell (sx, sy, sw, sh) into dst, scaling as needed. It returns false
        /// without drawing when the sheet is missing, the cell runs past the sheet's edge or dst is
        /// empty, which is how callers detect a skin that lacks a part. Nearest-neighbour sampling
        /// keeps 2x pixel art crisp, and the Half pixel offset stops edge pixels from bleeding in
        /// from neighbouring cells. Both modes are restored afterwards, so the caller's Graphics
        /// state is unchanged.
        /// </summary>
        static bool Sprite(Graphics g, Bitmap src, int sx, int sy, int sw, int sh, Rectangle dst)
        {
            if (src == null || sx < 0 || sy < 0 || sx + sw > src.Width || sy + sh > src.Height ||
                dst.Width <= 0 || dst.Height <= 0)
            {
                return false;
            }

            InterpolationMode oim = g.InterpolationMode;
            PixelOffsetMode opm = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(src, dst, sx, sy, sw, sh, GraphicsUnit.Pixel);
            g.InterpolationMode = oim;
            g.PixelOffsetMode = opm;
            return true;
        }

        /// <summary>
        /// Digits are 9x13 cells laid side by side in the numbers sheet and drawn at double size,
        /// 18x26, starting 30 px right and 6 px down inside the clock box. Each character advances
        /// 18 px and each colon 8 px.
        /// </summary>
        bool DrawSkinClock(Graphics g, Rectangle clockBox, string clockStr)
        {
            if (!SkinSpritesOn || wsz.Numbers == null || wsz.Numbers.Height < 13)
            {
                return false;
            }

            int x = clockBox.X + 30;
            int y = clockBox.Y + 6;
            foreach (char c in clockStr)
            {
                // The colon is not taken from the sheet; it is drawn as two 4x4 squares in the LED
                // colour.
                if (c == ':')
                {
                    using (Brush b = new SolidBrush(Skin.LedBright))
                    {
                        g.FillRectangle(b, x + 2, y + 7, 4, 4);
                        g.FillRectangle(b, x + 2, y + 14 + 2, 4, 4);
                    }

                    x += 8;
                    continue;
                }

                // A digit maps to cells 0 to 9. A '-' maps to cell 11 with a nums_ex sheet, and
                // any other character, including '-' without nums_ex, maps to cell 10. For "-3:07"
                // with a plain numbers sheet, '-' reads source x = 90 and '3' reads x = 27.
                int idx = char.IsDigit(c) ? c - '0' : (c == '-' && wsz.NumbersEx ? 11 : 10);
                // If a sheet is too narrow to hold the minus cell, for example narrower than 108
                // px for cell 11, Sprite fails and the '-' is drawn as a 12x3 bar instead. Other
                // failed cells are left blank.
                if (!Sprite(g, wsz.Numbers, idx * 9, 0, 9, 13, new Rectangle(x, y, 18, 26)) && c == '-')
                {
                    using (Brush b = new SolidBrush(Skin.LedBright))
                    {
                        g.FillRectangle(b, x + 3, y + 12, 12, 3);
                    }
                }

                x += 2 * 9;
            }

            // The return value is true once the sheet is tall enough, even if some characters
            // could not be drawn.
            return true;
        }

        bool DrawSkinPlayState(Graphics g, Rectangle clockBox)
        {
            if (!SkinSpritesOn || wsz.PlayPaus == null)
            {
                return false;
            }

            // In the 9x9 row, column 0 is for "PLAY", column 1 for "PAUSE" and column 2 for any
            // other state; the chosen cell is drawn at 18x18.
            int col = playState == "PLAY" ? 0 : playState == "PAUSE" ? 1 : 2;
            return Sprite(g, wsz.PlayPaus, col * 9, 0, 9, 9, new Rectangle(clockBox.X + 3, clockBox.Y + 10, 18, 18));
        }

        int SkinTextWidth(string text)
        {
            // Each character is 10 px wide, matching the 2 x 5 advance in DrawSkinText, so callers
            // can size or centre text before drawing it. A null string measures 0.
            return (text ?? "").Length * 2 * 5;
        }

        bool DrawSkinText(Graphics g, string text, int x, int y)
        {
            // The text sheet must hold three glyph rows 6 px tall, which is 18 px in total.
            if (!SkinSpritesOn || wsz.Text == null || wsz.Text.Height < 18)
            {
                return false;
            }

            string t = text ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                // Input is uppercased so that both cases find the same glyph in the row lookups.
                char c = char.ToUpperInvariant(t[i]);
                int row;
                int col;
                // A space, and any character not found in the rows, uses row 2 column 5. The
                // column limits of 28 and 5 keep lookups within the cells this code reads from
                // each row.
                if (c == ' ')
                {
                    row = 2;
                    col = 5;
                }
                else if ((col = TextRow0.IndexOf(c)) >= 0 && col < 28)
                {
                    row = 0;
                }
                else if ((col = TextRow1.IndexOf(c)) >= 0)
                {
                    row = 1;
                }
                else if ((col = TextRow2.IndexOf(c)) >= 0 && col < 5)
                {
                    row = 2;
                }
                else
                {
                    row = 2;
                    col = 5;
                }

                // A glyph at row r, column c is read from (c*5, r*6); row 1 column 3, for example,
                // reads from (15, 6). It is drawn at 10x12, and a failed Sprite just leaves a gap
                // while x still advances.
                Sprite(g, wsz.Text, col * 5, row * 6, 5, 6, new Rectangle(x, y, 2 * 5, 2 * 6));
                x += 2 * 5;
            }

            return true;
        }

        bool DrawSkinTransport(Graphics g, Rectangle r, string label)
        {
            if (!SkinSpritesOn || wsz.CButtons == null)
            {
                return false;
            }

            // Buttons sit 23 px apart along the top of the cbuttons sheet and are 18 px tall; an
            // unrecognised label returns false so the caller draws its own button.
            int idx;
            switch (label)
            {
                case "|<<": idx = 0; break; // PREVIOUS
                case "▶": idx = 1; break;   // PLAY
                case "❚❚": idx = 2; break; // PAUSE
                case "■": idx = 3; break;   // STOP
                case ">>|": idx = 4; break; // NEXT
                case "⏏": idx = 5; break;   // EJECT
                default: return false;
            }

            if (idx == 5) // Open is 22x16; centre it in the slot
            {
                // Eject is read from x = 114 and drawn at 44x32, offset (slot width - 44) / 2 from
                // the slot's left edge.
                return Sprite(g, wsz.CButtons, 114, 0, 22, 16, new Rectangle(r.X + (r.Width - 44) / 2, r.Y, 44, 32));
            }

            int w = idx == 4 ? 22 : 23; // Next is 22 wide
            // Buttons are drawn at double size and 2 px above the slot; Stop, at index 3, is read
            // from x = 69.
            return Sprite(g, wsz.CButtons, idx * 23, 0, w, 18, new Rectangle(r.X, r.Y - 2, w * 2, 36));
        }

        bool DrawSkinSeekBar(Graphics g, Rectangle seekRect, double pct)
        {
            if (!SkinSpritesOn || wsz.PosBar == null)
            {
                return false;
            }

            // The track is at most 248 px of the first 10 rows and is stretched to fill seekRect;
            // a sheet that is too short returns false before any thumb is drawn.
            if (!Sprite(g, wsz.PosBar, 0, 0, Math.Min(248, wsz.PosBar.Width), 10, seekRect))
            {
                return false;
            }

            // pct is expected to run from 0 to 100. At 0 the thumb starts at X + 2; at 100 it
            // starts at X + Width - 40, so its 38 px width ends 2 px inside the right edge. With
            // Width 442 and pct 50, the thumb starts at X + 202.
            int thumb = seekRect.X + 2 + (int)((seekRect.Width - 42) * (pct / 100.0));
            // The thumb cell is 29x10 at x = 248 and is stretched to 38 px; whether this draw
            // succeeds does not change the result.
            Sprite(g, wsz.PosBar, 248, 0, 29, 10, new Rectangle(thumb, seekRect.Y + 2, 38, seekRect.Height - 4));
            return true;
        }

        bool DrawSkinHSlider(Graphics g, Rectangle r, float norm)
        {
            if (!SkinSpritesOn || wsz.Volume == null)
            {
                return false;
            }

            // The volume sheet stacks 28 background frames 15 px apart, each 68x13. norm from 0 to
            // 1 picks frame Math.Round(norm*27), so 0.5 gives 13.5, which rounds to the even value
            // 14.
            int frame = Math.Max(0, Math.Min(27, (int)Math.Round(norm * 27)));
            if (!Sprite(g, wsz.Volume, 0, frame * 15, 68, 13, r))
            {
                return false;
            }

            // The thumb's left edge runs from X + 1 at norm 0 to X + Width - 15 at norm 1.
            int tx = r.X + 1 + (int)(norm * (r.Width - 16));
            // Sheets shorter than 433 px have no thumb cell at (15,422), so the built-in silver
            // thumb is drawn instead.
            if (!Sprite(g, wsz.Volume, 15, 422, 14, 11, new Rectangle(tx, r.Y + 1, 14, r.Height - 2)))
            {
                DrawSilverThumb(g, new Rectangle(tx, r.Y + 1, 14, r.Height - 2));
            }

            return true;
        }

        // One 14px-wide, 63px-tall EQ band.
        bool DrawSkinEqSlider(Graphics g, Rectangle slotRect, float norm)
        {
            if (!SkinSpritesOn || wsz.EqMain == null)
            {
                return false;
            }

            // EQ slider backgrounds sit in two rows of 14 frames, 15 px apart from x = 13, with
            // the rows at y = 164 and y = 229. Frame 20, for example, is read from (103, 229).
            int frame = Math.Max(0, Math.Min(27, (int)Math.Round(norm * 27)));
            if (!Sprite(g, wsz.EqMain, 13 + (frame % 14) * 15, 164 + (frame / 14) * 65, 14, 63, slotRect))
            {
                return false;
            }

            // A higher norm moves the thumb up: norm 1 puts its top at Y + 2 and norm 0 at Bottom
            // - 16.
            int ty = slotRect.Bottom - 16 - (int)(norm * (slotRect.Height - 18));
            Rectangle thumbRect = new Rectangle(slotRect.X + 2, ty, slotRect.Width - 4, 14);
            if (!Sprite(g, wsz.EqMain, 0, 164, 11, 11, thumbRect))
            {
                DrawSilverThumb(g, thumbRect);
            }

            return true;
        }

        Color SkinEqCurveColor(Color fallback)
        {
            // The size check keeps the sampled pixel (115, 303) inside the sheet; GetPixel is
            // still wrapped in a try so that any failure also returns the fallback.
            if (!SkinSpritesOn || wsz.EqMain == null || wsz.EqMain.Width < 116 || wsz.EqMain.Height < 313)
            {
                return fallback;
            }

            try
            {
                return wsz.EqMain.GetPixel(115, 313 - 10);
            }
            catch
            {
                return fallback;
            }
        }

        bool DrawSkinTitleStrip(Graphics g, Rectangle titleRect)
        {
            // A skin titlebar sheet is used when present; otherwise the classic layout falls back
            // to the built-in sheet, and the modern layout draws nothing.
            Bitmap sheet = (SkinSpritesOn && wsz.TitleBar != null) ? wsz.TitleBar : (classicLayout ? Base.TitleBar : null);
            if (sheet == null)
            {
                return false;
            }

            // The two sheets are told apart by reference, because the strip is read from row 0 of
            // a skin sheet but from row 57 of the built-in one.
            bool skinSheet = sheet != Base.TitleBar;
            // The strip starts at x = 27 and is at most 275 px wide and 11 px tall, stretched to
            // titleRect.
            return Sprite(g, sheet, 27, skinSheet ? 0 : 57, Math.Min(275, sheet.Width - 27), 11, titleRect);
        }

        bool DrawSkinTitleButton(Graphics g, Rectangle r, string which)
        {
            // The title row's own buttons live in titlebar.bmp: shade toggle (0,18), close (18,0).
            Bitmap sheet = (SkinSpritesOn && wsz.TitleBar != null) ? wsz.TitleBar : (classicLayout ? Base.TitleBar : null);
            if (sheet == null)
            {
                return false;
            }

            int sx;
            int sy;
            if (which == "close")
            {
                sx = 18;
                sy = 0;
            }
            else if (which == "shade")
            {
                sx = 0;
                sy = 18;
            }
            else
            {
                return false;
            }

            // The 9x9 cell is drawn at 16x16, offset (slot width - 16) / 2 from the slot's left
            // edge; any other name returns false.
            return Sprite(g, sheet, sx, sy, 9, 9, new Rectangle(r.X + (r.Width - 16) / 2, r.Y, 16, 16));
        }

        // Visualizer colours (viscolor.txt)
        Brush SkinVisBar(float ratio, Brush fallback)
        {
            if (!SkinSpritesOn || wsz.VisBrushes == null)
            {
                return fallback;
            }

            // ratio is clamped to 0..1 and mapped in reverse onto the 16 bar brushes. Ratio 1
            // gives brush 0, which is viscolor entry 2, and ratio 0.4 gives 15 - 6 = 9.
            int idx = 15 - (int)Math.Round(Math.Max(0f, Math.Min(1f, ratio)) * 15); // gradient runs top→bottom
            return wsz.VisBrushes[Math.Max(0, Math.Min(15, idx))];
        }

        Brush SkinVisPeak(Brush fallback)
        {
            // These getters return the same skin brush instance on every call, or the caller's
            // fallback when sprites are off or no viscolor was loaded.
            return (SkinSpritesOn && wsz.VisPeak != null) ? wsz.VisPeak : fallback;
        }

        Brush SkinVisBg(Brush fallback)
        {
            return (SkinSpritesOn && wsz.VisBg != null) ? wsz.VisBg : fallback;
        }

        Brush SkinVisGrid(Brush fallback)
        {
            return (SkinSpritesOn && wsz.VisGrid != null) ? wsz.VisGrid : fallback;
        }

        Color SkinVisScope(Color fallback)
        {
            return (SkinSpritesOn && wsz.VisScope != null) ? wsz.VisScope.Color : fallback;
        }

        string SettingsPath => Path.Combine(BaseDir, "WinampEverything.ini");

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // KeyPreview routes key presses to OnKeyDown before the focused child control gets
            // them, which is what makes the shortcuts global.
            KeyPreview = true;
            try
            {
                // Settings and screen fitting are each wrapped on their own, so a failure in one
                // is only logged and start-up continues.
                LoadSettings();
            }
            catch (Exception ex)
            {
                AddLog("[SETTINGS] not loaded: " + ex.Message);
            }

            try
            {
                FitToScreenOnStart();
            }
            catch (Exception ex)
            {
                AddLog("[SIZE] " + ex.Message);
            }

            // A 120000 ms interval autosaves every two minutes; a WinForms timer ticks on the UI
            // thread, so SaveSettings reads the form's state on that thread.
            settingsTimer = new System.Windows.Forms.Timer { Interval = 120000 };
            settingsTimer.Tick += (s, a) => SaveSettings();
            settingsTimer.Start();
            StartDailyMaintenance();
            if (showHelpAtStart)
            {
                // The flag is cleared before the help is shown, so it appears at most once per
                // start.
                showHelpAtStart = false;
                ShowWhatToDrop();
            }

            AddLog("[KEYS] Z X C V B transport · L open · Ctrl+L URL · Alt+E/L/V EQ/playlist/video · Ctrl+T time · Ctrl+D size · Ctrl+A on top · Ctrl+W shade · Up/Down volume · Del remove · Esc clear");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The prompt is skipped during a Windows shutdown, and its default button is No. Any
            // answer other than Yes cancels the close.
            if (isoFlashing && e.CloseReason != CloseReason.WindowsShutDown &&
                MessageBox.Show(this,
                    "A USB stick is being written. Closing stops the write: before the stick is erased it keeps everything; after that it is left blank or half written.\n\nClose anyway?",
                    "WINAMP EVERYTHING — USB WRITE RUNNING",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            if (isoFlashing)
            {
                StopActiveJob(false);
            }

            if (recCapture != null || (activeProcess != null && !activeProcess.HasExited))
            {
                try
                {
                    StopActiveJob(false);
                    // For up to 40 x 50 ms (2 s), the loop pumps messages so that stop handlers
                    // needing the UI thread can finish. Exceptions are swallowed so the form still
                    // closes and saves.
                    for (int i = 0; i < 40 && (recCapture != null || (activeProcess != null && !activeProcess.HasExited)); i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                }
                catch
                {
                }
            }

            // The final save runs after jobs are stopped and on every close that is not cancelled.
            SaveSettings();
            base.OnFormClosing(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // While the URL box has focus only Escape is handled, clearing the box and dropping
            // focus; every other key is left for the box to receive as typing.
            if (urlTextBox != null && urlTextBox.Focused)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    urlTextBox.Text = "";
                    ActiveControl = null;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }

                return;
            }

            bool ctrl = e.Control;
            bool alt = e.Alt;
            // "plain" means neither Ctrl nor Alt is held; Shift does not count.
            bool plain = !e.Control && !e.Alt;
            string region = null;
            // Each key combination sets at most one of region or action. A region is replayed as a
            // left click at (0,0) through HandleRegionClick, so keyboard and mouse take the same
            // path.
            Action action = null;
            switch (e.KeyCode)
            {
                case Keys.Z:
                    if (plain) region = "tr_prev";
                    break;
                case Keys.X:
                    if (plain) region = "tr_play";
                    break;
                case Keys.C:
                    if (plain) region = "tr_pause";
                    break;
                case Keys.V:
                    if (plain) region = "tr_stop";
                    else if (alt) region = "btn_toggle_vid";
                    else if (ctrl) action = PasteLikeDrop;
                    break;
                case Keys.B:
                    if (plain) region = "tr_next";
                    break;
                case Keys.L:
                    if (ctrl)
                    {
                        action = () =>
                        {
                            urlTextBox?.Focus();
                            urlTextBox?.SelectAll();
                            ShowOverrideMarquee("OPEN URL: PASTE A LINK AND PRESS ENTER", 1800);
                        };
                    }
                    else if (alt)
                    {
                        region = "btn_toggle_pl";
                    }
                    else
                    {
                        region = "pl_btn_file";
                    }

                    break;
                case Keys.E:
                    if (alt) region = "btn_toggle_eq";
                    break;
                case Keys.T:
                    if (ctrl) region = "clock_box";
                    break;
                case Keys.D:
                    if (ctrl) region = "btn_uiscale";
                    break;
                case Keys.D3:
                    if (alt) action = OpenSongInfoForSelected;
                    break;
                case Keys.A:
                    if (ctrl) region = "btn_pin";
                    break;
                case Keys.W:
                    if (ctrl) region = "btn_shade";
                    break;
                case Keys.Delete:
                    if (plain) region = "pl_btn_rem";
                    break;
                case Keys.F:
                    if (plain && showVid) action = ToggleFullscreen;
                    break;
                case Keys.R:
                    if (ctrl) action = ToggleRecording;
                    break;
                case Keys.Escape:
                    action = () => marqueeOverride = null;
                    break;
                case Keys.Up:
                    if (plain)
                    {
                        action = () =>
                        {
                            // Volume moves in steps of 2 and is clamped to 0..100, so 99 becomes
                            // 100 and 1 becomes 0, then the new level is applied to playback
                            // straight away.
                            volume = Math.Min(100, volume + 2);
                            ApplyLiveVlcDsp();
                            ShowOverrideMarquee($"VOLUME: {volume}%", 1800);
                        };
                    }

                    break;
                case Keys.Down:
                    if (plain)
                    {
                        action = () =>
                        {
                            volume = Math.Max(0, volume - 2);
                            ApplyLiveVlcDsp();
                            ShowOverrideMarquee($"VOLUME: {volume}%", 1800);
                        };
                    }

                    break;
            }

            if (region != null)
            {
                HandleRegionClick(region, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                e.Handled = true;
                e.SuppressKeyPress = true;
                Invalidate();
                return;
            }

            if (action != null)
            {
                action();
                e.Handled = true;
                e.SuppressKeyPress = true;
                Invalidate();
            }
        }

        static string Floats(float[] values)
        {
            // Invariant culture keeps '.' as the decimal point, so commas in locales such as
            // German cannot clash with the list separator; 0.12345 is written as "0.123".
            return string.Join(",", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        static void ReadFloats(string s, float[] into)
        {
            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            // Only as many values as fit in the array are read. Extra values are ignored, missing
            // or unparsable ones leave the slot unchanged, and parsed ones are clamped to 0..1:
            // "0.5,abc,1.7" into four slots gives 0.5, unchanged, 1, unchanged.
            string[] parts = s.Split(',');
            for (int i = 0; i < parts.Length && i < into.Length; i++)
            {
                if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    into[i] = Math.Max(0f, Math.Min(1f, v));
                }
            }
        }

        void SaveSettings()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("; Winamp Everything settings - delete this file to reset");
                // A scale the user chose, which is any value of 0 or more, is saved in preference
                // to the current index.
                sb.AppendLine("uiScaleV2=" + (uiScaleChosen >= 0 ? uiScaleChosen : uiScaleIndex));
                if (!fitScreen)
                {
                    // fitScreen is written only when it is off.
                    sb.AppendLine("fitScreen=0");
                }

                // When the window is minimized or maximized, RestoreBounds gives its normal
                // position, so that position is saved instead.
                Point loc = WindowState == FormWindowState.Normal ? Location : RestoreBounds.Location;
                sb.AppendLine("winX=" + loc.X.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("winY=" + loc.Y.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("showEq=" + (showEq ? 1 : 0));
                sb.AppendLine("showPl=" + (showPl ? 1 : 0));
                sb.AppendLine("showVid=" + (showVid ? 1 : 0));
                sb.AppendLine("alwaysOnTop=" + (alwaysOnTop ? 1 : 0));
                sb.AppendLine("visMode=" + visMode);
                sb.AppendLine("volume=" + volume);
                // The media format is stored by its name rather than by its index.
                sb.AppendLine("mediaFmt=" + mediaFormats[mediaFmtIdx]);
                sb.AppendLine("imageFmtIdx=" + imageFmtIdx);
                sb.AppendLine("archiveFmtIdx=" + archiveFmtIdx);
                sb.AppendLine("embedSubs=" + (embedSubs ? 1 : 0));
                sb.AppendLine("sponsorBlock=" + (sponsorBlock ? 1 : 0));
                sb.AppendLine("eqEnabled=" + (eqEnabled ? 1 : 0));
                sb.AppendLine("autoAdvance=" + (autoAdvanceQueue ? 1 : 0));
                sb.AppendLine("clockRemaining=" + (clockRemainingMode ? 1 : 0));
                sb.AppendLine("audioVisualizer=" + audioVisualizer);
                sb.AppendLine("skinIndex=" + skinIndex);
                sb.AppendLine("lastMaintenance=" + lastMaintenanceDay);
                sb.AppendLine("classic=" + (classicLayout ? 1 : 0));
                sb.AppendLine("plHeight=" + plHeightLogical);
                sb.AppendLine("autoUpdate=" + (autoUpdate ? 1 : 0));
                sb.AppendLine("wsz=" + loadedWszPath);
                sb.AppendLine("mediaEq=" + Floats(mediaEq));
                sb.AppendLine("docEq=" + Floats(docEq));
                if (!string.IsNullOrEmpty(puckTeam))
                {
                    sb.AppendLine("puckTeam=" + puckTeam);
                }

                sb.AppendLine("imageEq=" + Floats(imageEq));
                sb.AppendLine("archiveEq=" + Floats(archiveEq));
                sb.AppendLine("netNasHost=" + netNasHost);
                sb.AppendLine("netPublicHost=" + netPublicHost);
                // The whole file is rewritten on each call, and any failure is only logged because
                // this runs from the timer and during closing.
                File.WriteAllText(SettingsPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                AddLog("[SETTINGS] not saved: " + ex.Message);
            }
        }
    }
}
