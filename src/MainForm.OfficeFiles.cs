/*
 * Turns email files and Office workbooks or slide decks into plain text for display, and saves
 * workbook sheets as CSV files. Email text comes from splitting the MIME tree recursively, keeping
 * the header summary, the first readable text part and the names of any attachments. Workbook and
 * deck parts are found by following the package relationship files from the root to each sheet or
 * slide, loading each XML part through one size-capped reader. The CSV export reads the workbook
 * on a background task and posts its results back to the form's thread. Helpers for Outlook
 * message storage pull string, binary and date properties out of a compound file's streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace WinampEverything;

public partial class MainForm : Form
{
/// <summary>
/// Recurses through one MIME part, with depth capped at 8 levels. Multipart bodies are split on
/// their boundary, and each child is walked on its own. Attachments are collected by name. Only the
/// first text part found is decoded into text, and any later text parts are ignored because text is
/// no longer empty.
/// </summary>
void WalkMime(string part, StringBuilder text, List<string> attachments, int depth)
{
if (depth > 8) return;
var (headers, body) = SplitMime(part);
string ct = headers.TryGetValue("Content-Type", out var c) ? c : "text/plain";
string cd = headers.TryGetValue("Content-Disposition", out var d) ? d : "";
string name = MimeFileName(cd, ct);
Match boundary = Regex.Match(ct, "boundary=\"?([^\";]+)", RegexOptions.IgnoreCase);
if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && boundary.Success)
{
// The piece before the first boundary is the preamble, and the piece after the closing boundary
// starts with "--". So Skip(1) and the filter leave only the real child parts.
string[] pieces = body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None);
bool alternative = ct.StartsWith("multipart/alternative", StringComparison.OrdinalIgnoreCase);
var kids = pieces.Skip(1).Where(p => !p.StartsWith("--")).ToList();
if (alternative)
{
// For alternative bodies, the first text/plain child wins. When there is none, the first child is
// walked instead, which may be HTML that gets flattened later.
string plain = kids.FirstOrDefault(p => Regex.IsMatch(SplitMime(p.TrimStart('\n', '\r')).headers
.TryGetValue("Content-Type", out var k) ? k : "text/plain", "^text/plain", RegexOptions.IgnoreCase));
if (plain != null || kids.Count > 0) WalkMime((plain ?? kids[0]).TrimStart('\n', '\r'), text, attachments, depth + 1);
}
else foreach (var p in kids) WalkMime(p.TrimStart('\n', '\r'), text, attachments, depth + 1);
return;
}
// An explicit attachment disposition counts as an attachment. A named part that isn't text also
// counts. Without a name, the content type is listed in its place.
if (cd.StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
|| (name.Length > 0 && !ct.StartsWith("text/", StringComparison.OrdinalIgnoreCase)))
{
attachments.Add(DecodeMimeWords(Raw8Bit(name.Length > 0 ? name : ct)));
return;
}
if (!ct.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || text.Length > 0) return;
string encoding = headers.TryGetValue("Content-Transfer-Encoding", out var te) ? te.ToLowerInvariant() : "";
string charset = Regex.Match(ct, "charset=\"?([^\";]+)", RegexOptions.IgnoreCase).Groups[1].Value;
byte[] raw;
try
{
// A malformed base64 or quoted-printable body falls back to its raw characters as Latin1 bytes. An
// unknown charset falls back to UTF-8, so a bad part still yields some text.
raw = encoding == "base64" ? Convert.FromBase64String(Regex.Replace(body, @"\s", ""))
: encoding == "quoted-printable" ? QuotedPrintable(body) : Encoding.Latin1.GetBytes(body);
}
catch { raw = Encoding.Latin1.GetBytes(body); }
string decoded;
try { decoded = (charset.Length > 0 ? Encoding.GetEncoding(charset) : Encoding.UTF8).GetString(raw); }
catch { decoded = Encoding.UTF8.GetString(raw); }
text.Append(ct.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) ? HtmlToText(decoded) : decoded.Trim());
}

/// <summary>
/// Repairs UTF-8 that was read one byte per character. Each char goes back to a byte through Latin1
/// and is strictly decoded as UTF-8. For example, "Ã©" becomes bytes C3 A9, which decode to "é".
/// Pure ASCII, or bytes that aren't valid UTF-8, come back unchanged.
/// </summary>
static string Raw8Bit(string s)
{
if (s == null || !s.Any(c => c > 127)) return s;
try { return new UTF8Encoding(false, true).GetString(Encoding.Latin1.GetBytes(s)); }
catch { return s; }
}

/// <summary>
/// Builds the displayed email: the chosen headers in a fixed order, an attachment count and list if
/// any, a blank line, then the body, or a placeholder when no text part was found.
/// </summary>
string EmlToText(string eml)
{
var (headers, _) = SplitMime(eml);
var sb = new StringBuilder();
foreach (string h in new[] { "From", "To", "Cc", "Date", "Subject" })
if (headers.TryGetValue(h, out var v)) sb.AppendLine($"{h.ToUpperInvariant()}: {DecodeMimeWords(Raw8Bit(v))}");
var body = new StringBuilder();
var atts = new List<string>();
WalkMime(eml, body, atts, 0);
if (atts.Count > 0) sb.AppendLine($"ATTACHMENTS ({atts.Count}): " + string.Join(", ", atts));
sb.AppendLine();
sb.Append(body.Length > 0 ? body.ToString() : "(no readable text in this email)");
return sb.ToString();
}

// ----- xlsx / pptx in, plain text or CSV out -----
static XDocument ZipXml(ZipArchive zip, string name)
{
// Tries the exact entry name first, then a case-insensitive match, because relationship targets
// and archive entries may differ in case. A missing part returns null rather than throwing.
var e = zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(x => x.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
if (e == null) return null;
if (e.Length > 150L * 1048576) throw new InvalidDataException(name + " is too big to read here (" + (e.Length / 1048576) + " MB unpacked)");
// DTDs are refused and no resolver is set, so the XML cannot pull in outside content. The
// character cap bounds the document after inflation.
using (var s = e.Open()) using (var r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 200000000 }))
return XDocument.Load(r);
}

/// <summary>
/// Resolves a relationship target against its folder. With baseDir "xl/", "worksheets/sheet1.xml"
/// becomes "xl/worksheets/sheet1.xml", and "../media/a.png" becomes "media/a.png". A leading slash
/// means the target is already rooted at the package top.
/// </summary>
static string PartPath(string baseDir, string target)
{
if (target.StartsWith("/")) return target.TrimStart('/');
return new Uri(new Uri("http://p/" + baseDir), target).AbsolutePath.TrimStart('/');
}

/// <summary>
/// Maps relationship Id to Target. Repeated Ids keep the first Target. A missing rels part gives an
/// empty map.
/// </summary>
static Dictionary<string, string> RelTargets(ZipArchive zip, string relsPart)
{
var doc = ZipXml(zip, relsPart);
return doc == null ? new Dictionary<string, string>()
: doc.Root.Elements(PkgRel + "Relationship")
.GroupBy(e => (string)e.Attribute("Id")).ToDictionary(g => g.Key, g => (string)g.First().Attribute("Target"));
}

/// <summary>
/// Turns the letters of a cell reference into a zero-based column. For "AB12", A gives 1, then
/// 1*26+2 gives 28, and 28-1 gives 27. A reference with no leading letters maps to 0.
/// </summary>
static int XlColumn(string cellRef)
{
int col = 0;
foreach (char ch in cellRef)
{
if (!char.IsLetter(ch)) break;
col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
}
return Math.Max(0, col - 1);
}

static bool XlIsDateFormat(string code)
{
// Quoted literals, bracketed sections such as colours or locales, and backslash-escaped characters
// are removed before looking for date letters. So "[Red]0.00" is not treated as a date, but
// "yyyy-mm-dd" is.
string stripped = Regex.Replace(code ?? "", "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
return Regex.IsMatch(stripped, "[dmyhs]", RegexOptions.IgnoreCase);
}

static bool XlIsElapsedFormat(string code)
{
return Regex.IsMatch(code ?? "", @"\[(h+|m+|s+)\]", RegexOptions.IgnoreCase);
}

/// <summary>
/// Reads each sheet into rows of display strings, following the root rels to the workbook and the
/// workbook rels to sheets, styles and shared strings. Cell styles are indexed by their position in
/// cellXfs, giving parallel date and elapsed flags per style index for XlCellText.
/// </summary>
static List<XlSheet> ReadXlsx(string path, int maxRows = 5000)
{
var result = new List<XlSheet>();
using var zip = ZipFile.OpenRead(path);
string wbTarget = RelTargets(zip, "_rels/.rels").Values.FirstOrDefault(t => t != null && t.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && t.IndexOf("workbook", StringComparison.OrdinalIgnoreCase) >= 0);
wbTarget = wbTarget == null ? "xl/workbook.xml" : PartPath("", wbTarget);
string wbDir = wbTarget.Contains("/") ? wbTarget.Substring(0, wbTarget.LastIndexOf('/') + 1) : "";
// For "xl/workbook.xml", this gives "xl/_rels/workbook.xml.rels".
string wbRelsPart = wbDir + "_rels/" + wbTarget.Substring(wbDir.Length) + ".rels";
XDocument wbRels = ZipXml(zip, wbRelsPart);
// The workbook's own relationship of that type names the part; a book without one keeps the usual name.
string WorkbookPart(string relType, string fallbackPart) { var t = (string)wbRels?.Root.Elements(PkgRel + "Relationship").FirstOrDefault(r => ((string)r.Attribute("Type") ?? "").EndsWith("/" + relType))?.Attribute("Target"); return t == null ? fallbackPart : PartPath(wbDir, t); }
string stylesPart = WorkbookPart("styles", wbDir + "styles.xml");
var sharedStrings = new List<string>();
XDocument sst = ZipXml(zip, WorkbookPart("sharedStrings", wbDir + "sharedStrings.xml"));
if (sst != null) foreach (var si in sst.Root.Elements(XlMain + "si"))
sharedStrings.Add(string.Concat(si.Elements(XlMain + "t").Concat(si.Elements(XlMain + "r").Elements(XlMain + "t")).Select(t => t.Value)));
var dateStyle = new List<bool>();
var elapsedStyle = new List<bool>();
XDocument styles = ZipXml(zip, stylesPart);
if (styles != null)
{
var custom = styles.Root.Element(XlMain + "numFmts")?.Elements(XlMain + "numFmt")
.GroupBy(n => (int?)n.Attribute("numFmtId") ?? -1)
.ToDictionary(g => g.Key, g => (string)g.First().Attribute("formatCode") ?? "");
foreach (var xf in styles.Root.Element(XlMain + "cellXfs")?.Elements(XlMain + "xf") ?? Enumerable.Empty<XElement>())
{
int id = (int?)xf.Attribute("numFmtId") ?? 0;
string code = custom != null && custom.TryGetValue(id, out var c) ? c : null;
// Elapsed formats take priority, so a style never counts as both elapsed and date.
bool elapsed = id == 46 || (code != null && XlIsElapsedFormat(code));
dateStyle.Add(!elapsed && ((id >= 14 && id <= 22) || id == 45 || id == 47 || (code != null && XlIsDateFormat(code))));
elapsedStyle.Add(elapsed);
}
}
XDocument workbook = ZipXml(zip, wbTarget);
if (workbook == null) return result;
// Both "1" and "true" are accepted for the 1904 date flag, and it is passed on so serial dates
// convert from the right epoch.
string dateSystem = (string)workbook.Root.Element(XlMain + "workbookPr")?.Attribute("date1904");
bool date1904 = dateSystem == "1" || dateSystem == "true";
var rels = RelTargets(zip, wbRelsPart);
foreach (XElement sheetEl in workbook.Root.Element(XlMain + "sheets")?.Elements(XlMain + "sheet") ?? Enumerable.Empty<XElement>())
{
string rid = (string)sheetEl.Attribute(OxRel + "id");
if (rid == null || !rels.TryGetValue(rid, out var target) || target == null) continue;
XDocument sheet = ZipXml(zip, PartPath(wbDir, target));
if (sheet == null) continue;
var sheetOut = new XlSheet { Name = (string)sheetEl.Attribute("name") ?? "Sheet" };
foreach (XElement row in sheet.Root.Element(XlMain + "sheetData")?.Elements(XlMain + "row") ?? Enumerable.Empty<XElement>())
{
// Rows without an r attribute follow on from the last one. Gaps in the row numbers are filled with
// empty rows, so row positions match the sheet.
int rowRef = row.Attribute("r") is XAttribute a ? (int)a : sheetOut.Rows.Count + 1;
// Stops at maxRows and marks the sheet as cut, so readers can say the output is partial.
if (rowRef > maxRows) { sheetOut.Cut = true; break; }
while (sheetOut.Rows.Count < rowRef - 1) sheetOut.Rows.Add(new List<string>());
var cells = new List<string>();
foreach (XElement cell in row.Elements(XlMain + "c"))
{
string refAttr = (string)cell.Attribute("r");
int col = refAttr != null ? XlColumn(refAttr) : cells.Count;
// Columns past 500 are dropped. A cell whose column is already filled, being a duplicate or out of
// order, is skipped because only cells.Count == col is added.
if (col > 500) continue;
while (cells.Count < col) cells.Add("");
if (cells.Count == col) cells.Add(XlCellText(cell, sharedStrings, dateStyle, elapsedStyle, date1904));
}
while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
sheetOut.Rows.Add(cells);
}
// Trailing empty cells and trailing empty rows are trimmed, so the reported width and row count
// reflect actual content.
while (sheetOut.Rows.Count > 0 && sheetOut.Rows[sheetOut.Rows.Count - 1].Count == 0)
sheetOut.Rows.RemoveAt(sheetOut.Rows.Count - 1);
result.Add(sheetOut);
}
return result;
}

static string XlsxToText(string path)
{
var sb = new StringBuilder();
List<XlSheet> sheets = ReadXlsx(path);
sb.AppendLine($"WORKBOOK: {sheets.Count} sheet(s)" + (sheets.Count > 0 ? " - right-click saves each as a CSV" : ""));
foreach (XlSheet s in sheets)
{
int width = s.Rows.Count == 0 ? 0 : s.Rows.Max(r => r.Count);
sb.AppendLine().AppendLine($"--- SHEET: {s.Name} ({s.Rows.Count} rows x {width} columns" + (s.Cut ? ", the first 5,000 rows" : "") + ") ---");
int shown = 0;
foreach (var row in s.Rows)
{
// At most 300 rows per sheet go into the preview. The rest are counted and pointed to the CSV
// export.
if (++shown > 300) { sb.AppendLine($"... {s.Rows.Count - 300} more rows: right-click > save each sheet as a CSV"); break; }
sb.AppendLine(string.Join(" | ", row));
}
}
return sb.ToString();
}

static string CsvField(string v)
{
// A leading =, +, -, @, tab or CR gets an apostrophe unless the whole value parses as a number. So
// "-5" stays as it is, but "=SUM(A1)" becomes "'=SUM(A1)". Values with commas, quotes or line
// breaks are then quoted with inner quotes doubled.
if (v.Length > 0 && "=+-@\t\r".IndexOf(v[0]) >= 0 && !double.TryParse(v, System.Globalization.NumberStyles.Float,
System.Globalization.CultureInfo.InvariantCulture, out _)) v = "'" + v; // stop Excel executing =SUM(...)
return v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}

// Save each sheet as its own .csv in Downloads and queue the results like any other finished file.
void SaveSheetsAsCsv(string path)
{
// Refuses to start if BeginDocJob says another document job is running. The work runs off the UI
// thread, with the row limit raised to 1,048,576.
if (!BeginDocJob("csv", "SAVING THE SHEETS")) return;
Task.Run(() =>
{
var made = new List<string>();
string error = null;
string part = null;
try
{
foreach (XlSheet sheet in ReadXlsx(path, maxRows: 1048576))
{
part = UniqueOut(Path.GetFileNameWithoutExtension(path), SafeName(sheet.Name), "csv");
using (var w = new StreamWriter(part, false, new UTF8Encoding(true)))
foreach (var row in sheet.Rows)
w.Write(string.Join(",", row.Select(CsvField)) + "\r\n");
made.Add(part);
// part holds the file being written. It is cleared once a sheet finishes, so the catch deletes
// only a half-written CSV and never a completed one.
part = null;
}
}
catch (Exception ex) { error = ex.Message; TryDelete(part); }
try
{
// Results are reported on the form's thread, and EndDocJob always runs there. Sheets saved before
// a failure are still queued, and the marquee reports partial success. Only the first file gets
// true as the third argument to QueueResultFile.
BeginInvoke(new Action(() =>
{
EndDocJob();
if (error != null) AddLog("[CSV] stopped: " + error);
if (made.Count == 0)
{
if (error == null) AddLog("[CSV] no sheets in " + Path.GetFileName(path));
ShowOverrideMarquee("NO SHEETS COULD BE SAVED - SEE LOG", 4000);
return;
}
foreach (var f in made)
{
AddLog("[CSV] " + Path.GetFileName(f));
QueueResultFile(f, DeckCategory.Doc, f == made[0]);
}
ShowOverrideMarquee(error == null ? $"{made.Count} SHEET(S) SAVED AS CSV IN DOWNLOADS" : $"ONLY {made.Count} SHEET(S) SAVED - THE REST FAILED, SEE LOG", 6000);
}));
}
catch { }
});
}

/// <summary>
/// Collects non-empty paragraphs from every shape, with line breaks joined as spaces. Table rows
/// follow after the shape text, with cells joined by " | ".
/// </summary>
static List<string> SlideParagraphs(XDocument slide)
{
var paras = new List<string>();
foreach (XElement sp in slide.Descendants(PptMain + "sp"))
{
// Page numbers / dates / footers / the miniature of the page itself are furniture, not content
string phType = (string)sp.Descendants(PptMain + "ph").FirstOrDefault()?.Attribute("type");
if (phType == "sldNum" || phType == "dt" || phType == "ftr" || phType == "sldImg") continue;
foreach (XElement para in sp.Descendants(DrawMain + "p"))
{
string t = string.Concat(para.Elements().Select(e => e.Name == DrawMain + "br" ? " " : string.Concat(e.Descendants(DrawMain + "t").Select(x => x.Value)))).Trim();
if (t.Length > 0) paras.Add(t);
}
}
foreach (XElement tbl in slide.Descendants(DrawMain + "tbl"))
foreach (XElement tr in tbl.Elements(DrawMain + "tr"))
paras.Add(string.Join(" | ", tr.Elements(DrawMain + "tc").Select(tc => string.Concat(tc.Descendants(DrawMain + "t").Select(x => x.Value)).Trim())));
return paras;
}

static string PptxToText(string path)
{
var sb = new StringBuilder();
using (var zip = ZipFile.OpenRead(path))
{
XDocument pres = ZipXml(zip, "ppt/presentation.xml");
if (pres == null) return "";
Dictionary<string, string> rels = RelTargets(zip, "ppt/_rels/presentation.xml.rels");
List<XElement> ids = pres.Root.Element(PptMain + "sldIdLst")?.Elements(PptMain + "sldId").ToList() ?? new List<XElement>();
sb.AppendLine($"PRESENTATION: {ids.Count} slide(s)");
int n = 0;
// n counts every slide id, including skipped ones, so slide numbers follow deck order even if a
// part is missing.
foreach (XElement sid in ids)
{
n++;
string rid = (string)sid.Attribute(OxRel + "id");
if (rid == null || !rels.TryGetValue(rid, out var target)) continue;
string slidePart = PartPath("ppt/", target);
XDocument slide = ZipXml(zip, slidePart);
if (slide == null) continue;
sb.AppendLine().AppendLine($"--- SLIDE {n} ---");
foreach (string p in SlideParagraphs(slide)) sb.AppendLine(p);
// Speaker notes carry all the rationale of a learning deck - keep them after the slide
string dir = slidePart.Substring(0, slidePart.LastIndexOf('/') + 1);
XDocument slideRels = ZipXml(zip, dir + "_rels/" + slidePart.Substring(dir.Length) + ".rels");
string notesTarget = slideRels?.Root.Elements(PkgRel + "Relationship")
.FirstOrDefault(r => ((string)r.Attribute("Type") ?? "").EndsWith("/notesSlide"))?.Attribute("Target")?.Value;
XDocument notes = notesTarget == null ? null : ZipXml(zip, PartPath(dir, notesTarget));
List<string> note = notes == null ? null : SlideParagraphs(notes);
if (note != null && note.Count > 0) sb.AppendLine("Notes: " + string.Join(" ", note));
}
}
return sb.ToString();
}

// Document jobs get their own verbs on the arrow's menu
void AddOfficeVerbs(ContextMenuStrip menu, string path)
{
if (path == null) return;
string lower = Path.GetExtension(path).ToLowerInvariant();
// Sheet export is offered only for .xlsx and .xlsm, and attachment saving only for .msg and .eml.
// Every file gets exactly one of the PNG or PDF verbs.
if (lower == ".xlsx" || lower == ".xlsm") menu.Items.Add("📊 Save each sheet as a CSV (opens in anything)", null, (s, e) => SaveSheetsAsCsv(path));
if (lower == ".msg" || lower == ".eml") menu.Items.Add("📎 Save the attachments (into Downloads)", null, (s, e) => SaveEmailAttachments(path));
if (lower == ".pdf") menu.Items.Add("🖼 Each page as a PNG (PAGE W sets the width)", null, (s, e) => RunPdfToPngJob());
else menu.Items.Add("📄 Make a PDF of it (into Downloads)", null, (s, e) => RunDocToPdfJob());
}

/// <summary>
/// Reads a string property stream for the given id. The stream with the 001F suffix is read as
/// UTF-16. If it is absent, the one with the 001E suffix is read as code page 1252, or as Latin1 if
/// that encoding can't be had. Trailing NULs are trimmed, and null is returned when neither stream
/// exists.
/// </summary>
static string MsgString(CompoundFile cf, List<CompoundFile.Entry> scope, string id)
{
var e = scope.FirstOrDefault(x => x.Name.Equals("__substg1.0_" + id + "001F", StringComparison.OrdinalIgnoreCase));
if (e != null) return Encoding.Unicode.GetString(cf.Read(e)).TrimEnd('\0');
var a = scope.FirstOrDefault(x => x.Name.Equals("__substg1.0_" + id + "001E", StringComparison.OrdinalIgnoreCase));
if (a == null) return null;
try { return Encoding.GetEncoding(1252).GetString(cf.Read(a)).TrimEnd('\0'); }
catch { return Encoding.Latin1.GetString(cf.Read(a)).TrimEnd('\0'); }
}

static byte[] MsgBinary(CompoundFile cf, List<CompoundFile.Entry> scope, string id)
{
var e = scope.FirstOrDefault(x => x.Type == 2 && x.Name.Equals("__substg1.0_" + id + "0102", StringComparison.OrdinalIgnoreCase));
return e == null ? null : cf.Read(e);
}

static DateTime? MsgDate(CompoundFile cf, List<CompoundFile.Entry> scope)
{
var props = scope.FirstOrDefault(e => e.Name == "__properties_version1.0");
if (props == null) return null;
byte[] b = cf.Read(props);
// 0x00390040 = submit time, 0x0E060040 = received: PtypTime FILETIMEs in the 16-byte property entries after the 32-byte header.
foreach (uint tag in new[] { 0x00390040u, 0x0E060040u })
for (int i = 32; i + 16 <= b.Length; i += 16)
if (BitConverter.ToUInt32(b, i) == tag)
{
long ft = BitConverter.ToInt64(b, i + 8);
try { if (ft > 0) return DateTime.FromFileTimeUtc(ft).ToLocalTime(); } catch { }
}
return null;
}
}
