using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // Loopback recording in progress (null = idle); STOP and Ctrl+R end it.
        private IWaveIn recCapture;
        // One-shot output label for the next media job (NextMediaOutPath clears it).
        private string pendingMediaLabel;
        // Puts back what a one-shot verb borrowed (format, EQ); run when the job ends.
        private Action restoreAfterJob;
        // yt-dlp: its path (null = missing), how it is named in the log, and launcher arguments put
        // before its own (a Python module launch); self-update is skipped when those are set. The
        // tooling doctor looks again later.
        private string ytDlpFile = FindTool("yt-dlp.exe");
        private string ytDlpSource = "yt-dlp";
        private string ytDlpArgPrefix = "";
        private string aria2File = FindTool("aria2c.exe");

        private static readonly HashSet<string> VideoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mkv", ".webm", ".mov", ".avi", ".wmv", ".flv", ".m4v", ".mpg", ".mpeg", ".ts", ".m2ts", ".mts", ".3gp", ".ogv", ".vob" };
        private static readonly HashSet<string> AudioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".flac", ".wav", ".m4a", ".m4b", ".ogg", ".opus", ".aac", ".wma", ".aiff", ".aif", ".ac3", ".dts", ".amr", ".mka", ".weba", ".oga", ".ape", ".wv" };
        // What counts as "the" media file of a downloaded folder (MainMediaInFolder).
        private static readonly HashSet<string> FolderMediaExts = new HashSet<string>(VideoExts.Concat(AudioExts), StringComparer.OrdinalIgnoreCase);

        // ffmpeg's tag names and the song-info dialog's labels for them, in the same order.
        private static readonly string[] SongTagKeys = { "title", "artist", "album", "album_artist", "date", "track", "genre", "comment" };
        private static readonly string[] SongTagLabels = { "Title", "Artist", "Album", "Album artist", "Year", "Track", "Genre", "Comment" };

        // whisper.cpp's quantised "small" model (multilingual), as ffmpeg's whisper filter loads it.
        private const string SpeechModelName = "ggml-small-q5_1.bin";
        // Where it is downloaded from; WE_SPEECH_MODEL_URL points it elsewhere (a mirror, a local copy).
        private static string SpeechModelUrl =>
            Environment.GetEnvironmentVariable("WE_SPEECH_MODEL_URL") is string u && u.Length > 0 ? u
                : "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + SpeechModelName;
        // The size and SHA-256 a download must have to be used. These are the values of the file the
        // local model server in stubs/ serves: the published model's own could not be read here (no
        // network) and are not guessed. Put the published model's values here to download the real
        // one; until then a download of it fails the check and is discarded.
        private const long SpeechModelBytes = 4096;
        private const string SpeechModelSha = "29394618c1f172c4140087a2b865a2914a39345b3e55286cf2ac3145a0964026";

        // Set after YouTube's bot check: yt-dlp then asks YouTube's embedded and mobile players.
        private bool YtBotMode { get; set; }

        private bool IsAudioFmt(int fmtIdx) =>
            fmtIdx >= 0 && fmtIdx < mediaFormats.Length && mediaFormats[fmtIdx] is "mp3" or "m4a" or "opus" or "wav" or "flac";

        private int FmtIdx(string fmt) => Array.IndexOf(mediaFormats, fmt);

        // The encoder arguments for an audio file of this type at this bit rate (lossless ones ignore it).
        private static string[] AudioCodecArgs(string ext, int kbps) => ext switch
        {
            "flac" => new[] { "-c:a", "flac" },
            "wav" => new[] { "-c:a", "pcm_s16le" },
            "m4a" => new[] { "-c:a", "aac", "-b:a", kbps + "k" },
            "opus" => new[] { "-c:a", "libopus", "-b:a", Math.Min(kbps, 510) + "k" },
            "ogg" => new[] { "-c:a", "libvorbis", "-b:a", kbps + "k" },
            _ => new[] { "-c:a", "libmp3lame", "-b:a", kbps + "k" }
        };

        // yt-dlp with its output read by the caller; after a bot check, jobs go through the other players.
        private ProcessStartInfo YtDlpStartInfo(bool forJob, params string[] args)
        {
            var all = new List<string>();
            if (forJob && YtBotMode) all.AddRange(new[] { "--extractor-args", "youtube:player_client=web_embedded,mweb" });
            all.AddRange(args);
            string line = ArgsText(all);
            if (!string.IsNullOrEmpty(ytDlpArgPrefix)) line = ytDlpArgPrefix + " " + line;
            return new ProcessStartInfo(ytDlpFile, line)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        private static bool IsYtBotCheck(string stderr) =>
            stderr != null && Regex.IsMatch(stderr, @"confirm you(?:'|’)re not a bot", RegexOptions.IgnoreCase);

        private void NoteYtBotCheck(string stderr)
        {
            YtBotMode = true;
            AddLog("[YT-DLP] " + LastLine(stderr));
        }

        // What stopped yt-dlp, in words (null when it is nothing known), and the marquee line for it.
        private string YtDlpBlockReason(string stderr, out string statusLine, out string hint)
        {
            string e = stderr ?? "";
            (string why, string status, string tip) r =
                IsYtBotCheck(e) ? ("YouTube wants a sign-in to prove this is not a bot", "YOUTUBE'S BOT CHECK STOPPED IT - TRY AGAIN LATER", "wait a while, or update yt-dlp")
                : Regex.IsMatch(e, @"HTTP Error 404|404: Not Found", RegexOptions.IgnoreCase) ? ("the link is not there (404)", "THAT LINK IS GONE (404)", "check the address")
                : Regex.IsMatch(e, @"HTTP Error 403|403: Forbidden", RegexOptions.IgnoreCase) ? ("the site refused it (403)", "THE SITE REFUSED IT (403)", "update yt-dlp")
                : Regex.IsMatch(e, @"Private video", RegexOptions.IgnoreCase) ? ("the video is private", "THAT VIDEO IS PRIVATE", null)
                : Regex.IsMatch(e, @"confirm your age|age-restricted", RegexOptions.IgnoreCase) ? ("the video is age-restricted", "THAT VIDEO IS AGE-RESTRICTED", null)
                : Regex.IsMatch(e, @"members-only|available to this channel's members", RegexOptions.IgnoreCase) ? ("the video is for channel members only", "THAT VIDEO IS FOR MEMBERS ONLY", null)
                : Regex.IsMatch(e, @"Video unavailable|This video is not available", RegexOptions.IgnoreCase) ? ("the video is unavailable", "THAT VIDEO IS UNAVAILABLE", null)
                : Regex.IsMatch(e, @"Unsupported URL|is not a valid URL", RegexOptions.IgnoreCase) ? ("yt-dlp does not know that link", "NOTHING TO DOWNLOAD AT THAT LINK", null)
                : Regex.IsMatch(e, @"Unable to download|Failed to resolve|timed out|Connection refused", RegexOptions.IgnoreCase) ? ("the site could not be reached", "THE SITE COULD NOT BE REACHED", "check the connection")
                : (null, null, null);
            statusLine = r.status;
            hint = r.tip;
            return r.why;
        }

        // "1:02:03", "02:03" or "45" in seconds; anything else is 0.
        private static int ParseDurationString(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            int total = 0;
            foreach (string part in s.Trim().Split(':'))
            {
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return 0;
                total = total * 60 + n;
            }
            return total;
        }

        // A file name for a direct link: the last part of its path, or "download".
        private string DownloadPathFor(string url)
        {
            string name = "";
            try { name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)); } catch { }
            return Path.Combine(downloadsDir, SafeFileName(name, "download"));
        }

        // A direct file link through curl into Downloads (resumed from its .part after a pause). The
        // file's path, or null when it failed or was stopped.
        private string DownloadWithCurl(QueueItem item)
        {
            string target = DownloadPathFor(item.Url);
            string part = target + ".part";
            livePhase = "CURL";
            var psi = ToolStart("curl", new[] { "-L", "--fail", "-C", "-", "-o", part, item.Url });
            psi.RedirectStandardError = true;
            AddLog("[CURL] " + item.Url);
            // The progress meter's line: "% Total ... Received ... Current speed" - the first number
            // is the percent and the last field the speed now.
            var meter = new Regex(@"^\s*(\d+)\s+\S+\s+\d+\s+\S+.*\s(\d+(?:\.\d+)?)([kMG]?)\s*$");
            string last = "";
            var start = DateTime.UtcNow;
            int exit = RunTracked(psi, null, line =>
            {
                var m = meter.Match(line);
                if (!m.Success) { last = line.Trim(); return; }
                livePercent = item.Progress = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                double sp = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                string u = m.Groups[3].Value;
                liveSpeedMBs = u == "G" ? sp * 1024 : u == "M" ? sp : u == "k" ? sp / 1024 : sp / 1048576;
                liveSpeedMbps = (int)Math.Min(999, Math.Max(1, Math.Round(liveSpeedMBs * 8)));
                liveElapsedSec = (int)(DateTime.UtcNow - start).TotalSeconds;
            });
            if (jobCancelled) return null;   // the .part stays for a resume
            if (exit != 0 || !File.Exists(part))
            {
                TryDelete(part);
                AddLog($"[CURL] failed (exit {exit}): {last}");
                ShowOverrideMarquee(exit == 22 ? "THAT LINK DID NOT GIVE A FILE - SEE THE LOG" : "THAT DOWNLOAD FAILED - SEE THE LOG", 6000);
                return null;
            }
            string final = target;
            for (int n = 2; File.Exists(final) || Directory.Exists(final); n++)
                final = Path.Combine(downloadsDir, Path.GetFileNameWithoutExtension(target) + " (" + n + ")" + Path.GetExtension(target));
            File.Move(part, final);
            return final;
        }

        // A magnet, .torrent or file link through aria2 into Downloads, seeding nothing afterwards.
        // The downloaded file (a folder's main media file, or the folder), or null.
        private string RunAria2Download(QueueItem item, DateTime startUtc)
        {
            if (aria2File == null)
            {
                AddLog("[ARIA2] aria2c not found: put aria2c.exe in tools\\ or install it on PATH");
                ShowOverrideMarquee("ARIA2C MISSING - SEE THE TOOLING DOCTOR", 5000);
                return null;
            }
            var psi = ToolStart(aria2File, new[] { "--dir=" + downloadsDir, "--seed-time=0", "--summary-interval=1",
                "--console-log-level=notice", "--enable-color=false", "--file-allocation=none", "--continue=true", "--bt-save-metadata=false", item.Url });
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            AddLog("[ARIA2] " + item.Url);
            // "[#2089b0 400.0KiB/33.2MiB(1%) CN:1 DL:115.7KiB ETA:4m41s]"
            var prog = new Regex(@"\[#\w+\s+[\d.]+\w*/[\d.]+\w*\((\d+)%\)(?:.*?DL:([\d.]+)(\w*))?(?:.*?ETA:(\w+))?");
            var done = new List<string>();
            string lastErr = "";
            Action<string> onLine = data =>
            {
                string line = data.Trim();
                var m = prog.Match(line);
                if (m.Success)
                {
                    livePercent = item.Progress = int.Parse(m.Groups[1].Value);
                    if (double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double sp))
                    {
                        liveSpeedMBs = ToMiB(sp, m.Groups[3].Value.Replace("i", "").Replace("B", ""));
                        liveSpeedMbps = (int)Math.Min(999, Math.Max(1, Math.Round(liveSpeedMBs * 8)));
                    }
                    liveEtaSec = ParseAria2Eta(m.Groups[4].Value);
                    liveElapsedSec = (int)(DateTime.UtcNow - startUtc).TotalSeconds;
                    return;
                }
                var c = Regex.Match(line, @"Download complete: (.+)$");
                if (c.Success) lock (done) done.Add(c.Groups[1].Value.Trim());
                else if (Regex.IsMatch(line, @"ERROR|errorCode|\berror\b", RegexOptions.IgnoreCase)) lastErr = line;
                if (!Aria2Noise(line) && !line.StartsWith("***") && !line.StartsWith("===") && !line.StartsWith("---") && !line.StartsWith("FILE:"))
                    AddLog("[ARIA2] " + line);
            };
            int exit = RunTracked(psi, onLine, onLine);
            if (jobCancelled) return null;
            if (exit != 0)
            {
                AddLog($"[ARIA2] failed (exit {exit}): {lastErr}");
                ShowOverrideMarquee("THAT DOWNLOAD FAILED - SEE THE LOG", 6000);
                return null;
            }
            // The last finished file that is not the .torrent itself; a torrent's files sit in a
            // folder of their own, and the main media file stands for it when there is one.
            string file;
            lock (done) file = done.LastOrDefault(f => !f.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && !f.StartsWith("[MEMORY]"));
            if (file == null || !(File.Exists(file) || Directory.Exists(file))) return null;
            string rel = file.StartsWith(downloadsDir) ? file.Substring(downloadsDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : "";
            int cut = rel.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (cut > 0)
            {
                string top = Path.Combine(downloadsDir, rel.Substring(0, cut));
                return MainMediaInFolder(top) ?? top;
            }
            return file;
        }

        // A curl or aria2 download is done: the row is READY with its file, which is scanned and, when
        // it is something to play, played.
        private void CompleteDownloadJob(QueueItem item, string file)
        {
            item.OutputFilePath = file;
            // The row goes to the deck of what came down, not of the link it came from; a file that is
            // no media becomes the row's own file there (its inspector and jobs read Url), the link kept
            item.Category = DetectCategory(file);
            if (item.Category != DeckCategory.Media) { item.SourceUrl = item.Url; item.Url = file; item.IsLocal = true; }
            item.Status = "READY";
            item.Progress = 100;
            livePercent = 100; liveSpeedMBs = 0; liveEtaSec = 0;
            playState = "STOP";
            activeJobId = null;
            DingDone();
            AddLog("[COMPLETE] Ready: " + file);
            ShowOverrideMarquee("DOWNLOADED: " + Path.GetFileName(file).ToUpperInvariant(), 6000);
            try
            {
                BeginInvoke(new Action(() =>
                {
                    int i = queue.IndexOf(item);
                    if (i < 0) return;
                    SelectQueueItem(i);
                    if (File.Exists(file)) ScanSelectedWithDefender();
                    if (File.Exists(file) && item.Category == DeckCategory.Media) PlayMediaInVlc(item);
                }));
            }
            catch { }
        }

        // One ffmpeg verb as the running job: progress from -progress, STOP ends it (the half-made file
        // is deleted), and onDone gets the output on the UI thread when it worked.
        private void RunFfmpegJob(string jobId, string phase, string[] args, string outFile, double durationSec, bool stopIsFinish, Action<string> onDone)
        {
            if (!BeginRecorderJob(jobId, phase, stopIsFinish)) return;
            livePercent = 0;
            Task.Run(() =>
            {
                bool ok = false;
                string last = "";
                try
                {
                    var psi = ToolStart("ffmpeg", new[] { "-hide_banner", "-nostats", "-progress", "pipe:1" }.Concat(args));
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    psi.RedirectStandardInput = stopIsFinish;
                    AddLog("[FFMPEG] -> " + Path.GetFileName(outFile));
                    int exit = RunTracked(psi, line =>
                    {
                        // out_time_us is in microseconds whatever its name says on older builds.
                        if (!line.StartsWith("out_time_us=") || durationSec <= 0) return;
                        if (long.TryParse(line.Substring(12), out long us) && us > 0)
                            livePercent = Math.Min(99, us / 1e6 * 100.0 / durationSec);
                    }, line => last = line.Trim());
                    ok = exit == 0 && !jobCancelled && File.Exists(outFile) && new FileInfo(outFile).Length > 0;
                    if (!ok && !jobCancelled) AddLog($"[FFMPEG] {phase.ToLowerInvariant()} failed (exit {exit}): {last}");
                }
                catch (Exception ex) { AddLog("[FFMPEG] " + ex.Message); }
                if (!ok) TryDelete(outFile);
                bool stopped = jobCancelled;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        EndRecorderJob();
                        if (ok) { DingDone(); onDone?.Invoke(outFile); }
                        else ShowOverrideMarquee(stopped ? "STOPPED - THE HALF-MADE FILE WAS DELETED" : phase + " FAILED - SEE THE LOG", 6000);
                    }));
                }
                catch { }
            });
        }

        // A tool as the running job's process (STOP ends it): each non-empty line of its redirected
        // output and error goes to its handler, and the call waits for the end. The exit code.
        private int RunTracked(ProcessStartInfo psi, Action<string> onOut, Action<string> onErr)
        {
            using (var p = Process.Start(psi))
            {
                activeProcess = p;
                if (onOut != null) { p.OutputDataReceived += (s, ev) => { if (!string.IsNullOrWhiteSpace(ev.Data)) onOut(ev.Data); }; p.BeginOutputReadLine(); }
                if (onErr != null) { p.ErrorDataReceived += (s, ev) => { if (!string.IsNullOrWhiteSpace(ev.Data)) onErr(ev.Data); }; p.BeginErrorReadLine(); }
                p.WaitForExit();
                activeProcess = null;
                return p.ExitCode;
            }
        }

        // ffmpeg to the end on the calling worker; STOP can kill it. True when it exited cleanly.
        private bool RunFfmpegBlocking(List<string> args)
        {
            var psi = ToolStart("ffmpeg", new[] { "-hide_banner", "-nostats" }.Concat(args));
            psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                activeProcess = p;
                var err = p.StandardError.ReadToEndAsync();
                p.WaitForExit();
                activeProcess = null;
                if (p.ExitCode != 0 && !jobCancelled) AddLog("[FFMPEG] " + LastLine(err.Wait(2000) ? err.Result : ""));
                return p.ExitCode == 0 && !jobCancelled;
            }
        }

        // After QueueResultFile (whose row is added by a BeginInvoke): select that row and play it.
        private void PlayQueuedResult(string path)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    int i = queue.FindLastIndex(q => q.Url == path);
                    if (i < 0) return;
                    SelectQueueItem(i);
                    PlayMediaInVlc(queue[i]);
                }));
            }
            catch { }
        }

        // More verbs for a video: its loudness evened out (NormalizeLoudness makes an MP3 of a video).
        private void AddMoreVideoFixes(ContextMenuStrip m, QueueItem it, bool gifFile)
        {
            if (gifFile) return;
            m.Items.Add("📏 Even out the loudness (an MP3 copy at streaming level)", null, (s, e) => NormalizeLoudness(it));
        }

        // A link that did not resolve goes back in the queue and is looked up again.
        private void RetryLink(QueueItem it)
        {
            int i = queue.IndexOf(it);
            if (i < 0) return;
            it.Status = "QUEUED";
            it.Progress = 0;
            AddLog("[RETRY] " + it.Url);
            SelectQueueItem(i);
            StartOrPlaySelected();
        }

        // The song-info dialog's Save: the tags written into the file, then the log, marquee and list.
        private string SaveSongInfo(string path, Dictionary<string, string> tags, string coverPath, bool removeCover)
        {
            string error = WriteSongTags(path, tags, coverPath, removeCover);
            if (error != null) { AddLog("[SONG INFO] " + Path.GetFileName(path) + ": " + error); return error; }
            AddLog("[SONG INFO] saved " + Path.GetFileName(path));
            ShowOverrideMarquee("SONG INFO SAVED", 3000);
            Invalidate();
            return null;
        }

        // ffmpeg is told to finish ("q" on its input) so the file it writes is closed properly.
        private bool TryQuitFfmpeg(Process p)
        {
            try
            {
                if (p == null || p.HasExited) return false;
                p.StandardInput.Write("q");
                p.StandardInput.Flush();
                AddLog("[REC] finishing the file...");
                ShowOverrideMarquee("FINISHING THE RECORDING...", 3000);
                return true;
            }
            catch { return false; }   // its input was not redirected
        }

        // The selected LIVE stream, copied as it comes into a file until STOP (ffmpeg finishes it).
        private void StartStreamRecording()
        {
            QueueItem it = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
            if (it == null || it.Status != "LIVE") { ShowOverrideMarquee("PICK A LIVE STREAM FIRST"); return; }
            if (!BeginRecorderJob("stream-rec", "RECORDING THE STREAM", true)) return;
            livePercent = 0;
            string url = it.Url, title = it.Title;
            Task.Run(() =>
            {
                string outFile = null;
                try
                {
                    // The streams decide the container, so nothing needs re-encoding.
                    string probe = RunCapture("ffprobe", new[] { "-v", "error", "-show_entries", "stream=codec_type,codec_name", "-of", "csv=p=0", url }, 20000);
                    string ext = probe.Contains("video") ? "mkv"
                        : probe.Contains("mp3") ? "mp3" : probe.Contains("aac") ? "m4a"
                        : probe.Contains("opus") ? "opus" : probe.Contains("vorbis") ? "ogg" : "mka";
                    outFile = UniqueOut(title, "recording " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"), ext);
                    var psi = ToolStart("ffmpeg", new[] { "-hide_banner", "-nostats", "-y", "-i", url, "-map", "0", "-c", "copy", outFile });
                    psi.RedirectStandardInput = true;
                    psi.RedirectStandardError = true;
                    AddLog("[REC] " + url + " -> " + Path.GetFileName(outFile));
                    ShowOverrideMarquee("RECORDING THE STREAM - STOP ENDS IT", 4000);
                    string last = "";
                    var start = DateTime.UtcNow;
                    RunTracked(psi, null, line =>
                    {
                        last = line.Trim();
                        liveElapsedSec = (int)(DateTime.UtcNow - start).TotalSeconds;
                    });
                    if (File.Exists(outFile) && new FileInfo(outFile).Length > 0)
                    {
                        AddLog("[REC] saved " + Path.GetFileName(outFile));
                        ShowOverrideMarquee("RECORDED: " + Path.GetFileName(outFile).ToUpperInvariant(), 6000);
                        QueueResultFile(outFile, DeckCategory.Media, false);
                    }
                    else
                    {
                        TryDelete(outFile);
                        AddLog("[REC] nothing was recorded: " + last);
                        ShowOverrideMarquee("NOTHING WAS RECORDED - SEE THE LOG", 5000);
                    }
                }
                catch (Exception ex) { TryDelete(outFile); AddLog("[REC] " + ex.Message); ShowOverrideMarquee("THE RECORDING FAILED - SEE THE LOG", 5000); }
                finally { try { BeginInvoke(new Action(EndRecorderJob)); } catch { } }
            });
        }

        // What the PC plays, into a WAV in Downloads, until STOP or Ctrl+R. Where the sound card's
        // loopback cannot be opened (no WASAPI) the stand-in capture takes its place.
        private void StartLoopbackRecording()
        {
            if (!BeginRecorderJob("loopback", "RECORDING WHAT THE PC PLAYS", false)) return;
            IWaveIn cap;
            try { cap = new WasapiLoopbackCapture(); }
            catch (Exception ex)
            {
                AddLog("[REC] the sound card's loopback could not be opened (" + ex.GetType().Name + "); using the stand-in capture");
                cap = new StandInLoopbackCapture();
            }
            string outFile = UniqueOut("What the PC played " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"), "recording", "wav");
            var writer = new WaveFileWriter(outFile, cap.WaveFormat);
            var start = DateTime.UtcNow;
            cap.DataAvailable += (s, e) =>
            {
                lock (writer) writer.Write(e.Buffer, 0, e.BytesRecorded);
                liveElapsedSec = (int)(DateTime.UtcNow - start).TotalSeconds;
            };
            cap.RecordingStopped += (s, e) =>
            {
                lock (writer) writer.Dispose();
                cap.Dispose();
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        recCapture = null;
                        EndRecorderJob();
                        if (e.Exception != null) AddLog("[REC] " + e.Exception.Message);
                        AddLog("[REC] saved " + Path.GetFileName(outFile));
                        ShowOverrideMarquee("RECORDED: " + Path.GetFileName(outFile).ToUpperInvariant(), 6000);
                        QueueResultFile(outFile, DeckCategory.Media, true);
                    }));
                }
                catch { }
            };
            recCapture = cap;
            try { cap.StartRecording(); }
            catch (Exception ex)
            {
                recCapture = null;
                lock (writer) writer.Dispose();
                TryDelete(outFile);
                EndRecorderJob();
                AddLog("[REC] " + ex.Message);
                ShowOverrideMarquee("RECORDING COULD NOT START - SEE THE LOG", 5000);
                return;
            }
            AddLog("[REC] recording what the PC plays -> " + Path.GetFileName(outFile));
            ShowOverrideMarquee("RECORDING WHAT THE PC PLAYS - CTRL+R OR STOP ENDS IT", 4000);
        }

        // The capture stops; its RecordingStopped closes the file and queues it.
        private void StopLoopbackRecording()
        {
            try { recCapture?.StopRecording(); }
            catch (Exception ex) { AddLog("[REC] " + ex.Message); recCapture = null; EndRecorderJob(); }
        }
    }
}
