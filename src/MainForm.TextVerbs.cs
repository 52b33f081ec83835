/*
 * Menu actions for the main form: looking up a product code on an online service, writing a
 * one-day calendar file, building context menu items for small text files, saving decoded bytes,
 * and checking a chosen file against a hash, plus formatting and distance helpers for coordinates.
 * Slow work such as the web fetch and the hashing runs on Task.Run. Its results come back through
 * BeginInvoke before the log, marquee or browser are touched. Files this code writes go into
 * downloadsDir and are then passed to QueueUrlOrPath.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace WinampEverything;

public partial class MainForm : Form
{
    void LookUpOnShrinkflated(string gtin)
    {
        // A long marquee covers the wait for the fetch, and one of the shorter marquees in the
        // callback replaces it.
        ShowOverrideMarquee("ASKING SHRINKFLATED ABOUT " + gtin + "...", 20000);
        Task.Run(() =>
        {
            // A null result is handled like a missing record, and the log line then adds that the
            // site may have been unreachable.
            string? json = FetchJson("https://www.shrinkflated.com/api/lookup/" + gtin);
            // These three stay null if the JSON is absent or fails to parse, because the empty
            // catch swallows parse errors, and the UI callback reads them afterwards.
            string? slug = null, name = null, verdict = null;
            try
            {
                if (json != null)
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("verdict", out var v) && v.ValueKind == JsonValueKind.String) verdict = v.GetString();
                    if (root.TryGetProperty("product", out var p) && p.ValueKind == JsonValueKind.Object)
                    {
                        if (p.TryGetProperty("slug", out var sl) && sl.ValueKind == JsonValueKind.String) slug = sl.GetString();
                        // Brand is optional. With no brand, " Crisps" trims to "Crisps", so the
                        // name never starts with a space.
                        string brand = p.TryGetProperty("brand", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString()! : "";
                        if (p.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String)
                            name = (brand + " " + nm.GetString()).Trim();
                    }
                    // If there is no explicit verdict, a non-empty "shrinks" array is enough to
                    // call the product shrunk.
                    if (verdict == null && root.TryGetProperty("shrinks", out var sh) && sh.ValueKind == JsonValueKind.Array && sh.GetArrayLength() > 0) verdict = "shrunk";
                }
            }
            catch { }
            BeginInvoke(new Action(() =>
            {
                // The slug alone decides whether a record exists. When no name came back, the slug
                // is shown in its place.
                if (slug != null)
                {
                    // Any verdict other than the three known strings, or none at all, gets the
                    // generic prefix.
                    string what = verdict == "shrunk" ? "IT SHRANK: " : verdict == "old" ? "THE OLD, BIGGER PACK OF " : verdict == "recipe" ? "THE RECIPE CHANGED: " : "ON SHRINKFLATED: ";
                    AddLog("[SHRINKFLATED] " + gtin + ": " + (name ?? slug) + (verdict != null ? " (" + verdict + ")" : "") + "; opening its record");
                    ShowOverrideMarquee(what + (name ?? slug).ToUpperInvariant(), 8000);
                    OpenInBrowser("https://www.shrinkflated.com/p/" + slug);
                }
                else
                {
                    AddLog("[SHRINKFLATED] " + gtin + ": no record yet" + (json == null ? " (or the site could not be reached)" : "") + "; opening the page that adds one");
                    ShowOverrideMarquee("NOT ON SHRINKFLATED YET: YOU CAN BE THE ONE TO REPORT IT", 7000);
                    OpenInBrowser("https://www.shrinkflated.com/submit?gtin=" + gtin);
                }
            }));
        });
    }

    // A .ics calendar event for the day of a date.
    void MakeDayInvite(string isoDate, string text)
    {
        try
        {
            // Only an exact yyyy-MM-dd date parses. Anything else throws a FormatException, which
            // the catch below logs.
            var day = DateTime.ParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            string name = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            // An empty text, a text over 80 characters, or a text that is just the date itself
            // gets the fixed title instead.
            if (name.Length == 0 || name.Length > 80 || name == isoDate) name = "Saved from Winamp Everything";
            Directory.CreateDirectory(downloadsDir!);
            string file = Path.Combine(downloadsDir!, SafeName(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + name) + ".ics");
            // If "X.ics" already exists, the loop tries "X (2).ics", then "X (3).ics", until it
            // finds a free name.
            for (int i = 2; File.Exists(file); i++) file = Path.Combine(downloadsDir!, SafeName(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + name) + " (" + i + ").ics");
            // This is an all-day event: DTEND is the next day, because the end date is exclusive.
            // Backslashes are escaped first so the escapes added for commas and semicolons are not
            // doubled. Lines end in CRLF, as iCalendar expects.
            string ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Winamp Everything//EN\r\nBEGIN:VEVENT\r\n"
                + "UID:" + Guid.NewGuid().ToString("N") + "@winampeverything\r\n"
                + "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + "\r\n"
                + "DTSTART;VALUE=DATE:" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "\r\n"
                + "DTEND;VALUE=DATE:" + day.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "\r\n"
                + "SUMMARY:" + name.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;") + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            // The text is written as UTF-8 without a byte order mark.
            File.WriteAllText(file, ics, new UTF8Encoding(false));
            AddLog("[DATE] calendar invite written: " + Path.GetFileName(file) + " (double-click it in Explorer to add it to your calendar)");
            QueueUrlOrPath(file);
            ShowOverrideMarquee("INVITE MADE: " + Path.GetFileName(file).ToUpperInvariant(), 6000);
        }
        catch (Exception e) { AddLog("[DATE] no invite: " + e.Message); ShowOverrideMarquee("THE INVITE COULD NOT BE WRITTEN - SEE LOG", 5000); }
    }

    // Things worth doing with a small text file: read it, turn it into a code, or go after the links in it.
    void AddTextVerbs(ContextMenuStrip menu, string path)
    {
        string? text = SmallTextOrNull(path);
        if (text == null) return;
        string name = Path.GetFileNameWithoutExtension(path);
        // The limit counts UTF-8 bytes of the trimmed text, not characters, so non-ASCII text
        // reaches it sooner.
        if (Encoding.UTF8.GetByteCount(text.Trim()) <= 2331)
            menu.Items.Add("🔳 A QR code of the text (point a phone at it)", null, (o, e) => MakeQrPicture(text.Trim(), name));
        if (text.Length <= 5000)
        {
            // The target language is the two-letter code of the user's UI culture. The source
            // language is left for the site to detect.
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            menu.Items.Add("🌍 Translate it (Google Translate, in the browser)", null, (o, e) =>
                OpenInBrowser("https://translate.google.com/?sl=auto&tl=" + lang + "&op=translate&text=" + Uri.EscapeDataString(text.Trim())));
        }
        var links = Regex.Matches(text, @"(https?://|magnet:\?)[^\s""'<>]+").Select(m => m.Value.TrimEnd('.', ',', ';', ')', ']')).Distinct().ToList();
        // The label counts every distinct link. The click queues at most the first 200, and only
        // those LooksLikeLink accepts.
        if (links.Count > 0)
            menu.Items.Add($"🔗 Queue the {links.Count} link{(links.Count == 1 ? "" : "s")} in it", null, (o, e) =>
            { autoStartBudget = 0; foreach (var l in links.Take(200)) if (LooksLikeLink(l, out string url)) QueueUrlOrPath(url); });
    }

    // A file small enough to be a note to yourself, read as text, or null when it is not one.
    static string? SmallTextOrNull(string? path)
    {
        // Files over 64 KiB, missing files, and any read error all give null, and the caller then
        // adds no items.
        try { return path != null && File.Exists(path) && new FileInfo(path).Length <= 64 * 1024 ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    // Bytes that some program can read are something you might want to have: save them.
    void SaveDecodedFile(byte[] data, string ext)
    {
        try
        {
            Directory.CreateDirectory(downloadsDir!);
            // The name comes from local time to the second, plus the extension passed in.
            string file = Path.Combine(downloadsDir!, "Decoded " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ext);
            File.WriteAllBytes(file, data);
            AddLog($"[BASE64] decoded into {Path.GetFileName(file)} ({SizeWords(data.Length)})");
            autoStartBudget = 0;
            QueueUrlOrPath(file);
        }
        catch (Exception e) { AddLog("[BASE64] " + e.Message); ShowOverrideMarquee("IT COULD NOT BE SAVED - SEE LOG", 4000); }
    }

    // Hash a file you choose and see whether it is the one the link asked for.
    void CompareFingerprint(string hash)
    {
        string? file = null;
        // When headless, the file comes from an environment variable instead of a dialog.
        if (Headless) file = Environment.GetEnvironmentVariable("WE_TEST_PICK");
        else using (var dlg = new OpenFileDialog { Title = "Which file should have this fingerprint?" })
                if (dlg.ShowDialog(this) == DialogResult.OK) file = dlg.FileName;
        // A cancelled dialog or a path that does not exist ends the action silently.
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
        string algo = HashAlgoName(hash.Length);
        ShowOverrideMarquee("WORKING OUT ITS " + algo + "...", 120000);
        Task.Run(() =>
        {
            string? got = null; try
            {
                // The algorithm follows the hex length: 32 means MD5, 40 means SHA-1, 64 means
                // SHA-256, and any other length means SHA-512.
                using var fs = File.OpenRead(file);
                using HashAlgorithm h = hash.Length == 32 ? MD5.Create() : hash.Length == 40 ? SHA1.Create() : hash.Length == 64 ? SHA256.Create() : SHA512.Create();
                // The hash is lowercased here, but the comparison later ignores case anyway.
                got = Convert.ToHexString(h.ComputeHash(fs)).ToLowerInvariant();
            }
            catch (Exception e) { AddLog("[FINGERPRINT] " + e.Message); }
            // BeginInvoke throws if the form's handle is gone, and this catch keeps that from
            // escaping the worker task.
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (got == null) { ShowOverrideMarquee("COULD NOT READ THE FILE - SEE LOG", 4000); return; }
                    bool same = string.Equals(got, hash, StringComparison.OrdinalIgnoreCase);
                    AddLog($"[FINGERPRINT] {Path.GetFileName(file)}: {algo} {got} - {(same ? "MATCHES" : "does NOT match")} {hash}");
                    ShowOverrideMarquee(same ? "MATCH: " + Path.GetFileName(file).ToUpperInvariant() + " IS THAT FILE"
                                             : "NO MATCH: " + Path.GetFileName(file).ToUpperInvariant() + " IS A DIFFERENT (OR CHANGED) FILE", 10000);
                }));
            }
            catch { }
        });
    }

    /// <summary>
    /// Five decimal places in invariant culture, so the decimal mark is always a point and the
    /// comma only separates the two values.
    /// </summary>
    static string Deg(double lat, double lon) =>
        lat.ToString("0.00000", CultureInfo.InvariantCulture) + ", " + lon.ToString("0.00000", CultureInfo.InvariantCulture);

    /// <summary>
    /// 2.5 becomes "2.5 km (1.6 mi)". Below one kilometre the value is given in rounded metres, so
    /// 0.42 becomes "420 m".
    /// </summary>
    static string KmWords(double km) =>
        km >= 1 ? km.ToString("0.0", CultureInfo.InvariantCulture) + " km (" + (km * 0.621371).ToString("0.0", CultureInfo.InvariantCulture) + " mi)" : Math.Round(km * 1000) + " m";

    // Distance along the points in order, not as the crow flies: that is how far you go.
    static double PathKm(IList<(double lat, double lon)> pts)
    {
        double km = 0;
        // With fewer than two points the loop never runs and the distance is 0.
        for (int i = 1; i < pts.Count; i++)
        {
            const double degToRad = Math.PI / 180;
            double dLat = (pts[i].lat - pts[i - 1].lat) * degToRad, dLon = (pts[i].lon - pts[i - 1].lon) * degToRad;
            // This is the haversine formula. One degree of latitude along a meridian gives about
            // 111.2 km.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(pts[i - 1].lat * degToRad) * Math.Cos(pts[i].lat * degToRad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            km += 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));   // great-circle distance on the Earth's mean radius
        }
        return km;
    }

    /// <summary>
    /// Returns null when the attribute is missing or its value is not a number in invariant format.
    /// </summary>
    static double? Num(System.Xml.Linq.XAttribute? a) => a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
}
