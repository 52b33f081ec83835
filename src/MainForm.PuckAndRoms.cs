/*
 * Turns a parsed hockey prediction feed into plain-text reports and handles game ROM files. The
 * reports are a night view, a seven-day view and a one-game view. TryPuckPredictor loads the feed,
 * saves the chosen report as a local document queue item and keeps the games on that item. The
 * right-click entries from AddPuckItems, ShowPuckTeam and RefreshPuck re-render or refetch from
 * that list. puckTeam is the remembered team: it is saved through SaveSettings and read by every
 * report. For ROMs, RomSystemIndex maps a file extension to a RomSystems entry, FindRetroArch and
 * FindRetroArchCore locate the player and a matching core, and LaunchRom and RomInspectorLines use
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinampEverything;

public partial class MainForm : Form
{
    /// <summary>
    /// The feed as text. days: 1 for tonight's games (falling forward to the next
    /// game day when there are none), 7 for the week; onlyTeam narrows it to one team.
    /// </summary>
    private string PuckListText(List<PuckGame> all, int days, string? onlyTeam)
    {
        var today = DateTime.Today;
        // Keeps games whose calendar date lies in [today, today + days). For example, days = 7 on
        // a Monday covers Monday through Sunday, and days = 1 covers only today's date.
        var games = all.Where(g => g.StartLocal.Date >= today && g.StartLocal.Date < today.AddDays(days)).ToList();
        var fallbackNote = "";
        if (days == 1 && games.Count == 0)
        {
            // Takes the first game after today in the feed's own order, so that order decides
            // which day counts as the next game day.
            var next = all.FirstOrDefault(g => g.StartLocal.Date > today);
            if (next != null)
            {
                // Keeps every game on that date, not just the one found, so the fallback shows a
                // whole game day.
                games = all.Where(g => g.StartLocal.Date == next.StartLocal.Date).ToList();
                fallbackNote = "No games today. Next game day: " + next.StartLocal.ToString("dddd MMM d") + ".";
            }
        }
        // The team filter runs after the fallback, so the next game day is picked across all teams
        // and may hold no game for this team.
        if (onlyTeam != null) games = games.Where(g => g.Has(onlyTeam)).ToList();

        var sb = new StringBuilder();
        // Three titles: the next-game-day heading when the fallback fired, tonight's date for days
        // = 1, otherwise the day count.
        var title = days == 1 ? (fallbackNote.Length > 0 ? "NEXT GAME DAY" : "TONIGHT, " + today.ToString("ddd MMM d").ToUpperInvariant()) : "THE NEXT " + days + " DAYS";
        // Unknown abbreviations appear as they are, since the lookup falls back to the raw value.
        sb.AppendLine("=== PUCK PREDICTOR · " + title + (onlyTeam != null ? " · " + (NhlTeams.TryGetValue(onlyTeam, out var n) ? n.ToUpperInvariant() : onlyTeam) : "") + " ===");
        if (fallbackNote.Length > 0) sb.AppendLine(fallbackNote);
        sb.AppendLine($"{games.Count} game{(games.Count == 1 ? "" : "s")}. Model win estimates, starting goalies, odds. Estimates, not guarantees.");
        // The remembered team's line appears only in unfiltered views. It reports the first
        // matching game in list order, so the week view shows that team's earliest listed game.
        if (onlyTeam == null && puckTeam != null)
        {
            var yours = games.FirstOrDefault(g => g.Has(puckTeam));
            var yname = NhlTeams.TryGetValue(puckTeam, out var yn) ? yn : puckTeam;
            if (yours != null)
            {
                var isHome = yours.HomeAbbrev == puckTeam;
                var opp = isHome ? yours.AwayName : yours.HomeName;
                sb.AppendLine();
                // The pick sentence is added only when both PickSide and PickName are non-empty.
                sb.AppendLine($"YOUR TEAM: {yname} {(isHome ? "vs" : "at")} {opp}, {yours.StartLocal:h:mm tt}. " + (yours.PickSide.Length > 0 && yours.PickName.Length > 0 ? "The model picks " + PickText(yours) + "." : ""));
            }
            else sb.AppendLine($"(Your team, {yname}, has no game in this list.)");
        }
        sb.AppendLine();
        // Only a team-filtered view explains an empty list; an unfiltered empty list shows just
        // the "0 games" count.
        if (games.Count == 0 && onlyTeam != null) sb.AppendLine("No game for this team in this list. Right-click > The next 7 days.");
        foreach (var g in games)
        {
            // Passes true for views longer than one night.
            sb.Append(PuckLine(g, days > 1));
            sb.AppendLine();
        }
        // The record line is added only when it holds text.
        if (puckRecordLine.Length > 0) sb.AppendLine(puckRecordLine);
        sb.AppendLine("Source: puckpredictor.com   (right-click: just one team, one game in detail, refresh, next 7 days)");
        return sb.ToString();
    }

    /// <summary>
    /// One full game: the win estimates, the goalies, the reason, the injury report and
    /// the players' picks, for the per-game view.
    /// </summary>
    private string PuckGameText(PuckGame g)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== " + (g.AwayName + " @ " + g.HomeName).ToUpperInvariant() + " ===");
        sb.AppendLine($"{g.StartLocal:dddd MMM d, h:mm tt}. Estimates, not guarantees.");
        sb.AppendLine();
        sb.Append(PuckLine(g, false));
        sb.AppendLine();
        if (g.Reason.Length > 0) { sb.AppendLine("WHY"); sb.AppendLine(g.Reason); sb.AppendLine(); }
        sb.AppendLine("GOALIES");
        // A blank goalie name shows as "?" and a blank status as "not known yet"; the same holds
        // for the home line below.
        sb.AppendLine($"  {g.AwayName}: {(g.AwayGoalie.Length > 0 ? g.AwayGoalie : "?")} ({(g.AwayGoalieStatus.Length > 0 ? g.AwayGoalieStatus : "not known yet")})");
        sb.AppendLine($"  {g.HomeName}: {(g.HomeGoalie.Length > 0 ? g.HomeGoalie : "?")} ({(g.HomeGoalieStatus.Length > 0 ? g.HomeGoalieStatus : "not known yet")})");
        sb.AppendLine();
        // Iterates away first, then home, so the injury sections always appear in that order.
        foreach (var (name, list) in new (string, List<string>)[] { (g.AwayName, g.AwayInjuries), (g.HomeName, g.HomeInjuries) })
        {
            sb.AppendLine("INJURIES, " + name.ToUpperInvariant());
            if (list.Count == 0) sb.AppendLine("  none listed");
            foreach (var i in list) sb.AppendLine("  " + i);
            sb.AppendLine();
        }
        // Vote shares appear only when at least one vote was counted.
        if (g.VotesTotal > 0) sb.AppendLine($"Players' picks: {g.AwayAbbrev} {g.VotesAway}% · {g.HomeAbbrev} {g.VotesHome}% of {g.VotesTotal} votes");
        sb.AppendLine("Source: puckpredictor.com/game/" + g.Id);
        return sb.ToString();
    }

    /// <returns>True when the url is Puck Predictor and its feed was read into the queue item.</returns>
    private bool TryPuckPredictor(QueueItem item, string url)
    {
        if (!IsPuckPredictor(url)) return false;
        // When the feed can't be loaded, returning false lets the caller read the page as an
        // ordinary web page.
        var games = LoadPuckGames(out var why);
        if (games == null) { AddLog("[PUCK] " + why + "; reading the page instead"); return false; }
        // Which view: one game (the /game/{id} page), the whole week (/week), else the
        // nights view: tonight, or when there are none the next game day.
        string path = "";
        // An unparsable URL leaves path empty, which falls through to the night view.
        try { path = new Uri(url).AbsolutePath.TrimEnd('/').ToLowerInvariant(); } catch { }
        var gm = Regex.Match(path, @"/game/(\d+)");
        string text, title;
        PuckGame? one = null;
        // The id is compared as text, so "/game/007" does not match game 7. A game id missing from
        // the feed also falls through to the week and night checks.
        if (gm.Success && (one = games.FirstOrDefault(g => g.Id.ToString() == gm.Groups[1].Value)) != null)
        {
            text = PuckGameText(one);
            title = "🏒 " + one.AwayName + " @ " + one.HomeName;
        }
        else if (path.EndsWith("/week"))
        {
            text = PuckListText(games, 7, null);
            title = "🏒 Puck Predictor: the next 7 days";
        }
        else
        {
            text = PuckListText(games, 1, null);
            // Counts today's games across the whole feed to word the title. A count of 0 means the
            // list showed the next game day instead.
            var tonight = games.Count(g => g.StartLocal.Date == DateTime.Today);
            title = "🏒 Puck Predictor: " + (tonight > 0 ? $"tonight's {tonight} game{(tonight == 1 ? "" : "s")}" : "the next game day");
        }
        Directory.CreateDirectory(downloadsDir);
        // The name carries the minute, so two loads in the same minute write to the same file.
        var textPath = Path.Combine(downloadsDir, "Puck Predictor " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".txt");
        File.WriteAllText(textPath, text, Encoding.UTF8);
        // The item now points at the local text file, and PuckGames is kept so the right-click
        // entries can re-render without fetching.
        item.Title = title; item.SourceUrl = url; item.PuckGames = games; item.Url = textPath; item.OutputFilePath = textPath; item.IsLocal = true;
        item.Category = DeckCategory.Doc; item.Status = "READY"; item.Progress = 100;
        AddLog($"[PUCK] {title} ({games.Count} games in the feed)");
        ShowDocText(null, text, 2000);
        // Only a game of the remembered team on today's date drives the team marquee.
        var mine = puckTeam == null ? null : games.FirstOrDefault(g => g.StartLocal.Date == DateTime.Today && g.Has(puckTeam));
        ShowOverrideMarquee(mine != null && mine.PickName.Length > 0
            ? (NhlTeams.TryGetValue(puckTeam!, out var t) ? t : puckTeam!).ToUpperInvariant() + " TONIGHT: THE MODEL PICKS " + PickText(mine).ToUpperInvariant()
            : title.Substring(2).ToUpperInvariant() + "  (RIGHT-CLICK: JUST ONE TEAM)", 8000);
        return true;
    }

    /// <summary>The Puck Predictor entries of the right-click menu: one team, one game in detail, the next 7 days, refresh.</summary>
    private void AddPuckItems(ContextMenuStrip menu, QueueItem? it)
    {
        // Items that were not loaded from the feed get no hockey entries.
        if (it?.PuckGames == null) return;
        var today = DateTime.Today;
        // Same seven-day window as PuckListText with days = 7.
        var week = it.PuckGames.Where(g => g.StartLocal.Date >= today && g.StartLocal.Date < today.AddDays(7)).ToList();
        // Just one team: every team that plays in the next 7 days, sorted by name.
        var teams = new ToolStripMenuItem("🏒 Just one team" + (puckTeam != null && NhlTeams.TryGetValue(puckTeam, out var cur) ? " (now: " + cur + ")" : ""));
        // Each team appears once, sorted by display name, with the abbreviation used when no name
        // is known.
        foreach (var abbrev in week.SelectMany(g => new[] { g.HomeAbbrev, g.AwayAbbrev }).Distinct().OrderBy(a => NhlTeams.TryGetValue(a, out var n) ? n : a))
        {
            var name = NhlTeams.TryGetValue(abbrev, out var n) ? n : abbrev;
            // Marks teams with a game on today's date.
            var plays = week.Any(g => g.StartLocal.Date == today && g.Has(abbrev));
            teams.DropDownItems.Add(name + (plays ? "  (plays today)" : ""), null, (_, _) =>
            {
                // Each handler captures its own abbrev, because a foreach variable is fresh on
                // every pass.
                ShowPuckTeam(it, abbrev);
            });
        }
        // Clearing the team is offered only when one is remembered; it saves the cleared setting
        // and shows the unfiltered night view.
        if (puckTeam != null)
            teams.DropDownItems.Add("Every team again", null, (_, _) =>
            {
                puckTeam = null; SaveSettings();
                ShowDocText(null, PuckListText(it.PuckGames, 1, null), 2000);
            });
        menu.Items.Add(teams);
        // One game in detail.
        var one = new ToolStripMenuItem("🏒 One game in detail");
        // At most the first 40 games of the week, in feed order, get an entry.
        foreach (var g in week.Take(40))
        {
            one.DropDownItems.Add($"{g.StartLocal:ddd h:mm tt}  {g.AwayAbbrev} @ {g.HomeAbbrev}" + (g.PickAbbrev.Length > 0 ? "  (pick " + g.PickAbbrev + ")" : ""), null, (_, _) =>
            {
                ShowDocText(null, PuckGameText(g), 2000);
                ShowOverrideMarquee((g.AwayName + " @ " + g.HomeName).ToUpperInvariant(), 4000);
            });
        }
        menu.Items.Add(one);
        menu.Items.Add("📅 The next 7 days", null, (_, _) =>
        {
            // The week view keeps the remembered team filter, if any.
            ShowDocText(null, PuckListText(it.PuckGames, 7, puckTeam), 2000);
        });
        menu.Items.Add("🔁 Refresh the picks, goalies and odds", null, (_, _) => RefreshPuck(it));
    }

    private void ShowPuckTeam(QueueItem it, string abbrev)
    {
        // Saving right away makes this team the default filter and marquee team on later loads.
        puckTeam = abbrev; SaveSettings();
        var name = NhlTeams.TryGetValue(abbrev, out var n) ? n : abbrev;
        ShowDocText(null, PuckListText(it.PuckGames!, 7, abbrev), 2000);
        // Searches the whole feed from today onward for this team's first listed game.
        var next = it.PuckGames!.FirstOrDefault(g => g.StartLocal.Date >= DateTime.Today && g.Has(abbrev));
        // "THE MODEL PICKS" is prefixed only when PickName is set; PickText's output is shown in
        // both cases.
        ShowOverrideMarquee(next == null ? name.ToUpperInvariant() + ": NO GAME IN THE NEXT 7 DAYS" : $"{name.ToUpperInvariant()} {next.StartLocal:ddd h:mm tt}: " + (next.PickName.Length > 0 ? "THE MODEL PICKS " : "") + PickText(next).ToUpperInvariant(), 8000);
        AddLog("[PUCK] showing " + name + " (remembered: it comes first next time)");
    }

    private void RefreshPuck(QueueItem it)
    {
        // Shown before the fetch starts, with a 10-second hold to cover a slow load.
        ShowOverrideMarquee("PUCK PREDICTOR: REFRESHING...", 10000);
        // The feed is fetched on a pool thread so the form keeps responding.
        Task.Run(() =>
        {
            var games = LoadPuckGames(out var why);
            // On failure the item keeps its previous games.
            if (games == null) { AddLog("[PUCK] refresh failed: " + why); ShowOverrideMarquee("PUCK PREDICTOR: REFRESH FAILED - SEE LOG", 5000); return; }
            // Replacing the list means later menu actions use the refreshed data.
            it.PuckGames = games;
            ShowDocText(null, PuckListText(games, 1, null), 2000);
            ShowOverrideMarquee("PUCK PREDICTOR: UP TO DATE", 4000);
        });
    }

    private void DrawQueueRows(Graphics g, Rectangle plBox)
    {
        const int rowH = 21;
        // Rows that fit inside a 3-pixel inset at top and bottom. For example, a height of 216
        // gives (216 - 6) / 21 = 10 rows.
        var vis = (plBox.Height - 6) / rowH;
        // Stored as at least 1, while the loop below still uses the raw count.
        plVisibleRows = Math.Max(1, vis);

        using var font = PxFont.Of("Consolas", 9.5f, FontStyle.Bold);
        for (int i = 0; i < vis; i++)
        {
            // Rows map to queue entries starting at the scroll offset, and the loop stops at the
            // end of the queue.
            int qIdx = plScrollOffset + i;
            if (qIdx >= queue.Count) break;

            var q = queue[qIdx];
            var row = new Rectangle(plBox.X + 3, plBox.Y + 3 + i * rowH, plBox.Width - 6, rowH - 1);
            // Keyed by queue index, so a click on the row can be traced back to its entry.
            hitRegions["pl_row_" + qIdx] = row;

            if (qIdx == selectedIndex)
            {
                using var selBrush = new SolidBrush(Skin.PlSelected);
                g.FillRectangle(selBrush, row);
            }

            // progress fill
            if (q.Status == "WORKING" || q.Status == "DOWNLOADING" || q.Status == "EQ DSP")
            {
                // Width in proportion to progress: 50% of a 200-pixel row fills 100 pixels.
                int fill = (int)(row.Width * (q.Progress / 100.0));
                using var fillBrush = new SolidBrush(Color.FromArgb(65, 0, 255, 0));
                g.FillRectangle(fillBrush, row.X, row.Y, fill, row.Height);
            }

            // Active or selected rows use the shared white brush; any other row gets a new brush,
            // which is disposed at the end of the pass.
            var textBrush = (q.Id == activeJobId || qIdx == selectedIndex) ? Brushes.White : new SolidBrush(Skin.LedBright);
            string prefix = q.Category == DeckCategory.Image ? "[IMG]" : q.Category == DeckCategory.Doc ? "[DOC]" : q.Category == DeckCategory.Archive ? "[ZIP]" : q.Category == DeckCategory.Net ? "[NET]" : q.Category == DeckCategory.Skin ? "[SKIN]" : "[MED]";

            // reserve width for the status at top-right so a long title cannot run under it
            var st = "[" + q.Status + "]";
            var statusW = g.MeasureString(st, font).Width;
            // Leaves a 16-pixel gap before the status so the two texts don't touch.
            float maxW = row.Width - statusW - 16;
            string rowText = $"{qIdx + 1}. {prefix} {q.Title}";
            // Each pass drops four characters and adds "...", a net loss of one: "abcdefghij"
            // becomes "abcdef..." and then "abcde...". It stops at 8 characters even if the text
            // still overflows.
            while (rowText.Length > 8 && g.MeasureString(rowText, font).Width > maxW)
                rowText = rowText[..^4] + "...";
            g.DrawString(rowText, font, textBrush, row.X + 4, row.Y + 3);
            g.DrawString(st, font, textBrush, row.Right - statusW - 4, row.Y + 3);

            // Only the per-row brush is disposed; the shared white brush is left alone.
            if (textBrush != Brushes.White) textBrush.Dispose();
        }
    }

    /// <summary>The index into RomSystems whose extensions hold this file's, or -1.</summary>
    private static int RomSystemIndex(string? path)
    {
        // Null or empty paths never match a system.
        if (string.IsNullOrEmpty(path)) return -1;
        // The extension keeps its dot and is lowercased, so it matches only entries stored in that
        // same form. The first system listing an extension wins.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        for (int i = 0; i < RomSystems.Length; i++)
            if (Array.IndexOf(RomSystems[i].Item2, ext) >= 0) return i;
        return -1;
    }

    /// <summary>
    /// Requires both a known ROM extension and a file that exists on disk.
    /// </summary>
    private static bool IsRomFile(string? path) => RomSystemIndex(path) >= 0 && File.Exists(path);

    /// <summary>
    /// RetroArch's executable: the WE_RETROARCH variable first, then the usual install
    /// folders, the uninstall entries in the registry, and every Steam library.
    /// </summary>
    private static string? FindRetroArch()
    {
        // Candidates are checked in the order they were added, and the first existing file wins,
        // so the variable overrides every other location.
        var candidates = new List<string>();
        var env = Environment.GetEnvironmentVariable("WE_RETROARCH");
        if (!string.IsNullOrEmpty(env)) candidates.Add(env);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        candidates.AddRange(new[]
        {
            @"C:\RetroArch-Win64\retroarch.exe",
            @"C:\RetroArch\retroarch.exe",
            Path.Combine(pf, "RetroArch", "retroarch.exe"),
            Path.Combine(pf86, "RetroArch", "retroarch.exe"),
            Path.Combine(local, "Programs", "RetroArch", "retroarch.exe"),
            Path.Combine(roaming, "RetroArch", "retroarch.exe"),
        });
        // Current user before machine-wide entries, each in both the native and the 32-bit
        // uninstall key.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (var uninstall in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using var key = root.OpenSubKey(uninstall);
                    if (key == null) continue;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        using var app = key.OpenSubKey(sub);
                        var display = app?.GetValue("DisplayName") as string;
                        // Any entry whose display name contains "RetroArch", in any case, counts.
                        if (display == null || display.IndexOf("RetroArch", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var location = app!.GetValue("InstallLocation") as string;
                        // Surrounding quotes are stripped, and blank install locations are
                        // skipped.
                        if (location != null && location.Trim('"').Length > 0)
                            candidates.Add(Path.Combine(location.Trim('"'), "retroarch.exe"));
                    }
                }
                catch { }
            }
        }
        try
        {
            using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var steamPath = steam?.GetValue("SteamPath") as string;
            if (steamPath != null && steamPath.Length > 0)
            {
                var libraries = new List<string> { steamPath };
                var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                foreach (var lib in libraries)
                    candidates.Add(Path.Combine(lib, "steamapps", "common", "RetroArch", "retroarch.exe"));
            }
        }
        catch { }
        foreach (var c in candidates)
        {
            // GetFullPath turns a relative path from the variable into an absolute one, and a path
            // that throws is skipped.
            try { if (File.Exists(c)) return Path.GetFullPath(c); } catch { }
        }
        return null;
    }

    /// <summary>The first of the given cores that RetroArch has, in its configured core folder or its own cores folder.</summary>
    private static string? FindRetroArchCore(string retroArch, string[] cores)
    {
        var dir = Path.GetDirectoryName(retroArch);
        var folders = new List<string>();
        try
        {
            var cfg = Path.Combine(dir!, "retroarch.cfg");
            if (File.Exists(cfg))
            {
                // Reads the libretro_directory line from RetroArch's own config, anchored to a
                // line start.
                var m = Regex.Match(File.ReadAllText(cfg), "^libretro_directory\\s*=\\s*\"([^\"]*)\"", RegexOptions.Multiline);
                if (m.Success && m.Groups[1].Value.Length > 0)
                {
                    var configured = m.Groups[1].Value;
                    // ":" is RetroArch's shorthand for its own folder
                    folders.Add(configured.StartsWith(":") ? Path.Combine(dir!, configured.TrimStart(':', '\\', '/')) : configured);
                }
            }
        }
        catch { }
        // The executable's own cores folder is always searched, after any configured folder.
        folders.Add(Path.Combine(dir!, "cores"));
        // Cores form the outer loop, so a core earlier in the list is chosen over a later one in
        // any folder.
        foreach (var core in cores)
        {
            foreach (var folder in folders)
            {
                // Core "x" is looked for as "x_libretro.dll".
                var file = Path.Combine(folder, core + "_libretro.dll");
                if (File.Exists(file)) return file;
            }
        }
        return null;
    }

    private void LaunchRom(QueueItem it)
    {
        // The item's source file is preferred over its URL.
        var path = SourceFileOf(it) ?? it?.Url;
        var sys = RomSystemIndex(path);
        // Returns without a message for unknown extensions or missing files.
        if (sys < 0 || !File.Exists(path)) return;
        var system = RomSystems[sys].Item1;
        var exe = FindRetroArch();
        if (exe == null)
        {
            AddLog($"[GAME] {Path.GetFileName(path)} is a {system} game. Games play in RetroArch (free, open source), which is not on this PC: right-click > Get RetroArch, then drop the game again");
            ShowOverrideMarquee("A " + system.ToUpperInvariant() + " GAME - INSTALL RETROARCH (FREE) TO PLAY IT: RIGHT-CLICK > GET RETROARCH", 10000);
            return;
        }
        var core = FindRetroArchCore(exe, RomSystems[sys].Item3);
        // With shell execute off, ArgumentList is used, and each argument is quoted on its own so
        // paths with spaces survive.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        if (core != null)
        {
            foreach (var arg in new[] { "-L", core, path! }) psi.ArgumentList.Add(arg);
            AddLog($"[GAME] {system}: RetroArch with the {Path.GetFileNameWithoutExtension(core).Replace("_libretro", "")} core, {Path.GetFileName(path)}");
            ShowOverrideMarquee("PLAYING IT IN RETROARCH (" + system.ToUpperInvariant() + ")", 5000);
        }
        else
        {
            // The first listed core is the one named in the marquee.
            var first = RomSystems[sys].Item3[0];
            AddLog($"[GAME] RetroArch has no {system} core yet. In RetroArch: Main Menu > Online Updater > Core Downloader > pick one ({string.Join(", ", RomSystems[sys].Item3)}), then drop the game again");
            ShowOverrideMarquee("RETROARCH NEEDS A " + system.ToUpperInvariant() + " CORE: ONLINE UPDATER > CORE DOWNLOADER > " + first.ToUpperInvariant(), 12000);
        }
        // Headless runs don't start RetroArch unless WE_RETROARCH is set.
        if (Headless && Environment.GetEnvironmentVariable("WE_RETROARCH") == null) return;
        // The Process handle is released at once; the app doesn't wait for the game to end.
        try { Process.Start(psi)?.Dispose(); }
        catch (Exception ex) { AddLog("[GAME] could not start RetroArch: " + ex.Message); }
    }

    private List<string> RomInspectorLines(QueueItem item)
    {
        var path = SourceFileOf(item) ?? item.Url;
        var sys = RomSystemIndex(path);
        // Indexing RomSystems needs sys at 0 or above, so these lines are meant for items whose
        // path has a ROM extension.
        var lines = new List<string> { "=== GAME ===", "ITEM: " + item.Title, "SYSTEM: " + RomSystems[sys].Item1 };
        // Bytes divided by 1024 and rounded for display, so 2048 bytes shows as 2 KB. If the size
        // can't be read, the line is left out.
        try { lines.Add($"SIZE: {new FileInfo(path).Length / 1024d:N0} KB"); } catch { }
        var exe = FindRetroArch();
        if (exe == null)
        {
            lines.Add("RETROARCH: not on this PC. It is free and open source:");
            lines.Add("  right-click > Get RetroArch, install it, then drop the game again.");
        }
        else
        {
            lines.Add("RETROARCH: " + exe);
            var core = FindRetroArchCore(exe, RomSystems[sys].Item3);
            lines.Add(core != null ? "CORE: " + Path.GetFileName(core) + "  (PLAY starts the game)" : "CORE: none for this system yet. In RetroArch: Online Updater > Core Downloader > " + string.Join(" or ", RomSystems[sys].Item3));
        }
        lines.Add("Winamp Everything ships no emulator: it hands the game to RetroArch.");
        return lines;
    }

    /// <summary>
    /// Case-insensitive and anchored to the end of the path, so "A.TTF" matches but "a.ttf.bak"
    /// does not; the file must also exist.
    /// </summary>
    private static bool IsFontFile(string? path) =>
        Regex.IsMatch(path ?? "", @"\.(ttf|otf|ttc)$", RegexOptions.IgnoreCase) && File.Exists(path);
}
