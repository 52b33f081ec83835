/*
 * Helpers for the USB writer, the chip-music player and the playlist importers. UsbWriteMode picks
 * how an image is written to a stick. For an .iso it asks WindowsIsoKind, which reads a 7-Zip
 * listing and caches the answer in windowsIsoCache, and then HasBootRecord, which reads the
 * image's first kilobyte. WinIsoScript builds the PowerShell script for the "windows" mode,
 * passing every text value through PsText. The PLS and XSPF importers reduce a list to (location,
 * title) pairs, and AddPlaylistEntries resolves them, appends the playable ones to queue and
 * switches the window to the Media deck.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace WinampEverything
{
    public partial class MainForm
    {
        /// <summary>
        /// Encodes a string as a base64 UTF-16LE expression for PowerShell, so nothing a user typed
        /// (a path or a disk id) can change the program around it.
        /// </summary>
        internal static string PsText(string s)
        {
            // Base64 uses only letters, digits, '+', '/' and '=', so the single-quoted literal
            // cannot be closed early by anything in the text. Example: "ab" becomes the UTF-16LE
            // bytes 61 00 62 00, which give 'YQBiAA=='. Null is encoded as an empty string.
            return "[Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('"
                + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(s ?? "")) + "'))";
        }

        /// <summary>
        /// True when a boot sector or a GPT header sits in the first kilobyte of the image.
        /// An .iso without one is data, not something a PC can start from.
        /// </summary>
        internal static bool HasBootRecord(string path)
        {
            // Any failure to open or read the file, such as a missing file, a lock or a denied
            // access, counts as "no boot record".
            try
            {
                var head = new byte[1024];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A single Read may return fewer bytes than asked for, so the loop keeps
                    // reading until 1024 bytes are in or the stream ends.
                    int n = 0, r;
                    while (n < head.Length && (r = fs.Read(head, n, head.Length - n)) > 0) n += r;
                    // A file shorter than 1 KB cannot hold a sector 0 and a sector 1, so it has no
                    // boot record.
                    if (n < 1024) return false;
                }
                // The first test is the 0x55 0xAA signature at the end of sector 0 (an MBR or boot
                // sector). The second is the "EFI PART" signature of a GPT header, which sits at
                // byte 512 when sectors are 512 bytes.
                return (head[510] == 0x55 && head[511] == 0xAA)                // "55 AA" boot signature
                    || System.Text.Encoding.ASCII.GetString(head, 512, 8) == "EFI PART";
            }
            catch { return false; }
        }

        /// <summary>
        /// What an .iso is, from 7-Zip's listing of its contents:
        /// "install" = Windows Setup (a boot.wim with bootmgr or efi\boot\boot*.efi) together with
        /// a Windows image (install.wim/esd/swm); "pe" = the same without a Windows image;
        /// "" = anything else. Results are cached by path, size and last write time.
        /// Null when 7-Zip is missing, times out or fails.
        /// </summary>
        private static string? WindowsIsoKind(string iso)
        {
            // A path that is empty, is not an .iso or does not exist gets "" (not Windows) and is
            // never cached.
            if (string.IsNullOrEmpty(iso) || !iso.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) || !File.Exists(iso)) return "";
            var fi = new FileInfo(iso);
            // The key includes the size and the last write time, so an image replaced at the same
            // path is listed again instead of using the old answer.
            var key = iso + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            if (windowsIsoCache.TryGetValue(key, out var cached)) return cached;
            // Null from here and from the timeout and catch below is never cached, so the next
            // call tries 7-Zip again.
            var sevenZip = Find7ZipExe();
            if (sevenZip is null) return null;
            string listing;
            try
            {
                // This runs 7-Zip's list command on the image with a 20000 ms limit. The listing
                // text is only searched by the patterns below.
                listing = RunWithTimeout(ToolStart(sevenZip, new[] { "l", "-ba", iso }), 20000, out _, out var timedOut);
                if (timedOut) return null;
                // In each pattern, the lookbehind needs whitespace before the path, so the match
                // starts at the start of the name column and "mysources\boot.wim" does not count.
                // The optional x64, x86 or arm64 folder covers dual-architecture media. Multiline
                // with \s*$ anchors each pattern at a line end, allowing trailing spaces or a
                // carriage return.
                var sources = System.Text.RegularExpressions.Regex.IsMatch(listing,
                    @"(?<=\s)((x64|x86|arm64)[\\/])?sources[\\/]boot\.wim\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                var payload = System.Text.RegularExpressions.Regex.IsMatch(listing,
                    @"(?<=\s)((x64|x86|arm64)[\\/])?sources[\\/]install\.(wim|esd|swm)\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                // This is bootmgr for BIOS start-up, or any efi\boot\boot*.efi (bootx64.efi,
                // bootaa64.efi and so on) for UEFI.
                var launcher = System.Text.RegularExpressions.Regex.IsMatch(listing,
                    @"(?<=\s)(bootmgr|efi[\\/]boot[\\/]boot\w+\.efi)\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                // Both boot.wim and a launcher are needed at all. With an install image as well,
                // the result is "install"; without one it is "pe". For example, a PE disc with
                // sources\boot.wim and bootmgr but no install.wim gives "pe".
                var kind = sources && launcher ? (payload ? "install" : "pe") : "";
                // Only a finished listing reaches the cache, and the "" answer is cached too.
                windowsIsoCache[key] = kind;
                return kind;
            }
            catch { return null; }
        }

        /// <summary>
        /// How the USB is written: "dd" puts the image over the disk as it is (anything that is not
        /// an .iso, or an .iso with a boot record that is not a Windows installer); "windows" copies
        /// a Windows .iso's files to a FAT32 stick.
        /// kind: the Windows .iso kind ("install", "pe", ""), or null when 7-Zip could not tell.
        /// why: set when null is returned (an .iso that can start nothing); the picker shows it instead
        /// of writing a stick that cannot start.
        /// </summary>
        private static string UsbWriteMode(string path, out string kind, out string why)
        {
            // Both out values are set on every path, so a caller can read kind and why whatever is
            // returned.
            kind = "";
            why = null;
            // Anything other than an .iso (for example .img or .raw) is copied onto the disk byte
            // for byte.
            if (!path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) return "dd";
            kind = WindowsIsoKind(path);
            // Both "install" and "pe" go the Windows way. The kind only changes the wording shown
            // by WindowsStickName.
            if (!string.IsNullOrEmpty(kind)) return "windows";
            // An unreadable listing says nothing: the boot record decides.
            if (HasBootRecord(path)) return "dd";
            // 7-Zip could not tell, and the image has no MBR or GPT, so it is tried as Windows.
            // The script still stops after mounting the image if it finds no boot.wim with bootmgr
            // or efi\boot.
            if (kind == null) return "windows";
            // This is reached only when 7-Zip listed the image, found no Windows Setup, and the
            // image has no boot record either.
            why = "This image has no boot record and is not a Windows installer, so a stick made from it would not start a PC.";
            // Null here means "do not write". The caller shows why instead.
            return null;
        }

        /// <summary>What a stick made from the given Windows .iso kind is called (for the picker's log lines).</summary>
        private static string WindowsStickName(string kind)
            => kind == "install" ? "a Windows install stick"
             : kind == "pe" ? "a bootable Windows PE stick"
             : "a bootable Windows stick";

        /// <summary>
        /// Deletes the progress and script files a killed write left in the temp folder,
        /// but only those older than a day.
        /// </summary>
        private static void CleanStaleUsbFiles()
        {
            // A file newer than a day is left alone, because it may belong to a write that is
            // still running in the background.
            try
            {
                // The patterns cover the progress file and its .info, .err and .stop companions,
                // and both kinds of generated script. A file that cannot be deleted is skipped,
                // and the loop goes on to the rest.
                foreach (var pattern in new[] { "WinampEverything-flash-*", "WinampEverything-usb-*.ps1", "WinampEverything-ddflash-*.ps1" })
                    foreach (var f in Directory.GetFiles(Path.GetTempPath(), pattern))
                        try { if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-1)) File.Delete(f); }
                        catch { /* in use */ }
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// The Windows → USB PowerShell script: the image mounted read-only, the disk checked again
        /// right before it is touched, an install.wim of 4 GB or more split by DISM into pieces FAT32
        /// can hold, the stick wiped and given one active FAT32 partition of at most 32 GB, every file
        /// copied and hashed (SHA-256), then the volume flushed and dismounted so every file is read
        /// back from the stick and compared. Progress goes to the progress file, notes to .info and the
        /// error to .err; a .stop file beside it stops the write. Exit 0 = done, 1 = failed, 3 = stopped.
        /// </summary>
        internal static string WinIsoScript(string isoPath, int diskNumber, string progressPath,
            bool allowVirtual, string uniqueId,
            long expectSize = 0, string expectFingerprint = null)
        {
            // Each text value (the image path, the progress path, the unique id and the
            // fingerprint) enters through PsText, so quotes in it cannot end a string. The disk
            // number and size are written as invariant digits, and ${{VIRTUAL}} becomes $true or
            // $false. Line endings are made CRLF before the placeholders are filled. The progress
            // file holds "percent|phase": 1 at start, 2–20 while DISM splits, 20 at erase, 22–70
            // while copying, 70–97 while reading back, and 100 when done. For example, half the
            // bytes copied gives 22 + 48 × 0.5 = 46. The inserted PsDiskFingerprint text supplies
            // the Fingerprint function that Same-Disk calls.
            return @"$ErrorActionPreference = 'Stop'
$Iso = {{ISO}}
$DiskNumber = {{DISK}}
$UniqueId = {{UID}}
$ExpectSize = [int64]{{SIZE}}
$ExpectFp = {{FP}}
$Progress = {{PCT}}
$AllowVirtual = ${{VIRTUAL}}
$S = @{ phase = 'image'; erased = $false; stopped = $false; tmp = $null; dism = $null; mounted = $false }
# no write follows a link planted where the progress files go
function Put([string]$path, [string]$text, [bool]$append) {
  try {
    if ([IO.File]::Exists($path) -and (([IO.File]::GetAttributes($path) -band [IO.FileAttributes]::ReparsePoint) -ne 0)) { return }
    if ($append) { [IO.File]::AppendAllText($path, $text) } else { [IO.File]::WriteAllText($path, $text) }
  } catch {}
}
# STOP in the app (or closing it) leaves <progress>.stop: honoured at every progress step
function Set-Pct([int]$p) {
  Put $Progress ('{0}|{1}' -f $p, $S.phase) $false
  if ([IO.File]::Exists($Progress + '.stop')) {
    $S.stopped = $true
    if ($S.erased) { throw 'stopped: the stick was already erased, so it is blank or half written now; make it again, or format it in Explorer' }
    throw 'stopped before the stick was touched: everything on it is still there'
  }
}
function Note([string]$t) { Put ($Progress + '.info') ($t + [Environment]::NewLine) $true }
{{FINGERPRINT}}
function Same-Disk {
  $d = Get-Disk -Number $DiskNumber -ErrorAction SilentlyContinue
  if (-not $d) { throw ""refusing: disk $DiskNumber is not there any more (unplugged?)"" }
  if ($d.IsBoot -or $d.IsSystem) { throw ""refusing: disk $DiskNumber is the Windows or boot disk"" }
  if ($UniqueId -and $d.UniqueId -ne $UniqueId) { throw ""refusing: disk $DiskNumber is not the stick you picked any more (unplugged or swapped?)"" }
  if ($ExpectSize -gt 0 -and $d.Size -ne $ExpectSize) { throw ""refusing: disk $DiskNumber is not the size of the stick you picked any more (a card or stick was swapped?)"" }
  if ($ExpectFp -and (Fingerprint $d) -ne $ExpectFp) { throw ""refusing: disk $DiskNumber does not hold the partitions of the stick you picked any more (a card or stick was swapped?)"" }
  if (-not $AllowVirtual) {
    if ($d.Size -gt 256GB) { throw ""refusing: disk $DiskNumber is bigger than 256 GB, not a USB stick"" }
    if ($d.BusType -ne 'USB' -and $d.BusType -ne 'SD') { throw ""refusing: disk $DiskNumber is not a USB or SD disk ($($d.BusType))"" }
  }
  return $d
}
# [IO.Directory]::Delete removes a planted junction without going through it (Remove-Item -Recurse in 5.1 may not)
function Remove-Tmp {
  for ($i = 0; $i -lt 5 -and $S.tmp -and [IO.Directory]::Exists($S.tmp); $i++) { try { [IO.Directory]::Delete($S.tmp, $true) } catch { Start-Sleep -Seconds 2 } }
  if ($S.tmp -and [IO.Directory]::Exists($S.tmp)) { Note ('left behind (delete it as administrator): ' + $S.tmp) }
  $S.tmp = $null
}
try {
  # one write at a time: a second app, or the app reopened while a hidden write still runs
  $mutex = New-Object Threading.Mutex($false, 'Global\WinampEverything-UsbWrite')
  $owned = $false
  try { $owned = $mutex.WaitOne(0) } catch [Threading.AbandonedMutexException] { $owned = $true }
  if (-not $owned) { throw 'another USB write from Winamp Everything is still running; wait for it to finish' }
  # split folders a killed write left behind (none can be in use: this write holds the mutex)
  $tmpRoot = Join-Path $env:SystemRoot 'Temp'
  foreach ($old in @(Get-ChildItem -LiteralPath $tmpRoot -Directory -Filter 'WinampEverything-swm-*' -Force -ErrorAction SilentlyContinue)) { try { [IO.Directory]::Delete($old.FullName, $true) } catch {} }
  Set-Pct 1
  $Iso = [IO.Path]::GetFullPath($Iso)
  $disk = Same-Disk
  $isoRoot = [IO.Path]::GetPathRoot($Iso)
  if ($isoRoot -match '^[A-Za-z]:') { $p0 = Get-Partition -DriveLetter $isoRoot[0] -ErrorAction SilentlyContinue; if ($p0 -and $p0.DiskNumber -eq $DiskNumber) { throw 'refusing: the image is on the stick itself; copy it to this PC first' } }

  # 1. the image, read-only (one the user already mounted is used as it is, and left mounted)
  $img = Get-DiskImage -ImagePath $Iso
  if (-not $img.Attached) { $img = Mount-DiskImage -ImagePath $Iso -Access ReadOnly -StorageType ISO -PassThru; $S.mounted = $true }
  $letter = $null
  for ($i = 0; $i -lt 20 -and -not $letter; $i++) { $letter = (Get-Volume -DiskImage $img -ErrorAction SilentlyContinue).DriveLetter; if (-not $letter) { Start-Sleep -Milliseconds 500 } }
  if (-not $letter) { throw 'Windows mounted the image without a drive letter' }
  $src = ""$($letter):\""
  # it must start Windows Setup or Windows PE: a boot.wim, and bootmgr (BIOS) or efi\boot\boot*.efi (UEFI)
  $bios = Test-Path -LiteralPath (Join-Path $src 'bootmgr')
  $efi = @(Get-ChildItem -LiteralPath (Join-Path $src 'efi\boot') -Filter 'boot*.efi' -Force -ErrorAction SilentlyContinue).Count -gt 0
  $bootWim = @('sources', 'x64\sources', 'x86\sources', 'arm64\sources' | Where-Object { Test-Path -LiteralPath (Join-Path $src ($_ + '\boot.wim')) }).Count -gt 0
  if (-not $bootWim -or -not ($bios -or $efi)) { throw 'this image does not start Windows Setup or Windows PE (no boot.wim with bootmgr or efi\boot), so a stick made from it would not start a PC' }
  $files = @(Get-ChildItem -LiteralPath $src -Recurse -File -Force)
  $bigWims = @($files | Where-Object { $_.Name -eq 'install.wim' -and $_.Length -ge 4GB })
  $isBig = @{}; foreach ($w in $bigWims) { $isBig[$w.FullName] = 1 }
  $tooBig = $files | Where-Object { $_.Length -ge 4GB -and -not $isBig.ContainsKey($_.FullName) } | Select-Object -First 1
  if ($tooBig) { throw ('{0} is over 4 GB, which FAT32 cannot hold (only install.wim can be split)' -f $tooBig.Name) }
  $total = [int64]($files | Measure-Object Length -Sum).Sum
  $room = [Math]::Min([int64]$disk.Size, [int64]32GB) - 64MB
  if ($total -gt $room) { throw ('the image needs {0:N1} GB; the stick gives {1:N1} GB on FAT32' -f ($total / 1GB), ($room / 1GB)) }

  # 2. an install.wim of 4 GB or more: split by Windows' own DISM into install.swm, install2.swm ..., before the stick is
  #    touched, in a folder only administrators can open; the pieces are copied and checked like files
  $items = New-Object System.Collections.Generic.List[object]
  foreach ($f in $files) { if (-not $isBig.ContainsKey($f.FullName)) { $items.Add([pscustomobject]@{ From = $f.FullName; Rel = $f.FullName.Substring($src.Length); Len = $f.Length }) } }
  if ($bigWims.Count -gt 0) {
    $S.phase = 'split'
    Set-Pct 2
    $wimTotal = [int64]($bigWims | Measure-Object Length -Sum).Sum
    $tmp = Join-Path $tmpRoot ('WinampEverything-swm-' + [Guid]::NewGuid().ToString('N'))
    $free = (New-Object IO.DriveInfo ([IO.Path]::GetPathRoot($tmp))).AvailableFreeSpace
    if ($free -lt $wimTotal + 1GB) { throw ('install.wim is over 4 GB and is split into pieces first: that needs {0:N1} GB free on {1} for a few minutes, and it has {2:N1} GB' -f (($wimTotal + 1GB) / 1GB), [IO.Path]::GetPathRoot($tmp), ($free / 1GB)) }
    $acl = New-Object Security.AccessControl.DirectorySecurity
    $acl.SetAccessRuleProtection($true, $false)
    foreach ($sid in 'S-1-5-32-544', 'S-1-5-18') { $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule((New-Object Security.Principal.SecurityIdentifier $sid), 'FullControl', 'ContainerInherit,ObjectInherit', 'None', 'Allow'))) }
    $null = [IO.Directory]::CreateDirectory($tmp, $acl)
    $S.tmp = $tmp
    $doneW = [int64]0
    $splitStart = Get-Date
    for ($k = 0; $k -lt $bigWims.Count; $k++) {
      $w = $bigWims[$k]
      $sub = Join-Path $tmp ([string]$k)
      $null = [IO.Directory]::CreateDirectory($sub)
      $psi = New-Object Diagnostics.ProcessStartInfo
      $psi.FileName = Join-Path $env:SystemRoot 'System32\Dism.exe'
      $psi.Arguments = '/English /Split-Image /ImageFile:""' + $w.FullName + '"" /SWMFile:""' + (Join-Path $sub 'install.swm') + '"" /FileSize:3800'
      $psi.UseShellExecute = $false; $psi.CreateNoWindow = $true; $psi.RedirectStandardOutput = $true; $psi.RedirectStandardError = $true
      $S.dism = [Diagnostics.Process]::Start($psi)
      $outText = $S.dism.StandardOutput.ReadToEndAsync(); $errText = $S.dism.StandardError.ReadToEndAsync()
      while (-not $S.dism.WaitForExit(1000)) {
        # a piece DISM is still writing lists as 0 bytes: its size is read through a handle, and a time estimate
        # (100 MB/s) keeps the bar moving where even that fails; the phase says the stick is not touched yet
        $soFar = [int64]0   # not $s: PowerShell names ignore case, and $S is the state
        foreach ($pc in @(Get-ChildItem -LiteralPath $sub -Filter 'install*.swm' -Force)) {
          try { $h = [IO.File]::Open($pc.FullName, 'Open', 'Read', 'ReadWrite, Delete'); try { $soFar += $h.Length } finally { $h.Dispose() } } catch { $soFar += $pc.Length }
        }
        $guess = [int64](((Get-Date) - $splitStart).TotalSeconds * 100MB)
        Set-Pct ([int](2 + 18 * [Math]::Min(0.99, [Math]::Max($doneW + $soFar, $guess) / $wimTotal)))
      }
      $S.dism.WaitForExit()
      if ($S.dism.ExitCode -ne 0) { throw ('DISM could not split {0} (exit {1}): {2}' -f $w.FullName.Substring($src.Length), $S.dism.ExitCode, ((@(($outText.Result + ""`n"" + $errText.Result) -split '\r?\n' | Where-Object { $_.Trim() }) | Select-Object -Last 2) -join ' ')) }
      $S.dism = $null
      $pieces = @(Get-ChildItem -LiteralPath $sub -Filter 'install*.swm' -Force)
      if ($pieces.Count -lt 2) { throw 'DISM split install.wim into fewer than two pieces' }
      if ($pieces | Where-Object { $_.Length -ge 4GB }) { throw 'DISM made a piece over 4 GB, which FAT32 cannot hold' }
      $relDir = Split-Path -Parent $w.FullName.Substring($src.Length)
      foreach ($pc in $pieces) { $items.Add([pscustomobject]@{ From = $pc.FullName; Rel = (Join-Path $relDir $pc.Name); Len = $pc.Length }) }
      $doneW += $w.Length
      Note (""split: {0} into {1} pieces (install.swm)"" -f $w.FullName.Substring($src.Length), $pieces.Count)
    }
  }
  $copyTotal = [int64]0
  foreach ($it in $items) { $copyTotal += $it.Len }   # from the listing: Get-Item cannot see a hidden file (Windows 10's sources\ws.dat)

  # 3. the stick, checked once more right before the erase (the UAC prompt or the split may have taken minutes): MBR, its
  #    first and last MB zeroed (an old DD-written image leaves an ISO9660 or GPT header there), one active FAT32
  #    partition (type 0x0C) formatted before it gets a letter, so Explorer has nothing to offer to format
  $S.phase = 'erase'
  Set-Pct 20
  $disk = Same-Disk
  $S.erased = $true
  if ($disk.PartitionStyle -ne 'RAW') { Clear-Disk -Number $DiskNumber -RemoveData -RemoveOEM -Confirm:$false }
  $raw = New-Object IO.FileStream(('\\.\PhysicalDrive' + $DiskNumber), [IO.FileMode]::Open, [IO.FileAccess]::ReadWrite, [IO.FileShare]::ReadWrite)
  try { $z = New-Object byte[] 1MB; $raw.Write($z, 0, $z.Length); $raw.Position = [int64]$disk.Size - 1MB; $raw.Write($z, 0, $z.Length); $raw.Flush() } finally { $raw.Dispose() }
  Initialize-Disk -Number $DiskNumber -PartitionStyle MBR
  $disk = Get-Disk -Number $DiskNumber
  if ([int64]$disk.LargestFreeExtent -le [int64]32GB - 1MB) { $part = New-Partition -DiskNumber $DiskNumber -UseMaximumSize -IsActive -MbrType FAT32 }
  else { $part = New-Partition -DiskNumber $DiskNumber -Size ([int64]32GB - 1MB) -IsActive -MbrType FAT32 }
  $null = Format-Volume -Partition $part -FileSystem FAT32 -NewFileSystemLabel 'WINSTALL' -Confirm:$false -Force
  $part = Get-Partition -DiskNumber $DiskNumber -PartitionNumber $part.PartitionNumber
  if (-not $part.DriveLetter) { $part | Add-PartitionAccessPath -AssignDriveLetter; $part = Get-Partition -DiskNumber $DiskNumber -PartitionNumber $part.PartitionNumber }
  if (-not $part.DriveLetter) { throw 'the new FAT32 volume got no drive letter' }
  $dst = ""$($part.DriveLetter):\""

  # 4. every file, hashed as it is copied (folders first, so an empty one is kept too)
  $S.phase = 'copy'
  Set-Pct 22
  foreach ($d in @(Get-ChildItem -LiteralPath $src -Recurse -Directory -Force)) { $null = New-Item -ItemType Directory -Path (Join-Path $dst $d.FullName.Substring($src.Length)) -Force }
  $done = [int64]0
  $hashes = @{}
  $buf = New-Object byte[] 4MB
  foreach ($it in $items) {
    $to = Join-Path $dst $it.Rel
    $dir = Split-Path -Parent $to
    if (-not (Test-Path -LiteralPath $dir)) { $null = New-Item -ItemType Directory -Path $dir -Force }
    $sha = [Security.Cryptography.SHA256]::Create()
    $in = [IO.File]::OpenRead($it.From)
    $out = [IO.File]::Create($to)
    try {
      while (($n = $in.Read($buf, 0, $buf.Length)) -gt 0) {
        $out.Write($buf, 0, $n)
        $null = $sha.TransformBlock($buf, 0, $n, $null, 0)
        $done += $n
        Set-Pct ([int](22 + 48 * $done / [Math]::Max([int64]1, $copyTotal)))
      }
      $null = $sha.TransformFinalBlock((New-Object byte[] 0), 0, 0)
    } finally { $out.Dispose(); $in.Dispose() }
    $hashes[$it.Rel] = [BitConverter]::ToString($sha.Hash)
  }
  Remove-Tmp

  # 5. everything read back from the stick, not from Windows' cache: the volume is flushed and dismounted first, and a
  #    dismount that did not happen stops here (otherwise the check would read the cache)
  $S.phase = 'check'
  Set-Pct 70
  Write-VolumeCache -DriveLetter $part.DriveLetter
  $fsutil = Join-Path $env:SystemRoot 'System32\fsutil.exe'
  $gone = $false
  for ($i = 0; $i -lt 3 -and -not $gone; $i++) { $null = & $fsutil volume dismount ""$($part.DriveLetter):""; $gone = ($LASTEXITCODE -eq 0); if (-not $gone) { Start-Sleep -Seconds 2 } }
  if (-not $gone) { throw 'everything was copied, but Windows would not let go of the stick to read it back (something has it open), so it is not checked: close any window showing it and make it again' }
  $checked = [int64]0
  $bad = New-Object System.Collections.Generic.List[string]
  foreach ($rel in @($hashes.Keys)) {
    $sha = [Security.Cryptography.SHA256]::Create()
    $in = [IO.File]::OpenRead((Join-Path $dst $rel))
    try {
      while (($n = $in.Read($buf, 0, $buf.Length)) -gt 0) {
        $null = $sha.TransformBlock($buf, 0, $n, $null, 0)
        $checked += $n
        Set-Pct ([int](70 + 27 * $checked / [Math]::Max([int64]1, $copyTotal)))
      }
      $null = $sha.TransformFinalBlock((New-Object byte[] 0), 0, 0)
    } finally { $in.Dispose() }
    if ([BitConverter]::ToString($sha.Hash) -ne $hashes[$rel]) { $bad.Add($rel) }
  }
  if ($bad.Count -gt 0) { throw ('verify failed: {0} of {1} files on the stick did not keep what was written (first: {2}). The stick is the likely cause: try another stick. If a second stick fails the same way, try a USB port directly on the PC instead of a hub or a front port.' -f $bad.Count, $hashes.Count, $bad[0]) }

  $S.phase = 'done'
  try { Update-Disk -Number $DiskNumber -ErrorAction SilentlyContinue } catch {}
  if ($efi -and $bios) { Note 'boots: UEFI and BIOS PCs' }
  elseif ($efi) { Note 'boots: UEFI PCs only (this image has no bootmgr for BIOS PCs)' }
  else { Note 'boots: BIOS PCs only (this image has no efi\boot\bootx64.efi: Windows 7 and older; on a UEFI PC turn on CSM / Legacy boot)' }
  Note (""checked: {0} files, {1:N2} GB read back from the stick"" -f $hashes.Count, ($checked / 1GB))
  Put $Progress '100|done' $false
} catch {
  Put ($Progress + '.err') $_.Exception.Message $false
  if ($S.dism -and -not $S.dism.HasExited) { try { $S.dism.Kill(); $null = $S.dism.WaitForExit(15000) } catch {} }
  Remove-Tmp
  if ($S.mounted) { try { $null = Dismount-DiskImage -ImagePath $Iso } catch {} }
  if ($S.stopped) { exit 3 }
  exit 1
}
if ($S.mounted) { try { $null = Dismount-DiskImage -ImagePath $Iso } catch {} }
exit 0
"
                .Replace("\r\n", "\n").Replace("\n", "\r\n")
                .Replace("{{FINGERPRINT}}", PsDiskFingerprint)
                .Replace("{{DISK}}", diskNumber.ToString(System.Globalization.CultureInfo.InvariantCulture))
                // a negative size becomes 0, which checks nothing
                .Replace("{{SIZE}}", Math.Max(0L, expectSize).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{{VIRTUAL}}", allowVirtual ? "true" : "false")
                .Replace("{{UID}}", PsText(uniqueId))
                .Replace("{{FP}}", PsText(expectFingerprint))
                .Replace("{{PCT}}", PsText(progressPath))
                .Replace("{{ISO}}", PsText(isoPath));
        }

        /// <summary>
        /// Whether the file is chip music: its extension is one of ChipMusicExts, except a .mod
        /// that starts like an MPEG program stream (a camcorder video, not a tracker module).
        /// A .mod that cannot be read is trusted.
        /// </summary>
        internal static bool IsChipMusic(string path)
        {
            var ext = Path.GetExtension(path ?? "");
            // Whatever is not in the set is not chip music, whatever its content. Only .mod is
            // checked further, because camcorders also use that extension.
            if (!ChipMusicExts.Contains(ext)) return false;
            if (!ext.Equals(".mod", StringComparison.OrdinalIgnoreCase)) return true;
            // A file that cannot be opened or read is treated as a module, so the chip player gets
            // to try it.
            try { using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var sig = new byte[4];
                // A file shorter than four bytes cannot carry the MPEG signature, so it also
                // counts as chip music.
                return fs.Read(sig, 0, 4) < 4
                    || !(sig[0] == 0 && sig[1] == 0 && sig[2] == 1 && sig[3] == 186); // 00 00 01 BA: a DVD (MPEG program stream)
            }
            catch { return true; }
        }

        /// <summary>
        /// Play-length arguments for the chip player: 150 seconds for NSF, GBS, HES, KSS, AY and
        /// SAP files, none for the rest.
        /// </summary>
        internal static string[] ChipLengthArgs(string path)
            => System.Text.RegularExpressions.Regex.IsMatch(path ?? "", @"\.(nsf|gbs|hes|kss|ay|sap)$",
                                                            System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                ? new[] { "-t", "150" } : new string[0];
        /// <summary>
        /// This sends a playlist file to its importer by extension, compared case-insensitively.
        /// The M3U, PLS and XSPF branches return true whatever the import finds, because those
        /// importers report their own failures. CUE returns ImportCue's own answer. Any other
        /// extension, including null, returns false.
        /// </summary>
        private bool ImportPlaylistAs(string path, string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".m3u": case ".m3u8": ImportM3uPlaylist(path); return true;
                case ".pls": ImportPls(path); return true;
                case ".xspf": ImportXspf(path); return true;
                case ".cue": return ImportCue(path);
            }
            return false;
        }

        /// <summary>
        /// This reads an INI-style PLS file. FileN and TitleN lines are paired by their number N.
        /// Every other line (such as [playlist], NumberOfEntries or Version) is ignored.
        /// </summary>
        private void ImportPls(string path)
        {
            try
            {
                // A SortedDictionary yields the entries in number order, not file order. For
                // example, File2 written before File1 still plays File1 first.
                var entries = new SortedDictionary<int, string>();
                var titles = new Dictionary<int, string>();
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    // At most six digits keep N within int, so TryParse always succeeds on a
                    // match. The key is matched case-insensitively, so "file1=" counts.
                    var m = System.Text.RegularExpressions.Regex.Match(line, @"^(File|Title)(\d{1,6})\s*=\s*(.*)$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (!m.Success || !int.TryParse(m.Groups[2].Value, out var num)) continue;
                    // When a number repeats, the later line wins. A TitleN with no FileN is
                    // dropped when the pairs are built below.
                    if (m.Groups[1].Value.Equals("File", StringComparison.OrdinalIgnoreCase)) entries[num] = m.Groups[3].Value.Trim();
                    else titles[num] = m.Groups[3].Value.Trim();
                }
                // Example: "File1=song.mp3" with "Title1=Song" gives ("song.mp3", "Song"). A File
                // with no Title gets a null title, so AddPlaylistEntries names it after its file.
                // An unreadable file is caught below, logged and shown on the marquee.
                AddPlaylistEntries(path, entries.Select(kv => (kv.Value, titles.TryGetValue(kv.Key, out var t) ? t : null)).ToList(), "PLS");
            }
            catch (Exception ex) { AddLog($"[PLS ERR] {ex.Message}"); ShowOverrideMarquee("PLS IMPORT FAILED", 1800); }
        }

        private void ImportXspf(string path)
        {
            try
            {
                // Only elements in the XSPF namespace are read. A list written without that
                // namespace yields no tracks, and AddPlaylistEntries then reports that nothing was
                // playable.
                System.Xml.Linq.XNamespace ns = "http://xspf.org/ns/0/";
                var doc = System.Xml.Linq.XDocument.Load(path);
                var entries = doc.Descendants(ns + "track").Select(tr =>
                {
                    // Casting a missing XElement to string gives null rather than throwing, so a
                    // track without title, creator or location still produces a pair.
                    var title = (string)tr.Element(ns + "title");
                    var creator = (string)tr.Element(ns + "creator");
                    // The title becomes "creator - title" only when both are non-blank; otherwise
                    // it is the bare title, which may be null. For example, creator "A" with title
                    // "B" gives "A - B". A null location is dropped later by the empty check.
                    return ((string)tr.Element(ns + "location"),
                            string.IsNullOrWhiteSpace(creator) || string.IsNullOrWhiteSpace(title) ? title : creator + " - " + title);
                }).ToList();
                // Malformed XML throws inside Load and ends up in the catch below, so nothing is
                // added from a broken list.
                AddPlaylistEntries(path, entries, "XSPF");
            }
            catch (Exception ex) { AddLog($"[XSPF ERR] {ex.Message}"); ShowOverrideMarquee("XSPF IMPORT FAILED", 1800); }
        }

        /// <summary>
        /// Shared tail of the playlist importers (M3U/PLS/XSPF): entries are (location, title),
        /// locations may be relative to the list file (URIs decoded for XSPF), links are checked
        /// with LooksLikeLink, at most 500 rows are added, and they go to the Media deck.
        /// </summary>
        private void AddPlaylistEntries(string listPath, IList<(string raw, string? title)> entries, string label)
        {
            // GetDirectoryName returns null for a root path, and then relative entries resolve
            // against downloadsDir.
            var baseDir = Path.GetDirectoryName(listPath) ?? downloadsDir;
            int added = 0;
            foreach (var (locRaw, title) in entries)
            {
                // Entries are trimmed and blank ones are skipped. Neither is counted toward the
                // 500 limit.
                var loc = (locRaw ?? "").Trim();
                if (loc.Length == 0) continue;
                try
                {
                    if (loc.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(loc, UriKind.Absolute, out var u) && u.IsFile)
                        loc = u.LocalPath;
                    else if (!loc.Contains("://") && !Path.IsPathRooted(loc))
                        loc = Path.GetFullPath(Path.Combine(baseDir, label == "XSPF" ? Uri.UnescapeDataString(loc) : loc));
                }
                catch { continue; }   // a malformed line is skipped, not a crash
                bool isHttp = loc.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                // LooksLikeLink decides whether the link is used, and its out value replaces loc.
                if (isHttp && !LooksLikeLink(loc, out loc)) { AddLog($"[{label}] skipped a line that is not a plain link"); continue; }
                // A local entry must exist at import time. A missing file is skipped without a log
                // line, unlike a rejected link.
                bool isLocal = !isHttp && File.Exists(loc);
                if (!isHttp && !isLocal) continue;
                // Rows start as READY with progress 100 because nothing needs downloading.
                // OutputFilePath stays empty for links.
                queue.Add(new QueueItem
                {
                    Title = !string.IsNullOrWhiteSpace(title) ? title! : Path.GetFileName(loc),
                    Url = loc,
                    OutputFilePath = isLocal ? loc : "",
                    IsLocal = isLocal,
                    Category = DeckCategory.Media,
                    Status = "READY",
                    Progress = 100
                });
                // The limit of 500 counts rows actually added, not lines read, so a list with many
                // dead entries can still yield 500 rows.
                if (++added >= 500) break;
            }
            // When nothing was added, the deck, the view and the selection stay as they were.
            if (added == 0) { ShowOverrideMarquee(label + " HAD NO PLAYABLE ENTRIES", 1800); AddLog($"[{label}] No entries in {Path.GetFileName(listPath)}"); return; }
            // The import switches the window to the Media deck with the video area on, and lays
            // the window out again before selecting a row.
            activeDeck = DeckCategory.Media;
            showVid = true;
            UpdateWindowGeometry();
            // The rows were appended at the end of queue, so queue.Count - added is the first one
            // this import added. For example, 10 rows before and 3 added selects index 10.
            SelectQueueItem(queue.Count - added);
            ShowOverrideMarquee($"{label} LOADED: {added} CHANNELS/TRACKS → MEDIA DECK", 1800);
            AddLog($"[{label}] Imported {added} from {Path.GetFileName(listPath)}");
        }
    }
}
