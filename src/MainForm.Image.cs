using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Media.Ocr;
using QrEncoder = global::ZXing.QrCode.Internal.Encoder;
using QrLevel = global::ZXing.QrCode.Internal.ErrorCorrectionLevel;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // The selected picture for the live Image Lab preview, at most 1600 px on its longer side
        private Bitmap loadedPreviewSource;
        private string loadedPreviewPath;
        private Size loadedPreviewFullSize;
        // The preview's drawn width: the export reuses it so its pixelate blocks match the preview
        private int lastPreviewImageW;
        // The preview turned by the ROT/FLIP sliders, kept until the picture or the sliders change
        private Bitmap orientedPreview;
        private (Bitmap Of, int Rot, bool Flip) orientedPreviewKey;

        // gdi32 and user32 are Windows'. Where the host has neither (Mono maps gdi32 to libgdiplus,
        // which has no AddFontResourceW), the font goes to the desktop's font system (fontconfig)
        // and the broadcast does nothing.
        [DllImport("gdi32", CharSet = CharSet.Unicode, EntryPoint = "AddFontResourceW")]
        private static extern int GdiAddFontResource(string file);
        [DllImport("user32", EntryPoint = "SendMessageTimeoutW")]
        private static extern IntPtr User32SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SystemParametersInfoW")]
        private static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);

        private static int AddFontResourceW(string file)
        {
            try { return GdiAddFontResource(file); }
            catch (TypeLoadException) { return AddFontToFontconfig(file); }
        }
        // A copy in the user's fonts folder (~/.local/share/fonts), then fc-cache: the number of fonts
        // fontconfig then lists from the copy, 0 (and no copy) when it takes none or fails
        private static int AddFontToFontconfig(string file)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fonts", "WinampEverything");
            string dest = Path.Combine(dir, Path.GetFileName(file));
            try
            {
                Directory.CreateDirectory(dir);
                File.Copy(file, dest, true);
                RunWithTimeout(ToolStart("fc-cache", new[] { dir }), 60000, out _, out _);
                int n = (RunWithTimeout(ToolStart("fc-list", new[] { "--format", "%{file}\n" }), 60000, out _, out _) ?? "").Split('\n').Count(l => l == dest);
                if (n > 0) return n;
            }
            catch (Exception) { }
            try { File.Delete(dest); } catch { }
            return 0;
        }
        private static IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result)
        {
            result = IntPtr.Zero;
            try { return User32SendMessageTimeout(hWnd, msg, wParam, lParam, flags, timeout, out result); }
            catch (TypeLoadException) { return IntPtr.Zero; }
        }

        /// <summary>Decodes a picture from a copy of its bytes, so the file is never locked, and turns it
        /// upright by its EXIF orientation. The caller disposes the bitmap.</summary>
        private static Bitmap LoadOrientedBitmap(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (var ms = new MemoryStream(bytes))
            using (var img = Image.FromStream(ms))
            {
                var bmp = new Bitmap(img);
                // EXIF orientations 2-8 name the turn, then the mirror, that put the stored pixels upright
                int orientation = ExifOrientation(bytes);
                if (orientation is 3 or 4) bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                else if (orientation is 5 or 6) bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                else if (orientation is 7 or 8) bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                if (orientation is 2 or 4 or 5 or 7) MirrorX(bmp);
                return bmp;
            }
        }

        // Mono's GDI+ (libgdiplus) leaves a bitmap as it was on a mirror with no turn, while a turn
        // with a mirror works: so the mirror is made as a turn-and-mirror, then a turn on.
        private static void MirrorX(Bitmap b)
        {
            b.RotateFlip(RotateFlipType.Rotate90FlipX);
            b.RotateFlip(RotateFlipType.Rotate90FlipNone);
        }

        /// <summary>Tag 0x0112 of a JPEG's EXIF block, 1 when there is none. It is read from the bytes
        /// because Mono's GDI+ (libgdiplus) gives no EXIF properties.</summary>
        private static int ExifOrientation(byte[] f)
        {
            try
            {
                if (f[0] != 0xFF || f[1] != 0xD8) return 1;
                // JPEG segments: FF, marker, 2-byte big-endian length that counts itself
                for (int p = 2; f[p] == 0xFF && f[p + 1] != 0xDA; p += 2 + ((f[p + 2] << 8) | f[p + 3]))
                {
                    if (f[p + 1] != 0xE1 || Encoding.ASCII.GetString(f, p + 4, 6) != "Exif\0\0") continue;
                    // The TIFF header names the byte order: "II" little-endian, "MM" big-endian
                    int t = p + 10;
                    bool le = f[t] == 'I';
                    int U16(int o) => le ? f[o] | (f[o + 1] << 8) : (f[o] << 8) | f[o + 1];
                    int ifd = t + (le ? U16(t + 4) | (U16(t + 6) << 16) : (U16(t + 4) << 16) | U16(t + 6));
                    // 12-byte entries: tag, type, count, then the SHORT value itself
                    for (int i = 0, n = U16(ifd); i < n; i++)
                        if (U16(ifd + 2 + i * 12) == 0x0112) return U16(ifd + 2 + i * 12 + 8);
                    return 1;
                }
            }
            catch (IndexOutOfRangeException) { }
            return 1;
        }

        /// <summary>The preview source turned by the ROT slider, then mirrored by FLIP (the export's order).
        /// Cached; the caller does not dispose it.</summary>
        private Bitmap OrientedPreview(Bitmap src, int rotDeg, bool flipX)
        {
            if (orientedPreview != null && orientedPreviewKey == (src, rotDeg, flipX)) return orientedPreview;
            ClearOrientedPreview();
            var o = Rotated(src, rotDeg == 90 ? RotateFlipType.Rotate90FlipNone : rotDeg == 180 ? RotateFlipType.Rotate180FlipNone
                : rotDeg == 270 ? RotateFlipType.Rotate270FlipNone : RotateFlipType.RotateNoneFlipNone);
            if (flipX) MirrorX(o);
            orientedPreviewKey = (src, rotDeg, flipX);
            return orientedPreview = o;
        }

        private void ClearOrientedPreview()
        {
            orientedPreview?.Dispose();
            orientedPreview = null;
        }

        /// <summary>A new bitmap of b through a 5x5 colour matrix.</summary>
        private static Bitmap Matrixed(Bitmap b, float[][] m)
        {
            var o = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(o))
            using (var ia = new ImageAttributes())
            {
                ia.SetColorMatrix(new ColorMatrix(m));
                g.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, ia);
            }
            return o;
        }

        /// <summary>A new bitmap of b at w x h (1 px at least).</summary>
        private static Bitmap Resized(Bitmap b, int w, int h, InterpolationMode mode)
        {
            var o = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(o))
            using (var ia = new ImageAttributes())
            {
                g.InterpolationMode = mode;
                // Half-pixel offset keeps nearest-neighbour blocks aligned; the mirrored wrap stops the
                // smooth modes from pulling a dark edge in from outside the picture.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                ia.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(b, new Rectangle(0, 0, o.Width, o.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, ia);
            }
            return o;
        }

        private static Bitmap TwiceTheSize(Bitmap b) => Resized(b, b.Width * 2, b.Height * 2, InterpolationMode.HighQualityBicubic);

        private static Bitmap SquareOnWhite(Bitmap src, int size) => FitOn(src, size, size, Color.White);

        /// <summary>src scaled to fit inside w x h, centred on a canvas of the given colour.</summary>
        private static Bitmap FitOn(Bitmap src, int w, int h, Color back)
        {
            var o = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            float s = Math.Min((float)w / src.Width, (float)h / src.Height);
            int dw = Math.Max(1, (int)Math.Round(src.Width * s)), dh = Math.Max(1, (int)Math.Round(src.Height * s));
            using (var g = Graphics.FromImage(o))
            {
                g.Clear(back);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, (w - dw) / 2, (h - dh) / 2, dw, dh);
            }
            return o;
        }

        /// <summary>The pictures decoded upright and fitted to w x h; files that will not decode are
        /// logged and left out.</summary>
        private List<Bitmap> QueuedPhotosFitted(List<string> files, int w, int h, Color back, string tag)
        {
            var fitted = new List<Bitmap>();
            foreach (var f in files)
            {
                try { using (var b = LoadOrientedBitmap(f)) fitted.Add(FitOn(b, w, h, back)); }
                catch (Exception ex) { AddLog($"[{tag}] left out {Path.GetFileName(f)}: {ex.Message}"); }
            }
            return fitted;
        }

        // The local pictures in the queue, each by its saved output where there is one
        private List<string> QueuedPhotoFiles() =>
            queue.Where(q => q.IsLocal && q.Category == DeckCategory.Image).Select(SourceFileOf).Where(p => p != null).ToList();

        // The queued photos as a 1080p video, 3 s each, upright and fitted on black
        private void PhotoSlideshow()
        {
            var files = QueuedPhotoFiles();
            if (files.Count < 2) { ShowOverrideMarquee("QUEUE TWO OR MORE PHOTOS FIRST", 4000); return; }
            ShowOverrideMarquee("PREPARING THE SLIDESHOW...", 30000);
            string outFile = UniqueOut(BaseWithoutOurSuffix(files[0]), "slideshow", "mp4");
            Task.Run(() =>
            {
                string dir = Path.Combine(Path.GetTempPath(), "WinampEverything", "slideshow-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var frames = QueuedPhotosFitted(files, 1920, 1080, Color.Black, "SLIDESHOW");
                for (int i = 0; i < frames.Count; i++) using (frames[i]) frames[i].Save(Path.Combine(dir, i.ToString("D4") + ".png"), ImageFormat.Png);
                BeginInvoke(new Action(() =>
                {
                    if (frames.Count < 2) { try { Directory.Delete(dir, true); } catch { } ShowOverrideMarquee("FEWER THAN TWO OF THEM ARE PICTURES - SEE LOG", 5000); return; }
                    // One frame every 3 s in, 30 fps out so every player seeks in it
                    string[] args = { "-y", "-framerate", "1/3", "-i", Path.Combine(dir, "%04d.png"), "-vf", "fps=30,format=yuv420p",
                        "-c:v", "libx264", "-movflags", "+faststart", outFile };
                    RunFfmpegJob("slideshow", "SLIDESHOW", args, outFile, frames.Count * 3, false, f =>
                    {
                        try { Directory.Delete(dir, true); } catch { }
                        AddLog($"[SLIDESHOW] {frames.Count} photos -> {Path.GetFileName(f)}");
                        ShowOverrideMarquee("SLIDESHOW MADE - IT IS IN THE QUEUE", 5000);
                        QueueResultFile(f, DeckCategory.Media, true);
                    });
                }));
            });
        }

        // The queued photos on one picture: a near-square grid of 600 px cells on white
        private void PhotoCollage()
        {
            var files = QueuedPhotoFiles();
            if (files.Count < 2) { ShowOverrideMarquee("QUEUE TWO OR MORE PHOTOS FIRST", 4000); return; }
            ShowOverrideMarquee("MAKING THE COLLAGE...", 30000);
            Task.Run(() =>
            {
                const int cell = 600, gap = 12;
                var tiles = QueuedPhotosFitted(files, cell, cell, Color.White, "COLLAGE");
                try
                {
                    if (tiles.Count < 2) { ShowOverrideMarquee("FEWER THAN TWO OF THEM ARE PICTURES - SEE LOG", 5000); return; }
                    // 5 photos give 3 columns and 2 rows
                    int cols = (int)Math.Ceiling(Math.Sqrt(tiles.Count)), rows = (tiles.Count + cols - 1) / cols;
                    string outFile = UniqueOut(BaseWithoutOurSuffix(files[0]), "collage", "jpg");
                    using (var sheet = new Bitmap(gap + cols * (cell + gap), gap + rows * (cell + gap)))
                    {
                        using (var g = Graphics.FromImage(sheet))
                        {
                            g.Clear(Color.White);
                            for (int i = 0; i < tiles.Count; i++)
                                g.DrawImage(tiles[i], gap + i % cols * (cell + gap), gap + i / cols * (cell + gap), cell, cell);
                        }
                        SaveImageAs(sheet, outFile, "jpg");
                    }
                    AddLog($"[COLLAGE] {tiles.Count} photos -> {Path.GetFileName(outFile)}");
                    ShowOverrideMarquee("COLLAGE MADE - IT IS IN THE IMAGE LAB", 5000);
                    QueueResultFile(outFile, DeckCategory.Image, true);
                }
                catch (Exception ex) { AddLog("[COLLAGE] " + ex.Message); ShowOverrideMarquee("COLLAGE FAILED - SEE LOG", 5000); }
                finally { tiles.ForEach(t => t.Dispose()); }
            });
        }

        // The picture as the desktop background, filling the screen (cropped, not stretched)
        private void SetAsWallpaper(string path)
        {
            if (path == null || !File.Exists(path)) { ShowOverrideMarquee("PICK A PHOTO IN THE QUEUE FIRST"); return; }
            try
            {
                string full = Path.GetFullPath(path);
                // Style 10 is "Fill"; Windows reads it when the wallpaper is set, so it goes first
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop"))
                {
                    key.SetValue("WallpaperStyle", "10");
                    key.SetValue("TileWallpaper", "0");
                }
                bool ok;
                // SPI_SETDESKWALLPAPER (20), saved to the profile (1) and announced to running apps (2).
                // A host without that user32 call has its own desktop take the picture.
                try { ok = SystemParametersInfo(20, 0, full, 1 | 2); }
                catch (TypeLoadException) { ok = DesktopWallpaper.Set(full); }
                if (!ok) throw new Exception("Windows did not take it as a wallpaper (error " + Marshal.GetLastWin32Error() + ")");
                AddLog("[WALLPAPER] " + full);
                ShowOverrideMarquee("IT IS THE DESKTOP WALLPAPER NOW", 5000);
            }
            catch (Exception ex) { AddLog("[WALLPAPER] " + ex.Message); ShowOverrideMarquee("WALLPAPER NOT SET - SEE LOG", 5000); }
        }

        // The picture's main colours: hex codes copied and shown in the marquee and log
        private void MakePalette(string path)
        {
            if (path == null || !File.Exists(path)) { ShowOverrideMarquee("PICK A PHOTO IN THE QUEUE FIRST"); return; }
            Task.Run(() =>
            {
                string hex;
                try { using (var bmp = LoadOrientedBitmap(path)) hex = string.Join(" ", MainColours(bmp, 6).Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}")); }
                catch (Exception ex) { AddLog("[PALETTE] " + ex.Message); ShowOverrideMarquee("COULD NOT READ THAT PICTURE", 4000); return; }
                BeginInvoke(new Action(() =>
                {
                    AddLog("[PALETTE] " + Path.GetFileName(path) + ": " + hex);
                    CopyText(hex, "PALETTE COPIED: " + hex);
                }));
            });
        }

        /// <summary>The most common colours: the picture shrunk to 64 px, its pixels sorted into boxes of
        /// 16 levels per channel, and the average of each big box, biggest first, skipping one too close
        /// to a colour already picked. Mostly transparent pixels do not count.</summary>
        private static List<Color> MainColours(Bitmap b, int count)
        {
            var boxes = new Dictionary<int, long[]>();
            float s = 64f / Math.Max(b.Width, b.Height);
            using (var small = Resized(b, (int)(b.Width * s), (int)(b.Height * s), InterpolationMode.HighQualityBilinear))
                for (int y = 0; y < small.Height; y++)
                    for (int x = 0; x < small.Width; x++)
                    {
                        Color c = small.GetPixel(x, y);
                        if (c.A < 128) continue;
                        int k = (c.R >> 4) << 8 | (c.G >> 4) << 4 | c.B >> 4;
                        if (!boxes.TryGetValue(k, out var sum)) boxes[k] = sum = new long[4];
                        sum[0] += c.R; sum[1] += c.G; sum[2] += c.B; sum[3]++;
                    }
            var picked = new List<Color>();
            foreach (var sum in boxes.Values.OrderByDescending(v => v[3]))
            {
                var c = Color.FromArgb((int)(sum[0] / sum[3]), (int)(sum[1] / sum[3]), (int)(sum[2] / sum[3]));
                if (picked.All(p => Math.Abs(p.R - c.R) + Math.Abs(p.G - c.G) + Math.Abs(p.B - c.B) > 60)) picked.Add(c);
                if (picked.Count == count) break;
            }
            return picked;
        }

        // OCR of a picture: the recognised text is copied and shown in the doc viewer
        private void CopyTextInPicture(string path)
        {
            if (path == null || !File.Exists(path)) { ShowOverrideMarquee("PICK A PHOTO IN THE QUEUE FIRST"); return; }
            ShowOverrideMarquee("READING THE TEXT IN IT...", 30000);
            Task.Run(() =>
            {
                string png = Path.Combine(Path.GetTempPath(), "we_ocr_" + Guid.NewGuid().ToString("N") + ".png");
                string text;
                try
                {
                    // Upright and as PNG, whatever the picture's format or camera turn
                    using (var bmp = LoadOrientedBitmap(path)) bmp.Save(png, ImageFormat.Png);
                    text = TryWindowsOcr(png);
                }
                catch (Exception ex) { AddLog("[OCR] " + ex.Message); ShowOverrideMarquee("COULD NOT READ THAT PICTURE", 4000); return; }
                finally { try { File.Delete(png); } catch { } }
                if (text == null) { ShowOverrideMarquee("NO OCR HERE - ADD A LANGUAGE WITH OCR IN WINDOWS' SETTINGS", 6000); return; }
                if (string.IsNullOrWhiteSpace(text)) { ShowOverrideMarquee("NO TEXT FOUND IN IT", 4000); return; }
                text = text.Trim();
                AddLog("[OCR] " + Path.GetFileName(path) + ": " + Clip(text.Replace('\n', ' '), 80));
                ShowDocText("=== TEXT IN " + Path.GetFileName(path).ToUpperInvariant() + " ===", text);
                BeginInvoke(new Action(() => CopyText(text, "TEXT COPIED FROM THE PICTURE")));
            });
        }

        /// <summary>Text in a PNG by Windows' own OCR engine, in the user's languages; null when this
        /// machine has none.</summary>
        private string TryWindowsOcr(string pngPath)
        {
            try
            {
                var engine = OcrEngine.TryCreateFromUserProfileLanguages();
                return engine == null ? null : engine.RecognizeAsync(pngPath).GetAwaiter().GetResult().Text;
            }
            catch (Exception ex) { AddLog("[OCR] " + ex.Message); return null; }
        }
    }

    // QR codes of links and text: ZXing's encoder makes the matrix at level M
    internal static class QrCode
    {
        /// <summary>The modules, [x, y] with true = dark; null when the text is over 2,331 UTF-8 bytes (the
        /// most a version-40 code at level M holds).</summary>
        public static bool[,] Encode(string text)
        {
            if (Encoding.UTF8.GetByteCount(text) > 2331) return null;
            var hints = new Dictionary<global::ZXing.EncodeHintType, object>();
            // Plain ASCII needs no character-set marker; anything else is sent as UTF-8
            if (text.Any(c => c > 127)) hints[global::ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8";
            try
            {
                var m = QrEncoder.encode(text, QrLevel.M, hints).Matrix;
                var modules = new bool[m.Width, m.Height];
                for (int y = 0; y < m.Height; y++)
                    for (int x = 0; x < m.Width; x++) modules[x, y] = m[x, y] == 1;
                return modules;
            }
            catch (global::ZXing.WriterException) { return null; }
        }

        /// <summary>Black modules of scale px on white, with the 4-module quiet zone readers need.</summary>
        public static Bitmap Render(bool[,] modules, int scale)
        {
            int n = modules.GetLength(0);
            var bmp = new Bitmap((n + 8) * scale, (n + 8) * scale, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (modules[x, y]) g.FillRectangle(Brushes.Black, (x + 4) * scale, (y + 4) * scale, scale, scale);
            }
            return bmp;
        }
    }
}
