/*
 * Nested helper types for the form: a stream reader for objects inside a loaded PDF, a holder for
 * one skin's bitmaps and brushes, an arithmetic evaluator, and a reader for OLE compound files,
 * plus plain records for sheets, speech jobs and snippets. The compound-file reader does all its
 * parsing in its constructor and rebuilds the FAT, directory and mini stream in that order,
 * because each later step reads chains through the earlier ones. The evaluator is a
 * recursive-descent parser whose levels share one cursor over the expression.
 */
namespace WinampEverything;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using NAudio.Wave;

public partial class MainForm : Form
{
    private sealed partial class PdfFile
    {
        public Dictionary<int, int> ObjPos = new();                    // "5 0 obj" -> byte offset
        public Dictionary<int, string> PackedObj = new();              // object number -> the decompressed object bodies packed inside it
        public Dictionary<int, PdfFont> FontCache = new();

        // The decoded bytes of an object's own stream, or null where it has none.
        public byte[]? StreamBytes(int num)
        {
            // The offset is where the object's text starts. A "stream" found only after the next
            // "endobj" belongs to a later object, so this object has none.
            if (!ObjPos.TryGetValue(num, out var p)) return null;
            int sm = Latin1Text.IndexOf("stream", p, StringComparison.Ordinal),
                endobj = Latin1Text.IndexOf("endobj", p, StringComparison.Ordinal);
            if (sm < 0 || (endobj >= 0 && sm > endobj)) return null;
            string hdr = Latin1Text.Substring(p, sm - p);
            // Skip the six letters of "stream", then an optional CR and an optional LF, so both
            // CRLF and bare LF after the keyword are consumed.
            int s = sm + 6;
            if (s < Data.Length && Data[s] == 13) s++;
            if (s < Data.Length && Data[s] == 10) s++;
            int e = Latin1Text.IndexOf("endstream", s, StringComparison.Ordinal);
            if (e < 0) return null;
            // This span runs up to "endstream" and may still include the end-of-line written
            // before it.
            int n = e - s;
            // /Length is a number of bytes only when it is a number. It is often another object
            // — "/Length 5 0 R" or "/Length 12 0 R" — and matching that, or a first digit of it,
            // as though it were the length lops the stream short.
            var lm = Regex.Match(hdr, @"/Length\s+(\d+)(?!\d|\s+0\s+R)");
            // A direct /Length is trusted only if it fits the span. With 200 bytes before
            // "endstream", /Length 198 gives 198; /Length 500 fails the test and trailing CR/LF
            // bytes are trimmed instead.
            if (lm.Success && int.TryParse(lm.Groups[1].Value, out int L) && L > 0 && L <= n) n = L;
            else while (n > 0 && (Data[s + n - 1] == 10 || Data[s + n - 1] == 13)) n--;
            if (n <= 0) return null;
            var raw = new byte[n];
            Buffer.BlockCopy(Data, s, raw, 0, n);
            // Only /FlateDecode is undone; any other filter's bytes come back as stored.
            return hdr.Contains("/FlateDecode") ? Inflate(raw) : raw;
        }
    }

    /// <summary>
    /// Holds one skin's sprite sheets and the brushes made from its spectrum palette; Dispose frees
    /// all of them and skips any left null.
    /// </summary>
    private sealed class WszSprites : IDisposable
    {
        public string Name;
        public Bitmap Main, TitleBar, CButtons, Numbers, Text, PosBar, Volume, EqMain;
        public Bitmap PlayPaus, Balance, MonoSter, ShufRep, PlEdit, Video, Gen;
        public bool NumbersEx;
        public Color[] VisColors;       // the bars of the spectrum's own palette
        public SolidBrush[] VisBrushes; // VisColors, as brushes, made once
        public SolidBrush VisPeak, VisBg, VisGrid, VisScope;
        public int Parts;

        public void Dispose()
        {
            // Every bitmap field is gathered here so a missing sheet is passed over by the
            // null-conditional call rather than throwing.
            foreach (var b in new[] { Main, TitleBar, CButtons, Numbers, Text, PosBar, Volume, EqMain, PlayPaus, Balance, MonoSter, ShufRep, PlEdit, Video, Gen })
                b?.Dispose();
            if (VisBrushes != null) foreach (var b in VisBrushes) b?.Dispose();
            VisPeak?.Dispose();
            VisBg?.Dispose();
            VisGrid?.Dispose();
            VisScope?.Dispose();
        }
    }

    // Arithmetic on a typed expression: + - * / % ^ and brackets. Spaces are ignored.
    private sealed class Calc
    {
        readonly string s;
        /// <summary>
        /// Read position shared by every parsing level; each level consumes what it recognises and
        /// leaves the rest for its caller.
        /// </summary>
        int i;
        public Calc(string text) { s = Regex.Replace(text, @"\s", ""); }

        /// <summary>
        /// The whole text must be consumed. "2)" parses 2 and then stops at ")", so FormatException
        /// is thrown.
        /// </summary>
        public double Run() { double v = Sum(); if (i != s.Length) throw new FormatException(); return v; }

        double Sum()
        {
            // Lowest precedence, folded left to right: "8-3-2" is (8-3)-2 = 3.
            double v = Product();
            while (i < s.Length && (s[i] == '+' || s[i] == '-'))
            { char op = s[i++]; double r = Product(); v = op == '+' ? v + r : v - r; }
            return v;
        }
        double Product()
        {
            double v = Power();
            while (i < s.Length && (s[i] == '*' || s[i] == '/' || s[i] == '%'))
            {
                char op = s[i++]; double r = Power();
                // % is a remainder truncated toward zero: 7%3 = 7-3*2 = 1, and -7%3 = -7-3*(-2) =
                // -1. Dividing by zero gives infinity or NaN rather than an exception.
                v = op == '/' ? v / r : op == '*' ? v * r : v - r * Math.Truncate(v / r);
            }
            return v;
        }
        double Power()
        {
            double v = Unary();
            // Recursing on the right makes ^ right-associative: 2^3^2 = 2^9 = 512.
            if (i < s.Length && s[i] == '^') { i++; return Math.Pow(v, Power()); }
            return v;
        }
        double Unary()
        {
            // A sign binds tighter than ^ here, so "-2^2" is (-2)^2 = 4.
            if (i < s.Length && (s[i] == '-' || s[i] == '+')) { char op = s[i++]; double v = Unary(); return op == '-' ? -v : v; }
            if (i < s.Length && s[i] == '(')
            {
                i++; double v = Sum();
                if (i >= s.Length || s[i] != ')') throw new FormatException();
                i++; return v;
            }
            int st = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            if (st == i) throw new FormatException();
            // Invariant culture keeps "." as the decimal point whatever the user's locale.
            return double.Parse(s.Substring(st, i - st), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private sealed class XlSheet
    {
        public string Name;
        public List<List<string>> Rows = new();
        public bool Cut;
    }

    // An OLE compound file — the container an Outlook message is kept in. Sectors are
    // chained through the FAT; small streams live in the mini stream and its own FAT.
    internal sealed class CompoundFile
    {
        /// <summary>
        /// Sector numbers at or above this value are markers, not sectors; every chain and table
        /// loop stops at them.
        /// </summary>
        const uint EndOfChain = 0xFFFFFFFAu;
        readonly byte[] fileBytes;
        readonly int secSize, miniSize;
        readonly uint miniCutoff;
        readonly byte[] miniStream;
        readonly List<uint> fat = new(), miniFat = new();
        public readonly List<Entry> Entries = new();

        public CompoundFile(byte[] data)
        {
            fileBytes = data;
            // At least one 512-byte header must exist, and its first eight bytes must be the
            // compound-file signature.
            if (fileBytes.Length < 512 || BitConverter.ToUInt64(fileBytes, 0) != 0xE11AB1A1E011CFD0UL)
                throw new InvalidDataException("not an Outlook message (no compound-file header)");
            ushort secShift = BitConverter.ToUInt16(fileBytes, 30), miniShift = BitConverter.ToUInt16(fileBytes, 32);
            // A shift of 9 or 12 means 512- or 4096-byte sectors; mini sectors must be 64 bytes.
            if ((secShift != 9 && secShift != 12) || miniShift != 6)
                throw new InvalidDataException("not a valid compound file (sector sizes)");
            secSize = 1 << secShift;
            miniSize = 1 << miniShift;
            uint dirStart = U32(48), miniFatStart = U32(60), miniFatCount = U32(64), difatStart = U32(68), difatCount = U32(72);
            miniCutoff = U32(56);

            // The FAT's own sectors: 109 in the header, the rest in the DIFAT chain.
            var fatSectors = new List<uint>();
            for (int m = 0; m < 109; m++)
            {
                uint n = U32(76 + m * 4);
                if (n < EndOfChain) fatSectors.Add(n);
            }
            // Each DIFAT sector lists secSize/4-1 FAT sectors (127 for 512 bytes), and its last
            // four bytes name the next DIFAT sector. The 10000 cap ends a looping chain.
            for (uint o = 0; o < difatCount && difatStart < EndOfChain && o < 10000; o++)
            {
                int difatOffset = Off(difatStart);
                for (int q = 0; q < secSize / 4 - 1; q++)
                {
                    uint r = U32(difatOffset + q * 4);
                    if (r < EndOfChain) fatSectors.Add(r);
                }
                difatStart = U32(difatOffset + secSize - 4);
            }
            // The header's FAT-sector count is capped by how many sectors the file could hold, and
            // repeated sector numbers are read once.
            int fatCount = (int)Math.Min(U32(44), (uint)(fileBytes.Length / secSize));
            foreach (uint t in fatSectors.Distinct().Take(fatCount))
            {
                // Sector t begins at (t+1)*secSize because the header occupies the first sector
                // slot, so with 512-byte sectors sector 3 starts at 2048. Sectors starting past
                // the file's end are skipped.
                if ((long)(t + 1u) * secSize >= fileBytes.Length) continue;
                int fatOffset = Off(t);
                for (int v = 0; v < secSize / 4 && fatOffset + v * 4 + 4 <= fileBytes.Length; v++) fat.Add(U32(fatOffset + v * 4));
            }

            // The directory has no stored size, so its chain is read until a marker, a repeat or
            // the end of the file.
            byte[] dir = Chain(dirStart, ulong.MaxValue);
            // Entries are 128 bytes. Name lengths count the UTF-16 terminator, so nameLen-2 bytes
            // are decoded, and lengths outside 2..64 give an empty name.
            for (int w = 0; w * 128 + 128 <= dir.Length; w++)
            {
                int entryOffset = w * 128;
                int nameLen = BitConverter.ToUInt16(dir, entryOffset + 64);
                var entry = new Entry
                {
                    Id = w,
                    Type = dir[entryOffset + 66],
                    Name = nameLen >= 2 && nameLen <= 64 ? Encoding.Unicode.GetString(dir, entryOffset, nameLen - 2) : "",
                    Left = BitConverter.ToUInt32(dir, entryOffset + 68),
                    Right = BitConverter.ToUInt32(dir, entryOffset + 72),
                    Child = BitConverter.ToUInt32(dir, entryOffset + 76),
                    Start = BitConverter.ToUInt32(dir, entryOffset + 116),
                    Size = BitConverter.ToUInt64(dir, entryOffset + 120)
                };
                // With 512-byte sectors only the low 32 bits of the size are meaningful.
                if (secSize == 512) entry.Size &= 0xFFFFFFFFUL;
                Entries.Add(entry);
            }
            if (Entries.Count == 0) throw new InvalidDataException("no directory");

            byte[] mf = miniFatCount > 0 ? Chain(miniFatStart, ulong.MaxValue) : new byte[0];
            for (int k = 0; k + 4 <= mf.Length; k += 4) miniFat.Add(BitConverter.ToUInt32(mf, k));
            // Entry 0 is the root, whose regular-sector chain holds the mini stream. This must
            // follow the FAT build, and MiniChain depends on it.
            miniStream = Chain(Entries[0].Start, Entries[0].Size);
        }

        /// <summary>
        /// Reading past the end yields the marker, so a truncated file ends a chain instead of
        /// throwing.
        /// </summary>
        uint U32(int o) => o + 4 > fileBytes.Length ? EndOfChain : BitConverter.ToUInt32(fileBytes, o);

        /// <summary>
        /// checked turns an offset too large for int into an OverflowException.
        /// </summary>
        int Off(uint sector) => checked((int)((long)(sector + 1u) * secSize));

        static byte[] Cut(MemoryStream ms, ulong size)
        {
            var a = ms.ToArray();
            // Chains are read in whole sectors. A 100-byte stream in 64-byte mini sectors reads
            // 128 bytes and is cut back to 100.
            return (ulong)a.Length <= size ? a : a.Take((int)size).ToArray();
        }

        byte[] Chain(uint start, ulong size)
        {
            var ms = new MemoryStream();
            var seen = new HashSet<uint>();
            // The seen set stops a cyclic chain, and reading ends once enough bytes for the
            // requested size have been gathered.
            for (uint s = start; s < EndOfChain && seen.Add(s) && (ulong)ms.Length < size;)
            {
                int o = Off(s);
                if (o >= fileBytes.Length) break;
                ms.Write(fileBytes, o, Math.Min(secSize, fileBytes.Length - o));
                // A sector number beyond the FAT ends the chain.
                s = s < fat.Count ? fat[(int)s] : EndOfChain;
            }
            return Cut(ms, size);
        }

        byte[] MiniChain(uint start, ulong size)
        {
            var ms = new MemoryStream();
            var seen = new HashSet<uint>();
            for (uint s = start; s < EndOfChain && seen.Add(s) && (ulong)ms.Length < size;)
            {
                // Mini sectors are plain offsets into the mini stream, with no header slot to
                // skip.
                long o = s * miniSize;
                if (o >= miniStream.Length) break;
                ms.Write(miniStream, (int)o, (int)Math.Min(miniSize, miniStream.Length - o));
                s = s < miniFat.Count ? miniFat[(int)s] : EndOfChain;
            }
            return Cut(ms, size);
        }

        /// <summary>
        /// Streams smaller than the header's cutoff are stored in the mini stream; larger ones use
        /// regular sectors.
        /// </summary>
        public byte[] Read(Entry e) => e.Size >= miniCutoff ? Chain(e.Start, e.Size) : MiniChain(e.Start, e.Size);

        // A storage's children, in the order of its red-black tree.
        public List<Entry> Children(Entry storage)
        {
            var list = new List<Entry>();
            var seen = new HashSet<uint>();
            void Walk(uint id, int depth)
            {
                // Ids past the entry list, including the no-sibling marker, end a branch. The
                // depth cap and seen set keep a malformed, cyclic tree finite.
                if (id >= Entries.Count || depth > 200 || !seen.Add(id)) return;
                var c = Entries[(int)id];
                // In-order traversal: the left subtree, then the entry itself, then the right
                // subtree.
                Walk(c.Left, depth + 1);
                list.Add(c);
                Walk(c.Right, depth + 1);
            }
            Walk(storage.Child, 0);
            return list;
        }

        internal sealed class Entry
        {
            public int Id;
            public string Name;
            public int Type;
            /// <summary>
            /// Left and Right are siblings in the parent's tree, Child is the root of this entry's
            /// own children, and Start is the first sector of its data.
            /// </summary>
            public uint Left, Right, Child, Start;
            public ulong Size;
        }
    }

    private sealed class SpeechJobError : Exception
    {
        public SpeechJobError(string m) : base(m) { }
    }

    private sealed class SpeechProbe
    {
        public bool HasAudio;
        public double Duration;
        public double AudioStart;
        public int Subtitles;
        /// <summary>
        /// NaN rather than 0 distinguishes a start that was never found from one at zero.
        /// </summary>
        public double VideoStart = double.NaN;
    }

    internal sealed class Snip
    {
        public string Kind;
        public string Says;
        public string Value;
        public string Url;
        public string Site;
        public byte[] Data;
        public string Ext;
        public List<string> More = new();
    }
}
