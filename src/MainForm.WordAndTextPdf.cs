/*
 * Converts documents through a hidden Word instance driven over COM, and writes plain text into a
 * small PDF built by hand in memory. WriteTextToPdf wraps the text with WrapLines, escapes each
 * line with PdfEscape, writes numbered objects while recording their byte offsets, then passes
 * those offsets to WritePdfTail. BeginDocJob and EndDocJob share activeJobId, playState, livePhase
 * and livePercent with the rest of the form, so a job has to be started with the first and closed
 * with the second. QueueResultFile adds a finished file to the queue on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO.Compression;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // Convert any doc via hidden Word automation.
        static bool WordConvert(string input, string output, int format)
        {
            // A null type means Word is not registered, and then the method returns false without
            // starting anything.
            Type wordType = null;
            try { wordType = Type.GetTypeFromProgID("Word.Application"); } catch { }
            if (wordType == null) return false;
            object app = null, doc = null;
            try
            {
                app = Activator.CreateInstance(wordType);
                dynamic word = app;
                word.Visible = false;
                word.DisplayAlerts = 0; // wdAlertsNone
                // The arguments are, in order: no conversion prompt, read-only, and not added to
                // recent files. A password is always passed, so a protected document fails and
                // ends in the catch instead of waiting on a prompt in the hidden window.
                doc = word.Documents.Open(input, false, true, false, "WinampEverything-no-password");
                // Format 17 goes through ExportAsFixedFormat. Any other value is passed to SaveAs2
                // unchanged.
                if (format == 17)
                    ((dynamic)doc).ExportAsFixedFormat(output, 17);
                else
                    ((dynamic)doc).SaveAs2(output, format);
                // Success is judged only by whether the output file exists afterwards.
                return File.Exists(output);
            }
            catch { return false; }
            finally
            {
                // Each cleanup step has its own try, so one failure does not skip the others. The
                // document is closed without saving and Word is quit before the COM references are
                // released, so the hidden process does not stay running.
                try { if (doc != null) ((dynamic)doc).Close(0); } catch { }
                try { if (app != null) ((dynamic)app).Quit(0); } catch { }
                try { if (doc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(doc); } catch { }
                try { if (app != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app); } catch { }
            }
        }
        /// <summary>
        /// Null text gives one empty line, and empty lines are kept. Tabs become four spaces. A
        /// long line is cut at its last space at or before index cols. If that space lies before
        /// cols/3, or there is none (-1), the line is cut hard at cols. For example, with cols 9,
        /// "aaaa bbbbbbbbbbbb" gives "aaaa", then "bbbbbbbbb", then "bbb".
        /// </summary>
        static List<string> WrapLines(string text, int cols)
        {
            List<string> o = new List<string>();
            foreach (string raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string l = raw.Replace("\t", "    ").TrimEnd();
                if (l.Length == 0) { o.Add(""); continue; }
                while (l.Length > cols)
                {
                    int cut = l.LastIndexOf(' ', cols);
                    if (cut < cols / 3) cut = cols;
                    o.Add(l.Substring(0, cut).TrimEnd()); l = l.Substring(cut).TrimStart();
                }
                o.Add(l);
            }
            return o;
        }
        /// <summary>
        /// Backslash and parentheses are escaped because they delimit PDF literal strings. Control
        /// characters become spaces, and characters above 255 become '?' because the file is
        /// written one byte per character.
        /// </summary>
        static string PdfEscape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '\\' || c == '(' || c == ')') { sb.Append('\\').Append(c); continue; }
                if (c < 32) { sb.Append(' '); continue; }
                if (c > 255) { sb.Append('?'); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }
        static void WriteTextToPdf(string text, string outPath, string title)
        {
            // There is always at least one line, so the PDF always has at least one page.
            List<string> lines = WrapLines(text, 92); if (lines.Count == 0) lines.Add("");
            const int linesPerPage = 62;
            // This is ceiling division: 130 lines give (130 + 61) / 62 = 3 pages.
            int pages = (lines.Count + linesPerPage - 1) / linesPerPage;
            List<long> offsets = new List<long>();
            using (MemoryStream ms = new MemoryStream())
            {
                // Latin1 writes each char as one byte, so ms.Position offsets and each stream's
                // /Length are exact byte counts.
                Encoding enc = Encoding.Latin1;
                void Emit(string s) { byte[] buf = enc.GetBytes(s); ms.Write(buf, 0, buf.Length); }
                void Obj(int num, string body) { offsets.Add(ms.Position); Emit(num + " 0 obj\n" + body + "\nendobj\n"); }
                // The second line holds high-byte characters, the usual marker that the file
                // contains binary data.
                Emit("%PDF-1.4\n%âãÏÓ\n");
                StringBuilder kids = new StringBuilder();
                // Objects 1 to 4 are fixed. Page p is object 5+2p and its content stream is 6+2p,
                // so two pages give Kids "5 0 R 7 0 R" with contents 6 and 8.
                for (int p = 0; p < pages; p++) kids.Append((5 + p * 2) + " 0 R ");
                Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
                Obj(2, "<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pages + " >>");
                Obj(3, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
                Obj(4, "<< /Title (" + PdfEscape(title ?? "") + ") /Producer (Winamp Everything) /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss") + ") >>");
                for (int p = 0; p < pages; p++)
                {
                    int pageObj = 5 + p * 2, contObj = 6 + p * 2;
                    StringBuilder cs = new StringBuilder();
                    // The text is 9.5 pt with 11.5 pt leading, starting at (36, 756) on a 612×792
                    // page. The 62nd line lands at 756 − 61×11.5 = 54.5, which is above the footer
                    // at 24.
                    cs.Append("BT /F1 9.5 Tf 11.5 TL 36 756 Td\n");
                    for (int i = 0; i < linesPerPage && p * linesPerPage + i < lines.Count; i++) cs.Append("(" + PdfEscape(lines[p * linesPerPage + i]) + ") Tj T*\n");
                    // The footer repeats the title, cut to 70 characters, followed by "page n /
                    // total".
                    cs.Append("ET\nBT /F1 7 Tf 36 24 Td (" + PdfEscape((title ?? "").Length > 70 ? title.Substring(0, 70) : (title ?? "")) + "   page " + (p + 1) + " / " + pages + ") Tj ET\n");
                    byte[] cb = enc.GetBytes(cs.ToString());
                    Obj(pageObj, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + contObj + " 0 R >>");
                    // The content stream is written without Obj, so its offset is recorded here.
                    // Offsets stay in object-number order only because objects are written in that
                    // order.
                    offsets.Add(ms.Position);
                    Emit(contObj + " 0 obj\n<< /Length " + cb.Length + " >>\nstream\n"); ms.Write(cb, 0, cb.Length); Emit("\nendstream\nendobj\n");
                }
                WritePdfTail(ms, offsets, 4);
                // The file is written in one call, so any exception before this point leaves no
                // output file.
                File.WriteAllBytes(outPath, ms.ToArray());
            }
        }
        /// <summary>
        /// Returns the converted output if it still exists, otherwise the item's Url if that is an
        /// existing local file. It returns null for an out-of-range selection or when neither path
        /// exists.
        /// </summary>
        string SelectedFilePath()
        {
            if (selectedIndex < 0 || selectedIndex >= queue.Count) return null;
            var q = queue[selectedIndex];
            if (!string.IsNullOrEmpty(q.OutputFilePath) && File.Exists(q.OutputFilePath)) return q.OutputFilePath;
            if (File.Exists(q.Url)) return q.Url;
            return null;
        }
        /// <summary>
        /// Only one job may run at a time. A second request shows the marquee and returns false. A
        /// successful start clears the cancel and pause flags and shows 10%.
        /// </summary>
        bool BeginDocJob(string id, string phase)
        {
            if (activeJobId != null) { ShowOverrideMarquee("TASK ALREADY RUNNING — HIT STOP FIRST!", 1800); return false; }
            activeJobId = id; playState = "PLAY"; livePhase = phase; livePercent = 10; jobCancelled = false; jobPaused = false; return true;
        }
        void EndDocJob()
        {
            // Clearing activeJobId is what lets the next BeginDocJob succeed. The percent is set
            // to 100 whatever the outcome.
            activeJobId = null; playState = "STOP"; livePercent = 100;
        }
        void QueueResultFile(string path, DeckCategory cat, bool reveal)
        {
            // BeginInvoke lets worker threads call this method. The item is added, optionally
            // selected as the new last entry, and redrawn on the UI thread.
            BeginInvoke(new Action(() =>
            {
                queue.Add(new QueueItem { Title = Path.GetFileName(path), Url = path, OutputFilePath = path, IsLocal = true, Category = cat, Status = "READY", Progress = 100 });
                if (reveal) SelectQueueItem(queue.Count - 1);
                Invalidate();
            }));
        }
    }
}
