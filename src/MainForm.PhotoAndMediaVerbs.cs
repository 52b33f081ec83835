using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.RegularExpressions;

namespace WinampEverything;

public partial class MainForm : Form
{
    // A plain mirror goes through MirrorX: Mono's GDI+ leaves the bitmap as it was on RotateNoneFlipX.
    static Bitmap Rotated(Bitmap src, RotateFlipType t) { var o = new Bitmap(src); if (t == RotateFlipType.RotateNoneFlipX) MirrorX(o); else o.RotateFlip(t); return o; }

    /// <summary>Saves in whatever format the ext names - Save() alone writes PNG bytes into a .jpg file.</summary>
    void SaveImageAs(Bitmap bmp, string outPath, string ext)
    {
        switch (ext)
        {
            case "jpg":
                // First() throws if no JPEG encoder is installed; RunPhotoVerb's catch reports
                // that as a failure.
                var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var p = new EncoderParameters(1))
                {
                    // JPEG has no alpha (it renders transparency as black). Flatten onto white first so a
                    // transparent PNG converts to a clean, usable photo, which is what people expect.
                    using var flat = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppRgb);
                    using (var g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height); }
                    // The encoder quality is on a 0..100 scale, and this sets it to 92.
                    p.Param[0] = new EncoderParameter(Encoder.Quality, 92L);
                    flat.Save(outPath, jpeg, p);
                }
                return;
            case "bmp": bmp.Save(outPath, ImageFormat.Bmp); return;
            case "gif": bmp.Save(outPath, ImageFormat.Gif); return;   // single frame
            case "ico":
                using (var canvas = new Bitmap(256, 256, PixelFormat.Format32bppArgb))
                {
                    // Icons are square, photos are not. Fit inside the square and leave the gap transparent
                    // rather than stretching the image out of shape.
                    float scl = Math.Min(256f / bmp.Width, 256f / bmp.Height);
                    // The scale fits the longer side to 256 px; a 1000x500 photo gives scl 0.256
                    // and 256x128, centred 64 px from the top. Each side is kept at 1 px or more
                    // so a very thin image still draws.
                    int w2 = Math.Max(1, (int)(bmp.Width * scl)), h2 = Math.Max(1, (int)(bmp.Height * scl));
                    using (var g = Graphics.FromImage(canvas)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(bmp, (256 - w2) / 2, (256 - h2) / 2, w2, h2); }
                    SaveBitmapAsValidIco(canvas, outPath);
                }
                return;
            case "webp":
                // .NET has no encoder for it, and the shipped ffmpeg has one - so write a PNG and hand it over.
                string tmp = outPath + ".tmp.png"; bmp.Save(tmp, ImageFormat.Png);
                var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, CreateNoWindow = true };
                foreach (var a in new[] { "-v", "error", "-y", "-i", tmp, "-quality", "88", outPath }) psi.ArgumentList.Add(a);
                // The wait is capped at 30 s. Success is judged only by whether the output file
                // exists, not by ffmpeg's exit code.
                using (var p = Process.Start(psi)!) p.WaitForExit(30000);
                try { File.Delete(tmp); } catch { }
                // "-y" lets ffmpeg overwrite, so this check only proves that a file is there at
                // outPath.
                if (!File.Exists(outPath)) throw new Exception("ffmpeg could not write WebP");
                return;
            default: bmp.Save(outPath, ImageFormat.Png); return;
        }
    }

    /// <summary>The output format for a verb that keeps the source's: JPEG spellings become jpg, and
    /// anything SaveImageAs cannot write back becomes png.</summary>
    static string KeepFormatExt(string path)
    {
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Both spellings are written as ".jpg", so the JPEG case in SaveImageAs is the one that
        // handles them.
        if (ext == "jpeg" || ext == "jfif") return "jpg";
        // ico is not kept here, so an icon run through a keep-format verb comes out as PNG.
        return ext is "jpg" or "png" or "bmp" or "gif" or "webp" ? ext : "png";
    }

    /// <summary>Image in, image out. `op` works on a decoded copy of the source, and the result is saved
    /// next to the source under a unique name with `suffix`, then added to the queue right after it.</summary>
    void RunPhotoVerb(string suffix, Func<Bitmap, Bitmap> op, string? targetExt = null)
    {
        // The selected row's image: its saved output when that file exists, else its own file.
        QueueItem? it = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
        // A row that already has a saved output is edited from that file, so edits stack.
        // Otherwise the row's own path is used.
        string? src = it == null ? null : (!string.IsNullOrEmpty(it.OutputFilePath) && File.Exists(it.OutputFilePath)) ? it.OutputFilePath : it.Url;
        if (it == null || it.Category != DeckCategory.Image || src == null || !File.Exists(src))
        { ShowOverrideMarquee("PICK A PHOTO IN THE QUEUE FIRST"); return; }

        ShowOverrideMarquee(suffix.ToUpperInvariant() + "...", 30000);
        Task.Run(() =>
        {
            try
            {
                // With no target format, the output keeps the source's format where SaveImageAs
                // can write it back, else PNG.
                string outExt = targetExt ?? KeepFormatExt(src);
                string outPath = UniqueOut(BaseWithoutOurSuffix(src), suffix, outExt);
                // The source is decoded into a bitmap first and the edit works on that copy, so
                // the file on disk is only read, never written over.
                using (var bmp = LoadOrientedBitmap(src))
                using (var result = op(bmp)) SaveImageAs(result, outPath, outExt);
                // The queue and the UI are touched only on the UI thread; the decode, edit and
                // save above run on the worker.
                BeginInvoke(() =>
                {
                    var done = new QueueItem { Title = Path.GetFileName(outPath), Url = outPath, OutputFilePath = outPath, IsLocal = true, Category = DeckCategory.Image, Status = "READY", Progress = 100 };
                    // The insert goes after the source row's current position, which may have
                    // moved while the work ran. If the source row is gone, IndexOf gives -1 and
                    // the result goes to the top of the queue.
                    queue.Insert(Math.Min(queue.Count, queue.IndexOf(it) + 1), done);
                    SelectQueueItem(queue.IndexOf(done));
                    AddLog($"[PHOTO] {suffix}: {Path.GetFileName(src)} -> {outPath}");
                    ShowOverrideMarquee($"SAVED: {Path.GetFileName(outPath).ToUpperInvariant()}  (RIGHT-CLICK > SHOW IN EXPLORER)", 7000);
                    DingDone();
                });
            }
            catch (Exception ex) { AddLog($"[PHOTO] {suffix} failed: " + ex.Message); ShowOverrideMarquee(suffix.ToUpperInvariant() + " FAILED - SEE LOG", 5000); }
        });
    }

    /// <summary>A soft completion ping.</summary>
    static void DingDone() { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }

    // The PHOTO verbs: single-pass edits done in GDI+ on the selected image.
    void AddPhotoVerbs(ContextMenuStrip menu)
    {
        AddMorePhotoVerbs(menu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("↻ Rotate right", null, (s, e) => RunPhotoVerb("rotated", b => Rotated(b, RotateFlipType.Rotate90FlipNone)));
        menu.Items.Add("↺ Rotate left", null, (s, e) => RunPhotoVerb("rotated left", b => Rotated(b, RotateFlipType.Rotate270FlipNone)));
        menu.Items.Add("⇋ Mirror it (flip left to right)", null, (s, e) => RunPhotoVerb("mirrored", b => Rotated(b, RotateFlipType.RotateNoneFlipX)));
        // Each output channel is 0.299 R + 0.587 G + 0.114 B, so all three channels get the same
        // luminance and alpha passes through unchanged.
        menu.Items.Add("◐ Black and white", null, (s, e) => RunPhotoVerb("black and white",
            b => Matrixed(b, new[] { new[] { 0.299f, .299f, .299f, 0, 0 }, new[] { .587f, .587f, .587f, 0, 0 }, new[] { .114f, .114f, .114f, 0, 0 }, new[] { 0, 0, 0, 1f, 0 }, new[] { 0, 0, 0, 0, 1f } })));
        // Each column here is one output channel made from R, G and B. The channel weights differ,
        // which tints the grey toward brown, and alpha passes through unchanged.
        menu.Items.Add("🟫 Sepia (old photo)", null, (s, e) => RunPhotoVerb("sepia",
            b => Matrixed(b, new[] { new[] { .393f, .349f, .272f, 0, 0 }, new[] { .769f, .686f, .534f, 0, 0 }, new[] { .189f, .168f, .131f, 0, 0 }, new[] { 0, 0, 0, 1f, 0 }, new[] { 0, 0, 0, 0, 1f } })));
        menu.Items.Add("👾 Pixel art (big chunky pixels)", null, (s, e) => RunPhotoVerb("pixel art", b => {
            // The block is at least 4 px and grows with the image, giving about 96 blocks across
            // the long side; a 4000 px wide image gives blocks of 41 px.
            int block = Math.Max(4, Math.Max(b.Width, b.Height) / 96);   // tiny shrink first = chunkier pixels
            // Shrinking first averages each block into one pixel. Nearest-neighbour scaling back
            // up then turns each of those pixels into a flat square.
            using var tiny = Resized(b, Math.Max(1, b.Width / block), Math.Max(1, b.Height / block), InterpolationMode.HighQualityBilinear);
            return Resized(tiny, b.Width, b.Height, InterpolationMode.NearestNeighbor);
        }));
        menu.Items.Add("🔽 Make it half the size", null, (s, e) => RunPhotoVerb("half size",
            b => Resized(b, b.Width / 2, b.Height / 2, InterpolationMode.HighQualityBicubic)));

        var convert = new ToolStripMenuItem("🔁 Convert to");
        // The op only copies the bitmap; the format change comes entirely from the target
        // extension handed to SaveImageAs.
        convert.DropDownItems.Add("JPG (smallest, for sharing)", null, (s, e) => RunPhotoVerb("converted", b => new Bitmap(b), "jpg"));
        convert.DropDownItems.Add("PNG (exact, no quality loss)", null, (s, e) => RunPhotoVerb("converted", b => new Bitmap(b), "png"));
        convert.DropDownItems.Add("WebP (small, for websites)", null, (s, e) => RunPhotoVerb("converted", b => new Bitmap(b), "webp"));
        convert.DropDownItems.Add("Windows icon (.ico, 256 px)", null, (s, e) => RunPhotoVerb("icon", b => new Bitmap(b), "ico"));
        menu.Items.Add(convert);
        // Re-encoding strips EXIF, so the obvious route to "no GPS" is already the metadata remover. This names
        // the intent: a clean copy you already have, without having to remember that converting is the way.
        menu.Items.Add("🔒 Remove camera and location data (a clean copy)", null, (s, e) => RunPhotoVerb("no camera data", b => new Bitmap(b), null));
        // Hands off to PLAY, which runs the selection with the sliders as they are set.
        menu.Items.Add("🎚 Export with the EQ sliders' settings   (PLAY)", null,
            (s, e) => StartOrPlaySelected());
    }

    /// <summary>
    /// docEq[0] is clamped to 0..1 before scaling, so the page width stays within 400..4000 px; 0.5
    /// gives 400 + 1800 = 2200 px.
    /// </summary>
    int GetDocPageWidth() => (int)Math.Round(400f + Math.Max(0f, Math.Min(1f, docEq[0])) * 3600f);   // 400-4000 px
    /// <summary>
    /// The slider's midpoint is the normal rate: 0.5 maps to 0, 1.0 to +10, 0.0 to -10, and 0.73 to
    /// round(4.6) = +5. The clamp keeps values outside 0..1 within -10..+10.
    /// </summary>
    int GetDocSpeechRate() => Math.Max(-10, Math.Min(10, (int)Math.Round((docEq[1] - 0.5f) * 20)));  // -10..+10, 0 = normal

    string DocBandVal(int idx) => idx switch
    {
        0 => GetDocPageWidth() + "px",
        1 => GetDocSpeechRate() == 0 ? "NORMAL" : (GetDocSpeechRate() > 0 ? "+" : "") + GetDocSpeechRate(),
        _ => "-"
    };

    /// <summary>Whether the media deck is working on audio: an audio output format (or karaoke), a live
    /// file link, or a local audio or chiptune file.</summary>
    bool AudioContext()
    {
        QueueItem? it = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
        // The output format decides first: audio or karaoke counts as audio even when a video is
        // selected.
        if (IsAudioFmt(mediaFmtIdx) || mediaFormats[mediaFmtIdx] == "karaoke") return true;
        if (it != null && it.Status == "LIVE" && it.IsFileLink) return true;
        if (it != null && it.IsLocal)
            return Array.IndexOf(new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".opus", ".aac", ".wma" }, Path.GetExtension(it.Url).ToLowerInvariant()) >= 0 || IsChipMusic(it.Url);
        return false;
    }

    float[] DeckEq() => activeDeck switch
    {
        DeckCategory.Image => imageEq,
        DeckCategory.Doc => docEq,
        DeckCategory.Archive => archiveEq,
        _ => mediaEq
    };

    /// <summary>The slider labels of the active deck. For audio the two video-only sliders are left unlabelled.</summary>
    string[] DeckLabels()
    {
        if (activeDeck == DeckCategory.Image) return imageLabels;
        if (activeDeck == DeckCategory.Doc) return DocLabels;
        if (activeDeck == DeckCategory.Archive) return archiveLabels;
        if (!AudioContext()) return mediaLabels;
        // The labels are cloned so that blanking the two video-only slots never changes the shared
        // mediaLabels array.
        var labels = (string[])mediaLabels.Clone();
        labels[1] = "";
        labels[2] = "";
        return labels;
    }

    /// <summary>False if zero-breach.py is in none of the places it is looked for: the downloads folder,
    /// next to the exe, or the user's Downloads folder.</summary>
    bool ZeroBreachAvailable() => new[]
    {
        Path.Combine(downloadsDir, "zero-breach.py"),
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zero-breach.py"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "zero-breach.py")
    }.Any(File.Exists);

    /// <summary>The output path of the next media job: named after the verb that started it (once), else "converted".</summary>
    string NextMediaOutPath(string title, string ext)
    {
        string label = pendingMediaLabel ?? "converted";
        pendingMediaLabel = null;
        return UniqueOut(title, label, ext);
    }

    /// <summary>A one-shot media verb: borrows the format picker (and, through `tweak`, the EQ), runs the
    /// selected row's job, and leaves restoreAfterJob to put the picker back afterwards.</summary>
    void RunMediaVerb(string fmt, string label, Action? tweak = null, string? outLabel = null)
    {
        // The selected row, not "any job on the list".
        QueueItem? it = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
        if (it == null || it.Category != DeckCategory.Media || it.IsBuiltin)
        { ShowOverrideMarquee("PICK A SONG, VIDEO OR LINK FIRST"); return; }
        // Only one job runs at a time; starting here would take over the picker and the restore
        // hook of the job already running.
        if (activeJobId != null) { ShowOverrideMarquee("A JOB IS RUNNING - STOP IT FIRST"); return; }
        int fmtIdx = FmtIdx(fmt);
        // An unknown format name leaves everything untouched, since this return comes before the
        // picker is borrowed.
        if (fmtIdx < 0) return;
        // This one-shot verb borrows the picker, so the picker goes back when the
        // job ends - leaving fmt=audio flipped would make the NEXT plain PLAY silently re-convert to audio.
        // What is put back: fmt, audio-only, and the EQ values a tweak may have moved.
        int keepFmt = mediaFmtIdx; bool keepAud = audioOnlyMode; float[] keepEq = (float[])mediaEq.Clone();
        restoreAfterJob = () => { mediaFmtIdx = keepFmt; audioOnlyMode = keepAud;
            // Only the overlapping length is copied back, so the restore cannot overrun if mediaEq
            // has changed size since the snapshot.
            Array.Copy(keepEq, mediaEq, Math.Min(keepEq.Length, mediaEq.Length)); Invalidate(); };
        mediaFmtIdx = fmtIdx;
        // An audio format replaces the whole job (MP3/WAV/karaoke).
        audioOnlyMode = IsAudioFmt(fmtIdx) || fmt == "karaoke";
        // The tweak runs after the format is set and before the job starts, so the EQ values it
        // moves are the ones the job uses, and they are covered by the restore.
        tweak?.Invoke();
        // The label is used once: NextMediaOutPath clears it, so later jobs go back to
        // "converted".
        pendingMediaLabel = outLabel;
        AddLog($"[MEDIA] {label}: {it.Title}");
        ShowOverrideMarquee(label.ToUpperInvariant() + "...", 4000);
        RunYtDlpAndFfmpegJob(it);
    }

    /// <summary>The right-click verbs for a media row. What is offered depends on what the row is: a MIDI
    /// file, a live stream, a podcast episode, a file download, a cue-sheet track, a chiptune, a link, an
    /// audio file or a video.</summary>
    void AddMediaVerbs(ContextMenuStrip menu, QueueItem? it)
    {
        bool isLink = it != null && !it.IsLocal;
        // This list is wider than the one AudioContext checks; AIFF, MIDI and the like still count
        // as audio files here.
        bool isAudioFile = it != null && it.IsLocal && Array.IndexOf(new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".opus", ".aac", ".wma", ".aiff", ".aif", ".ac3", ".dts", ".amr", ".mka", ".weba", ".oga", ".ape", ".wv", ".dsf", ".dff", ".tak", ".mpc", ".tta", ".shn", ".mid", ".midi" }, System.IO.Path.GetExtension(it.Url).ToLowerInvariant()) >= 0;
        bool isGifClip = it != null && it.IsLocal && Path.GetExtension(it.Url).Equals(".gif", StringComparison.OrdinalIgnoreCase);
        // MIDI is checked before every other case and offers nothing but play, since the return
        // ends the menu there.
        if (it != null && it.IsLocal && IsMidiFile(it.Url))
        {
            menu.Items.Add("▶ Play it (Windows' own MIDI synth; STOP ends it)", null, (s, e) => PlayMediaInVlc(it));
            return;
        }
        if (it != null && it.Status == "LIVE")
        {
            // A live stream: play it, or record it while it plays.
            menu.Items.Add("▶ Play it live", null, (s, e) => PlayLive(it));
            menu.Items.Add("⏺ Record it while it plays (STOP ends it)", null, (s, e) => StartStreamRecording());
            return;
        }
        // A podcast episode not downloaded yet: stream it, or download it.
        if (it != null && it.IsEpisode)
        {
            // An episode that is already downloaded skips this block and gets the verbs that
            // follow, like any local file.
            if (string.IsNullOrEmpty(it.OutputFilePath) || !File.Exists(it.OutputFilePath))
            {
                menu.Items.Add("▶ Play it (streams; nothing is saved)", null, (s, e) => PlayMediaInVlc(it));
                menu.Items.Add("⬇ Download the episode (Defender scans it after)", null, (s, e) => DownloadEpisode(it));
                if (!string.IsNullOrEmpty(it.SourceUrl))
                {
                    // The feed link is copied into a local now, so the menu action uses the value
                    // from when the menu was built.
                    string feed = it.SourceUrl;
                    menu.Items.Add("📋 Copy the podcast's feed link", null, (s, e) => CopyText(feed, "FEED LINK COPIED"));
                }
                return;
            }
        }
        // A downloadable file (an archive, an installer...): converting it makes no sense, so the one verb
        // is to download it.
        if (it != null && (IsAria2Url(it.Url) || it.IsFileLink))
        {
            menu.Items.Add("⬇ Download it (Defender scans it after)", null, (s, e) => StartOrPlaySelected());
            return;
        }
        // A track of a ripped album with a cue sheet: play from it, or split the album into a file per track.
        if (it != null && it.IsLocal && it.ClipStart >= 0 && it.CueSheet != null)
        {
            // The cue path is copied into a local for the same reason.
            string cue = it.CueSheet;
            menu.Items.Add("▶ Play from this track", null, (s, e) => PlayMediaInVlc(it));
            menu.Items.Add("✂ Split the album: a file per track, named and tagged (FLAC, or the audio format in OUT)", null,
                (s, e) => SplitCueAlbum(cue));
            return;
        }
        if (it != null && it.IsLocal && IsChipMusic(it.Url))
        {
            // Chiptune files (SID, VGM, NSF...): play them, or render them to MP3 or WAV.
            menu.Items.Add("▶ Play it", null, (s, e) => PlayMediaInVlc(it));
            menu.Items.Add("🎵 Convert to MP3", null, (s, e) => RunMediaVerb("mp3", "Converting to MP3", outLabel: "MP3"));
            menu.Items.Add("💿 Convert to WAV (for a music editor)", null, (s, e) => RunMediaVerb("wav", "Converting to WAV", outLabel: "WAV"));
            AddMoreAudioVerbs(menu, it);
            return;
        }

        // A link that didn't resolve. The only thing to do with it is look again.
        if (isLink && it!.Status == "ERROR") { menu.Items.Add("↻ Look at that link again", null, (s, e) => RetryLink(it)); return; }

        if (isLink)
        {
            menu.Items.Add("⬇ Download the video (MP4)", null, (s, e) => RunMediaVerb("mp4", "Downloading the video", outLabel: "video"));
            menu.Items.Add("🎵 Download just the audio (MP3)", null, (s, e) => RunMediaVerb("mp3", "Downloading the audio", outLabel: "audio"));
            menu.Items.Add("💎 Download the best quality there is (MKV, up to 4K)", null, (s, e) => RunMediaVerb("mkv", "Downloading in the best quality", tweak: () => { mediaEq[1] = 1.0f; }, outLabel: "best quality"));
            menu.Items.Add("🎞 Download it as an animated GIF", null, (s, e) => RunMediaVerb("gif", "Making a GIF", outLabel: "GIF"));
            string? webSrc = SourceFileOf(it);
            // A source that does not end in an audio extension is treated as video.
            if (webSrc != null) AddSpeechVerbs(menu, it, videoSource: !Regex.IsMatch(webSrc, @"\.(mp3|m4a|m4b|opus|ogg|oga|flac|wav|aac|wma|mka|weba)$", RegexOptions.IgnoreCase));
        }
        else if (isAudioFile)
        {
            // An audio file: the music verbs, without the video ones.
            menu.Items.Add("▶ Play it", null, (s, e) => PlayMediaInVlc(it!));
            menu.Items.Add("🎵 Convert to MP3", null, (s, e) => RunMediaVerb("mp3", "Converting to MP3", outLabel: "MP3"));
            menu.Items.Add("🎤 Karaoke: take the vocals out", null, (s, e) => RunMediaVerb("karaoke", "Taking the vocals out", outLabel: "karaoke"));
            // The ! rests on SourceFileOf giving a path for a local audio file.
            if (IsTaggableAudio(SourceFileOf(it)!)) menu.Items.Add("✏ Edit the song's info: title, artist, cover...   (Alt+3)", null, (s, e) => OpenSongInfoForSelected());
            AddSpeechVerbs(menu, it, videoSource: false);
            AddMoreAudioVerbs(menu, it);
            menu.Items.Add("🔊 A bass-boosted copy (MP3)", null, (s, e) => RunMediaVerb("mp3", "Boosting the bass", tweak: () => { mediaEq[0] = 0.58f; mediaEq[6] = 0.85f; mediaEq[7] = 0.58f; }, outLabel: "bass boost"));
        }
        else if (it != null)
        {
            menu.Items.Add("▶ Play it", null, (s, e) => PlayMediaInVlc(it));
            // While a video plays, its current frame can be saved as a picture.
            if (vlcPlayer?.IsPlaying == true)
                menu.Items.Add("📸 Snapshot of this frame (opens in the Image Lab)", null,
                    (s, e) => SnapshotFrame());
            if (!isGifClip) menu.Items.Add("🎵 Pull the audio out (MP3)", null, (s, e) => RunMediaVerb("mp3", "Pulling the audio out", outLabel: "audio"));
            menu.Items.Add("🎬 Convert to MP4 (plays everywhere)", null, (s, e) => RunMediaVerb("mp4", "Converting to MP4", outLabel: "MP4"));
            if (!isGifClip) menu.Items.Add("🎞 Make an animated GIF", null, (s, e) => RunMediaVerb("gif", "Making a GIF", outLabel: "GIF"));
            if (!isGifClip) menu.Items.Add("🎤 Karaoke: take the vocals out", null, (s, e) => RunMediaVerb("karaoke", "Taking the vocals out", outLabel: "karaoke"));
            AddMoreVideoVerbs(menu, it, isGifClip);
            if (!isGifClip) AddSpeechVerbs(menu, it, videoSource: true);
        }
    }

    void ToggleRecording()
    {
        // An active capture means this toggle stops it; otherwise recording starts only when no
        // job is running.
        if (recCapture != null) StopActiveJob(false);
        else if (activeJobId != null) ShowOverrideMarquee("A JOB IS RUNNING - STOP IT FIRST");
        else StartLoopbackRecording();
    }
}
