// Stand-in for the Windows OCR engine (Windows.Media.Ocr), which only Windows has: Debian's
// tesseract-ocr (with tesseract-ocr-eng) reads the picture instead.
using System.Diagnostics;
using System.Threading.Tasks;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        /// <summary>
        /// Always returns an engine in this stub, unlike Windows, which returns null when no user
        /// profile language can be recognised.
        /// </summary>
        public static OcrEngine TryCreateFromUserProfileLanguages() => new OcrEngine();

        public Task<OcrResult> RecognizeAsync(string picturePath) => Task.Run(() =>
        {
            var psi = new ProcessStartInfo("tesseract", "\"" + picturePath + "\" stdout -l eng")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new System.Exception("tesseract: " + err.Result.Trim());
                return new OcrResult { Text = text.Trim() };
            }
        });
    }

    public sealed class OcrResult
    {
        public string Text { get; internal set; }
    }
}
