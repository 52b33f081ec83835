using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LibVLCSharp.Shared;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // The player's video surface (created with the player in the constructor).
        private LibVLCSharp.WinForms.VideoView vlcVideoView;
        // Preamp and bands as ApplyLiveVlcDsp last set them.
        private Equalizer vlcEqualizer;
        // VLC was started; PAUSE resumes on it while it is not playing.
        private bool isVlcPlaying;
        private int vlcTimeSec;
        private int vlcLengthSec = 1;
        private string currentPlayingTitle;
        // The cue-sheet slice playing, so PlayNextCueTrack can go on to the next one.
        private QueueItem playingClip;

        // 19 bars fill the visualizer box.
        private const int NUM_BARS = 19;
        private float[] barHeights = new float[NUM_BARS];
        private float[] peakHeights = new float[NUM_BARS];
        private float[] peakVel = new float[NUM_BARS];

        // A MIDI file is open (playing or paused); PAUSE and STOP go to it first.
        private bool midiOpen;
        private bool midiPaused;
        // The output format is an audio one (or karaoke); worked out from mediaFmtIdx, not saved.
        private bool audioOnlyMode;

        // Game-console music and tracker modules (IsChipMusic; a .mod may be something else).
        private static readonly HashSet<string> ChipMusicExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".nsf", ".nsfe", ".gbs", ".hes", ".kss", ".ay", ".sap", ".spc", ".vgm", ".vgz", ".gym", ".sid",
            ".mod", ".xm", ".s3m", ".it", ".mptm"
        };

        // Web links whose address already names a media file or a playlist VLC reads itself.
        private static bool IsDirectMediaUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
            string ext = Path.GetExtension(u.AbsolutePath);
            return VideoExts.Contains(ext) || AudioExts.Contains(ext) || ext is ".m3u" or ".m3u8" or ".pls" or ".mid" or ".midi";
        }

        // Plays a web link as it is streamed, nothing saved. Pages (YouTube and the like) are
        // turned into their media address by yt-dlp -g first; if that fails VLC gets the link.
        private void StreamQueueItemInVlc(QueueItem item)
        {
            if (item == null) return;
            string url = item.Url ?? "";
            bool web = !item.IsLocal && url.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            if (!web || IsDirectMediaUrl(url) || item.Status == "LIVE" || ytDlpFile == null) { PlayMediaInVlc(item); return; }
            ShowOverrideMarquee("FINDING THE STREAM: " + item.Title, 4000);
            AddLog("[STREAM] resolving " + url);
            Task.Run(() =>
            {
                string first = null;
                try
                {
                    string o = RunWithTimeout(YtDlpStartInfo(false, "-g", "-f", "best", "--no-playlist", url), 60000, out string err, out bool timedOut);
                    first = (o ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase));
                    if (first == null) AddLog("[STREAM] yt-dlp: " + (timedOut ? "timed out" : (err ?? "").Trim().Split('\n').LastOrDefault()));
                }
                catch (Exception ex) { AddLog("[STREAM] yt-dlp: " + ex.Message); }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The row keeps its own link; the player gets the resolved one.
                        if (first == null) PlayMediaInVlc(item);
                        else PlayMediaInVlc(new QueueItem { Title = item.Title, Url = first, Category = DeckCategory.Media, Status = item.Status });
                    }));
                }
                catch { }
            });
        }

        // The frame on screen as a PNG in downloads/, opened in the Image Lab.
        private void SnapshotFrame()
        {
            if (vlcPlayer == null) return;
            string path = UniqueOut(Path.GetFileNameWithoutExtension(currentPlayingTitle ?? "video"), "frame " + FormatTime(vlcTimeSec).Replace(':', '-'), "png");
            bool ok = false;
            try { ok = vlcPlayer.TakeSnapshot(0, path, 0, 0) && File.Exists(path); } catch (Exception ex) { AddLog("[SNAP] " + ex.Message); }
            // Audio has no frame: libvlc refuses when no video output is open.
            if (!ok) { ShowOverrideMarquee("NO VIDEO FRAME TO SNAP", 1800); return; }
            AddLog("[SNAP] " + path);
            ShowOverrideMarquee("FRAME SAVED: " + Path.GetFileName(path), 2500);
            QueueResultFile(path, DeckCategory.Image, true);
        }

        // ffprobe's view of the selected file or link: container, then one line per stream.
        private void ProbeSelectedMediaStreams()
        {
            var it = selectedIndex >= 0 && selectedIndex < queue.Count ? queue[selectedIndex] : null;
            string src = it == null ? null : (SourceFileOf(it) ?? (it.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? it.Url : null));
            if (src == null) { ShowOverrideMarquee("SELECT A MEDIA FILE OR LINK FIRST", 1800); return; }
            ShowOverrideMarquee("PROBING STREAMS: " + it.Title, 2500);
            Task.Run(() =>
            {
                string json = RunCapture("ffprobe", new[] { "-v", "error", "-show_format", "-show_streams", "-of", "json", src }, 30000);
                string text = FormatProbe(json);
                if (text == null) { AddLog("[STREAMS] ffprobe read nothing from " + src); try { BeginInvoke(new Action(() => ShowOverrideMarquee("NO STREAMS FOUND (SEE LOG)", 2500))); } catch { } return; }
                ShowDocText("STREAMS: " + it.Title, text);
            });
        }

        // ffprobe JSON to lines; null when it holds no streams.
        private static string FormatProbe(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0) return null;
                string P(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.ToString() : "";
                var sb = new StringBuilder();
                if (root.TryGetProperty("format", out var f))
                {
                    double.TryParse(P(f, "duration"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dur);
                    long.TryParse(P(f, "bit_rate"), out long br);
                    sb.AppendLine($"Container: {P(f, "format_long_name")} ({P(f, "format_name")})");
                    sb.AppendLine($"Length: {TimeSpan.FromSeconds(Math.Round(dur)):g} · {P(f, "nb_streams")} stream(s)" + (br > 0 ? $" · {br / 1000} kb/s" : ""));
                }
                foreach (var s in streams.EnumerateArray())
                {
                    string type = P(s, "codec_type");
                    var line = new StringBuilder($"#{P(s, "index")} {type}: {P(s, "codec_name")}");
                    if (P(s, "profile").Length > 0) line.Append($" ({P(s, "profile")})");
                    if (type == "video")
                    {
                        line.Append($" · {P(s, "width")}x{P(s, "height")}");
                        var parts = P(s, "avg_frame_rate").Split('/');
                        if (parts.Length == 2 && double.TryParse(parts[0], out double n) && double.TryParse(parts[1], out double d) && d > 0)
                            line.Append($" · {n / d:0.##} fps");
                        if (P(s, "pix_fmt").Length > 0) line.Append(" · " + P(s, "pix_fmt"));
                    }
                    else if (type == "audio")
                    {
                        line.Append($" · {P(s, "sample_rate")} Hz · {P(s, "channels")} ch");
                        if (P(s, "channel_layout").Length > 0) line.Append($" ({P(s, "channel_layout")})");
                    }
                    if (long.TryParse(P(s, "bit_rate"), out long sbr) && sbr > 0) line.Append($" · {sbr / 1000} kb/s");
                    if (s.TryGetProperty("tags", out var t) && t.TryGetProperty("language", out var lang)) line.Append(" · " + lang.GetString());
                    sb.AppendLine(line.ToString());
                }
                return sb.ToString().TrimEnd();
            }
            catch (JsonException) { return null; }
        }

        // A radio station or podcast stream: VLC plays the address as it comes.
        private void PlayLive(QueueItem item)
        {
            if (item == null) return;
            AddLog("[LIVE] " + item.Title + " — " + item.Url);
            PlayMediaInVlc(item);
        }

        // No sample tap is open on the player, so the bars stay synthetic.
        private bool TryApplyLiveSpectrumBars() => false;

        // libvlc 3 reads the visualisation from the player's audio output, which it makes once and
        // which ignores media options; so the choice is set on the player object itself (libvlccore
        // variables the output inherits) and the output is made anew when the choice changes.
        [DllImport("libvlccore", CallingConvention = CallingConvention.Cdecl)]
        private static extern int var_Create(IntPtr obj, string name, int type);
        [DllImport("libvlccore", CallingConvention = CallingConvention.Cdecl)]
        private static extern int var_SetChecked(IntPtr obj, string name, int type, IntPtr value);
        [DllImport("libvlccore", CallingConvention = CallingConvention.Cdecl)]
        private static extern int var_GetChecked(IntPtr obj, string name, int type, out IntPtr value);
        private const int VLC_VAR_STRING = 0x40;
        // The visual effect the player's audio output was made with ("" = none, null = not yet).
        private string vlcVisualEffect;
        // WE_VLC_AOUT names the audio output module (one of libvlc's own, e.g. "adummy" on a
        // machine without sound, so playback still runs in time); unset = the one libvlc picks.
        private static string VlcAudioOutput =>
            Environment.GetEnvironmentVariable("WE_VLC_AOUT") is string a && a.Trim().Length > 0 ? a.Trim() : null;

        private static void SetVlcString(IntPtr obj, string name, string value)
        {
            var_Create(obj, name, VLC_VAR_STRING);
            IntPtr v = Marshal.StringToHGlobalAnsi(value);
            try { var_SetChecked(obj, name, VLC_VAR_STRING, v); } finally { Marshal.FreeHGlobal(v); }
        }

        // Audio alone gives the video view nothing to show: audioVisualizer 1 draws a spectrum
        // there, 2 an oscilloscope, 0 nothing. Video files never get one (it would open a
        // second window).
        private void ApplyAudioVisualizer(Media media, string url)
        {
            if (vlcPlayer == null) return;
            string path = Uri.TryCreate(url, UriKind.Absolute, out var u) && !u.IsFile ? u.AbsolutePath : url;
            string effect = audioVisualizer > 0 && IsAudioFile(path) ? (audioVisualizer == 1 ? "spectrum" : "scope") : "";
            if (effect == vlcVisualEffect) return;
            vlcVisualEffect = effect;
            string aout = VlcAudioOutput;
            try
            {
                IntPtr mp = vlcPlayer.NativeReference;
                // Else the module in use, so the new output is the same kind; libvlc's copy of
                // the name is left to it.
                if (aout == null && var_GetChecked(mp, "aout", VLC_VAR_STRING, out IntPtr cur) == 0 && cur != IntPtr.Zero)
                    aout = Marshal.PtrToStringAnsi(cur);
                SetVlcString(mp, "audio-visual", effect.Length > 0 ? "visual" : "");
                SetVlcString(mp, "effect-list", effect);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { AddLog("[VLC] no visualiser: " + ex.Message); }
            // The output is made anew when the next media starts, and takes the visual then.
            vlcPlayer.SetAudioOutput(string.IsNullOrEmpty(aout) ? "any" : aout);
        }

        private static bool IsMidiFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".mid" || ext == ".midi" || ext == ".rmi" || ext == ".kar";
        }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciSendStringW")]
        private static extern int mciSendString(string command, StringBuilder ret, int retLen, IntPtr callback);

        private static bool MidiOnMci => Environment.OSVersion.Platform == PlatformID.Win32NT;

        // Windows plays MIDI on its own synth through MCI; elsewhere libvlc's fluidsynth module
        // renders it with the General MIDI soundfont.
        private void PlayMidi(QueueItem item, string path)
        {
            StopMidi();
            playingClip = null;
            if (MidiOnMci)
            {
                vlcPlayer?.Stop();
                if (mciSendString("open \"" + path + "\" type sequencer alias wemidi", null, 0, IntPtr.Zero) != 0
                    || mciSendString("play wemidi", null, 0, IntPtr.Zero) != 0)
                {
                    mciSendString("close wemidi", null, 0, IntPtr.Zero);
                    ShowOverrideMarquee("MIDI WOULD NOT PLAY: " + item.Title, 2500);
                    return;
                }
            }
            else
            {
                if (vlcPlayer == null || libVlc == null) return;
                using var media = new Media(libVlc, new Uri(path));
                ApplyAudioVisualizer(media, path);
                vlcPlayer.Play(media);
                ApplyLiveVlcDsp();
            }
            midiOpen = true;
            midiPaused = false;
            currentPlayingTitle = item.Title;
            AddLog("[MIDI] " + item.Title);
            ShowOverrideMarquee("MIDI PLAYING: " + item.Title, 1800);
        }

        private void StopMidi()
        {
            if (!midiOpen) return;
            midiOpen = false;
            midiPaused = false;
            if (MidiOnMci) mciSendString("close wemidi", null, 0, IntPtr.Zero);
            else vlcPlayer?.Stop();
        }

        private void ToggleMidiPause()
        {
            if (MidiOnMci)
            {
                midiPaused = !midiPaused;
                mciSendString(midiPaused ? "pause wemidi" : "resume wemidi", null, 0, IntPtr.Zero);
            }
            else
            {
                if (vlcPlayer == null) return;
                // A file that played to its end is no longer open.
                var st = vlcPlayer.State;
                if (st == VLCState.Ended || st == VLCState.Stopped || st == VLCState.Error) { midiOpen = false; return; }
                midiPaused = vlcPlayer.IsPlaying;
                vlcPlayer.SetPause(midiPaused);
            }
            ShowOverrideMarquee(midiPaused ? "MIDI PAUSED" : "MIDI PLAYING", 1800);
        }
    }
}
