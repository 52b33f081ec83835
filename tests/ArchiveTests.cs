/*
 * Drives the main form's archive, hashing, USB flashing, emulator, virus-scan and port-scan
 * features by calling its private members by name through Priv. Most tests put a file in the
 * scratch folder, add it as the selected queue row, then call the handler the form's buttons would
 * reach. Background work is awaited with Until, polling activeJobId, netScanRunning, a log line or
 * a file. WE_USB_STICK and WE_RETROARCH point the form at files in the scratch folder and are
 * cleared in finally, so later tests in the same process do not pick them up.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using WinampEverything;

// The archive and network jobs (J80-J87) through the form's own code. The host programs are the
// stand-ins in stubs/ (PowerShell, Defender, RetroArch); 7-Zip and tar are the system's.
public class ArchiveTests : FormTest
{
    /// <summary>
    /// Every row is marked Archive, local and READY whatever the file is, even the ROM and the
    /// scanned files. The row goes on the form's own queue and selectedIndex is set to its index,
    /// which is the last one, so handlers that act on the selection see it.
    /// </summary>
    private QueueItem Select(string path)
    {
        var it = new QueueItem { Title = Path.GetFileName(path), Url = path, IsLocal = true, Category = DeckCategory.Archive, Status = "READY" };
        var q = (List<QueueItem>)Priv.Get(f, "queue");
        q.Add(it);
        Priv.Set(f, "selectedIndex", q.Count - 1);
        return it;
    }

    private string Write(string name, byte[] data)
    {
        string p = Path.Combine(dir, name);
        // Creating the parent folder first lets callers pass nested names such as "f/sub/big.bin"
        // or "ra/cores/...".
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>
    /// The fixed seed 7 makes the filler bytes the same on every run. Size must be at least 512,
    /// since the two bytes set below sit at the end of the first 512-byte sector.
    /// </summary>
    private static byte[] BootImage(int size)
    {
        var b = new byte[size];
        new Random(7).NextBytes(b);
        // 0x55 0xAA at offsets 510 and 511 is the PC boot-sector signature, which makes J80 report
        // "BOOT RECORD: yes".
        b[510] = 0x55; b[511] = 0xAA;
        return b;
    }

    /// <summary>
    /// Each call adds another selected row to the queue through Select before asking the form for
    /// the inspector lines.
    /// </summary>
    private List<string> Inspect(string path) => (List<string>)Priv.Call(f, "BuildArchiveInspectorLines", Select(path));

    [Fact]
    public void J80_InspectorShowsFolderProgramAndDiskImage()
    {
        // The folder f holds a single subfolder, sub, with one 5000-byte file, so one folder is
        // counted and big.bin is the biggest file.
        Write("f/sub/big.bin", new byte[5000]);
        var lines = Inspect(Path.Combine(dir, "f"));
        Assert.Contains("FOLDERS: 1", lines);
        Assert.Contains(lines, l => l.StartsWith("BIGGEST: big.bin"));

        // The form's own assembly serves as the program to inspect, and it must read as a 32-bit
        // x86 windowed .NET program.
        lines = Inspect(typeof(MainForm).Assembly.Location);
        Assert.Contains("PROGRAM: windowed program, x86 (32-bit), .NET", lines);

        lines = Inspect(Write("boot.img", BootImage(4096)));
        Assert.Contains("BOOT RECORD: yes (a PC can start from it)", lines);
        Assert.Contains("USB WRITE: raw copy over the whole stick (DD)", lines);
    }

    [Fact]
    public void J81_CreateZipThenExtractIt()
    {
        Write("pack/a.txt", new byte[] { 104, 105 });
        var it = Select(Path.Combine(dir, "pack"));
        // Format index 0 gives a .zip written next to the folder, pack → pack.zip. The tar.gz test
        // uses index 1.
        Priv.Set(f, "archiveFmtIdx", 0);
        Priv.Call(f, "RunArchiveJob", it);
        Until(() => Priv.Get(f, "activeJobId") == null);
        Assert.Equal(Path.Combine(dir, "pack.zip"), it.OutputFilePath);

        string into = Path.Combine(dir, "out");
        Directory.CreateDirectory(into);
        // ExtractArchive returns null on success and a message string on failure, as the
        // broken-archive test shows. The bytes 104, 105 are ASCII "hi".
        Assert.Null(Priv.Call(f, "ExtractArchive", it.OutputFilePath, into, true));
        Assert.Equal("hi", File.ReadAllText(Path.Combine(into, "a.txt")));
    }

    [Fact]
    public void J82_CopySha256()
    {
        // The bytes 97, 98, 99 are "abc", and the hex that follows is the standard SHA-256 of
        // "abc".
        Priv.Call(f, "CopySha256", Write("x.txt", new byte[] { 97, 98, 99 }));
        Until(() => Log.Contains("[SHA-256] x.txt ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
        Assert.Contains("SHA-256 COPIED", (string)Priv.Get(f, "marqueeOverride"));
    }

    [Fact]
    public void J83_FlashWritesTheImageOntoTheStandInStick()
    {
        // The stick is a 1 MiB zeroed file and the image is 300000 bytes, so the image fits with
        // room to spare.
        string stick = Write("stick.raw", new byte[1 << 20]);
        var image = BootImage(300000);
        string img = Write("boot.img", image);
        Environment.SetEnvironmentVariable("WE_USB_STICK", stick);
        try
        {
            Select(img);
            // Cycling by 1 picks the first disk found. The disk is the WE_USB_STICK file set
            // above.
            Priv.Call(f, "CycleUsbTarget", 1);
            object t = Priv.Get(f, "CurrentUsbTarget");
            // The target's fields are read by reflection on its runtime type and then passed, in
            // order, into DdFlashScript.
            object F(string name) => t.GetType().GetField(name).GetValue(t);
            string pct = Path.Combine(dir, "flash.pct");
            // The script gets the image, the disk number, a progress file, false, and the disk's
            // id, size and fingerprint. RunElevatedFlash returns its exit code, and 0 means
            // success.
            string script = (string)Priv.Call(typeof(MainForm), "DdFlashScript", img, F("DiskNumber"), pct, false, F("UniqueId"), F("SizeBytes"), F("Fingerprint"));
            Assert.Equal(0, (int)Priv.Call(typeof(MainForm), "RunElevatedFlash", script));
            Assert.Equal("100", File.ReadAllText(pct));
            // Only the first image.Length bytes are compared, because the rest of the 1 MiB stick
            // is not part of the image.
            Assert.Equal(image, File.ReadAllBytes(stick).Take(image.Length).ToArray());
        }
        finally { Environment.SetEnvironmentVariable("WE_USB_STICK", null); }
    }

    [Fact]
    public void J84_PlayOnARomStartsRetroArchWithItsCore()
    {
        string ra = Path.Combine(dir, "ra", "retroarch.exe");
        string core = Write("ra/cores/mesen_libretro.dll", new byte[0]);
        Write("ra/retroarch.exe", File.ReadAllBytes(Path.Combine(Stubs, "retroarch.exe")));
        // File.WriteAllBytes does not set the execute bit, so chmod is needed before the form can
        // launch the copied script.
        Process.Start("chmod", "+x " + ra).WaitForExit();
        string rom = Write("game.nes", new byte[16]);
        string log = Path.Combine(dir, "ra.log");
        Environment.SetEnvironmentVariable("WE_RETROARCH", ra);
        // The launched program writes its arguments to WE_RETROARCH_LOG. The test waits for that
        // file and expects "-L <core> <rom>", with the core taken from the cores folder beside the
        // executable.
        Environment.SetEnvironmentVariable("WE_RETROARCH_LOG", log);
        try
        {
            Select(rom);
            Priv.Call(f, "StartOrPlaySelected");
            Until(() => File.Exists(log));
            Assert.Equal("-L " + core + " " + rom, File.ReadAllText(log).Trim());
        }
        finally { Environment.SetEnvironmentVariable("WE_RETROARCH", null); }
    }

    [Fact]
    public void J85_DefenderFlagsEicarAndPassesACleanFile()
    {
        // The standard EICAR antivirus test string is written as eicar.com so that the scan
        // reports a threat. The plain "hi" file afterwards must report none.
        Select(Write("eicar.com", System.Text.Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*")));
        Priv.Call(f, "ScanSelectedWithDefender");
        Until(() => Log.Any(l => l.StartsWith("[DEFENDER] eicar.com: THREAT FOUND: Virus:DOS/EICAR_Test_File")));

        Select(Write("clean.txt", new byte[] { 104, 105 }));
        Priv.Call(f, "ScanSelectedWithDefender");
        Until(() => Log.Contains("[DEFENDER] clean.txt: no threats found"));
    }

    [Fact]
    public void J86_VirusTotalOpensTheFingerprintsReport()
    {
        Select(Write("x.txt", new byte[] { 97, 98, 99 }));
        Priv.Call(f, "OpenSelectedOnVirusTotal");
        // In headless mode the form logs the URL it would open. The URL ends in the SHA-256 of
        // "abc".
        Until(() => Log.Contains("[BROWSER] (headless) would open https://www.virustotal.com/gui/file/ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
    }

    [Fact]
    public void J87_NasButtonScansTheSetHostAndCopies()
    {
        TcpListener open = null;
        int port = 0;
        // One of the scanner's ports that is free on this machine
        foreach (int p in new[] { 8080, 9000, 8443, 5000, 32400 })
        {
            // The first of the scanner's ports that binds on loopback is kept. A SocketException
            // means that port is taken, so the loop tries the next.
            try { open = new TcpListener(IPAddress.Loopback, p); open.Start(); port = p; break; }
            catch (SocketException) { open = null; }
        }
        // If all five ports are busy there is nothing to find open, so the test stops here.
        Assert.NotNull(open);
        try
        {
            Priv.Set(f, "netNasHost", "127.0.0.1");
            Priv.Set(f, "activeDeck", DeckCategory.Net);
            var click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
            // On the Net deck, vp_btn2 starts a scan of netNasHost. The click position is
            // irrelevant because the region key is passed directly.
            Priv.Call(f, "HandleRegionClick", "vp_btn2", click);
            // The scan is finished once a line ending in "PORTS TRIED" appears. The listening
            // port's row must then read like "8080/tcp ... [OPEN]".
            Until(() => ((List<string>)Priv.Get(f, "netScanLines")).Any(l => l.EndsWith("PORTS TRIED")));
            Assert.Contains((List<string>)Priv.Get(f, "netScanLines"), l => l.TrimStart().StartsWith(port + "/tcp") && l.EndsWith("[OPEN]"));
            Priv.Call(f, "HandleRegionClick", "vp_btn4", click);
            Assert.Contains("COPIED NETWORK PORT SCAN RESULTS TO CLIPBOARD!", (string)Priv.Get(f, "marqueeOverride"));
        }
        finally { open.Stop(); }
    }

    [Fact]
    public void HostThatDoesNotResolveIsSaid()
    {
        // The reserved .invalid top-level name never resolves, so the scan must end with a
        // not-found line instead of throwing.
        Priv.Call(f, "RunNetScannerJob", "no-such-host.invalid");
        Until(() => !(bool)Priv.Get(f, "netScanRunning"));
        Assert.Contains("HOST NOT FOUND: no address for no-such-host.invalid", (List<string>)Priv.Get(f, "netScanLines"));
    }

    [Fact]
    public void NoStickLeavesNoTarget()
    {
        // With no stick variable no disk is listed, so cycling leaves CurrentUsbTarget null and
        // shows the marquee.
        Environment.SetEnvironmentVariable("WE_USB_STICK", null);
        Select(Write("boot.img", BootImage(4096)));
        Priv.Call(f, "CycleUsbTarget", 1);
        Assert.Null(Priv.Get(f, "CurrentUsbTarget"));
        Assert.Contains("NO USB / SD DISK FOUND", (string)Priv.Get(f, "marqueeOverride"));
    }

    [Fact]
    public void TarGzKeepsTheFolderNameAndUnpacks()
    {
        Write("pack/a.txt", new byte[] { 104, 105 });
        var it = Select(Path.Combine(dir, "pack"));
        // Format index 1 packs the folder as tar.gz. Unpacking with false must recreate the "pack"
        // folder in the output.
        Priv.Set(f, "archiveFmtIdx", 1);
        Priv.Call(f, "RunArchiveJob", it);
        Until(() => Priv.Get(f, "activeJobId") == null);
        string into = Path.Combine(dir, "out");
        Directory.CreateDirectory(into);
        Assert.Null(Priv.Call(f, "ExtractArchive", it.OutputFilePath, into, false));
        Assert.True(File.Exists(Path.Combine(into, "pack", "a.txt")));
    }

    [Fact]
    public void BrokenArchiveGivesAMessageNotAThrow()
    {
        string into = Path.Combine(dir, "out");
        Directory.CreateDirectory(into);
        // The three bytes are not a 7z archive. The failure must come back as a returned message
        // starting with "7-Zip could not unpack it", not as an exception.
        var msg = (string)Priv.Call(f, "ExtractArchive", Write("bad.7z", new byte[] { 1, 2, 3 }), into, false);
        Assert.StartsWith("7-Zip could not unpack it", msg);
    }
}
