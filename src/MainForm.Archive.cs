using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        private sealed class UsbTarget
        {
            public int DiskNumber;
            public string UniqueId = "";
            public long SizeBytes;
            public string Model = "";
            public string Label = "";
            // Space-separated drive letters such as "E: F:"
            public string Letters = "";
            // "MBR:<signature>", "GPT:<guid>" or "RAW", the same text the flash script computes
            public string Fingerprint = "RAW";
        }

        private List<string> inspectorLines = new List<string>();
        private volatile int inspectorGen;
        private List<UsbTarget> usbTargets = new List<UsbTarget>();
        private UsbTarget CurrentUsbTarget { get; set; }
        private volatile bool isoFlashing;
        private volatile string isoFlashProgressPath;
        private QueueItem isoFlashItem;
        private string isoFlashPhase;
        // Filled from the inspector's worker and the UI thread alike
        private static readonly ConcurrentDictionary<string, string> windowsIsoCache = new ConcurrentDictionary<string, string>();
        private const string PsDiskFingerprint = "function Fingerprint($d) { if ($d.PartitionStyle -eq 'MBR') { 'MBR:' + $d.Signature } elseif ($d.PartitionStyle -eq 'GPT') { 'GPT:' + $d.Guid } else { 'RAW' } }";

        // Extensions are the ones no other kind of file uses (no .md, .bin or .vb).
        private static readonly (string Name, string[] Exts, string[] Cores)[] RomSystems =
        {
            ("NES", new[] { ".nes", ".fds", ".unf" }, new[] { "mesen", "nestopia", "fceumm" }),
            ("SNES", new[] { ".sfc", ".smc" }, new[] { "snes9x", "bsnes" }),
            ("Game Boy", new[] { ".gb", ".gbc" }, new[] { "gambatte", "sameboy", "mgba" }),
            ("Game Boy Advance", new[] { ".gba" }, new[] { "mgba", "vba_next" }),
            ("Nintendo 64", new[] { ".n64", ".z64", ".v64" }, new[] { "mupen64plus_next", "parallel_n64" }),
            ("Nintendo DS", new[] { ".nds" }, new[] { "melonds", "desmume" }),
            ("Mega Drive", new[] { ".gen", ".smd" }, new[] { "genesis_plus_gx", "picodrive" }),
            ("Master System", new[] { ".sms" }, new[] { "genesis_plus_gx", "picodrive" }),
            ("Game Gear", new[] { ".gg" }, new[] { "genesis_plus_gx" }),
            ("PC Engine", new[] { ".pce" }, new[] { "mednafen_pce_fast" }),
            ("Atari 2600", new[] { ".a26" }, new[] { "stella" }),
        };

        private List<string> netScanLines = new List<string>();
        private string netTargetHost = "127.0.0.1";
        // The NET deck's two fixed buttons (ini netNasHost / netPublicHost)
        private string netNasHost = "192.168.1.174";
        private string netPublicHost = "1.1.1.1";
        private volatile int lastPingMs;
        private readonly float[] lastPortOpenBoost = new float[NUM_BARS];
        private volatile bool netScanRunning;

        // Ports a home network or a server usually answers on
        private static readonly (int Port, string Name)[] NetScanPorts =
        {
            (21, "ftp"), (22, "ssh"), (23, "telnet"), (25, "smtp"), (53, "dns"), (80, "http"), (110, "pop3"),
            (139, "netbios"), (143, "imap"), (443, "https"), (445, "smb"), (548, "afp"), (554, "rtsp"),
            (631, "ipp"), (3389, "rdp"), (5000, "nas-web"), (5001, "nas-web-tls"), (8080, "http-alt"),
            (8443, "https-alt"), (9000, "web-admin"), (32400, "plex"),
        };

        private void AppendFolderSizeLines(List<string> lines, string path)
        {
            // The biggest subfolders and files say where the space went; the totals are above.
            var dir = new DirectoryInfo(path);
            var subs = new List<(string Name, long Size, int Files)>();
            foreach (var sub in dir.GetDirectories())
            {
                long size = 0; int n = 0;
                try { foreach (var f in sub.GetFiles("*", SearchOption.AllDirectories)) { size += f.Length; n++; } }
                catch { continue; }
                subs.Add((sub.Name, size, n));
            }
            lines.Add($"FOLDERS: {subs.Count}");
            foreach (var s in subs.OrderByDescending(s => s.Size).Take(3))
                lines.Add($"  {s.Name}{Path.DirectorySeparatorChar} {SizeWords(s.Size)} in {s.Files} file" + (s.Files == 1 ? "" : "s"));
            var biggest = dir.GetFiles("*", SearchOption.AllDirectories).OrderByDescending(f => f.Length).FirstOrDefault();
            if (biggest != null) lines.Add($"BIGGEST: {biggest.Name} ({SizeWords(biggest.Length)})");
        }

        private void AppendPeInspectorLines(List<string> lines, string path)
        {
            byte[] head = new byte[4096];
            int n;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) n = fs.Read(head, 0, head.Length);
            if (n < 64 || head[0] != 'M' || head[1] != 'Z')
            {
                // An .msi is a Windows Installer database, not a program file
                lines.Add(path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? "PROGRAM: Windows Installer package (.msi)" : "PROGRAM: no Windows program header (MZ) - it is not what its name says");
                return;
            }
            int pe = BitConverter.ToInt32(head, 0x3C);
            if (pe < 0 || pe + 24 + 96 > n || Encoding.ASCII.GetString(head, pe, 4) != "PE\0\0") { lines.Add("PROGRAM: DOS program (no PE header)"); return; }
            ushort machine = BitConverter.ToUInt16(head, pe + 4);
            ushort chars = BitConverter.ToUInt16(head, pe + 22);
            int opt = pe + 24;
            bool pe32Plus = BitConverter.ToUInt16(head, opt) == 0x20b;
            ushort subsystem = BitConverter.ToUInt16(head, opt + 68);
            // The data directories follow the fixed part of the optional header: 96 bytes in PE32, 112 in PE32+.
            int dirs = opt + (pe32Plus ? 112 : 96);
            bool signedEmbedded = dirs + 5 * 8 <= n && BitConverter.ToUInt32(head, dirs + 4 * 8 + 4) > 0;
            bool dotNet = dirs + 15 * 8 <= n && BitConverter.ToUInt32(head, dirs + 14 * 8 + 4) > 0;
            string arch = machine switch { 0x14c => "x86 (32-bit)", 0x8664 => "x64 (64-bit)", 0xAA64 => "ARM64", 0x1c4 => "ARM (32-bit)", _ => "machine 0x" + machine.ToString("X4") };
            string kind = (chars & 0x2000) != 0 ? "library (DLL)" : subsystem == 2 ? "windowed program" : subsystem == 3 ? "console program" : subsystem == 1 ? "driver" : "program";
            lines.Add($"PROGRAM: {kind}, {arch}" + (dotNet ? ", .NET" : ""));
            try
            {
                var vi = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(vi.ProductName) || !string.IsNullOrWhiteSpace(vi.FileVersion))
                    lines.Add("VERSION: " + ((vi.ProductName ?? "") + " " + (vi.FileVersion ?? "")).Trim());
                if (!string.IsNullOrWhiteSpace(vi.CompanyName)) lines.Add("COMPANY: " + vi.CompanyName);
                if (!string.IsNullOrWhiteSpace(vi.FileDescription)) lines.Add("DESCRIPTION: " + vi.FileDescription);
            }
            catch { }
            if (!signedEmbedded) { lines.Add("SIGNED: no (nobody put their name to it)"); return; }
            // The certificate names who signed it; whether Windows trusts that signer is not checked here.
            try { lines.Add("SIGNED BY: " + X509Certificate.CreateFromSignedFile(path).Subject); }
            catch { lines.Add("SIGNED: it carries a signature that could not be read"); }
        }

        private void AppendIsoInspectorLines(List<string> lines, string path)
        {
            var fi = new FileInfo(path);
            lines.Add($"DISK IMAGE: {fi.Length / 1048576.0:0.0} MB");
            if (path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            {
                // ISO 9660: the primary volume descriptor sits at 32 KB, its label 40 bytes in.
                try
                {
                    var pvd = new byte[80];
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fs.Position = 0x8000;
                        if (fs.Read(pvd, 0, pvd.Length) == pvd.Length && Encoding.ASCII.GetString(pvd, 1, 5) == "CD001")
                            lines.Add("VOLUME: " + Encoding.ASCII.GetString(pvd, 40, 32).Trim());
                    }
                }
                catch { }
            }
            lines.Add("BOOT RECORD: " + (HasBootRecord(path) ? "yes (a PC can start from it)" : "none"));
            string mode = UsbWriteMode(path, out string kind, out string why);
            if (kind == null) lines.Add("WINDOWS: 7-Zip could not look inside");
            else if (kind.Length > 0) lines.Add("WINDOWS: " + (kind == "install" ? "Windows Setup with a Windows image" : "Windows PE (no Windows image)"));
            lines.Add(mode == null ? "USB WRITE: no - " + why
                : mode == "windows" ? "USB WRITE: " + WindowsStickName(kind) + " (FAT32, files copied)"
                : "USB WRITE: raw copy over the whole stick (DD)");
            if (mode != null) lines.Add("ACTION: ◀ USB / USB ▶ pick the stick, ⚡ FLASH USB writes it");
            if (path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) AppendSevenZipListing(lines, path);
        }

        private static string Find7ZipExe() => FindTool("7z.exe") ?? OnPath("7zz");

        // The system tar (Windows 10 and later have one; Linux always does)
        private static string TarExe() => FindTool("tar.exe");

        /// <summary>Unpacks into destDir: zip by the framework, tar archives by tar, the rest by 7-Zip.
        /// Null when it worked, else what went wrong; never throws. asJob: the Archive deck's job, whose
        /// STOP may end the unpacker.</summary>
        private string ExtractArchive(string archive, string destDir, bool asJob)
        {
            try
            {
                string name = archive.ToLowerInvariant();
                if (name.EndsWith(".zip") || name.EndsWith(".cbz"))
                {
                    ZipFile.ExtractToDirectory(archive, destDir);
                    return null;
                }
                bool tar = Regex.IsMatch(name, @"\.(tar|tgz|tbz2|txz|cbt|tar\.(gz|bz2|xz))$");
                string exe = tar ? TarExe() : Find7ZipExe();
                if (exe == null) return tar ? "tar is missing, so it cannot be unpacked" : "7-Zip is missing (tools\\7z.exe), so it cannot be unpacked";
                var psi = ToolStart(exe, tar ? new[] { "-xf", archive, "-C", destDir } : new[] { "x", "-y", "-o" + destDir, archive });
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    if (asJob) activeProcess = p;
                    var err = p.StandardError.ReadToEndAsync();
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (asJob) activeProcess = null;
                    if (p.ExitCode == 0) return null;
                    if (asJob && jobCancelled) return "stopped";
                    string why = err.Result.Trim();
                    return (tar ? "tar" : "7-Zip") + $" could not unpack it (exit {p.ExitCode})" + (why.Length > 0 ? ": " + why.Split('\n')[0].Trim() : "");
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Zips a folder into Downloads as &lt;name&gt;.zip, at the Archive deck's zip level (only "zip" is asked for).</summary>
        private void PackVerb(string folder, string fmt)
        {
            string name = Path.GetFileName(folder.TrimEnd('\\', '/'));
            CompressionLevel level = GetZipLevel() == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
            ShowOverrideMarquee("PACKING " + name.ToUpperInvariant() + "...", 3000);
            Task.Run(() =>
            {
                string outPath = Path.Combine(downloadsDir, name + "." + fmt);
                for (int n = 2; File.Exists(outPath) || Directory.Exists(outPath); n++) outPath = Path.Combine(downloadsDir, $"{name} {n}.{fmt}");
                try
                {
                    ZipFile.CreateFromDirectory(folder, outPath, level, includeBaseDirectory: false);
                    AddLog("[ARCHIVED] Created " + outPath);
                    ShowOverrideMarquee("CREATED ARCHIVE: " + Path.GetFileName(outPath), 3000);
                }
                catch (Exception ex)
                {
                    try { File.Delete(outPath); } catch { }
                    AddLog("[ARCHIVE ERR] " + name + ": " + ex.Message);
                    ShowOverrideMarquee("COULD NOT PACK THE FOLDER - SEE LOG", 3000);
                }
            });
        }

        /// <summary>Runs a tool to its end (stdout and stderr together in output); its exit code, or
        /// int.MinValue when it ran over ms and was ended.</summary>
        private static int RunTool(ProcessStartInfo psi, int ms, out string output)
        {
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var text = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } output = ""; return int.MinValue; }
                p.WaitForExit();
                output = text.Result + err.Result;
                return p.ExitCode;
            }
        }

        private void CopySha256(string path)
        {
            ShowOverrideMarquee("HASHING " + Path.GetFileName(path).ToUpperInvariant() + "...", 3000);
            Task.Run(() =>
            {
                string hash = null, err = null;
                try { hash = Sha256File(path); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (hash == null) { AddLog("[SHA-256] " + Path.GetFileName(path) + ": " + err); ShowOverrideMarquee("COULD NOT READ THE FILE - SEE LOG", 3000); return; }
                        AddLog("[SHA-256] " + Path.GetFileName(path) + " " + hash);
                        CopyText(hash, "SHA-256 COPIED: " + hash.Substring(0, 16) + "...");
                    }));
                }
                catch { }
            });
        }

        // Windows Defender's command-line scanner, or a stand-in found the way other tools are
        private static string DefenderExe()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string inbox = pf.Length > 0 ? Path.Combine(pf, "Windows Defender", "MpCmdRun.exe") : null;
            return inbox != null && File.Exists(inbox) ? inbox : FindTool("MpCmdRun.exe");
        }

        private void ScanSelectedWithDefender()
        {
            string path = SelectedItemPath();
            if (path == null || !File.Exists(path)) { ShowOverrideMarquee("SELECT A FILE TO SCAN", 2000); return; }
            string exe = DefenderExe();
            if (exe == null) { AddLog("[DEFENDER] MpCmdRun.exe was not found: Windows Defender is off or not on this PC"); ShowOverrideMarquee("WINDOWS DEFENDER IS NOT ON THIS PC", 3000); return; }
            string file = Path.GetFileName(path);
            ShowOverrideMarquee("DEFENDER IS SCANNING " + file.ToUpperInvariant() + "...", 5000);
            Task.Run(() =>
            {
                // -DisableRemediation: report only; Defender itself quarantines a threat it finds on its own.
                int code = RunTool(ToolStart(exe, new[] { "-Scan", "-ScanType", "3", "-File", path, "-DisableRemediation" }), 300000, out string output);
                bool timedOut = code == int.MinValue;
                string threat = Regex.Match(output ?? "", @"^\s*Threat\s*:\s*(.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
                if (timedOut) { AddLog("[DEFENDER] " + file + ": the scan took over 5 minutes and was stopped"); ShowOverrideMarquee("DEFENDER SCAN TIMED OUT", 3000); }
                else if (code == 0) { AddLog("[DEFENDER] " + file + ": no threats found"); ShowOverrideMarquee("DEFENDER: NO THREATS IN " + file.ToUpperInvariant(), 5000); }
                else if (code == 2) { AddLog("[DEFENDER] " + file + ": THREAT FOUND" + (threat.Length > 0 ? ": " + threat : "") + ". Delete it, or let Windows Security quarantine it."); ShowOverrideMarquee("DEFENDER FOUND A THREAT IN " + file.ToUpperInvariant() + (threat.Length > 0 ? ": " + threat.ToUpperInvariant() : ""), 10000); }
                else { AddLog("[DEFENDER] " + file + ": the scan did not finish (exit " + code + ") " + output.Trim()); ShowOverrideMarquee("DEFENDER COULD NOT SCAN IT - SEE LOG", 3000); }
            });
        }

        private void OpenSelectedOnVirusTotal()
        {
            string path = SelectedItemPath();
            if (path == null || !File.Exists(path)) { ShowOverrideMarquee("SELECT A FILE TO CHECK", 2000); return; }
            // Only the fingerprint leaves this PC: VirusTotal shows its report for that hash if anyone uploaded the file.
            Task.Run(() =>
            {
                string sha;
                try { sha = Sha256File(path); }
                catch (Exception ex) { AddLog("[VIRUSTOTAL] " + ex.Message); return; }
                try { BeginInvoke(new Action(() => { AddLog("[VIRUSTOTAL] " + Path.GetFileName(path) + " " + sha); OpenInBrowser("https://www.virustotal.com/gui/file/" + sha); })); } catch { }
            });
        }

        private bool SelectedIsDiskImage()
        {
            if (selectedIndex < 0 || selectedIndex >= queue.Count) return false;
            string p = queue[selectedIndex].Url;
            return !string.IsNullOrEmpty(p) && Regex.IsMatch(p, @"\.(iso|img|bin)$", RegexOptions.IgnoreCase) && File.Exists(p);
        }

        /// <summary>Lists the USB and SD disks (Storage cmdlets, no admin needed) into usbTargets; the picked
        /// stick stays picked while it is there, else the first one is.</summary>
        private void RefreshUsbTargets()
        {
            string script = "$ErrorActionPreference = 'SilentlyContinue'\r\n" + PsDiskFingerprint + "\r\n"
                + "foreach ($d in @(Get-Disk | Where-Object { $_.BusType -eq 'USB' -or $_.BusType -eq 'SD' })) {\r\n"
                + "  $l = @(Get-Partition -DiskNumber $d.Number | Where-Object { $_.DriveLetter } | ForEach-Object { [string]$_.DriveLetter + ':' }) -join ' '\r\n"
                + "  '{0}`t{1}`t{2}`t{3}`t{4}`t{5}' -f $d.Number, $d.UniqueId, $d.Size, $d.FriendlyName, $l, (Fingerprint $d)\r\n"
                + "}\r\n";
            var found = new List<UsbTarget>();
            try
            {
                var psi = new ProcessStartInfo(PowerShellExe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
                    { UseShellExecute = false, CreateNoWindow = true };
                string output = RunWithTimeout(psi, 15000, out _, out _) ?? "";
                foreach (string raw in output.Split('\n'))
                {
                    string[] f = raw.TrimEnd('\r').Split('\t');
                    if (f.Length < 6 || !int.TryParse(f[0], out int num) || !long.TryParse(f[2], out long size)) continue;
                    var t = new UsbTarget { DiskNumber = num, UniqueId = f[1].Trim(), SizeBytes = size, Model = f[3].Trim(), Letters = f[4].Trim(), Fingerprint = f[5].Trim() };
                    t.Label = $"Disk {num}: {(t.Model.Length > 0 ? t.Model : "USB disk")}, " + (size >= 1e9 ? $"{size / 1e9:0.0} GB" : $"{size / 1e6:0} MB") + (t.Letters.Length > 0 ? " (" + t.Letters + ")" : "");
                    found.Add(t);
                }
            }
            catch (Exception ex) { AddLog("[USB] could not list the disks: " + ex.Message); }
            var picked = CurrentUsbTarget;
            usbTargets = found;
            CurrentUsbTarget = picked == null ? null
                : found.Find(t => picked.UniqueId.Length > 0 ? t.UniqueId == picked.UniqueId : t.DiskNumber == picked.DiskNumber && t.SizeBytes == picked.SizeBytes);
            if (CurrentUsbTarget == null && found.Count > 0) CurrentUsbTarget = found[0];
        }

        private void CycleUsbTarget(int dir)
        {
            RefreshUsbTargets();
            if (usbTargets.Count == 0) { ShowOverrideMarquee("NO USB / SD DISK FOUND - PLUG ONE IN", 3000); Invalidate(); return; }
            int i = usbTargets.IndexOf(CurrentUsbTarget);
            CurrentUsbTarget = usbTargets[((i + dir) % usbTargets.Count + usbTargets.Count) % usbTargets.Count];
            ShowOverrideMarquee("USB TARGET: " + CurrentUsbTarget.Label.ToUpperInvariant(), 4000);
            Invalidate();
        }

        /// <summary>Pings the host and tries the usual ports on it; the lines go to the NET viewport, the
        /// round trip and the open ports to the bars.</summary>
        private void RunNetScannerJob(string host)
        {
            if (netScanRunning) { ShowOverrideMarquee("A SCAN IS ALREADY RUNNING", 1800); return; }
            host = (host ?? "").Trim();
            // A pasted link scans the server it names
            if (Uri.TryCreate(host, UriKind.Absolute, out var u) && u.Host.Length > 0) host = u.Host;
            if (host.Length == 0) return;
            netScanRunning = true;
            lastPingMs = 0;
            netScanLines = new List<string> { "=== NET SCAN: " + host + " ===", "Looking..." };
            ShowOverrideMarquee("SCANNING " + host.ToUpperInvariant() + "...", 3000);
            Invalidate();
            Task.Run(() =>
            {
                var lines = new List<string> { "=== NET SCAN: " + host + " ===" };
                try
                {
                    IPAddress addr;
                    try { addr = IPAddress.TryParse(host, out var ip) ? ip : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6); }
                    catch
                    {
                        lines.Add("HOST NOT FOUND: no address for " + host);
                        netScanLines = lines;
                        AddLog("[NET] " + host + ": host not found");
                        ShowOverrideMarquee("HOST NOT FOUND: " + host.ToUpperInvariant(), 3000);
                        return;
                    }
                    lines.Add("ADDRESS: " + addr);
                    try
                    {
                        using var ping = new Ping();
                        var reply = ping.Send(addr, 2000);
                        if (reply.Status == IPStatus.Success) { lastPingMs = (int)Math.Max(1, reply.RoundtripTime); lines.Add($"PING: {reply.RoundtripTime} ms"); }
                        else lines.Add("PING: no answer (" + reply.Status + ")");
                    }
                    catch (Exception ex) { lines.Add("PING: not possible here (" + ex.GetBaseException().Message + ")"); }
                    // All ports at once, 1.5 s in all: the connects are started together and waited for
                    // here, so no pool thread is held per port (a busy pool would turn open ports CLOSED).
                    var clients = NetScanPorts.Select(p => new TcpClient(addr.AddressFamily)).ToArray();
                    var checks = clients.Select((c, i) => { try { return c.ConnectAsync(addr, NetScanPorts[i].Port); } catch (Exception ex) { return Task.FromException(ex); } }).ToArray();
                    // A refused port must not end the wait for the others, so the wait is on continuations.
                    Task.WaitAll(checks.Select(t => t.ContinueWith(_ => { }, TaskContinuationOptions.ExecuteSynchronously)).ToArray(), 1500);
                    int open = 0;
                    for (int i = 0; i < NetScanPorts.Length; i++)
                    {
                        bool isOpen = checks[i].Status == TaskStatus.RanToCompletion && clients[i].Connected;
                        clients[i].Dispose();
                        lines.Add($"  {NetScanPorts[i].Port,5}/tcp  {NetScanPorts[i].Name,-12} {(isOpen ? "[OPEN]" : "CLOSED")}");
                        if (isOpen) { open++; lastPortOpenBoost[i % NUM_BARS] = 1f; }
                    }
                    lines.Add($"{open} OPEN OF {NetScanPorts.Length} PORTS TRIED");
                    netScanLines = lines;
                    AddLog($"[NET] {host}: {open} open port(s)" + (lastPingMs > 0 ? $", ping {lastPingMs} ms" : ""));
                    ShowOverrideMarquee($"SCAN DONE: {open} OPEN PORT(S) ON {host.ToUpperInvariant()}", 4000);
                    // The open-port pulse fades over about three seconds.
                    for (int step = 0; step < 30; step++)
                    {
                        Thread.Sleep(100);
                        for (int b = 0; b < NUM_BARS; b++) lastPortOpenBoost[b] *= 0.9f;
                    }
                    Array.Clear(lastPortOpenBoost, 0, NUM_BARS);
                }
                catch (Exception ex) { lines.Add("ERROR: " + ex.Message); netScanLines = lines; }
                finally
                {
                    netScanRunning = false;
                    try { BeginInvoke(new Action(Invalidate)); } catch { }
                }
            });
        }
    }
}
