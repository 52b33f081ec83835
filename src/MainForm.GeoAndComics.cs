/*
 * Turns GPS track files (GPX) and map files (KML) into plain-text summaries, and opens comic
 * archives as playlist pages. Both map readers load the whole XML document and match elements by
 * local name only, so namespace versions don't matter. The GPX summary gives point counts, length,
 * height, time span, speed, the start and end, a maps link and capped lists of named paths and
 * waypoints. TryOpenComic turns each archive into a cache folder named from its path, size and
 * write time, and unpacks it on a worker thread. It then returns to the UI thread through
 * BeginInvoke, where QueueComicPages adds the pages to the queue; comicsUnpacking marks folders
 * still being filled in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WinampEverything;

public partial class MainForm
{
    // gpx: routes and tracks are plain XML, so no reader package needed.
    private static string GpxToText(string path)
    {
        // Malformed XML throws out of XDocument.Load; nothing here catches it, so the caller gets
        // the exception.
        var root = XDocument.Load(path);
        var all = root.Descendants().ToList();
        // Name fallback order: the metadata name, then the first track's name, then any name
        // element at all, which may belong to a waypoint.
        var name = root.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata")?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value
            ?? all.FirstOrDefault(e => e.Name.LocalName == "trk")?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value
            ?? all.FirstOrDefault(e => e.Name.LocalName == "name")?.Value;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("GPS TRACK" + (string.IsNullOrWhiteSpace(name) ? "" : ": " + name.Trim()));
        // One entry per trk or rte that yields at least one point; heights and times stay per path
        // so climbing is never measured across two paths.
        var paths = new List<(string Kind, string? Name, List<(double Lat, double Lon)> Pts, List<double> Ele, List<DateTime> Times)>();
        foreach (var trackOrRoute in all.Where(e => e.Name.LocalName == "trk" || e.Name.LocalName == "rte"))
        {
            var pts = new List<(double Lat, double Lon)>();
            var ele = new List<double>();
            var times = new List<DateTime>();
            // Descendants reaches points inside trkseg, so all segments of one track are joined
            // into one point list.
            foreach (var p in trackOrRoute.Descendants().Where(e => e.Name.LocalName == "trkpt" || e.Name.LocalName == "rtept"))
            {
                var lat = Num(p.Attribute("lat"));
                var lon = Num(p.Attribute("lon"));
                // A point without a parsable lat or lon is skipped whole, its height and time
                // included.
                if (lat == null || lon == null) continue;
                pts.Add((lat.Value, lon.Value));
                var eleNode = p.Elements().FirstOrDefault(e => e.Name.LocalName == "ele");
                // Heights and times are added only when they parse, so Ele and Times may be
                // shorter than Pts and not index-aligned with it.
                if (eleNode != null && double.TryParse(eleNode.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var m)) ele.Add(m);
                var t = p.Elements().FirstOrDefault(e => e.Name.LocalName == "time");
                // Times with no zone are taken as UTC and others converted to UTC, so the later
                // ToLocalTime shows them in this machine's zone.
                if (t != null && DateTime.TryParse(t.Value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
                    times.Add(d);
            }
            // Paths with no points are not kept, which makes paths[0].Pts[0] below valid whenever
            // totalPts > 0.
            if (pts.Count > 0)
                paths.Add((trackOrRoute.Name.LocalName == "trk" ? "track" : "route",
                    trackOrRoute.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim(), pts, ele, times));
        }
        // Waypoints are gathered from anywhere in the file; those with a missing or unparsable
        // coordinate are dropped.
        var wpts = all.Where(e => e.Name.LocalName == "wpt")
            .Select(w => (Lat: Num(w.Attribute("lat")), Lon: Num(w.Attribute("lon")),
                Name: w.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim()))
            .Where(w => w.Lat != null && w.Lon != null).ToList();
        int totalPts = paths.Sum(p => p.Pts.Count);
        if (totalPts > 0)
        {
            double km = paths.Sum(p => PathKm(p.Pts));
            // Example: one track of 1234 points and 3 waypoints gives "1,234 points in 1 track, 3
            // waypoints" (separator from the current culture).
            sb.AppendLine($"{totalPts:N0} points in {paths.Count} {(paths.Count == 1 ? paths[0].Kind : "tracks/routes")}"
                + (wpts.Count > 0 ? $", {wpts.Count} waypoint{(wpts.Count == 1 ? "" : "s")}" : ""));
            sb.AppendLine("Length: " + KmWords(km));
            var allEle = paths.SelectMany(p => p.Ele).ToList();
            if (allEle.Count > 1)
            {
                // Climbing sums only the rises between neighbours in one path: heights 100, 120,
                // 110, 130 give 20 + 20 = 40 m.
                double climb = 0;
                foreach (var p in paths)
                    for (int i = 1; i < p.Ele.Count; i++)
                        if (p.Ele[i] > p.Ele[i - 1]) climb += p.Ele[i] - p.Ele[i - 1];
                sb.AppendLine($"Height: {allEle.Min():0} m to {allEle.Max():0} m, {climb:0} m of climbing");
            }
            // Times from all paths are pooled and sorted, so the span runs from the earliest to
            // the latest and includes any gap between paths.
            var times = paths.SelectMany(p => p.Times).OrderBy(t => t).ToList();
            if (times.Count > 1)
            {
                var span = times[times.Count - 1] - times[0];
                // Example: a 95-minute span is "1 h 35 min", a 45-minute one "45 min"; 12 km over
                // 1.5 h averages 8.0 km/h.
                sb.AppendLine($"Time: {(span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes} min" : $"{(int)span.TotalMinutes} min")}" +
                    $" ({times[0].ToLocalTime():ddd d MMM yyyy HH:mm} to {times[times.Count - 1].ToLocalTime():HH:mm} your time)" +
                    (span.TotalHours > 0 && km > 0 ? $", {km / span.TotalHours:0.0} km/h on average" : ""));
            }
            // Start is the first point of the first path and end the last point of the last path,
            // in document order.
            var first = paths[0].Pts[0];
            var last = paths[paths.Count - 1].Pts[paths[paths.Count - 1].Pts.Count - 1];
            sb.AppendLine("Start: " + Deg(first.Lat, first.Lon) + "   End: " + Deg(last.Lat, last.Lon));
            // Spaces are stripped from the coordinate text so it fits in the URL query.
            sb.AppendLine("Google Maps, the start: https://www.google.com/maps?q=" + Deg(first.Lat, first.Lon).Replace(" ", ""));
            // Only paths with a name are listed, at most 20.
            foreach (var p in paths.Where(p => !string.IsNullOrEmpty(p.Name)).Take(20))
                sb.AppendLine($"  {p.Kind}: {p.Name} ({KmWords(PathKm(p.Pts))})");
        }
        else if (wpts.Count > 0)
        {
            sb.AppendLine($"{wpts.Count} waypoint{(wpts.Count == 1 ? "" : "s")}, no track");
            // Lat and Lon are non-null here because of the filter on the waypoint list.
            sb.AppendLine("Google Maps, the first: https://www.google.com/maps?q=" + Deg(wpts[0].Lat!.Value, wpts[0].Lon!.Value).Replace(" ", ""));
        }
        else sb.AppendLine("No points in it.");
        if (wpts.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("WAYPOINTS:");
            // Waypoints listed are capped at 60, with the remainder reported as a count.
            foreach (var w in wpts.Take(60))
                sb.AppendLine("  " + (string.IsNullOrEmpty(w.Name) ? "(no name)" : w.Name) + "   " + Deg(w.Lat!.Value, w.Lon!.Value));
            if (wpts.Count > 60) sb.AppendLine($"  ... and {wpts.Count - 60} more");
        }
        return sb.ToString();
    }

    // kml/kmz: Placemarks with their coordinates and names, which is what a mapper
    // wants to read out ("Vojanska plaza - swimming pool and picnic area, Prague 6").
    private static string KmlToText(string path)
    {
        var all = XDocument.Load(path).Descendants().ToList();
        var docName = all.FirstOrDefault(e => e.Name.LocalName == "Document")
            ?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("MAP" + (string.IsNullOrEmpty(docName) ? "" : ": " + docName));
        var marks = all.Where(e => e.Name.LocalName == "Placemark").ToList();
        (double, double)? first = null;
        double lineKm = 0; int lineCount = 0;
        var list = new List<string>();
        foreach (var m in marks)
        {
            var name = m.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim();
            var desc = m.Elements().FirstOrDefault(e => e.Name.LocalName == "description")?.Value;
            // A Placemark may hold several coordinates elements; their points are joined into one
            // list.
            var coords = m.Descendants().Where(e => e.Name.LocalName == "coordinates").Select(e => e.Value).ToList();
            var pts = new List<(double Lat, double Lon)>();
            foreach (var c in coords)
                foreach (var t in System.Text.RegularExpressions.Regex.Split(c.Trim(), @"\s+"))
                {
                    var v = t.Split(',');
                    if (v.Length >= 2 && double.TryParse(v[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var x)
                        && double.TryParse(v[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var y))
                        pts.Add((y, x));       // kml is lon,lat,alt
                }
            // A Placemark with no usable coordinate is left out of the list and all counts.
            if (pts.Count == 0) continue;
            first ??= pts[0];
            // Any Polygon makes it an area whatever its point count; otherwise more than one point
            // is a line, and only lines add to the total length.
            string kind = m.Descendants().Any(e => e.Name.LocalName == "Polygon") ? "area" : pts.Count > 1 ? "line" : "point";
            if (kind == "line") { lineKm += PathKm(pts); lineCount++; }
            string line = "  " + (string.IsNullOrEmpty(name) ? "(no name)" : name) + "   " + Deg(pts[0].Lat, pts[0].Lon)
                + (kind == "line" ? "  (" + KmWords(PathKm(pts)) + ")" : kind == "area" ? "  (area)" : "");
            if (!string.IsNullOrWhiteSpace(desc))
            {
                // The description is reduced from HTML to text, its whitespace collapsed, and cut
                // to 160 characters with an ellipsis.
                var d = System.Text.RegularExpressions.Regex.Replace(HtmlToText(desc), @"\s+", " ").Trim();
                if (d.Length > 0) line += "\n      " + (d.Length > 160 ? d[..160] + "…" : d);
            }
            list.Add(line);
        }
        // The count covers every place found, though only the first 80 are printed below.
        sb.AppendLine($"{list.Count} place{(list.Count == 1 ? "" : "s")}"
            + (lineCount > 0 ? $", {lineCount} line{(lineCount == 1 ? "" : "s")} totalling {KmWords(lineKm)}" : ""));
        if (first != null)
            sb.AppendLine("Google Maps, the first: https://www.google.com/maps?q=" + Deg(first.Value.Item1, first.Value.Item2).Replace(" ", ""));
        if (list.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("PLACES:");
            foreach (var l in list.Take(80)) sb.AppendLine(l);
            if (list.Count > 80) sb.AppendLine($"  ... and {list.Count - 80} more");
        }
        else sb.AppendLine("No places in it.");
        return sb.ToString();
    }
    // Comics (.cbz/.cbr/.cb7/.cbt), opened in the background: unpack into the persistent cache and
    // queue the unpacked folder. Unpacking is the slow part, so it runs on a worker thread
    // with a "just opened" marquee; later opens of the same file find their cache and go straight in.
    private static bool IsComicFile(string? path) =>
        path != null && Regex.IsMatch(path, @"\.(cbz|cbr|cb7|cbt)$", RegexOptions.IgnoreCase);

    // The cache folders whose unpack is still running; a second open of one leaves the pages to the
    // first.
    private readonly HashSet<string> comicsUnpacking = new(StringComparer.OrdinalIgnoreCase);

    private bool TryOpenComic(string path)
    {
        if (!IsComicFile(path)) return false;
        var fi = new FileInfo(path);
        string key;
        using (var sha = SHA256.Create())
            key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                Path.GetFullPath(path).ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks)),
                0, 6).Replace("-", "");
        string dir = Path.Combine(ComicsDir, SafeName(Path.GetFileNameWithoutExtension(path)) + "_" + key);
        // A half-filled folder is not a cache yet, and a second unpack into it would race the first.
        if (comicsUnpacking.Contains(dir)) { ShowOverrideMarquee("STILL OPENING THE COMIC...", 4000); return true; }
        // A folder holding at least one file anywhere counts as a finished cache; an empty one is
        // unpacked again.
        if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
        {
            QueueComicPages(path, dir);
            return true;
        }
        ShowOverrideMarquee("OPENING THE COMIC...", 60000);
        comicsUnpacking.Add(dir);
        AddLog($"[COMIC] unpacking {Path.GetFileName(path)} into {dir}");
        // Only folder creation and extraction run on the worker; ExtractArchive's string result is
        // treated as an error message, and null as success.
        Task.Run(() =>
        {
            string? err;
            try { Directory.CreateDirectory(dir); err = ExtractArchive(path, dir, false); }
            catch (Exception ex) { err = ex.Message; }
            // Back on the UI thread before comicsUnpacking, the log or the queue are touched.
            BeginInvoke(new Action(() =>
            {
                comicsUnpacking.Remove(dir);
                if (err != null)
                {
                    AddLog($"[COMIC] {Path.GetFileName(path)}: {err}");
                    ShowOverrideMarquee("THE COMIC COULD NOT BE UNPACKED - SEE THE LOG", 6000);
                    // The partial folder is removed so a later open does not take it for a cache;
                    // a failed delete is ignored.
                    try { Directory.Delete(dir, true); } catch { }
                    return;
                }
                QueueComicPages(path, dir);
            }));
        });
        return true;
    }

    private void QueueComicPages(string path, string dir)
    {
        // Pages are counted as the rows QueueFolder appends after this count.
        int before = queue.Count;
        // When QueueFolder returns false the unpacked folder stays, and a later open finds it as a
        // cache and reaches this message again.
        if (!QueueFolder(dir))
        {
            AddLog($"[COMIC] no page pictures inside {Path.GetFileName(path)}");
            ShowOverrideMarquee("NO PAGE PICTURES IN THAT COMIC", 6000);
            return;
        }
        int pages = queue.Count - before;
        // Forget that dir is a folder: each page is then its own row, and plays as itself.
        foreach (var it in queue.Skip(before)) it.FromFolder = null;
        AddLog($"[COMIC] {Path.GetFileName(path)}: {pages} pages. Pick a row, or Up/Down in the playlist, to turn the page; right-click a page for the Image Lab.");
        ShowOverrideMarquee($"COMIC: {pages} PAGES - THE PLAYLIST TURNS THEM", 7000);
    }
}
