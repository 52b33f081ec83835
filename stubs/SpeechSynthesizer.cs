// Stand-in for System.Speech (Windows' SAPI text to speech, absent on Mono): the members the program
// calls, speaking through espeak-ng into the WAV file.
using System;
using System.Diagnostics;
using System.IO;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Eight = 8, Sixteen = 16 }
    public enum AudioChannel { Mono = 1, Stereo = 2 }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = (int)bitsPerSample;
            ChannelCount = (int)channel;
        }

        public int SamplesPerSecond { get; }
        public int BitsPerSample { get; }
        public int ChannelCount { get; }
    }
}

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private string wavPath;
        private System.Speech.AudioFormat.SpeechAudioFormatInfo format;

        // SAPI's -10..10 (10 = three times as fast) and 0..100.
        public int Rate { get; set; }
        public int Volume { get; set; } = 100;

        public void SetOutputToWaveFile(string path, System.Speech.AudioFormat.SpeechAudioFormatInfo formatInfo)
        {
            wavPath = path;
            format = formatInfo;
        }

        public void Speak(string textToSpeak)
        {
            // With no output set, this stub throws, unlike System.Speech, which speaks to the
            // default audio device.
            if (wavPath == null) throw new InvalidOperationException("no output set");
            string txt = Path.GetTempFileName();
            string raw = wavPath + ".espeak.wav";
            try
            {
                File.WriteAllText(txt, textToSpeak ?? "");
                int wpm = (int)Math.Round(175 * Math.Pow(3, Math.Max(-10, Math.Min(10, Rate)) / 10.0));
                // espeak-ng writes 22,050 Hz 16-bit mono; another format is made from that by ffmpeg.
                bool native = format == null || (format.SamplesPerSecond == 22050 && format.BitsPerSample == 16 && format.ChannelCount == 1);
                Run("espeak-ng", $"-s {wpm} -a {Math.Max(0, Math.Min(100, Volume))} -f \"{txt}\" -w \"{(native ? wavPath : raw)}\"");
                if (!native)
                    Run("ffmpeg", $"-v error -y -i \"{raw}\" -ar {format.SamplesPerSecond} -ac {format.ChannelCount} -c:a {(format.BitsPerSample == 8 ? "pcm_u8" : "pcm_s16le")} \"{wavPath}\"");
            }
            finally
            {
                try { File.Delete(txt); } catch { }
                try { File.Delete(raw); } catch { }
            }
        }

        private static void Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(exe + " failed: " + err.Trim());
            }
        }

        /// <summary>
        /// Dispose does nothing here, while the System.Speech class releases its synthesizer
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace System.Speech.Recognition
{
}
