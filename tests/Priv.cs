using System.Reflection;
using WinampEverything;

// The form keeps its settings and downloads beside the program, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the form's private members by reflection, so tests drive the program's own code.
internal static class Priv
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // A MainForm in test mode: no clipboard, shell, dialogs or installs.
    public static MainForm Form()
    {
        typeof(MainForm).GetField("Headless", All)?.SetValue(null, true);
        return new MainForm();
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
