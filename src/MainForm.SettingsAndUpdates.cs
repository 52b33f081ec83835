using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Recognition;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace WinampEverything;

public partial class MainForm : Form
{
    private void LoadSettings()
    {
        if (!File.Exists(SettingsPath)) return;
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in File.ReadAllLines(SettingsPath))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            // Lines starting with ';' are comments, and a line needs a non-empty key before '='. A
            // repeated key keeps its last value.
            if (!line.StartsWith(";") && eq > 0) kv[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        // Reads an integer setting and clamps it into lo..hi; a missing or unparsable value gives
        // def. The Unicode minus sign is turned into an ASCII hyphen first so a hand-edited
        // negative value still parses.
        int ReadInt(string key, int def, int lo, int hi) => kv.TryGetValue(key, out string v) && int.TryParse(v.Replace('−', '-'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? Math.Max(lo, Math.Min(hi, n)) : def;
        // Only "1" or "true" (any case) count as true; any other present value is false, and def
        // is used only when the key is absent.
        bool ReadBool(string key, bool def) => kv.TryGetValue(key, out string v) ? v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) : def;
        // The newer uiScaleV2 key wins over the older uiScale key; the old key only knew three
        // steps, so it is clamped to 0..2 and remembered separately.
        if (kv.ContainsKey("uiScaleV2")) { uiScaleIndex = ReadInt("uiScaleV2", uiScaleIndex, 0, UiScaleSteps.Length - 1); scaleFromIni = true; }
        else if (kv.ContainsKey("uiScale")) { legacyScaleIndex = ReadInt("uiScale", 0, 0, 2); uiScaleIndex = legacyScaleIndex; }
        fitScreen = ReadBool("fitScreen", fitScreen);
        showEq = ReadBool("showEq", showEq); showPl = ReadBool("showPl", showPl); showVid = ReadBool("showVid", showVid);
        alwaysOnTop = ReadBool("alwaysOnTop", alwaysOnTop);
        visMode = ReadInt("visMode", visMode, 0, 3);
        volume = ReadInt("volume", volume, 0, 100);
        // The media format is stored by name rather than by index, so an unknown name leaves the
        // current choice untouched.
        if (kv.TryGetValue("mediaFmt", out string mf) && Array.IndexOf(mediaFormats, mf) >= 0) mediaFmtIdx = Array.IndexOf(mediaFormats, mf);
        imageFmtIdx = ReadInt("imageFmtIdx", imageFmtIdx, 0, imageFormats.Length - 1);
        archiveFmtIdx = ReadInt("archiveFmtIdx", archiveFmtIdx, 0, archiveFormats.Length - 1);
        embedSubs = ReadBool("embedSubs", embedSubs);
        sponsorBlock = ReadBool("sponsorBlock", sponsorBlock);
        eqEnabled = ReadBool("eqEnabled", eqEnabled);
        autoAdvanceQueue = ReadBool("autoAdvance", autoAdvanceQueue);
        clockRemainingMode = ReadBool("clockRemaining", clockRemainingMode);
        audioVisualizer = ReadInt("audioVisualizer", audioVisualizer, 0, 2);
        if (kv.TryGetValue("lastMaintenance", out string lm)) lastMaintenanceDay = lm;
        classicLayout = ReadBool("classic", classicLayout);
        autoUpdate = ReadBool("autoUpdate", autoUpdate);
        int ph = ReadInt("plHeight", plHeightLogical, 348, 2000);
        // Rounds a stored height to the playlist's row grid: the logical half-height minus a 116
        // base is rounded to the nearest multiple of 29, then 116 is added back and the result
        // doubled. Example: 500 gives 250 - 116 + 14 = 148, 148 / 29 * 29 = 145, (145 + 116) * 2 =
        // 522.
        plHeightLogical = (((ph / 2) - 116 + 14) / 29 * 29 + 116) * 2;
        // Derived after mediaFmtIdx is settled, so it always matches the restored format rather
        // than being stored on its own.
        audioOnlyMode = IsAudioFmt(mediaFmtIdx) || mediaFormats[mediaFmtIdx] == "karaoke";
        if (kv.TryGetValue("mediaEq", out string me)) ReadFloats(me, mediaEq);
        if (kv.TryGetValue("docEq", out string de)) ReadFloats(de, docEq);
        if (kv.TryGetValue("puckTeam", out string pt) && pt.Length > 0) puckTeam = pt;
        if (kv.TryGetValue("netNasHost", out string nh) && nh.Length > 0) netNasHost = nh;
        if (kv.TryGetValue("netPublicHost", out string nph) && nph.Length > 0) netPublicHost = nph;
        if (kv.TryGetValue("imageEq", out string ie)) ReadFloats(ie, imageEq);
        if (kv.TryGetValue("archiveEq", out string ae)) ReadFloats(ae, archiveEq);
        if (kv.TryGetValue("wsz", out string wf) && !string.IsNullOrWhiteSpace(wf) && File.Exists(wf)) LoadWszSkinFile(wf);
        skinIndex = ReadInt("skinIndex", skinIndex, 0, SkinPalette.Presets.Length - 1);
        if (kv.ContainsKey("winX") && kv.ContainsKey("winY"))
        {
            int x = ReadInt("winX", Location.X, -20000, 20000), y = ReadInt("winY", Location.Y, -20000, 20000);
            // The saved position is only used when a small probe rectangle at that point overlaps
            // some screen's working area, so a window saved on a monitor that is gone does not
            // open off-screen.
            var probe = new Rectangle(x, y, 200, 60);
            if (Screen.AllScreens.Any(scr => scr.WorkingArea.IntersectsWith(probe))) { StartPosition = FormStartPosition.Manual; Location = new Point(x, y); }
        }
        TopMost = alwaysOnTop;
        UpdateWindowGeometry();
        Invalidate();
        AddLog("[SETTINGS] restored from " + Path.GetFileName(SettingsPath));
    }

    // ---- daily maintenance, managed updates and the app's version ------------
    private static string AppVersionString()
    {
        try
        {
            Version v = typeof(MainForm).Assembly.GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch { return "0.0.0"; }
    }
    // a single-file publish has no assembly location on disk
    private static bool IsSingleFileBuild => string.IsNullOrEmpty(typeof(MainForm).Assembly.Location);
    private static string UpdateDir => Path.Combine(BaseDir, "update");
    private static string ReadyDir => Path.Combine(UpdateDir, "ready");
    private static string StagingDir => Path.Combine(UpdateDir, "staging");
    // the staged build only counts when its marker is there and names a version newer than this one
    private static string ReadStagedVersion()
    {
        try
        {
            string marker = Path.Combine(ReadyDir, StagedMarker);
            if (!File.Exists(marker)) return null;
            string staged = File.ReadAllText(marker).Split('|')[0].Trim();
            // Only a staged version strictly newer than this build counts; an equal or older
            // stage, an unreadable marker or any read error counts as nothing staged.
            return Version.TryParse(staged, out var sv) && Version.TryParse(AppVersionString(), out var lv) && sv > lv ? staged : null;
        }
        catch { return null; }
    }
    private void StartDailyMaintenance()
    {
        // While a maintenance run is in flight it may be writing the stage, so the staged version
        // is only re-read and ready\ only cleared when nothing is running.
        if (!maintenanceRunning) stagedUpdateVersion = ReadStagedVersion();
        // a half-written or outdated stage is thrown away - nothing in ready\ is ever acted on unless
        // STAGED.ok is there, readable and newer than this build
        if (!maintenanceRunning && stagedUpdateVersion == null && Directory.Exists(ReadyDir)) try { Directory.Delete(ReadyDir, true); } catch { }
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // At most one run a day and never two at once; the day is recorded only after a check
        // reaches a site, so a failed day is retried on the next start.
        if (lastMaintenanceDay == today || maintenanceRunning) return;
        maintenanceRunning = true;
        _ = Task.Run(async () =>
        {
            // Waits 15 seconds so the check does not compete with startup.
            await Task.Delay(15000);
            try
            {
                // 1. the installed yt-dlp updates itself (its own mechanism - we don't download it here)
                if (ytDlpFile != null && string.IsNullOrEmpty(ytDlpArgPrefix) &&
                    (activeProcess == null || activeProcess.HasExited))
                {
                    try
                    {
                        // The exit output and the captured text are joined because the version
                        // lines may come on either stream; the run is stopped after 180000 ms (3
                        // minutes).
                        string r = (RunWithTimeout(YtDlpStartInfo(false, "-U"), 180000, out string stderr, out bool timedOut)
                            + "\n" + stderr).Trim();
                        // the last date-style version in the output is the one now installed
                        var dates = Regex.Matches(r, @"\d{4}\.\d{2}\.\d{2}(?:\.\d+)?");
                        string now = dates.Count > 0 ? dates[^1].Value : "";
                        if (timedOut) AddLog("[MAINTENANCE] yt-dlp update took over 3 minutes; stopped it");
                        else if (r.IndexOf("Updated yt-dlp", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            AddLog("[MAINTENANCE] yt-dlp updated itself to " + now);
                            ShowOverrideMarquee("DOWNLOADER UPDATED (" + now + ")", 4000);
                            // a new downloader build can need newer companion tools, so the tooling check runs now
                            BeginInvoke(new Action(RunToolingDoctor));
                        }
                        else if (r.IndexOf("is up to date", StringComparison.OrdinalIgnoreCase) >= 0)
                            AddLog("[MAINTENANCE] yt-dlp is current (" + now + ")");
                        else AddLog("[MAINTENANCE] yt-dlp update check: " + LastLine(r));
                    }
                    catch (Exception ex) { AddLog("[MAINTENANCE] yt-dlp update check failed: " + ex.Message); }
                }
                // 2. each site for a newer app build. A real update is downloaded in the background and kept
                //    in update\ready - it is never unpacked over the running program; it is applied on a
                //    restart (see ApplyStagedUpdateAndRestart).
                if (await CheckAppUpdateAsync(SiteRoots)) { lastMaintenanceDay = today; BeginInvoke(new Action(SaveSettings)); }
            }
            finally { maintenanceRunning = false; }
        });
    }
    // Works out which downloadable build is newer, reports it in the log and on the marquee, and goes on to
    // stage it when auto-update is on. The day only counts as checked when at least one site answered.
    private async Task<bool> CheckAppUpdateAsync(string[] roots)
    {
        var offers = new List<(Version v, string s, string root)>();
        foreach (string root in roots)
        {
            try
            {
                string s = (await Http.GetStringAsync(root + "/VERSION.txt")).Trim();
                if (Version.TryParse(s, out var v)) offers.Add((v, s, root));
            }
            catch { }
        }
        // only ever go forwards
        Version.TryParse(AppVersionString(), out var local);
        // Without a parsable local version nothing counts as newer. Offers are tried newest first,
        // and the loop stops at the first one that is already staged, is only reported, or stages
        // successfully.
        var newer = offers.Where(o => local != null && o.v > local).OrderByDescending(o => o.v).ToList();
        if (offers.Count > 0 && newer.Count == 0) AddLog("[MAINTENANCE] app version " + AppVersionString() + " is current");
        foreach (var up in newer)
        {
            AddLog($"[MAINTENANCE] a newer build is out: {up.s} at {up.root} (this is {AppVersionString()})");
            if (stagedUpdateVersion == up.s) { ShowOverrideMarquee("UPDATE " + up.s + " IS READY - MENU: RESTART TO APPLY", 8000); break; }
            if (!autoUpdate) { ShowOverrideMarquee($"A NEWER {Brand} IS OUT ({up.s}) - GRAB IT FROM THE SITE", 8000); break; }
            if (await StageUpdateAsync(up.s, up.root)) break;
        }
        // True when any site answered with a parsable version, even if nothing was newer, so that
        // the day counts as checked.
        return offers.Count > 0;
    }
    private static bool UpdateSignatureOk(string ver, string name, string sha256, string sigText)
    {
        byte[] sig;
        // A missing or non-Base64 signature fails here without trying any key.
        try { sig = Convert.FromBase64String((sigText ?? "").Trim()); } catch { return false; }
        // The signed message ties the version, the file name and the lowercase checksum together,
        // so a valid signature for one package cannot be reused for another file or version.
        byte[] msg = Encoding.UTF8.GetBytes("WinampEverything update|" + ver + "|" + name + "|" + sha256.ToLowerInvariant());
        foreach (string keyBase64 in UpdatePublicKeys)
        {
            // Each key is the raw P-256 public point: the first 32 bytes are X and the next 32 are
            // Y, 64 bytes in all.
            byte[] q = Convert.FromBase64String(keyBase64);
            var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = q.Take(32).ToArray(), Y = q.Skip(32).ToArray() } };
            using var ecdsa = ECDsa.Create(p);
            if (ecdsa.VerifyData(msg, sig, HashAlgorithmName.SHA256)) return true;
        }
        return false;
    }
    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        // Reads the file in 1 MiB chunks and hashes it as a stream, so a large package is never
        // held in memory whole.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
    // Downloads the package of the published build into update\, checks it (signature + SHA-256 + the build
    // inside it) and only then puts it in update\ready and raises the marquee. Anything that does not check
    // out is thrown away and reported.
    private async Task<bool> StageUpdateAsync(string ver, string root)
    {
        // the gate in front of every active step: a published version can be broken, a site's bytes can be
        // swapped, or the whole site compromised - none of those may put code on people's machines. An update
        // must carry a signature that one of the pinned update keys verifies; the checksum is checked too.
        stagedUpdateVersion = null;
        try
        {
            // a portable install's build is one exe; an installed base's package is a zip
            string name = IsSingleFileBuild ? "WinampEverything.exe" : "app-" + ver + ".zip";
            string pkgUrl = IsSingleFileBuild ? root + "/WinampEverything.exe" : root + "/update/" + name;
            Directory.CreateDirectory(UpdateDir);
            string pkg = Path.Combine(UpdateDir, name);
            string sha = (await Http.GetStringAsync(IsSingleFileBuild ? root + "/WinampEverything.exe.sha256.txt" : root + "/update/app-" + ver + ".sha256.txt")).Trim();
            Match hm = Regex.Match(sha, "[0-9a-fA-F]{64}");
            if (!hm.Success) { AddLog("[UPDATE] no SHA-256 published for " + ver + " at " + root + "; not updating"); return false; }
            string expected = hm.Value.ToLowerInvariant();
            // the signature too - fetched first, because a package that does not carry it does not get downloaded
            string sigText = null;
            try { sigText = await Http.GetStringAsync(IsSingleFileBuild ? root + "/WinampEverything.exe.sig" : root + "/update/app-" + ver + ".sig"); } catch { }
            // Runs before the download, using the published checksum, so an unsigned package costs
            // no bandwidth; the downloaded bytes are then held to that same checksum.
            if (!UpdateSignatureOk(ver, name, expected, sigText))
            {
                AddLog($"[UPDATE] {ver} is not signed with this app's update key ({(sigText == null ? "no signature published" : "the signature does not match")}); not updating");
                ShowOverrideMarquee("UPDATE " + ver + " DID NOT VERIFY - NOT INSTALLED", 6000); return false;
            }
            AddLog("[UPDATE] downloading " + pkgUrl);
            // The whole download, including reading the body, is cancelled after 20 minutes.
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(20)))
            using (var resp = await Http.GetAsync(pkgUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token))
            {
                resp.EnsureSuccessStatusCode();
                using var st = await resp.Content.ReadAsStreamAsync(cts.Token);
                using var f = new FileStream(pkg, FileMode.Create, FileAccess.Write, FileShare.None, 1048576);
                await st.CopyToAsync(f, cts.Token);
            }
            string actual = Sha256File(pkg);
            // Both values are lowercase hex, so an ordinal string comparison is enough.
            if (actual != expected)
            {
                AddLog($"[UPDATE] SHA-256 mismatch for {name}: got {actual}, expected {expected}; discarded");
                try { File.Delete(pkg); } catch { }
                ShowOverrideMarquee("UPDATE DOWNLOAD DID NOT VERIFY - DISCARDED", 6000); return false;
            }
            // a portable install's build is the whole program as one exe; an installed base's build is the
            // files that changed, overlaid onto the install
            if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true);
            Directory.CreateDirectory(StagingDir);
            string bad = null;
            if (IsSingleFileBuild)
            {
                string stagedExe = Path.Combine(StagingDir, "WinampEverything.exe");
                File.Move(pkg, stagedExe);
                // The file version inside the exe must match the signed version on major, minor
                // and build.
                if (!SameVersion(FileVersionInfo.GetVersionInfo(stagedExe).FileVersion, ver)) bad = "the downloaded program is not " + ver;
            }
            else ZipFile.ExtractToDirectory(pkg, StagingDir);
            if (!IsSingleFileBuild)
            {
                try { File.Delete(pkg); } catch { }
                // a package is the whole program or the files that changed version - either way it carries the
                // main assembly, and a package that does not match the checksummed version is not what it claims
                string stagedExe = Path.Combine(StagingDir, "WinampEverything.exe");
                string sv = null;
                try { sv = AssemblyName.GetAssemblyName(stagedExe).Version?.ToString(); } catch { }
                if (!SameVersion(sv, ver)) bad = "the package is not " + ver;
                // a package only covers the base it was cut from (MINBASE.txt): overlaying one onto an earlier
                // base would leave this folder's files mixed with another build's. VERSION.txt beside
                // settings.ini says what this folder is; a missing or unreadable one counts as unknown.
                string minFile = Path.Combine(StagingDir, "MINBASE.txt");
                string vfile = Path.Combine(BaseDir, "VERSION.txt");
                // Applies only when the package names a minimum base. If it does, the folder's own
                // VERSION.txt must be readable and at least that version.
                if (bad == null && File.Exists(minFile) && Version.TryParse(File.ReadAllText(minFile).Trim(), out var minBase))
                {
                    if (!File.Exists(vfile) || !Version.TryParse(File.ReadAllText(vfile).Trim(), out var curBase))
                        bad = "this folder's base version is unknown";
                    else if (curBase < minBase) bad = $"it needs the full zip (base {minBase}, this folder is {curBase})";
                }
                // Removes the package's own VERSION.txt so that overlaying it cannot overwrite
                // this folder's record of its base.
                try { File.Delete(Path.Combine(StagingDir, "VERSION.txt")); } catch { }
            }
            if (bad != null)
            {
                try { Directory.Delete(StagingDir, true); } catch { }
                AddLog("[UPDATE] " + ver + " not staged: " + bad);
                ShowOverrideMarquee("A NEWER BUILD (" + ver + ") IS OUT - GET THE FULL ZIP FROM THE SITE", 8000); return false;
            }
            // the marker must read back as the same version it is attached to, and be the last thing written
            File.WriteAllText(Path.Combine(StagingDir, StagedMarker), ver + "|" + expected);
            // ready\ disappears for an instant here: the whole-folder staging build is what makes that safe –
            // nothing reads ready\ except under the STAGED.ok marker, and the marker moved in the same rename
            if (Directory.Exists(ReadyDir)) Directory.Delete(ReadyDir, true);
            // The marker moves together with the files in a single rename, so ready\ never holds
            // files without the marker that vouches for them.
            Directory.Move(StagingDir, ReadyDir);
            stagedUpdateVersion = ver;
            AddLog("[UPDATE] " + ver + " verified and ready in update\\ready; restart to apply (menu)");
            ShowOverrideMarquee("UPDATE " + ver + " IS READY - MENU: RESTART TO APPLY", 8000);
            return true;
        }
        catch (Exception e)
        {
            try { if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true); } catch { }
            AddLog("[UPDATE] " + e.Message);
            // A file or permission error usually means the folder cannot be written, so the user
            // is told to fetch the build by hand; other errors are only logged.
            if (e is UnauthorizedAccessException || e is IOException) ShowOverrideMarquee("A NEWER BUILD (" + ver + ") IS OUT - GET IT FROM THE SITE", 8000);
            return false;
        }
    }
    // compares major, minor and build only; an unparsable value never matches
    private static bool SameVersion(string have, string want)
    {
        if (!Version.TryParse(have ?? "", out var a)) return false;
        if (!Version.TryParse(want, out var b)) return false;
        // A missing build number (-1) is treated as 0, so "1.2" and "1.2.0" match.
        return a.Major == b.Major && a.Minor == b.Minor && Math.Max(0, a.Build) == Math.Max(0, b.Build);
    }
    // the player is restarted cleanly altogether rather than patched in place: a detached helper waits for this
    // process to release its files, copies the staged build over, and only then starts the new one
    private void ApplyStagedUpdateAndRestart()
    {
        // The marker is read again here because ready\ may have been removed or replaced since the
        // marquee was raised.
        if (stagedUpdateVersion == null || ReadStagedVersion() != stagedUpdateVersion)
        {
            stagedUpdateVersion = null;
            ShowOverrideMarquee("NO UPDATE IS STAGED", 3000);
            return;
        }
        // Restarting would cut off a running job, recording or image write, so nothing is applied
        // while any of them is active.
        if (activeJobId != null || recCapture != null || isoFlashing)
        {
            ShowOverrideMarquee("A JOB OR RECORDING IS RUNNING - STOP IT, THEN RESTART TO APPLY", 6000);
            return;
        }
        try
        {
            SaveSettings();
            string exe = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? "WinampEverything.exe");
            int pid = Process.GetCurrentProcess().Id;
            // %SystemRoot%\System32 spelled out: a PATH lookup could reach whatever was planted in this app's
            // folder first, while a fully-qualified path always means Windows' own tools. The script is written
            // as UTF-8 without a BOM and switches the console to code page 65001
            string sys32 = "%SystemRoot%\\System32\\";
            // applying must not wipe the old build with nothing to put back: on a copy that does not finish the
            // previous files are put back from previous\.
            // a portable (single-file) install is updated by overwriting its one exe; an installed base
            // needs the changed files overlaid onto the program folder
            string cmd = "@echo off\r\n" + sys32 + "chcp.com 65001 >nul\r\nsetlocal\r\n"
                + "set \"U=%~dp0\"\r\npushd \"%U%..\" || exit /b 1\r\n"
                + ":waitme\r\n" + sys32 + "tasklist.exe /FI \"PID eq " + pid + "\" /NH | " + sys32 + "find.exe \" " + pid + " \" >nul && (" + sys32 + "timeout.exe /t 1 /nobreak >nul & goto waitme)\r\n"
                + "set /a N=0\r\n"
                // wait for every other open copy of this exe too, not just this process: a second instance still
                // holding the exe would either fail the overwrite (rollback) or let the copy go through and swap
                // the binary under a running instance. Never closes that instance out from under the user - only
                // waits - and gives up after ~30s rather than spinning forever
                + ":waitall\r\n" + sys32 + "tasklist.exe /FI \"IMAGENAME eq " + exe + "\" /NH | " + sys32 + "find.exe /I \"" + exe + "\" >nul || goto copy\r\n"
                + "set /a N+=1\r\nif %N% GEQ 30 (echo %date% %time% another copy of the app is still running; not applied>>\"%U%apply.log\" & goto start)\r\n"
                + sys32 + "timeout.exe /t 1 /nobreak >nul\r\ngoto waitall\r\n"
                + ":copy\r\n"
                // the marker is checked at the moment things are moved, not only when the menu item is
                // read: ready\ can disappear between the two, and nothing may be moved before the copy
                // is sure to have something to copy
                + "if not exist \"%U%ready\\STAGED.ok\" goto start\r\n"
                + "if exist \"%U%previous\" rmdir /s /q \"%U%previous\"\r\nmkdir \"%U%previous\"\r\n"
                + (IsSingleFileBuild ? "copy /y \"" + exe + "\" \"%U%previous\\" + exe + "\" >nul || goto start\r\n"
                    + "copy /y \"%U%ready\\WinampEverything.exe\" \"" + exe + "\" >nul || goto rollback\r\n"
                    : "for %%F in (\"%U%ready\\*\") do if exist \"%%~nxF\" copy /y \"%%~nxF\" \"%U%previous\\\" >nul\r\n"
                    + "del /q \"%U%ready\\STAGED.ok\" >nul 2>&1\r\n"
                    + sys32 + "xcopy.exe /y /q \"%U%ready\\*\" \".\\\" >nul || goto rollback\r\n")
                + "rmdir /s /q \"%U%ready\"\r\n"
                + "echo %date% %time% applied>>\"%U%apply.log\"\r\ngoto start\r\n"
                + ":rollback\r\n"
                + sys32 + "xcopy.exe /y /q /c \"%U%previous\\*\" \".\\\" >nul\r\n"
                + "rmdir /s /q \"%U%ready\"\r\n"
                + "echo %date% %time% copy failed; the previous files were put back>>\"%U%apply.log\"\r\n"
                + ":start\r\n"
                + "start \"\" \"" + exe + "\"\r\npopd\r\n";
            string helper = Path.Combine(UpdateDir, "apply.cmd");
            // UTF-8 without a BOM: a BOM would corrupt cmd's first line, and chcp 65001 lets
            // non-ASCII folder names in the script resolve.
            File.WriteAllText(helper, cmd, new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c \"" + helper + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = UpdateDir
            });
            AddLog("[UPDATE] applying " + stagedUpdateVersion + " and restarting");
            // Closing releases this process's files, which lets the helper's first wait loop end.
            Close();
        }
        catch (Exception ex) { AddLog("[UPDATE] could not hand over: " + ex.Message); ShowOverrideMarquee("UPDATE COULD NOT BE APPLIED - SEE LOG", 5000); }
    }
    // ---- 5x6 pixel font, black-and-gold bitmap skin generator ----

    static void PutGlyph(Bitmap sheet, int x, int y, char c, Color on)
    {
        if (!Glyphs.TryGetValue(c, out string[] g)) return;
        // Glyph rows are clipped to a 5x6 cell; a character with no glyph draws nothing but still
        // takes up its width.
        for (int r = 0; r < g.Length && r < 6; r++)
            for (int col = 0; col < g[r].Length && col < 5; col++)
                if (g[r][col] == '#') sheet.SetPixel(x + col, y + r, on);
    }
    static void BakeText(Bitmap sheet, string text, int x, int y, Color on)
    {
        foreach (char ch in text)
        {
            char c = char.ToUpperInvariant(ch);
            if (c != ' ') PutGlyph(sheet, x, y, c, on);
            // Every character, a space included, moves the pen 5 pixels, so glyphs sit edge to
            // edge with no gap between them.
            x += 5;
        }
    }

    static Bitmap NewSheet(int w, int h, Color bg)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(bg);
        return bmp;
    }
    static void Bevel(Graphics g, Rectangle r, bool raised)
    {
        Color hi = raised ? BsBevelHi : BsBevelLo, lo = raised ? BsBevelLo : BsBevelHi;
        using var ph = new Pen(hi);
        using var pl = new Pen(lo);
        // The highlight goes on the top and left edges and the shadow on the right and bottom;
        // swapping the two colours makes the shape look sunken.
        g.DrawLine(ph, r.Left, r.Top, r.Right - 1, r.Top);
        g.DrawLine(ph, r.Left, r.Top, r.Left, r.Bottom - 1);
        g.DrawLine(pl, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
        g.DrawLine(pl, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
    }
    static void GoldFill(Graphics g, Rectangle r)
    {
        using var b = new LinearGradientBrush(r, BsGoldA, BsGoldB, 0f);
        // The gold peaks in the middle and fades to the starting colour at both sides.
        b.SetBlendTriangularShape(0.5f);
        g.FillRectangle(b, r);
    }
    static void Ridges(Graphics g, Rectangle r)
    {
        using var p = new Pen(Color.FromArgb(110, 0, 0, 0));
        // Draws a dark line every 3 pixels, leaving a 1-pixel margin at the top and bottom.
        for (int y = r.Top + 1; y < r.Bottom - 1; y += 3) g.DrawLine(p, r.Left, y, r.Right - 1, y);
    }
    static void SilverButton(Graphics g, Rectangle r, bool pressed)
    {
        // A pressed button reverses its vertical gradient and bevel so it looks pushed in.
        using var b = new LinearGradientBrush(r, pressed ? BsSilverB : BsSilverA, pressed ? BsSilverA : BsSilverB, 90f);
        g.FillRectangle(b, r);
        Bevel(g, r, !pressed);
    }
    static void Lcd(Graphics g, Rectangle r)
    {
        using var b = new SolidBrush(BsLcd);
        g.FillRectangle(b, r);
        Bevel(g, r, false);
    }
}
