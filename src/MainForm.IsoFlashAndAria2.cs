/*
 * Checks a chosen disk image against a removable disk, then writes it in an elevated PowerShell
 * run on a background task, and also holds helpers for finding tools and handling aria2 torrent
 * and magnet downloads. BeginIsoFlash sets the shared job state (isoFlashing, activeJobId,
 * isoFlashItem, isoFlashProgressPath) before the task starts, and the task's finally block clears
 * it. The script and the UI share only files: the progress file carries "pct" or "pct|stage", and
 * sidecars with ".err", ".info" and ".stop" on the same base name carry the error text, the result
 * details and a stop request. TryApplyIsoFlashProgress reads the progress file while the job runs,
 * and the exit code picks the outcome shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinampEverything;

public partial class MainForm
{
    /// <summary>
    /// When picked is given, the stick is looked up again in the freshly refreshed list rather than
    /// trusted as is, so a stick that was unplugged or renumbered since the menu opened is caught
    /// here.
    /// </summary>
    private void BeginIsoFlash(UsbTarget picked = null)
    {
        if (!SelectedIsDiskImage()) return;
        // Both flags are checked because activeJobId also belongs to other jobs, while isoFlashing
        // is only set by this flash.
        if (isoFlashing || activeJobId != null) { ShowOverrideMarquee("TASK ALREADY RUNNING — HIT STOP FIRST!", 1800); return; }
        QueueItem item = queue[selectedIndex];
        string isoPath = item.Url;
        // The list is refreshed first so that CurrentUsbTarget and the lookup below see the disks
        // present now.
        RefreshUsbTargets();
        UsbTarget target = CurrentUsbTarget;
        if (picked != null)
        {
            // The match uses UniqueId when the picked stick has one, and otherwise needs disk
            // number, size and model all to agree.
            target = usbTargets.Find(t => picked.UniqueId.Length > 0 ? t.UniqueId == picked.UniqueId
                : t.DiskNumber == picked.DiskNumber && t.SizeBytes == picked.SizeBytes && t.Model == picked.Model);
            if (target == null)
            {
                MessageBox.Show(this, "That stick is not there any more:\n\n  " + picked.Label + "\n\nPlug it back in and pick it again.",
                    "WINAMP EVERYTHING — ISO FLASH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        if (target == null)
        {
            MessageBox.Show(this, "No USB / SD disk found.\nPlug in a thumb drive, then right-click the ISO > Write it to a USB stick.",
                "WINAMP EVERYTHING — ISO FLASH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Windows only lets one program own a disk. If the image is on the stick being written, the stick is erased
        // before the last byte is read off it. Same if Winamp Everything itself runs from it.
        string isoDrive = (Path.GetPathRoot(Path.GetFullPath(isoPath)) ?? "").TrimEnd('\\');
        // A local path gives a root like "E:" (length 2), while a UNC path such as \\server\share
        // gives a longer root and skips this check. Letters holds space-separated drive letters,
        // for example "E: F:".
        if (isoDrive.Length == 2 && Array.Exists(target.Letters.Split(' '), l => l.Equals(isoDrive, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "The image is on that stick (" + isoDrive + "), so writing would erase it before it could be read.\n\n"
                + "Copy it to this PC first (Downloads is fine), drop the copy here, then write that.", "WINAMP EVERYTHING — ISO FLASH",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // This repeats the drive-letter test for the folder the program runs from.
        string appDrive = (Path.GetPathRoot(AppContext.BaseDirectory) ?? "").TrimEnd('\\');
        if (appDrive.Length == 2 && Array.Exists(target.Letters.Split(' '), l => l.Equals(appDrive, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Winamp Everything itself runs from that stick (" + appDrive + "), so it would be erased while it runs.\n\n"
                + "Copy the Winamp Everything folder to this PC, start it from there, then make the stick.",
                "WINAMP EVERYTHING — ISO FLASH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Network drives (\\server\share, mapped drives) are fine to read from as the user; the elevated PowerShell
        // the flasher runs in cannot see them. Say that up front instead of "Can't find PSDrive E".
        bool network = false;
        // DriveInfo can throw on an odd drive string, and then network stays false and the
        // script's own checks are left to catch the problem.
        try { network = isoDrive.Length == 2 && new DriveInfo(isoDrive).DriveType == DriveType.Network; } catch { }
        if (network)
        {
            MessageBox.Show(this, "The image is on a network drive (" + isoDrive + "), which the administrator part of Windows can't see.\n\n"
                + "Copy it to this PC first (Downloads is fine), drop the copy here, then write that.", "WINAMP EVERYTHING — ISO FLASH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var fi = new FileInfo(isoPath);
        // A null mode means the image can't be written at all, and writeMsg explains why. The
        // value "windows" selects the Windows installer script, and any other value selects the
        // raw copy.
        string mode = UsbWriteMode(isoPath, out string isoKind, out string writeMsg);
        if (mode == null)
        {
            MessageBox.Show(this, writeMsg, "WINAMP EVERYTHING — ISO FLASH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        bool winIso = mode == "windows";
        string stickName = WindowsStickName(isoKind);
        // A Windows image may use at most 32 GB of the stick; a raw image has to fit the whole stick.
        if (fi.Length > (winIso ? Math.Min(target.SizeBytes, 34359738368L) : target.SizeBytes))
        {
            // For example, a 40 GB Windows image is refused even on a 64 GB stick, because the
            // limit is 34359738368 bytes (32 GiB).
            MessageBox.Show(this, "Image is larger than the selected USB.\n" + target.Label,
                "WINAMP EVERYTHING — ISO FLASH", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The default button is Button2 (No), so pressing Enter does not erase the stick.
        var confirm = MessageBox.Show(this,
            (winIso
                ? "Making " + stickName + " will ERASE ALL DATA on:\n\n  " + target.Label + "\n\n"
                : "DD FLASH will ERASE ALL DATA on:\n\n  " + target.Label + "\n\n")
            + "Image:\n  " + Path.GetFileName(isoPath) + $" ({fi.Length/1048576.0:0.0} MB)\n\n"
            + (winIso
                ? "Every file is copied and then read back to check it: about 10-20 minutes on a USB 3 stick, longer on USB 2. "
                    + "STOP stops it; while a big install.wim is split first, the stick is not touched yet.\n\n"
                : "")
            + "This needs Administrator (UAC). Continue?",
            "WINAMP EVERYTHING — ERASE USB?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes) return;
        CleanStaleUsbFiles();
        // A GUID makes the name unique to this run, and the script derives its ".err", ".info" and
        // ".stop" files from this same base path.
        isoFlashProgressPath = Path.Combine(Path.GetTempPath(), "WinampEverything-flash-" + Guid.NewGuid().ToString("N") + ".pct");
        // Writing "0" creates the file before the first poll, so an existing file means the job
        // has started.
        try { File.WriteAllText(isoFlashProgressPath, "0"); } catch { }
        // The job state is set before Task.Run, so the busy guard above and the progress poll see
        // the job at once.
        activeJobId = item.Id;
        isoFlashing = true;
        isoFlashItem = item;
        isoFlashPhase = winIso ? "WINDOWS USB" : "DD FLASH";
        playState = "PLAY";
        livePhase = isoFlashPhase;
        livePercent = 1;
        item.Status = "WORKING";
        string tag = winIso ? "[WINDOWS USB] " : "[ISO FLASH] ";
        AddLog(tag + Path.GetFileName(isoPath) + " -> " + target.Label);
        ShowOverrideMarquee(winIso
            ? "MAKING " + stickName.ToUpperInvariant() + " (UAC) — DO NOT REMOVE IT…"
            : "FLASHING USB (UAC) — DO NOT REMOVE DRIVE…", 5000);
        // These values are copied into locals because the task runs after this method returns, and
        // the finally block nulls isoFlashProgressPath.
        string progressPath = isoFlashProgressPath;
        int diskNum = target.DiskNumber;
        string diskId = target.UniqueId;
        long diskSize = target.SizeBytes;
        string diskFp = target.Fingerprint;
        Task.Run(() =>
        {
            int code = -1;
            try
            {
                // allowVirtual is false here, so the script keeps its 256 GB size limit and its
                // USB or SD bus checks.
                code = RunElevatedFlash(winIso
                    ? WinIsoScript(isoPath, diskNum, progressPath, false, diskId, diskSize, diskFp)
                    : DdFlashScript(isoPath, diskNum, progressPath, false, diskId, diskSize, diskFp));
                // The writer has ended, so the UI poll stops here and can't put its 99 over the
                // outcome's 100 or 0.
                isoFlashing = false;
                string err = null;
                // The script writes its exception message to the ".err" file before it exits with
                // a nonzero code.
                try { if (File.Exists(progressPath + ".err")) err = File.ReadAllText(progressPath + ".err").Trim(); } catch { }
                // Exit codes: 0 means written and checked, and 3 means stopped through the ".stop"
                // file. Any other code is a failure, for example 1 when the script threw, 7 when
                // the launcher found the script changed, -1 when the UAC prompt was cancelled and
                // -2 when no process started.
                if (code == 0 && winIso)
                {
                    item.Status = "READY";
                    item.Progress = 100; livePercent = 100;
                    // Blank lines are dropped and the rest are joined with "; " for the log.
                    string info = ""; try { if (File.Exists(progressPath + ".info")) info = string.Join("; ", Array.FindAll(File.ReadAllLines(progressPath + ".info"), l => l.Trim().Length > 0)); } catch { }
                    AddLog("[WINDOWS USB] OK — disk " + diskNum + " is " + stickName + " (WINSTALL)" + (info.Length > 0 ? ": " + info : "") + ". Boot the PC from it (the boot menu key is often F12, F11, F8 or Esc). If a PC with Secure Boot refuses to start it, the ISO is too old for that PC: download a current one from Microsoft.");
                    ShowOverrideMarquee("WINDOWS USB STICK READY AND CHECKED - BOOT A PC FROM IT", 12000);
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                }
                else if (code == 0)
                {
                    item.Status = "READY";
                    item.Progress = 100; livePercent = 100;
                    AddLog("[ISO FLASH] OK — disk " + diskNum + " holds the image, checked byte for byte. Windows may not show it (a Linux stick has no drive Windows can read) or may offer to format it: say no. Boot from it.");
                    ShowOverrideMarquee("USB READY AND CHECKED - WINDOWS WON'T SHOW IT, THAT'S NORMAL - BOOT FROM IT", 12000);
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                }
                else if (code == 3)
                {
                    item.Status = "READY";
                    item.Progress = 0; livePercent = 0;
                    // Only the first letter is capitalised, so "stopped before the stick was
                    // touched: …" is logged as "Stopped before the stick was touched: …".
                    AddLog(tag + (!string.IsNullOrEmpty(err) ? char.ToUpperInvariant(err[0]) + err[1..] : "Stopped."));
                    // This depends on the exact wording that the script's Set-Pct throws when a
                    // stop comes before the erase step.
                    bool safe = err != null && err.Contains("before the stick was touched");
                    ShowOverrideMarquee(safe ? "STOPPED - THE STICK WAS NOT TOUCHED" : "STOPPED - THE STICK IS BLANK OR HALF WRITTEN NOW", 8000);
                }
                else
                {
                    item.Status = "ERROR";
                    AddLog(tag + "Failed (exit " + code + "): " + (string.IsNullOrEmpty(err) ? (code == -1 ? "the admin prompt was cancelled" : "no reason given") : err));
                    // A read-back mismatch is told apart by the "verify failed" prefix that the
                    // script puts on those messages.
                    bool verify = err != null && err.StartsWith("verify failed", StringComparison.OrdinalIgnoreCase);
                    ShowOverrideMarquee(verify ? "THE STICK DID NOT KEEP WHAT WAS WRITTEN - TRY ANOTHER STICK (SEE LOG)" : "USB FLASH FAILED — SEE LOG", verify ? 10000 : 4000);
                }
            }
            catch (Exception ex) { item.Status = "ERROR"; AddLog(tag + "ERR " + ex.Message); }
            finally
            {
                // The finally block also runs after an exception, so a failed run never leaves the
                // busy guard stuck. All four progress files are then removed.
                isoFlashing = false;
                isoFlashItem = null;
                activeJobId = null;
                playState = "STOP";
                foreach (string suffix in new[] { "", ".err", ".info", ".stop" })
                    try { if (File.Exists(progressPath + suffix)) File.Delete(progressPath + suffix); } catch { }
                isoFlashProgressPath = null;
                // The repaint is posted to the UI thread, and the try catches the case where the
                // form's handle is already gone.
                try { BeginInvoke(new Action(Invalidate)); } catch { }
            }
        });
    }

    /// <summary>
    /// Returns true only when a running flash has a readable progress file whose first field is a
    /// number. For example, "42|copy" sets livePercent to 42 and livePhase to "WINDOWS USB: COPYING
    /// 42%". The percent is clamped to 1–99, so only the task's outcome can show 100 or 0.
    /// </summary>
    private bool TryApplyIsoFlashProgress()
    {
        if (!isoFlashing || string.IsNullOrEmpty(isoFlashProgressPath)) return false;
        try
        {
            if (!File.Exists(isoFlashProgressPath)) return false;
            string[] bits = File.ReadAllText(isoFlashProgressPath).Trim().Split('|');
            if (int.TryParse(bits[0], out int pct))
            {
                string stage = bits.Length > 1 ? bits[1] : "";
                string stageLabel = stage == "split" ? ": SPLITTING INSTALL.WIM (STICK NOT TOUCHED YET)"
                    : stage == "erase" ? ": ERASING THE STICK" : stage == "copy" ? ": COPYING"
                    : stage == "check" ? ": CHECKING THE STICK" : "";
                livePercent = Math.Max(1, Math.Min(99, pct));
                livePhase = isoFlashPhase + stageLabel + " " + pct + "%";
                QueueItem qi = isoFlashItem;
                if (qi != null) qi.Progress = livePercent;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>UAC-elevated copy-and-check of a raw image (ISO/IMG/dd) onto a removable disk, then bring it online.</summary>
    internal static string DdFlashScript(string isoPath, int diskNumber, string progressPath, bool allowVirtual, string uniqueId,
        long expectSize = 0, string expectFingerprint = null)
    {
        // Returns a PowerShell script with its inputs embedded through PsText. The script takes a
        // global mutex so only one write runs, rechecks the disk and erases it. It then writes
        // everything after the first 4 MB in zero-padded 512-byte multiples, reads that back block
        // by block, and finally writes and checks the first 4 MB while ignoring bytes 440–445. For
        // a 100 MB image, the copy moves from 3% to 3+96·77/96 = 80%, the check runs from 80% to
        // 97%, and the header write is 98%. A stop makes it exit with 3, and any other error with
        // 1.
        return @"$ErrorActionPreference = 'Stop'
$Iso = " + PsText(isoPath) + @"
$DiskNumber = " + diskNumber + @"
$UniqueId = " + PsText(uniqueId) + @"
$ExpectSize = [int64]" + Math.Max(0L, expectSize) + @"
$ExpectFp = " + PsText(expectFingerprint) + @"
$Progress = " + PsText(progressPath) + @"
$S = @{ erased = $false; stopped = $false }
function Set-Pct([int]$p) { try { [IO.File]::WriteAllText($Progress, [string]$p) } catch {}; if ([IO.File]::Exists($Progress + '.stop')) { $S.stopped = $true; if ($S.erased) { throw 'stopped: the stick was already erased, so it is blank or half written now; write it again, or format it in Explorer' }; throw 'stopped before the stick was touched: everything on it is still there' } }
function Same([byte[]]$x, [byte[]]$y, [int]$n) { for ($i = 0; $i -lt $n; $i++) { if ($x[$i] -ne $y[$i] -and ($i -lt 440 -or $i -gt 445)) { return $false } }; return $true }
function Fingerprint($d) { if ($d.PartitionStyle -eq 'MBR') { 'MBR:' + $d.Signature } elseif ($d.PartitionStyle -eq 'GPT') { 'GPT:' + $d.Guid } else { 'RAW' } }
try {
$mutex = New-Object Threading.Mutex($false, 'Global\WinampEverything-UsbWrite')
$owned = $false
try { $owned = $mutex.WaitOne(0) } catch [Threading.AbandonedMutexException] { $owned = $true }
if (-not $owned) { throw 'another USB write from Winamp Everything is still running; wait for it to finish' }
Set-Pct 1
$disk = Get-Disk -Number $DiskNumber -ErrorAction SilentlyContinue
if (-not $disk) { throw ""refusing: disk $DiskNumber is not there any more (unplugged?)"" }
if ($disk.IsBoot -or $disk.IsSystem) { throw ""refusing: disk $DiskNumber is the Windows or boot disk"" }
if ($UniqueId -and $disk.UniqueId -ne $UniqueId) { throw ""refusing: disk $DiskNumber is not the stick you picked any more (unplugged or swapped?)"" }
if ($ExpectSize -gt 0 -and $disk.Size -ne $ExpectSize) { throw ""refusing: disk $DiskNumber is not the size of the stick you picked any more (a card or stick was swapped?)"" }
if ($ExpectFp -and (Fingerprint $disk) -ne $ExpectFp) { throw ""refusing: disk $DiskNumber does not hold the partitions of the stick you picked any more (a card or stick was swapped?)"" }
" + (allowVirtual ? "" : @"if ($disk.Size -gt 256GB) { throw ""refusing: disk $DiskNumber is bigger than 256 GB, not a USB stick"" }
") + @"$isoRoot = [IO.Path]::GetPathRoot([IO.Path]::GetFullPath($Iso))
if ($isoRoot -match '^[A-Za-z]:') { $part = Get-Partition -DriveLetter $isoRoot[0] -ErrorAction SilentlyContinue; if ($part -and $part.DiskNumber -eq $DiskNumber) { throw 'refusing: the image is on the stick itself; copy it to this PC first' } }
" + (allowVirtual ? "" : "if ($disk.BusType -ne 'USB' -and $disk.BusType -ne 'SD') { throw \"refusing: disk $DiskNumber is not a USB or SD disk ($($disk.BusType))\" }\r\n") + @"$len = (Get-Item -LiteralPath $Iso -Force).Length
if ($len -le 0) { throw 'empty image' }
if ($len -gt $disk.Size) { throw 'the image is bigger than the stick' }
# no volume may stay mounted: Windows blocks raw writes over mounted volumes
$S.erased = $true
if ($disk.PartitionStyle -ne 'RAW') { Clear-Disk -Number $DiskNumber -RemoveData -RemoveOEM -Confirm:$false }
Set-Pct 3
$dstPath = '\\.\PhysicalDrive' + $DiskNumber
$B = 4MB
$src = [IO.File]::OpenRead($Iso)
$head = New-Object byte[] $B
$headLen = $src.Read($head, 0, $B)
if ($headLen % 512 -ne 0) { $headLen += 512 - ($headLen % 512) }
$sha = [Security.Cryptography.SHA256]::Create()
$tail = [int64]0
$dst = New-Object IO.FileStream($dstPath, [IO.FileMode]::Open, [IO.FileAccess]::ReadWrite, [IO.FileShare]::ReadWrite)
try {
  # 1. everything after the first 4 MB: the stick still shows no partition table, so Windows leaves it alone
  $dst.Position = $B
  $buf = New-Object byte[] $B
  while (($n = $src.Read($buf, 0, $B)) -gt 0) {
    $pad = $n
    if ($n % 512 -ne 0) { $pad = $n + (512 - ($n % 512)); [Array]::Clear($buf, $n, $pad - $n) }
    $null = $sha.TransformBlock($buf, 0, $pad, $null, 0)
    $dst.Write($buf, 0, $pad)
    $tail += $pad
    Set-Pct ([int](3 + ($tail * 77) / [Math]::Max([int64]1, $len - $B)))
  }
  $dst.Flush()
  $null = $sha.TransformFinalBlock((New-Object byte[] 0), 0, 0)
  # 2. read the rest back block by block against the image, counting blocks the stick did not keep
  #    (Sam's first stick, 10-28: 69 of 421 blocks each had a few random 8-byte pieces wrong - a faulty stick or port)
  if ($tail -gt 0) {
    $want = New-Object byte[] $B
    $src.Position = $B
    $dst.Position = $B
    $left = $tail; $bad = 0; $blocks = 0; $firstBad = -1
    while ($left -gt 0) {
      $len1 = [int][Math]::Min([int64]$B, $left)
      $m = 0; while ($m -lt $len1) { $r = $dst.Read($buf, $m, $len1 - $m); if ($r -le 0) { break }; $m += $r }
      if ($m -lt $len1) { throw ('the stick returned less than was written (' + ($tail - $left + $m) + ' of ' + $tail + ' bytes)') }
      [Array]::Clear($want, 0, $len1)
      $k = 0; while ($k -lt $len1) { $r = $src.Read($want, $k, $len1 - $k); if ($r -le 0) { break }; $k += $r }
      if ($len1 -eq $B) { $ok = [Linq.Enumerable]::SequenceEqual([byte[]]$want, [byte[]]$buf) }
      else { $a1 = New-Object byte[] $len1; $b1 = New-Object byte[] $len1; [Array]::Copy($want, $a1, $len1); [Array]::Copy($buf, $b1, $len1); $ok = [Linq.Enumerable]::SequenceEqual($a1, $b1) }
      if (-not $ok) { $bad++; if ($firstBad -lt 0) { $firstBad = $B + ($tail - $left) } }
      $blocks++; $left -= $len1
      Set-Pct ([int](80 + (($tail - $left) * 17) / $tail))
    }
    if ($bad -gt 0) { throw (""verify failed: $bad of $blocks blocks on the stick did not keep what was written (first at {0:N0} MB). The stick is the likely cause: try another stick. If a second stick fails the same way, try a USB port directly on the PC instead of a hub or a front port."" -f ($firstBad / 1MB)) }
  }
  # 3. the first 4 MB (partition tables) last, then check them; Windows may stamp its disk ID into bytes 440-445
  Set-Pct 98
  $dst.Position = 0
  $dst.Write($head, 0, $headLen)
  $dst.Flush()
  $back = New-Object byte[] $headLen
  $dst.Position = 0
  $m = 0; while ($m -lt $headLen) { $r = $dst.Read($back, $m, $headLen - $m); if ($r -le 0) { break }; $m += $r }
  if ($m -lt $headLen -or -not (Same $head $back $headLen)) { throw 'verify failed: the first 4 MB on the stick do not match the image. The stick is the likely cause: try another stick.' }
} finally { $dst.Dispose(); $src.Dispose() }
try { Update-Disk -Number $DiskNumber -ErrorAction SilentlyContinue } catch {}
try { [IO.File]::WriteAllText($Progress, '100') } catch {}
} catch {
  try { [IO.File]::WriteAllText($Progress + '.err', $_.Exception.Message) } catch {}
  if ($S.stopped) { exit 3 }
  exit 1
}
";
    }

    /// <summary>Writes a generated USB script with a BOM and returns the EncodedCommand-based argument string that
    /// checks the script's SHA256 before running it (exit 7 when it was changed).</summary>
    internal static string WriteCheckedScript(string script, string body)
    {
        // The UTF-8 BOM goes in front of the body, and the hash covers these exact bytes on disk,
        // BOM included.
        var pre = Encoding.UTF8.GetPreamble();
        byte[] text = Encoding.UTF8.GetBytes(body);
        byte[] data = new byte[pre.Length + text.Length];
        Buffer.BlockCopy(pre, 0, data, 0, pre.Length);
        Buffer.BlockCopy(text, 0, data, pre.Length, text.Length);
        File.WriteAllBytes(script, data);
        string hash;
        // Produces uppercase hex with no dashes, the same form the launcher builds with
        // BitConverter.ToString, so the two strings can be compared directly.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        // The launcher reads the file again, exits with 7 if its hash differs from the one fixed
        // here, strips the BOM character and runs the text as a script block.
        string launcher = "$b = [IO.File]::ReadAllBytes(" + PsText(script) + "); $h = [BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($b)).Replace('-', ''); if ($h -ne '" + hash + "') { exit 7 }; $s = [Text.Encoding]::UTF8.GetString($b).TrimStart([char]0xFEFF); & ([ScriptBlock]::Create($s))";
        // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used for
        // the launcher.
        return "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(launcher));
    }

    /// <summary>Runs a generated USB script in an elevated PowerShell (UAC prompt) and waits. -1 = the dialog was
    /// cancelled or elevation failed; -2 = no process was started.</summary>
    private static int RunElevatedFlash(string body)
    {
        // The name gets a fresh GUID for each run, and the finally block below deletes the file
        // once PowerShell exits or the start fails.
        string script = Path.Combine(Path.GetTempPath(), "WinampEverything-usb-" + Guid.NewGuid().ToString("N") + ".ps1");
        string args = WriteCheckedScript(script, body);
        try
        {
            // The runas verb needs UseShellExecute, which rules out redirecting output, so results
            // come back only through the exit code and the progress files.
            var psi = new ProcessStartInfo
            {
                FileName = PowerShellExe,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using Process proc = Process.Start(psi);
            // Process.Start can return null with shell execute, which is reported as -2 to keep it
            // apart from a cancelled prompt.
            if (proc == null) return -2;
            // This blocks until the elevated script ends, which is fine because callers run it on
            // a Task.Run thread.
            proc.WaitForExit();
            return proc.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception) { return -1; }
        finally { try { File.Delete(script); } catch { } }
    }

    // ------- locate a tool shipped beside the program, in /tools or on the PATH -------
    private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Looks in BaseDir\tools first, then BaseDir, then the first line printed by where.exe, and
    /// finally OnPath with the extension removed. Returns the first path found.
    /// </summary>
    private static string FindTool(string exe)
    {
        foreach (string candidate in new[]
        {
            Path.Combine(BaseDir, "tools", exe), Path.Combine(BaseDir, exe)
        })
            if (File.Exists(candidate)) return candidate;

        try
        {
            // Output is redirected so that where.exe's first match can be read. Any failure falls
            // through to OnPath.
            var psi = new ProcessStartInfo(SysTool("where.exe")) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            psi.ArgumentList.Add(exe);
            using Process proc = Process.Start(psi);
            string first = proc?.StandardOutput.ReadLine();
            // The wait is capped at 2 seconds; the first line has already been read by then.
            proc?.WaitForExit(2000);
            if (!string.IsNullOrWhiteSpace(first) && File.Exists(first.Trim())) return first.Trim();
        }
        catch { }

        // Where there is no where.exe (Linux), the PATH is searched here.
        return OnPath(Path.GetFileNameWithoutExtension(exe));
    }

    // ------- aria2 (a tiny downloader needed only for torrent.* and magnet: URLs) -------

    /// <summary>True for URLs aria2 is needed for (magnet links and .torrent files).</summary>
    private static bool IsAria2Url(string u)
    {
        // Null, empty or whitespace input is never an aria2 URL.
        if (string.IsNullOrWhiteSpace(u)) return false;
        if (u.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)) return true;
        try { return new Uri(u).AbsolutePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase); }
        catch { return u.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>Routine aria2 chatter that is not real problems worth a log line.</summary>
    private static bool Aria2Noise(string line) =>
        line.IndexOf("DHT routing table", StringComparison.OrdinalIgnoreCase) >= 0 ||
        line.TrimStart().StartsWith("[#");

    /// <summary>The folder's biggest video/audio file when it makes up at least half of everything in the folder,
    /// else null.</summary>
    private static string MainMediaInFolder(string dir)
    {
        try
        {
            // Inaccessible folders are skipped instead of aborting the walk. Any other exception
            // returns null.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            long total = 0; FileInfo best = null;
            foreach (FileInfo f in new DirectoryInfo(dir).EnumerateFiles("*", opts))
            {
                // Every file adds to the total, including non-media ones, while only files with an
                // extension in FolderMediaExts can become best.
                total += f.Length;
                if (!FolderMediaExts.Contains(f.Extension)) continue;
                if (best == null || f.Length > best.Length) best = f;
            }
            // For example, a 700 MB video beside 600 MB of other files gives 1400 ≥ 1300, so the
            // video is returned; with 800 MB of other files the result is null. An empty folder
            // also gives null.
            return best != null && best.Length * 2 >= total ? best.FullName : null;
        }
        catch { return null; }
    }

    /// <summary>Turn a URL into a readable queue name: magnet dn= value, or .torrent filename stem.</summary>
    private static string Aria2DisplayName(string u)
    {
        if (u.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            // The dn value stays percent-encoded, and '+' is turned into a space before
            // unescaping, so "dn=My+Show%201" becomes "My Show 1".
            Match dn = Regex.Match(u, @"[?&]dn=([^&]+)");
            if (dn.Success)
            {
                // If unescaping throws, the name falls back to the info hash below.
                try { return Uri.UnescapeDataString(dn.Groups[1].Value.Replace('+', ' ')); } catch { }
            }

            Match hash = Regex.Match(u, @"btih:([A-Za-z0-9]+)", RegexOptions.IgnoreCase);
            // Shows at most the first 12 characters of the btih hash, and "magnet link" when there
            // is none.
            return hash.Success ? "magnet " + hash.Groups[1].Value[..Math.Min(12, hash.Groups[1].Value.Length)] : "magnet link";
        }

        // For a .torrent URL, the name is the text after the last slash with its last dot and
        // everything after it removed.
        return Path.GetFileNameWithoutExtension(u);
    }

    /// <summary>Parse aria2's "2h3m4s" or "45s" ETA token into total seconds.</summary>
    private static int ParseAria2Eta(string eta)
    {
        if (string.IsNullOrEmpty(eta)) return 0;
        int total = 0;
        // Each number-and-unit pair is added up, so "2h3m4s" gives 7200 + 180 + 4 = 7384, and text
        // without a matching pair adds nothing.
        foreach (Match m in Regex.Matches(eta, @"(\d+)([hms])"))
        {
            int n = int.Parse(m.Groups[1].Value);
            total += m.Groups[2].Value == "h" ? n * 3600 : m.Groups[2].Value == "m" ? n * 60 : n;
        }

        return total;
    }

    /// <summary>Convert an aria2 size number with IEC-ish suffix (K/M/G) into MiB.</summary>
    private static double ToMiB(double v, string unit)
    {
        // With no unit the value is taken as bytes, so 1048576 gives 1.0.
        if (string.IsNullOrEmpty(unit)) return v / 1048576.0;
        // Only the first letter of the unit counts: (1.5, "GiB") gives 1536, (512, "KiB") gives
        // 0.5, and an unknown letter is treated as bytes.
        switch (char.ToUpperInvariant(unit[0]))
        {
            case 'M': return v;
            case 'K': return v / 1024.0;
            case 'G': return v * 1024.0;
            default: return v / 1048576.0;
        }
    }
}
