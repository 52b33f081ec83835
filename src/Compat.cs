using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WinampEverything
{
    // .NET Framework 4.8 (and Mono) lacks these newer APIs; they are supplied here as extension
    // members so the rest of the code can call them as written.
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class Compat
    {
        extension(Application)
        {
            // net48 declares DPI awareness in the manifest; there is nothing to set at run time.
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(Encoding)
        {
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(CompressionLevel)
        {
            // The framework's zip writer knows no level above Optimal.
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(ProcessStartInfo psi)
        {
            public ArgumentListShim ArgumentList => new ArgumentListShim(psi);
        }

        extension(Process p)
        {
            // Ends the whole tree on Linux (children first, through procps' pkill); Windows'
            // taskkill does the same there.
            public void Kill(bool entireProcessTree)
            {
                if (entireProcessTree)
                {
                    try
                    {
                        var psi = Environment.OSVersion.Platform == PlatformID.Unix
                            ? new ProcessStartInfo("pkill", "-KILL -P " + p.Id)
                            : new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id);
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        using (var k = Process.Start(psi)) k?.WaitForExit(5000);
                    }
                    catch { }
                }
                try { p.Kill(); } catch (InvalidOperationException) { }
            }
        }

        extension(HttpContent content)
        {
            public Task<Stream> ReadAsStreamAsync(CancellationToken token) => content.ReadAsStreamAsync();
            public Task<string> ReadAsStringAsync(CancellationToken token) => content.ReadAsStringAsync();
        }

        extension(HttpClient client)
        {
            public async Task<string> GetStringAsync(string url, CancellationToken token)
            {
                using (var resp = await client.GetAsync(url, token).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }

        extension(Stream stream)
        {
            public Task CopyToAsync(Stream destination, CancellationToken token) => stream.CopyToAsync(destination, 81920, token);
        }

        extension(MatchCollection matches)
        {
            public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
        }

        extension(DirectoryInfo dir)
        {
            public IEnumerable<FileInfo> EnumerateFiles(string pattern, EnumerationOptions options)
            {
                var pending = new Stack<DirectoryInfo>();
                pending.Push(dir);
                while (pending.Count > 0)
                {
                    var d = pending.Pop();
                    FileInfo[] files;
                    DirectoryInfo[] subs;
                    try
                    {
                        files = d.GetFiles(pattern);
                        subs = options.RecurseSubdirectories ? d.GetDirectories() : new DirectoryInfo[0];
                    }
                    catch (Exception) when (options.IgnoreInaccessible) { continue; }
                    foreach (var f in files) yield return f;
                    foreach (var s in subs) pending.Push(s);
                }
            }
        }

        extension(string s)
        {
            public string[] Split(char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);
        }
    }

    internal sealed class EnumerationOptions
    {
        public bool RecurseSubdirectories { get; set; }
        public bool IgnoreInaccessible { get; set; }
    }

    // ProcessStartInfo.ArgumentList for net48: each added argument is quoted into Arguments the
    // way this platform's process start splits it back (ArgsText).
    internal sealed class ArgumentListShim : Collection<string>
    {
        private readonly ProcessStartInfo psi;

        public ArgumentListShim(ProcessStartInfo psi) => this.psi = psi;

        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            psi.Arguments = string.IsNullOrEmpty(psi.Arguments) ? MainForm.ArgsText(new[] { item }) : psi.Arguments + " " + MainForm.ArgsText(new[] { item });
        }
    }

    public partial class MainForm
    {
        // Mono's WinForms has no Control.DeviceDpi; the screen's DPI serves the same purpose.
        private new int DeviceDpi
        {
            get
            {
                using (var g = CreateGraphics()) return (int)Math.Round(g.DpiX);
            }
        }
    }
}
