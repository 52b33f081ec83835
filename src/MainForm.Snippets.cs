/*
 * Reads a piece of copied text as colours, sign-in tokens, hex fingerprints, parcel numbers,
 * ISBNs, barcodes, Unix times, phone numbers, dates, base64 or addresses, and offers actions for
 * each reading. ReadSnippet runs a fixed chain of pattern and check-digit tests and returns one
 * Snip per reading; a token returns at once, and the phone, date and base64 tests run only while
 * nothing earlier has matched. AddSnippetVerbs gets a file's text from SmallTextOrNull, passes it
 * to ReadSnippet, and turns each Snip kind into context-menu items that copy text, open a URL or
 * call other form methods. Colour readings can also become a PNG through MakeColourPicture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;


namespace WinampEverything;

public partial class MainForm : Form
{
    // === What a clipped snippet is: colours, tokens, fingerprints, parcel numbers, barcodes, dates ===

    /// <summary>The ways to read a copied bit of text. Pure rules: no copying, no network, no paths.</summary>
    internal static List<Snip> ReadSnippet(string text)
    {
        var found = new List<Snip>();
        var s = (text ?? "").Trim();
        // Empty input, or input over 4000 characters after trimming, gives an empty list, so no
        // menu items.
        if (s.Length == 0 || s.Length > 4000)
        {
            return found;
        }
        // Whitespace runs, newlines included, become single spaces so the one-line patterns below
        // can match text copied across lines.
        var collapsed = Regex.Replace(s, @"\s+", " ");
        // Text that passes the card check returns an empty list before any other test, so it is
        // offered as nothing, not even a barcode or a parcel number.
        if (LooksLikeCardNumber(collapsed))
        {
            return found;
        }
        // A colour does not end the search; later tests can still add readings to the same list.
        var colour = ParseColour(collapsed);
        if (colour != null)
        {
            found.Add(ColourSnip(colour.Value));
        }
        // a JWT: three base64url chunks, the first two starting the way a '{' base64-encodes.
        var jwt = Regex.Match(collapsed, @"^(eyJ[A-Za-z0-9_-]+)\.(eyJ[A-Za-z0-9_-]+)\.([A-Za-z0-9_-]*)$");
        if (jwt.Success)
        {
            var head = Utf8OrNull(FromBase64Loose(jwt.Groups[1].Value));
            var payload = Utf8OrNull(FromBase64Loose(jwt.Groups[2].Value));
            // Only when both chunks decode to UTF-8 text is the token kept, and then it is the
            // only reading returned; otherwise the text falls through to the other tests.
            if (head != null && payload != null)
            {
                var snip = new Snip { Kind = "jwt", Says = "A sign-in token (JWT). Treat it like a password: it was not sent anywhere", Value = head + "\n" + payload };
                snip.More.Add("header:  " + head);
                snip.More.Add("payload: " + payload);
                try
                {
                    // The payload is parsed only to pull out the exp, iat and nbf times; a payload
                    // that is not JSON is caught by the empty catch, and the snip still shows the
                    // header and payload.
                    using var doc = JsonDocument.Parse(payload);
                    foreach (var (field, label) in new[] { ("exp", "expires"), ("iat", "issued"), ("nbf", "valid from") })
                    {
                        // TryGetInt64 skips claims that are not whole numbers, such as strings or
                        // fractions.
                        if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(field, out var el)
                            && el.TryGetInt64(out var secs))
                        {
                            // A seconds value outside DateTimeOffset's range throws inside the
                            // try, which ends the loop there, while the times already added stay.
                            snip.More.Add(label + ": " + TimeWords(DateTimeOffset.FromUnixTimeSeconds(secs)));
                        }
                    }
                }
                catch { }
                found.Add(snip);
                return found;
            }
        }
        // The whole collapsed text must be hex digits, so a fingerprint written with spaces inside
        // does not match.
        var hex = Regex.IsMatch(collapsed, @"^[0-9a-fA-F]+$") ? collapsed : null;
        if (hex != null && (hex.Length == 32 || hex.Length == 40 || hex.Length == 64 || hex.Length == 128))
        {
            found.Add(new Snip { Kind = "hash", Says = $"A file fingerprint ({HashAlgoName(hex.Length)}), or another {hex.Length}-character code", Value = hex.ToLowerInvariant() });
        }
        // Upper-casing and removing spaces lets "1z 999..." or a spaced S10 number match the
        // patterns below.
        var letters = collapsed.ToUpperInvariant().Replace(" ", "");
        if (Regex.IsMatch(letters, @"^1Z[0-9A-Z]{16}$"))
        {
            found.Add(new Snip { Kind = "parcel", Says = "A UPS parcel number", Value = letters, Site = "UPS",
                Url = "https://www.ups.com/track?tracknum=" + letters });
        }
        else if (Regex.IsMatch(letters, @"^[A-Z]{2}\d{9}[A-Z]{2}$") && S10CheckOk(letters))
        {
            // S10 layout: two service letters, eight digits plus a check digit, then a two-letter
            // country code at [11..13]; for "RA123456785GB" the country is "GB".
            var country = letters[11..13];
            var countryName = country;
            // RegionInfo throws for codes it does not know; the two raw letters are then shown in
            // place of a name.
            try { countryName = new RegionInfo(country).EnglishName; } catch { }
            var parcel = new Snip { Kind = "parcel", Says = "A postal parcel number (posted in " + countryName + ")", Value = letters };
            // Only CA, US and GB get their own carrier site; every other country code goes to
            // 17TRACK.
            if (country == "CA")
            {
                parcel.Site = "Canada Post";
                parcel.Url = "https://www.canadapost-postescanada.ca/track-reperage/en#/details/" + letters;
            }
            else if (country == "US")
            {
                parcel.Site = "USPS";
                parcel.Url = "https://tools.usps.com/go/TrackConfirmAction?tLabels=" + letters;
            }
            else if (country == "GB")
            {
                parcel.Site = "Royal Mail";
                parcel.Url = "https://www.royalmail.com/track-your-item#/tracking-results/" + letters;
            }
            else
            {
                parcel.Site = "17TRACK (every postal service)";
                parcel.Url = "https://t.17track.net/en#nums=" + letters;
            }
            found.Add(parcel);
        }
        // IsbnOrNull gets the collapsed text with its spaces and strips an "ISBN" prefix itself.
        var isbn = IsbnOrNull(collapsed);
        if (isbn != null)
        {
            found.Add(new Snip { Kind = "isbn", Says = "An ISBN: a book's number", Value = isbn, Site = "Open Library",
                Url = "https://openlibrary.org/isbn/" + isbn });
        }
        // an EAN/UPC: eight or twelve or thirteen digits with a correct GS1 check digit on it.
        var digits = Regex.IsMatch(collapsed, @"^[\d ]+$") ? collapsed.Replace(" ", "") : null;
        if (digits != null)
        {
            // A valid ISBN-13 also passes the GS1 check, so the isbn == null test keeps a book
            // number from also being offered as a product barcode.
            if (isbn == null && (digits.Length == 8 || digits.Length == 12 || digits.Length == 13) && Gs1CheckOk(digits))
            {
                found.Add(new Snip { Kind = "barcode", Says = "A product barcode (" + (digits.Length == 13 ? "EAN-13" : digits.Length == 12 ? "UPC-A" : "EAN-8") + ")",
                    Value = digits, Site = "Shrinkflated", Url = "https://www.shrinkflated.com/api/lookup/" + digits });
            }
            // USPS numbers here start with 9 and then 1 to 5, and run 20 to 22 digits in all; any
            // other run of 10 to 22 digits, unless it is an ISBN, gets only the 17TRACK guess,
            // which 12- and 13-digit barcodes also receive.
            if (Regex.IsMatch(digits, @"^9[1-5]\d{18,20}$"))
            {
                found.Add(new Snip { Kind = "parcel", Says = "A USPS parcel number", Value = digits, Site = "USPS",
                    Url = "https://tools.usps.com/go/TrackConfirmAction?tLabels=" + digits });
            }
            else if (isbn == null && digits.Length >= 10 && digits.Length <= 22)
            {
                found.Add(new Snip { Kind = "parcel", Says = "It could be a parcel number (FedEx, DHL, Canada Post, Purolator...)",
                    Value = digits, Site = "17TRACK (it works out the carrier)", Url = "https://t.17track.net/en#nums=" + digits });
            }
            // A Unix time: 9 or 10 digits (seconds) or 12 or 13 (milliseconds), between 2000 and 2100.
            if ((digits.Length == 9 || digits.Length == 10 || digits.Length == 12 || digits.Length == 13))
            {
                // At most 13 digits reach this point, so the parse cannot overflow a long.
                var secs = long.Parse(digits, CultureInfo.InvariantCulture);
                // Twelve or thirteen digits are read as milliseconds: "1700000000000" becomes
                // 1700000000 seconds, the same as the ten-digit "1700000000".
                if (digits.Length >= 12) { secs /= 1000; }
                if (secs >= 946684800 && secs < 4102444800)
                {
                    found.Add(new Snip { Kind = "time", Says = "As a time: " + TimeWords(DateTimeOffset.FromUnixTimeSeconds(secs)),
                        Value = TimeWords(DateTimeOffset.FromUnixTimeSeconds(secs)) });
                }
            }
        }
        // The phone test needs a leading '+' or at least one separator, so a bare run of digits is
        // never read as a phone number here.
        if (found.Count == 0 && Regex.IsMatch(collapsed, @"^\+?\(?\d[\d\s().-]{7,22}\d$")
            && (collapsed.StartsWith("+") || Regex.IsMatch(collapsed, @"[\s().-]")))
        {
            // "+1 (555) 010-0199" keeps the digits "15550100199", 11 of them, inside the 10 to 15
            // range, and becomes "+15550100199".
            var canonical = Regex.Replace(collapsed, @"\D", "");
            if (canonical.Length >= 10 && canonical.Length <= 15)
            {
                found.Add(new Snip { Kind = "phone", Says = "A phone number: " + collapsed,
                    Value = (collapsed.StartsWith("+") ? "+" : "") + canonical });
            }
        }
        // Dates are tried only on short text with at least one digit, so plain words never reach
        // the parser.
        if (found.Count == 0 && collapsed.Length <= 40 && Regex.IsMatch(collapsed, @"\d")
            && TryParseDateWords(collapsed, out var date))
        {
            // Both sides are whole days, so the count is exact; a date 20 days ahead reads "in 20
            // days (2 weeks)", because 20 / 7 is integer division.
            var days = (int)Math.Round((date.Date - DateTime.Today).TotalDays);
            var when = days switch { 0 => "today", 1 => "tomorrow", -1 => "yesterday", _ when days > 0 => $"in {days} days", _ => $"{-days} days ago" };
            if (Math.Abs(days) >= 14) { when += $" ({Math.Abs(days) / 7} weeks)"; }
            found.Add(new Snip
            {
                Kind = "date", Says = "A date: " + date.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture) + ", " + when,
                Value = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        }
        var tight = Regex.Replace(text.Trim(), @"\s+", "");
        // At least 12 characters from the standard or URL-safe base64 alphabet, at most two '=',
        // and not letters only, so ordinary single words are not decoded.
        if (found.Count == 0 && tight.Length >= 12 && !Regex.IsMatch(text.Trim(), @"[ \t]")
            && Regex.IsMatch(tight, @"^[A-Za-z0-9+/_-]+={0,2}$") && !Regex.IsMatch(tight, @"^[A-Za-z]+$"))
        {
            var raw = FromBase64Loose(tight);
            if (raw != null && raw.Length >= 4)
            {
                // A ".txt" result from SniffBytes counts as no file type, so those bytes go down
                // the text path instead.
                var (ext, kind) = SniffBytes(raw, null);
                if (ext == ".txt") { ext = null; }
                // Text decoding is tried only when no file type was found; Utf8OrNull refuses
                // bytes that do not read as text.
                var decoded = ext == null ? Utf8OrNull(raw) : null;
                if (ext != null)
                {
                    found.Add(new Snip { Kind = "file", Says = $"Base64 for {kind} ({SizeWords(raw.Length)})", Data = raw, Ext = ext });
                }
                else if (decoded != null && decoded.Trim().Length > 0)
                {
                    var snip = new Snip { Kind = "base64", Says = "Base64 for: " + Clip(Regex.Replace(decoded, @"\s+", " ").Trim(), 70), Value = decoded, Data = raw };
                    // More holds at most the first 12 lines of the decoded text, with CRLF endings
                    // first reduced to LF.
                    foreach (var line in decoded.Replace("\r\n", "\n").Split('\n').Take(12)) { snip.More.Add(line); }
                    found.Add(snip);
                }
            }
        }
        // The address test runs whatever else was found, on the trimmed text with its line breaks
        // kept, but only for up to 300 characters and 6 lines.
        if (s.Length <= 300 && s.Split('\n').Length <= 6)
        {
            // Three shapes count: a Canadian postcode such as "K1A 0B1" in any case; an upper-case
            // US state code with a 5-digit ZIP and optional +4; or a line starting with a house
            // number and a word, together with a UK-style postcode such as "SW1A 1AA".
            var postcode = Regex.IsMatch(s, @"\b[ABCEGHJ-NPRSTVXY]\d[ABCEGHJ-NPRSTV-Z][ -]?\d[ABCEGHJ-NPRSTV-Z]\d\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(s, @"\b(A[KLRZ]|C[AOT]|D[CE]|FL|GA|HI|I[ADLN]|K[SY]|LA|M[ADEINOST]|N[CDEHJMVY]|O[HKR]|PA|RI|S[CD]|T[NX]|UT|V[AT]|W[AIVY])\s+\d{5}(-\d{4})?\b")
                || (Regex.IsMatch(s, @"(^|\n)\s*\d+[A-Za-z]?\s+\p{L}") && Regex.IsMatch(s, @"\b[A-Z]{1,2}\d[A-Z\d]? ?\d[A-Z]{2}\b"));
            if (postcode)
            {
                // The lines are joined with ", " so the map query and the copied value are both a
                // single line.
                var one = Regex.Replace(s, @"\s*\n\s*", ", ").Trim();
                found.Add(new Snip { Kind = "address", Says = "An address: " + Clip(one, 70), Value = one,
                    Site = "Google Maps", Url = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(one) });
            }
        }
        return found;
    }

    /// <summary>True when a run of digits carries a correct Luhn check digit and starts like a card number</summary>
    internal static bool LooksLikeCardNumber(string? s)
    {
        // Only digits, spaces and dashes may appear; null gives false.
        if (s == null || !Regex.IsMatch(s.Trim(), @"^[\d -]+$"))
        {
            return false;
        }
        var run = Regex.Replace(s, @"[ -]", "");
        // Card numbers here are 13 to 19 digits and start with 2 to 6.
        if (run.Length < 13 || run.Length > 19 || "23456".IndexOf(run[0]) < 0)
        {
            return false;
        }
        // A 13-digit run with a correct GS1 check digit is treated as an EAN-13 barcode rather
        // than a card, even if the Luhn sum below would also pass.
        if (run.Length == 13 && Gs1CheckOk(run))
        {
            return false;
        }
        // Luhn: counting from the rightmost digit, every second digit is doubled, and 9 is taken
        // off when it passes 9; "4111111111111111" gives 8 from the undoubled ones and 14 + 8 from
        // the doubled digits, 30 in all, so it passes.
        var total = 0;
        for (var i = 0; i < run.Length; i++)
        {
            var d = run[^(i + 1)] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) { d -= 9; } }
            total += d;
        }
        return total % 10 == 0;
    }

    /// <summary>ISBN-13 (978/979) or ISBN-10, check digit included, without spaces or dashes</summary>
    private static string? IsbnOrNull(string s)
    {
        // Upper-casing lets a trailing lowercase x count as X; a leading "ISBN", "ISBN-10" or
        // "ISBN-13", with an optional colon, is removed first.
        var run = Regex.Replace((s ?? "").ToUpperInvariant(), @"^ISBN(-1[03])?:?\s*", "");
        if (!Regex.IsMatch(run, @"^[\d -]+X?$"))
        {
            return null;
        }
        run = Regex.Replace(run, @"[ -]", "");
        // An ISBN-13 is an EAN-13 that starts with 978 or 979, so it uses the GS1 check.
        if (run.Length == 13 && (run.StartsWith("978") || run.StartsWith("979")) && Gs1CheckOk(run))
        {
            return run;
        }
        if (Regex.IsMatch(run, @"^\d{9}[\dX]$"))
        {
            // ISBN-10 weights the first nine digits 10 down to 2, and the check digit (X = 10) by
            // 1; "0306406152" sums to 130 + 2 = 132 = 12 × 11, so it is accepted.
            var sum = 0;
            for (var i = 0; i < 9; i++) { sum += (run[i] - '0') * (10 - i); }
            sum += run[9] == 'X' ? 10 : run[9] - '0';
            if (sum % 11 == 0) { return run; }
        }
        return null;
    }

    /// <summary>GS1 (EAN/UPC) check digit over an 8/12/13/14-digit string</summary>
    private static bool Gs1CheckOk(string d)
    {
        // Accepts exactly 8 digits or 12 to 14 digits; null is read as empty and gives false.
        if (!Regex.IsMatch(d ?? "", @"^\d{8}$|^\d{12,14}$"))
        {
            return false;
        }
        var sum = 0;
        for (var i = 0; i < d.Length - 1; i++)
        {
            // Weights run 3, 1, 3... leftwards from the digit just before the check digit;
            // "4006381333931" sums to 89, and (10 - 9) % 10 = 1 matches its last digit.
            sum += (d[^(2 + i)] - '0') * (i % 2 == 0 ? 3 : 1);
        }
        // The outer % 10 turns a sum that is already a multiple of 10 into check digit 0 rather
        // than 10.
        return (10 - sum % 10) % 10 == d[^1] - '0';
    }

    /// <summary>A date written in words (ISO, "8 July 2026", "July 8, 2026", "Thursday, 9 July 2026") or as day/month/year numbers</summary>
    private static bool TryParseDateWords(string s, out DateTime date)
    {
        var formats = new[]
        {
            "yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd",
            "d MMMM yyyy", "d MMM yyyy", "MMMM d, yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMM d yyyy",
            "dddd d MMMM yyyy", "dddd, d MMMM yyyy", "dddd, MMMM d, yyyy"
        };
        // The invariant culture means month and weekday names are matched in English only.
        if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }
        // "8/7/2026" or "8.7.2026": numbers with a four-digit year, read the local way.
        return Regex.IsMatch(s, @"^\d{1,2}[/.-]\d{1,2}[/.-]\d{4}$")
            && DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }

    /// <summary>An S10 postal parcel number: two letters, nine digits with a check digit, two letters</summary>
    private static bool S10CheckOk(string n)
    {
        // There is no length check here; callers pass only text already matched to the
        // two-letters, nine-digits, two-letters layout.
        int[] weights = { 8, 6, 4, 2, 3, 5, 9, 7 };
        var sum = 0;
        for (var i = 0; i < 8; i++) { sum += (n[2 + i] - '0') * weights[i]; }
        // For "RA123456785GB" the weighted sum of 12345678 is 204, 204 % 11 = 6 and 11 - 6 = 5,
        // which matches the ninth digit; a result of 10 becomes 0 and 11 becomes 5.
        var check = 11 - sum % 11;
        if (check == 10) { check = 0; }
        else if (check == 11) { check = 5; }
        return check == n[10] - '0';
    }

    /// <summary>The hash algorithm a hex fingerprint of this length is</summary>
    private static string HashAlgoName(int hexLen) =>
        hexLen switch { 32 => "MD5", 40 => "SHA-1", 64 => "SHA-256", _ => "SHA-512" };

    /// <summary>A moment in local time, with the UTC version, in words you can say out loud</summary>
    private static string TimeWords(DateTimeOffset at) =>
        at.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm:ss", CultureInfo.InvariantCulture)
        + " your time (" + at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC)";

    /// <summary>512 bytes, 12.5 KB, 3 MB: a file's size as someone says it</summary>
    private static string SizeWords(long n) => n >= 1024
        ? (n >= 1048576 ? (n / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB"
            : (n / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB")
        : n + " bytes";

    /// <summary>Base64 back into the bytes it was: standard or URL-safe, padded or not</summary>
    private static byte[]? FromBase64Loose(string s)
    {
        try
        {
            // URL-safe '-' and '_' are mapped back to '+' and '/', and padding is removed so it
            // can be rebuilt to the right length.
            var t = s.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            // A length that leaves remainder 1 when divided by 4 can never be valid base64; other
            // bad input is caught and also gives null.
            if (t.Length % 4 == 1) { return null; }
            // A 10-character run gets two '=' added, and a 12-character run gets none.
            return Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4));
        }
        catch { return null; }
    }

    /// <summary>Bytes as text, unless they are not valid UTF-8 text</summary>
    private static string? Utf8OrNull(byte[] b)
    {
        if (b == null || b.Length == 0)
        {
            return null;
        }
        string t;
        // The decoder is built to throw on invalid byte sequences, so bytes that are not UTF-8
        // return null here instead of decoding to replacement characters.
        try { t = new System.Text.UTF8Encoding(false, true).GetString(b); }
        catch { return null; }
        // Text is refused when control characters other than newline, carriage return and tab make
        // up more than one character in twenty, or when it holds any NUL; 6 such characters in 100
        // are refused, while 5 are kept.
        return t.Count(ch => char.IsControl(ch) && ch != '\n' && ch != '\r' && ch != '\t') * 20 > t.Length || t.Contains('\0')
            ? null : t;
    }

    // === A colour, written down: hex or rgb ===

    /// <summary>'#ff0000' or 'rgb(255, 0, 0)' to the colour it is; anything else is null</summary>
    private static Color? ParseColour(string s)
    {
        var m = Regex.Match(s, @"^#([0-9a-f]{3}|[0-9a-f]{4}|[0-9a-f]{6}|[0-9a-f]{8})$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var hex = m.Groups[1].Value;
            // Short forms double each digit: "#f80" becomes "ff8800", and "#f80c" becomes
            // "ff8800cc", so it takes the 8-digit path with alpha cc.
            if (hex.Length <= 4) { hex = string.Concat(hex.Select(ch => new string(ch, 2))); }
            var r = Convert.ToInt32(hex[..2], 16);
            var g = Convert.ToInt32(hex[2..4], 16);
            var b = Convert.ToInt32(hex[4..6], 16);
            // With eight digits the last pair is alpha (RRGGBBAA); shorter forms are fully opaque.
            return Color.FromArgb(hex.Length == 8 ? Convert.ToInt32(hex[6..8], 16) : 255, r, g, b);
        }
        // An rgba alpha part is accepted but not read, so the colour comes out opaque; any channel
        // above 255 gives null.
        m = Regex.Match(s, @"^rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(,\s*[\d.]+%?\s*)?\)$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var r = int.Parse(m.Groups[1].Value);
            var g = int.Parse(m.Groups[2].Value);
            var b = int.Parse(m.Groups[3].Value);
            return r <= 255 && g <= 255 && b <= 255 ? Color.FromArgb(r, g, b) : null;
        }
        return null;
    }

    /// <summary>A copied colour as a snippet: its numbers from hex to HSL, with the nearest named colour. No network.</summary>
    private static Snip ColourSnip(Color c)
    {
        // The hex shown and copied leaves out alpha; a see-through colour is noted separately
        // below.
        var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        var s = new Snip
        {
            Kind = "colour", Value = hex,
            Says = $"A colour: {hex} = rgb({c.R}, {c.G}, {c.B}) = hsl({c.GetHue():0}, {c.GetSaturation() * 100:0}%, {c.GetBrightness() * 100:0}%)"
        };
        var best = Color.Empty;
        var bestDist = int.MaxValue;
        // Nearest named colour is the smallest squared RGB distance; system colours and any named
        // colour that is not fully opaque are skipped, and because the test is strict, a tie keeps
        // the first one found.
        foreach (var kc in Enum.GetValues(typeof(KnownColor)))
        {
            var named = Color.FromKnownColor((KnownColor)kc);
            if (named.IsSystemColor || named.A < 255) { continue; }
            var d = (named.R - c.R) * (named.R - c.R) + (named.G - c.G) * (named.G - c.G) + (named.B - c.B) * (named.B - c.B);
            if (d < bestDist) { bestDist = d; best = named; }
        }
        if (!best.IsEmpty)
        {
            s.More.Add((bestDist == 0 ? "Its name: " : "The nearest named colour: ") + best.Name.ToLowerInvariant()
                + $" (#{best.R:X2}{best.G:X2}{best.B:X2})");
        }
        if (c.A < 255)
        {
            // Integer arithmetic: an alpha of 128 gives 128 * 100 / 255 = 50, so the line reads
            // "50% solid".
            s.More.Add($"See-through: {c.A * 100 / 255}% solid");
        }
        return s;
    }

    /// <summary>A flat square of the colour, with its hex code written in it, as a PNG for the Image Lab</summary>
    private void MakeColourPicture(Color c)
    {
        var hex = $"{c.R:X2}{c.G:X2}{c.B:X2}";
        try
        {
            var path = UniqueOut(hex, "colour", "png");
            using (var box = new Bitmap(512, 512))
            using (var g = Graphics.FromImage(box))
            {
                // Alpha is forced to 255, so even a see-through colour fills the square solidly.
                g.Clear(Color.FromArgb(255, c));
                // Perceived brightness from weighted RGB picks the ink: below 140 out of 255 the
                // hex code is written in white, otherwise in black.
                var lum = c.R * 0.299 + c.G * 0.587 + c.B * 0.114;
                using (var font = new Font("Tahoma", 30f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var ink = new SolidBrush(lum < 140 ? Color.White : Color.Black))
                {
                    g.DrawString("#" + hex, font, ink, 18, 450);
                }
                box.Save(path, ImageFormat.Png);
            }
            AddLog("[COLOUR] " + Path.GetFileName(path));
            // The PNG is logged and queued as an image result; any failure while making or saving
            // it is logged and shown on the marquee instead.
            QueueResultFile(path, DeckCategory.Image, true);
        }
        catch (Exception ex)
        {
            AddLog("[COLOUR] " + ex.Message);
            ShowOverrideMarquee("THE COLOUR PICTURE COULD NOT BE MADE - SEE LOG", 4000);
        }
    }

    // === What to do with a copied snippet ===

    /// <summary>The verbs a copied colour, tracking number, or token can do. Flat, clear lines.</summary>
    private void AddSnippetVerbs(ContextMenuStrip menu, string path)
    {
        // When SmallTextOrNull gives null, no snippet items are added to the menu.
        var text = SmallTextOrNull(path);
        if (text == null)
        {
            return;
        }
        // Each reading adds its own items, in the order ReadSnippet found them; every iteration's
        // delegates capture that iteration's sn and c, so each item acts on its own reading.
        foreach (var sn in ReadSnippet(text))
        {
            switch (sn.Kind)
            {
                case "colour":
                    // The colour is parsed again from the same trimmed, space-collapsed text
                    // ReadSnippet used, because the Snip's Value holds only the hex without alpha;
                    // the picture and the rgb copy use this parsed colour.
                    var c = ParseColour(Regex.Replace(text.Trim(), @"\s+", " ")) ?? Color.Black;
                    menu.Items.Add("🎨 A picture of the colour (PNG, opens in the Image Lab)", null, delegate { MakeColourPicture(c); });
                    menu.Items.Add("📋 Copy it as " + sn.Value, null, delegate { CopyText(sn.Value, sn.Value + " COPIED"); });
                    var rgb = $"rgb({c.R}, {c.G}, {c.B})";
                    menu.Items.Add("📋 Copy it as " + rgb, null, delegate { CopyText(rgb, rgb.ToUpperInvariant() + " COPIED"); });
                    break;
                case "parcel":
                case "address":
                    // Every parcel and address snip made by ReadSnippet has both Site and Url set.
                    menu.Items.Add((sn.Kind == "parcel" ? "📦 Track it on " : "🗺 Show it on ") + sn.Site, null, delegate { OpenInBrowser(sn.Url); });
                    if (sn.Kind == "address")
                    {
                        menu.Items.Add("📋 Copy it on one line", null, delegate { CopyText(sn.Value, "ADDRESS COPIED"); });
                    }
                    break;
                case "time":
                    menu.Items.Add("📋 Copy the date: " + Clip(sn.Value, 40), null, delegate { CopyText(sn.Value, "DATE COPIED"); });
                    break;
                case "isbn":
                    menu.Items.Add("📚 Look the book up on Open Library", null, delegate { OpenInBrowser(sn.Url); });
                    menu.Items.Add("📋 Copy the ISBN: " + sn.Value, null, delegate { CopyText(sn.Value, "ISBN COPIED"); });
                    break;
                case "barcode":
                    menu.Items.Add("🛒 Look it up on Shrinkflated: has it shrunk?", null, delegate { LookUpOnShrinkflated(sn.Value); });
                    menu.Items.Add("📋 Copy the barcode: " + sn.Value, null, delegate { CopyText(sn.Value, "BARCODE COPIED"); });
                    break;
                case "phone":
                    // The value is the digits with an optional leading '+', so the tel: link
                    // carries no spaces or brackets.
                    menu.Items.Add("📞 Call it (Phone Link or Teams answers a tel: link)", null, delegate { OpenInBrowser("tel:" + sn.Value); });
                    menu.Items.Add("📋 Copy the number: " + sn.Value, null, delegate { CopyText(sn.Value, "NUMBER COPIED"); });
                    break;
                case "date":
                    // The invite gets the ISO date plus the original copied text.
                    menu.Items.Add("📅 A calendar invite for that day (.ics, all day, into Downloads)", null, delegate { MakeDayInvite(sn.Value, text); });
                    menu.Items.Add("📋 Copy it as " + sn.Value, null, delegate { CopyText(sn.Value, "DATE COPIED"); });
                    break;
                case "hash":
                    // HashAlgoName here uses the length of the lower-cased hex, which is always
                    // 32, 40, 64 or 128 for a hash snip.
                    menu.Items.Add("#️⃣ Compare it with a file's " + HashAlgoName(sn.Value.Length) + " (pick the file)", null, delegate { CompareFingerprint(sn.Value); });
                    if (sn.Value.Length <= 64) // VirusTotal indexes MD5/SHA-1/SHA-256 only
                    {
                        menu.Items.Add("🌐 Look it up on VirusTotal", null,
                            delegate { OpenInBrowser("https://www.virustotal.com/gui/search/" + sn.Value); });
                    }
                    break;
                case "jwt":
                    menu.Items.Add("📋 Copy what is inside the token (decoded)", null, delegate { CopyText(sn.Value, "TOKEN CONTENTS COPIED"); });
                    break;
                case "base64":
                    menu.Items.Add("📋 Copy the decoded text", null, delegate { CopyText(sn.Value, "DECODED TEXT COPIED"); });
                    menu.Items.Add("📄 The decoded text as a row of its own", null, delegate { QueueDroppedText(sn.Value, "decoded"); });
                    break;
                case "file":
                    // Ext and Data are always set on file snips, because ReadSnippet makes one
                    // only after finding a file type.
                    menu.Items.Add("💾 Save it as a " + sn.Ext.TrimStart('.').ToUpperInvariant() + " file and open it", null,
                        delegate { SaveDecodedFile(sn.Data!, sn.Ext!); });
                    break;
            }
        }
    }
}
