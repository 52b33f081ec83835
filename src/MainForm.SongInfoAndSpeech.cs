using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LibVLCSharp.Shared;
using ZXing;
using ZXing.Common;

namespace WinampEverything;

/// <summary>
/// Speech to text: ffmpeg's whisper filter writes down what's said in a file, on the
/// graphics card when it can and on the processor otherwise. The model is downloaded
/// once and verified. The file itself is never changed; the subtitles and the
/// transcript are written as new files.
/// </summary>
public partial class MainForm : Form
{
    // The song's tags in a small dialog of its own, with the cover beside them
    private void ShowSongInfoDialogWith(string path, Dictionary<string, string> tags, string coverFile)
    {
        string? chosenCover = null;
        bool removeCover = false;
        var back = Color.FromArgb(28, 28, 40);
        var field = Color.FromArgb(14, 14, 22);
        var fore = Color.FromArgb(220, 232, 220);
        var green = Color.FromArgb(0, 226, 0);
        // The scale never drops below 1, so layouts are never shrunk on displays below 96 DPI.
        var scale = Math.Max(1f, DeviceDpi / 96f);
        int S(int v) => (int)Math.Round(v * scale);

        using (var dlg = new Form
        {
            Text = "Song info - " + Path.GetFileName(path),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new Size(S(560), S(330)),
            BackColor = back,
            ForeColor = fore,
            Font = new Font("Segoe UI", 12f * scale, FontStyle.Regular, GraphicsUnit.Pixel)
        })
        {
            var boxes = new Dictionary<string, TextBox>();
            for (int i = 0; i < SongTagKeys.Length; i++)
            {
                dlg.Controls.Add(new Label
                {
                    Text = SongTagLabels[i],
                    Location = new Point(S(14), S(18 + i * 32)),
                    AutoSize = true,
                    ForeColor = fore
                });
                var box = new TextBox
                {
                    Location = new Point(S(110), S(14 + i * 32)),
                    Width = S(270),
                    BackColor = field,
                    ForeColor = green,
                    BorderStyle = BorderStyle.FixedSingle,
                    Text = tags.TryGetValue(SongTagKeys[i], out var value) ? value : ""
                };
                boxes[SongTagKeys[i]] = box;
                dlg.Controls.Add(box);
            }

            var pic = new PictureBox
            {
                Location = new Point(S(400), S(14)),
                Size = new Size(S(140), S(140)),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = field
            };

            void ShowCover(string? file)
            {
                // The old picture is released before the new one is shown, so repeated choices do
                // not leak bitmaps.
                var old = pic.Image;
                pic.Image = null;
                old?.Dispose();
                if (file == null || !File.Exists(file)) return;
                try
                {
                    using var fs = File.OpenRead(file);
                    using var img = Image.FromStream(fs);
                    // The image is copied into a new Bitmap so the file stream can be closed.
                    // Image.FromStream needs its stream to stay open for the image's lifetime.
                    pic.Image = new Bitmap(img);
                }
                catch { }
            }

            ShowCover(coverFile);
            dlg.Controls.Add(pic);

            var supported = CoverSupported(path);
            var choose = new Button
            {
                Text = "Choose a picture...",
                Location = new Point(S(400), S(162)),
                Width = S(140),
                Height = S(28),
                Enabled = supported,
                FlatStyle = FlatStyle.Flat,
                BackColor = field
            };
            var none = new CheckBox
            {
                Text = "No cover",
                Location = new Point(S(400), S(198)),
                AutoSize = true,
                Enabled = supported,
                ForeColor = fore
            };
            if (!supported)
            {
                dlg.Controls.Add(new Label
                {
                    Text = "(Ogg and Opus covers\nare not supported)",
                    Location = new Point(S(400), S(226)),
                    AutoSize = true,
                    ForeColor = Color.Gray
                });
            }

            choose.Click += (s, e) =>
            {
                using var ofd = new OpenFileDialog
                {
                    Title = "Choose a picture",
                    Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp"
                };
                if (ofd.ShowDialog(dlg) != DialogResult.OK) return;
                chosenCover = ofd.FileName;
                removeCover = false;
                none.Checked = false;
                ShowCover(chosenCover);
            };
            none.CheckedChanged += (s, e) =>
            {
                removeCover = none.Checked;
                // Clearing "No cover" shows the chosen picture, or if there is none, the existing
                // cover again.
                ShowCover(removeCover ? null : chosenCover ?? coverFile);
            };
            dlg.Controls.Add(choose);
            dlg.Controls.Add(none);

            var save = new Button
            {
                Text = "Save",
                Location = new Point(S(368), S(288)),
                Width = S(80),
                Height = S(28),
                DialogResult = DialogResult.None,
                FlatStyle = FlatStyle.Flat,
                BackColor = field,
                ForeColor = green
            };
            var cancel = new Button
            {
                Text = "Cancel",
                Location = new Point(S(460), S(288)),
                Width = S(80),
                Height = S(28),
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                BackColor = field
            };
            var status = new Label
            {
                Location = new Point(S(14), S(294)),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            dlg.Controls.Add(save);
            dlg.Controls.Add(cancel);
            dlg.Controls.Add(status);
            dlg.AcceptButton = save;
            dlg.CancelButton = cancel;
            // Save has DialogResult None, so a failed save keeps the dialog open and shows the
            // error.
            save.Click += (s, e) =>
            {
                var values = boxes.ToDictionary(b => b.Key, b => b.Value.Text.Trim());
                status.Text = "Saving...";
                status.Refresh();
                var error = SaveSongInfo(path, values, chosenCover, removeCover);
                if (error == null) dlg.DialogResult = DialogResult.OK;
                else status.Text = error;
            };
            dlg.ShowDialog(this);
            pic.Image?.Dispose();
        }
        // The cover file is deleted once the dialog has closed, whatever the outcome.
        if (coverFile != null)
        {
            try { File.Delete(coverFile); } catch { }
        }
    }

    private static string ModelsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WinampEverything", "models");

    private static string SpeechModelPath => Path.Combine(ModelsDir, SpeechModelName);
    private static string SpeechModelStamp => SpeechModelPath + ".verified";

    // What speech-to-text can be sent: an existing file that is neither MIDI nor a GIF
    private static bool CanTranscribe(string path) =>
        path != null && File.Exists(path) &&
        !IsMidiFile(path) && !path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

    // The speech verbs of the context menu; the subtitled copy only for videos
    private void AddSpeechVerbs(ContextMenuStrip menu, QueueItem it, bool videoSource)
    {
        var src = SourceFileOf(it);
        if (!CanTranscribe(src)) return;
        var how = File.Exists(SpeechModelPath)
            ? ""
            : "; the speech model downloads once, 190 MB";
        menu.Items.Add("🗣 Write down what's said (a transcript + subtitles" + how + ")",
            null, (s, e) => Transcribe(src, false));
        if (videoSource)
        {
            menu.Items.Add("💬 Add subtitles made from the speech (a copy with them inside" + how + ")",
                null, (s, e) => Transcribe(src, true));
        }
    }

    // What's said, written down (and a copy with the subtitles inside, if asked for)
    private void Transcribe(string src, bool subtitleVideo)
    {
        if (!BeginRecorderJob("speech", "WRITING DOWN WHAT'S SAID", false)) return;
        Task.Run(() =>
        {
            string? message = null, log = null;
            Action? queueResults = null; // run on the UI thread once the job has ended
            try
            {
                CleanModelsFolder();
                EnsureSpeechModelNow();
                // Checked between steps, so a stop during the model download ends the job before
                // whisper starts.
                if (jobCancelled) throw new OperationCanceledException();
                livePhase = "WRITING DOWN WHAT'S SAID";
                livePercent = 0;
                var probe = ProbeForSpeech(src);
                if (!probe.HasAudio)
                    throw new SpeechJobError("IT HAS NO SOUND TO WRITE DOWN");
                var srt = RunWhisperNow(src, probe.Duration, gpu: true) ?? "";
                if (jobCancelled) throw new OperationCanceledException();
                queueResults = SpeechResults(src, srt, subtitleVideo, probe, out message, out log);
            }
            catch (OperationCanceledException)
            {
                message = "CANCELLED";
                log = "[SPEECH] stopped";
            }
            catch (SpeechJobError e)
            {
                message = e.Message;
                log = "[SPEECH] " + Path.GetFileName(src) + ": " + e.Message.ToLowerInvariant();
            }
            catch (Exception e)
            {
                message = "SPEECH TO TEXT DID NOT WORK - SEE LOG";
                log = "[SPEECH] " + e.Message;
            }
            try
            {
                // BeginInvoke can throw once the form has been closed. In that case the results
                // are dropped.
                BeginInvoke(() =>
                {
                    EndRecorderJob();
                    if (log != null) AddLog(log);
                    if (message != null) ShowOverrideMarquee(message, 7000);
                    queueResults?.Invoke();
                });
            }
            catch { }
        });
    }

    // Whatever was left when a job was stopped cold (a half-written SRT, a half-downloaded
    // model) – only the things this tool put there, and only when they're over an hour
    // old: this runs before every job.
    private static void CleanModelsFolder()
    {
        try
        {
            if (!Directory.Exists(ModelsDir)) return;
            foreach (var f in Directory.GetFiles(ModelsDir, "speech-*.srt")
                .Concat(Directory.GetFiles(ModelsDir, "*.part")))
            {
                // The one-hour margin keeps this from deleting the SRT or .part of a job that is
                // still running in another copy of the app.
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    // The model a Whisper job needs: checked by size and sha-256 – the hash
    // (190 MB read through the CPU) once, the first time, and the file's stamp
    // after that; a changed file fails the hash, and is downloaded again.
    private static bool SpeechModelVerified()
    {
        try
        {
            var fi = new FileInfo(SpeechModelPath);
            if (!fi.Exists || fi.Length != SpeechModelBytes) return false;
            // The stamp is the length and the write time in ticks, for example "190000000|638..."
            // (made-up values). Touching or replacing the file changes it, which forces a fresh
            // hash.
            var stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            if (File.Exists(SpeechModelStamp)
                && File.ReadAllText(SpeechModelStamp).Trim() == stamp) return true;
            // Only reached when the stamp is missing or stale, so the full hash runs once per new
            // file.
            if (Sha256File(SpeechModelPath) != SpeechModelSha) return false;
            File.WriteAllText(SpeechModelStamp, stamp);
            return true;
        }
        catch { return false; }
    }

    // Downloads the model if it isn't there yet (190 MB): into a .part beside it,
    // checked by size and sha-256 before it takes the real name (and the stamp).
    // Updates the marquee and the log as it goes; throws on failure. Runs on the
    // job's own Task.Run.
    private void EnsureSpeechModelNow()
    {
        if (SpeechModelVerified()) return;
        livePhase = "SPEECH MODEL (190 MB, ONCE)";
        livePercent = 0;
        ShowOverrideMarquee("DOWNLOADING THE SPEECH MODEL ONCE (190 MB) - THEN IT WRITES DOWN WHAT'S SAID", 15000);
        AddLog("[SPEECH] downloading the Whisper small model (190 MB, MIT licence) from Hugging Face");
        Directory.CreateDirectory(ModelsDir);
        var part = SpeechModelPath + ".part";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromHours(3));
            // Stopped: the whole body is cancelled at once. Stalled for two
            // minutes: likewise – the read loop cannot notice a stall itself,
            // as it's the read that stalls. The three hours bound the whole download.
            var lastByte = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    if (jobCancelled || DateTime.UtcNow - lastByte > TimeSpan.FromMinutes(2))
                    {
                        cts.Cancel();
                        break;
                    }
                    await Task.Delay(250);
                }
            });
            try
            {
                using var r = Http.GetAsync(SpeechModelUrl,
                    HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                r.EnsureSuccessStatusCode();
                using var rs = r.Content.ReadAsStreamAsync(cts.Token).GetAwaiter().GetResult();
                using var ws = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[1 << 20];
                long total = 0;
                int read;
                while ((read = rs.ReadAsync(buf, 0, buf.Length, cts.Token).GetAwaiter().GetResult()) > 0)
                {
                    ws.Write(buf, 0, read);
                    sha.AppendData(buf, 0, read);
                    total += read;
                    lastByte = DateTime.UtcNow;
                    // Stops as soon as the download runs past the expected size, so an oversized
                    // or wrong body is never written out in full. The .part is then deleted by the
                    // outer catch.
                    if (total > SpeechModelBytes) throw new SpeechJobError("THE MODEL DOWNLOAD WAS BIGGER THAN THE MODEL - DISCARDED");
                    // Capped at 99 so the bar never shows done before the hash has been checked.
                    livePercent = Math.Min(99, total * 100.0 / SpeechModelBytes);
                }
                var hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // Both checks are needed: the size alone would pass a file with damaged bytes, and
                // the hash alone would not explain a short read that ended cleanly.
                if (total != SpeechModelBytes || hash != SpeechModelSha)
                    throw new SpeechJobError("THE MODEL DOWNLOAD DID NOT VERIFY - DISCARDED");
            }
            catch (OperationCanceledException)
            {
                // A user stop stays an OperationCanceledException, so Transcribe reports it as
                // CANCELLED. Any other cancellation came from the stall watcher or the three-hour
                // limit.
                if (jobCancelled) throw;
                throw new SpeechJobError("THE MODEL DOWNLOAD STALLED - TRY AGAIN LATER");
            }
            catch (IOException x) when (File.Exists(part) && x.HResult == unchecked((int)0x80070020))
            {
                // the .part is in use – another copy of the app is getting the
                // model at the same moment
                throw new SpeechJobError("ANOTHER COPY OF THE APP IS DOWNLOADING THE MODEL - TRY AGAIN WHEN IT IS DONE");
            }
            finally
            {
                // Ends the watcher loop on every path. Without this it would keep polling every
                // 250 ms after the download had finished.
                cts.Cancel();
            }
            // File.Move does not overwrite, so a model that failed verification has to be removed
            // first.
            if (File.Exists(SpeechModelPath)) File.Delete(SpeechModelPath);
            File.Move(part, SpeechModelPath);
            var fi = new FileInfo(SpeechModelPath);
            // The stamp is written from the file after the move, because the move is what fixes
            // its final name and time. A stamp taken from the .part might not match what
            // SpeechModelVerified reads later.
            File.WriteAllText(SpeechModelStamp, fi.Length + "|" + fi.LastWriteTimeUtc.Ticks);
            AddLog("[SPEECH] model ready: " + SpeechModelPath);
        }
        catch
        {
            try { File.Delete(part); } catch { }
            throw;
        }
    }

    private SpeechProbe ProbeForSpeech(string src)
    {
        double Dbl(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v)
            && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d : double.NaN;

        var info = new SpeechProbe();
        var json = RunCapture("ffprobe",
            new[] { "-v", "error", "-show_entries",
                    "stream=codec_type,start_time:stream_disposition=attached_pic:format=duration",
                    "-of", "json", src }, 30000);
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (doc.RootElement.TryGetProperty("format", out var fmt))
                info.Duration = Dbl(fmt, "duration");
            if (doc.RootElement.TryGetProperty("streams", out var streams))
                foreach (var s in streams.EnumerateArray())
                {
                    var type = s.TryGetProperty("codec_type", out var t) ? t.GetString() : "";
                    var attached = s.TryGetProperty("disposition", out var disp)
                        && disp.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
                    if (type == "audio" && !info.HasAudio)
                    {
                        info.HasAudio = true;
                        info.AudioStart = Dbl(s, "start_time");
                    }
                    else if (type == "video" && !attached && double.IsNaN(info.VideoStart))
                    {
                        info.VideoStart = Dbl(s, "start_time");
                    }
                    else if (type == "subtitle")
                        info.Subtitles++;
                }
        }
        catch { }
        if (double.IsNaN(info.Duration) || info.Duration <= 0)
            info.Duration = ProbeDurationSec(src); // when the probe gives no duration
        return info;
    }

    // ffmpeg's whisper filter over the first audio track (-map 0:a:0); the SRT it
    // writes is read back and deleted. A graphics card failure gets one more try
    // on the processor.
    private string? RunWhisperNow(string src, double dur, bool gpu)
    {
        // Ten hex characters of a GUID keep concurrent jobs from sharing an SRT. The "speech-"
        // prefix is what CleanModelsFolder matches on.
        var outName = "speech-" + Guid.NewGuid().ToString("N")[..10] + ".srt";
        var outFile = Path.Combine(ModelsDir, outName);
        var filter = $"whisper=model={SpeechModelName}:language=auto:queue=30"
            + $":destination={outName}:format=srt" + (gpu ? "" : ":use_gpu=false");
        var psi = ToolStart("ffmpeg", new[] { "-hide_banner", "-nostats", "-progress", "pipe:1",
            "-y", "-i", src, "-map", "0:a:0", "-af", filter, "-f", "null", "-" });
        // The filter is given bare names for the model and the destination, so both resolve
        // against this working directory.
        psi.WorkingDirectory = ModelsDir; // the model and the SRT are found without a path
        psi.RedirectStandardOutput = true; // progress lines ("out_time=")
        psi.RedirectStandardError = true;
        AddLog($"[SPEECH] {Path.GetFileName(src)}: writing down what's said "
            + (gpu ? "(the graphics card if there is one)" : "(the processor)"));
        var err = new StringBuilder();
        using (var p = Process.Start(psi)!)
        {
            activeProcess = p;
            p.OutputDataReceived += (s, ev) =>
            {
                if (ev.Data == null || !ev.Data.StartsWith("out_time=")) return;
                // The value after "out_time=" is parsed as a TimeSpan. Progress is skipped when
                // the duration is unknown or zero, which avoids dividing by zero.
                if (TimeSpan.TryParse(ev.Data[9..].Trim(), CultureInfo.InvariantCulture, out var t) && dur > 0)
                    livePercent = Math.Min(99, t.TotalSeconds * 100.0 / dur);
            };
            // Stderr is capped at about 20000 characters, so a chatty run cannot grow the buffer
            // without limit. The lock is needed because the handler runs on another thread.
            p.ErrorDataReceived += (s, ev) => { if (ev.Data != null) lock (err) { if (err.Length < 20000) err.AppendLine(ev.Data); } };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            var code = p.ExitCode;
            activeProcess = null;
            try
            {
                if (jobCancelled) throw new OperationCanceledException();
                string log;
                lock (err) log = err.ToString();
                if (code != 0)
                {
                    // A crash exit code, or the graphics card named in the log: the GPU
                    // backend failed, and the processor can still do the job.
                    bool gpuLoss = code < -1_000_000 || code > 1_073_741_824
                        || Regex.IsMatch(log, @"vulkan|ggml_vk|gpu|device lost|out of device memory", RegexOptions.IgnoreCase);
                    // The retry passes gpu false, so the recursion goes at most one level deep.
                    if (gpu && gpuLoss)
                    {
                        AddLog("[SPEECH] the graphics card could not run it; once more on the processor");
                        return RunWhisperNow(src, dur, false);
                    }
                    throw new Exception($"ffmpeg stopped (exit {code}): "
                        + LastLine(log));
                }
                // A missing or empty SRT means whisper heard no speech, which is not an error.
                if (!File.Exists(outFile) || new FileInfo(outFile).Length == 0)
                    return ""; // nothing was said
                return File.ReadAllText(outFile, Encoding.UTF8);
            }
            finally
            {
                // The SRT is deleted even when the job was cancelled or failed, because its text
                // has already been read or is no longer wanted.
                TryDelete(outFile);
            }
        }
    }

    // The words and the time each one is said, as whisper.cpp's SRT puts them (a
    // line of digits, "from --> to" with "," fractions, the words, a blank line)
    private struct Cue
    {
        public TimeSpan From, To;
        public string Text;
    }

    private static List<Cue> ReadSrt(string srt)
    {
        TimeSpan T(Match m, int g) => new TimeSpan(0, int.Parse(m.Groups[g].Value), int.Parse(m.Groups[g + 1].Value),
            int.Parse(m.Groups[g + 2].Value), int.Parse(m.Groups[g + 3].Value));
        var cues = new List<Cue>();
        // Accepts "," or "." before the milliseconds and one or two digits for the hours. The text
        // of a cue runs up to the next blank line or the end of the input.
        var rx = new Regex(@"(\d{1,2}):(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(\d{1,2}):(\d{2}):(\d{2})[,.](\d{3})[^\n]*\n(.*?)(?=\n\s*\n|\z)",
            RegexOptions.Singleline);
        foreach (Match m in rx.Matches((srt ?? "").Replace("\r\n", "\n")))
        {
            var t = Regex.Replace(m.Groups[9].Value.Trim(), @"\s*\n\s*", "\n");
            // Markers for blank audio or silence carry no words and are dropped.
            if (t.Length == 0 || Regex.IsMatch(t, @"^\[(BLANK_AUDIO|blank_audio|silence)\]$")) continue;
            cues.Add(new Cue { From = T(m, 1), To = T(m, 5), Text = t });
        }
        return cues;
    }

    private static string Stamp(TimeSpan t) =>
        $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";

    // The results: an .SRT with the time of every line and a plain .TXT transcript
    // (lines more than two seconds apart start a new paragraph), and, when asked for,
    // a copy of the video with the subtitles inside. What is to be queued is returned
    // as an action for the UI thread to run when the job ends.
    private Action? SpeechResults(string src, string srtText, bool subtitleVideo, SpeechProbe probe,
        out string message, out string? log)
    {
        var cues = ReadSrt(srtText);
        // Bracketed, parenthesised and starred notes and music signs are removed. Only real words
        // decide whether any speech was found.
        var words = Regex.Replace(string.Join(" ", cues.Select(c => c.Text)), @"\([^)]*\)|\[[^\]]*\]|\*[^*]*\*|[♪♫]", " ");
        if (cues.Count == 0 || !Regex.IsMatch(words, @"\p{L}{2,}"))
        {
            var sounds = string.Join(", ", cues.Select(c => c.Text.Trim()).Distinct().Take(4));
            log = "[SPEECH] no speech found in " + Path.GetFileName(src)
                + (sounds.Length > 0 ? " (only sounds: " + sounds + ")" : "");
            message = "NO SPEECH FOUND IN IT" + (sounds.Length > 0 ? " - ONLY " + sounds.ToUpperInvariant() : "");
            return null;
        }
        // Whisper counts time from the start of the audio stream; when the audio starts
        // later than the picture, the cues are shifted so that they match the video.
        var drift = TimeSpan.Zero;
        // The 0.05 s threshold ignores tiny start offsets. For example, audio starting at 1.30 s
        // and video at 0.00 s shifts every cue by 1.3 s.
        if (!double.IsNaN(probe.AudioStart) && !double.IsNaN(probe.VideoStart) && probe.AudioStart - probe.VideoStart > 0.05)
            drift = TimeSpan.FromSeconds(probe.AudioStart - probe.VideoStart);

        var baseFile = BaseWithoutOurSuffix(src);
        var srtOut = UniqueOut(baseFile, "subtitles", "srt");
        var txtOut = UniqueOut(baseFile, "transcript", "txt");
        var srtSb = new StringBuilder();
        var txtSb = new StringBuilder();
        for (int i = 0; i < cues.Count; i++)
        {
            var c = cues[i];
            var from = c.From + drift;
            // A cue that ends before it starts is clamped to zero length, so the SRT is still
            // valid.
            var to = (c.To < c.From ? c.From : c.To) + drift;
            srtSb.Append(i + 1).Append('\n').Append(Stamp(from)).Append(" --> ").Append(Stamp(to)).Append('\n')
                .Append(c.Text).Append("\n\n");
            // A gap of two seconds or more, measured on the unshifted times, starts a new
            // paragraph. For example, a line ending at 10.0 s and the next starting at 12.5 s are
            // split.
            if (i > 0 && (c.From - cues[i - 1].To).TotalSeconds >= 2) txtSb.Append("\n\n");
            else if (i > 0) txtSb.Append(' ');
            txtSb.Append(c.Text.Replace('\n', ' '));
        }
        // Written as UTF-8 without a BOM and with CRLF line ends.
        File.WriteAllText(srtOut, srtSb.ToString().Replace("\n", "\r\n"), new UTF8Encoding(false));
        File.WriteAllText(txtOut, txtSb.ToString().Replace("\n", "\r\n") + "\r\n", new UTF8Encoding(false));
        var summary = $"[SPEECH] {cues.Count} line(s): {Path.GetFileName(txtOut)}, {Path.GetFileName(srtOut)}";
        if (!subtitleVideo)
        {
            log = summary;
            message = "WRITTEN DOWN: THE TRANSCRIPT IS IN THE SIDE WINDOW, SUBTITLES (.SRT) IN DOWNLOADS";
            // the transcript is shown, the subtitles are queued behind it
            return () => { QueueResultFile(txtOut, DeckCategory.Doc, true); QueueResultFile(srtOut, DeckCategory.Doc, false); };
        }
        // The streams are copied and the SRT added as a new subtitle track, the default
        // one; MP4/MOV take it as mov_text, MKV as it is
        var vext = Regex.IsMatch(src, @"\.(mp4|m4v)$", RegexOptions.IgnoreCase) ? "mp4"
            : Regex.IsMatch(src, @"\.mov$", RegexOptions.IgnoreCase) ? "mov" : "mkv";
        var outVideo = UniqueOut(baseFile, "subtitled", vext);
        var args = new List<string> { "-y", "-v", "error", "-i", src, "-i", srtOut,
            "-map", "0", "-map", "-0:d?", "-map", "1:0", "-c", "copy" };
        if (vext != "mkv") args.AddRange(new[] { "-c:s", "mov_text" });
        // The new track's index equals the number of subtitle tracks already in the file. For
        // example, with 2 existing tracks the new one is s:2. Every other subtitle track loses its
        // default flag.
        args.AddRange(new[] { "-disposition:s", "0", "-disposition:s:" + probe.Subtitles, "default",
            "-metadata:s:s:" + probe.Subtitles, "title=Speech (Winamp Everything)" });
        if (vext == "mp4") args.AddRange(new[] { "-movflags", "+faststart" });
        args.Add(outVideo);
        var code = -1;
        var err = "";
        var psi = ToolStart("ffmpeg", args);
        psi.RedirectStandardError = true;
        using (var p = Process.Start(psi)!)
        {
            activeProcess = p;
            var errTask = p.StandardError.ReadToEndAsync();
            // After ten minutes ffmpeg is killed and code stays at -1. That is the value the
            // failure log reads as "over ten minutes".
            if (!p.WaitForExit(10 * 60 * 1000)) { try { p.Kill(true); p.WaitForExit(5000); } catch { } }
            else code = p.ExitCode;
            activeProcess = null;
            // Stderr is read asynchronously from the start, so a full pipe cannot block ffmpeg's
            // exit.
            err = errTask.Wait(2000) ? errTask.Result : "";
        }
        if (jobCancelled) { TryDelete(outVideo); throw new OperationCanceledException(); }
        if (code != 0 || !File.Exists(outVideo) || new FileInfo(outVideo).Length == 0)
        {
            TryDelete(outVideo);
            log = summary + "; the copy with them inside failed: " + (code == -1 ? "over ten minutes" : LastLine(err));
            message = "SUBTITLES MADE (.SRT + TRANSCRIPT IN DOWNLOADS) - THE COPY WITH THEM INSIDE FAILED, SEE LOG";
            return () => { QueueResultFile(srtOut, DeckCategory.Doc, true); QueueResultFile(txtOut, DeckCategory.Doc, false); };
        }
        log = summary + "; subtitled copy: " + Path.GetFileName(outVideo);
        message = "SUBTITLES ADDED - THE COPY IS PLAYING WITH THEM ON";
        return () => { QueueResultFile(txtOut, DeckCategory.Doc, false); QueueResultFile(outVideo, DeckCategory.Media, true); PlayQueuedResult(outVideo); };
    }
}
