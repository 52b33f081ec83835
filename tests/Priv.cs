using System.Reflection;
using WinampEverything;

// The form keeps its settings and downloads beside the program, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the form's private members by reflection, so tests drive the program's own code.
internal static class Priv
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // Many forms live in this one process and their workers block pool threads while tools run;
    // more threads from the start keep one test's waits from starving the next one's. The dings
    // play into the stand-in sound card, as each one played with none holds a pool thread for good.
    static Priv()
    {
        ThreadPool.SetMinThreads(32, 32);
        Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(Stubs, "alsa-null.conf"));
    }

    // A MainForm in test mode: no clipboard, shell, dialogs or installs.
    public static MainForm Form()
    {
        typeof(MainForm).GetField("Headless", All)?.SetValue(null, true);
        return new MainForm();
    }

    // The checkout's stubs/, found above the test assembly
    public static readonly string Stubs = FindStubs();

    private static string FindStubs()
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
        return Path.Combine(d.FullName, "stubs");
    }

    public static object Call(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        var inst = target is Type ? null : target;
        foreach (var m in type.GetMethods(All))
        {
            if (m.Name != name) continue;
            var ps = m.GetParameters();
            if (ps.Length < args.Length || ps.Skip(args.Length).Any(p => !p.IsOptional)) continue;
            var full = args.Concat(ps.Skip(args.Length).Select(p => p.DefaultValue)).ToArray();
            try { return m.Invoke(inst, full); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            catch (ArgumentException) { continue; }
        }
        throw new MissingMethodException(type.Name, name);
    }

    public static object Get(object target, string name)
    {
        var type = target as Type ?? target.GetType();
        var inst = target is Type ? null : target;
        var f = type.GetField(name, All);
        if (f != null) return f.GetValue(inst);
        return type.GetProperty(name, All).GetValue(inst);
    }

    public static void Set(object target, string name, object value)
    {
        var type = target as Type ?? target.GetType();
        var inst = target is Type ? null : target;
        var f = type.GetField(name, All);
        if (f != null) f.SetValue(inst, value);
        else type.GetProperty(name, All).SetValue(inst, value);
    }
}

// A form in test mode with a folder of its own for inputs and results, for the job tests.
public abstract class FormTest : IDisposable
{
    // The checkout's stubs/, found above the test assembly; its stand-ins (browser, PowerShell,
    // Defender...) come first on the PATH
    protected static readonly string Stubs = Priv.Stubs;

    static FormTest()
    {
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Priv.Set(typeof(MainForm), "PowerShellExe", Path.Combine(Stubs, "powershell.exe"));
    }

    protected readonly MainForm f = Priv.Form();
    protected readonly string dir = Path.Combine(Path.GetTempPath(), "we-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    // The form's downloadsDir: dir itself, or dir/downloads when results are kept apart from inputs
    protected readonly string outDir;

    protected FormTest(bool resultsApart = false)
    {
        outDir = resultsApart ? Path.Combine(dir, "downloads") : dir;
        Directory.CreateDirectory(outDir);
        Priv.Set(f, "downloadsDir", outDir);
        Queue.Clear();
        _ = f.Handle;   // the workers report through BeginInvoke
    }

    public virtual void Dispose()
    {
        Priv.Call(f, "StopActiveJob", false);
        // A stream left playing would go on calling this form's player handlers once it is gone
        ((LibVLCSharp.Shared.MediaPlayer)Priv.Get(f, "vlcPlayer"))?.Stop();
        f.Dispose();
        try { Directory.Delete(dir, true); } catch { }
    }

    protected List<QueueItem> Queue => (List<QueueItem>)Priv.Get(f, "queue");
    protected List<string> Log => (List<string>)Priv.Get(f, "consoleLogs");

    // Runs the message loop until the condition holds or the time is up; says whether it held.
    protected static bool Pump(Func<bool> until, int ms = 60000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    protected static void Until(Func<bool> done, int ms = 30000) => Assert.True(Pump(done, ms), "timed out");
}
