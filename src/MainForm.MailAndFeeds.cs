using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace WinampEverything {
public partial class MainForm : Form {

    /// <summary>
    /// Scans the fixed-size property records of a .msg property stream for one whose tag matches
    /// and returns its 32-bit value; 0 when the stream or the tag is missing, so 0 also stands for
    /// "not set".
    /// </summary>
    static int MsgInt(CompoundFile cf,List<CompoundFile.Entry> scope,uint tag){
        var p=scope.FirstOrDefault(e=>e.Name=="__properties_version1.0"); if(p==null)return 0;
        byte[] b=cf.Read(p);
        // Records start after a 32-byte header and are 16 bytes each: tag at +0, value at +8; the
        // bound stops a trailing partial record from being read.
        for(int o=32;o+16<=b.Length;o+=16){ if(BitConverter.ToUInt32(b,o)==tag) return BitConverter.ToInt32(b,o+8); }
        return 0;
    }

    static string SafeFileName(string name,string fallback){
        // Forward slashes are turned into backslashes first so GetFileName drops any folder part,
        // e.g. "a/b/c.pdf" becomes "c.pdf".
        string b=Path.GetFileName((name??"").Replace('/','\\'));
        // Characters Windows forbids in a name become "_", and trailing dots and spaces are cut
        // because Windows strips them and would then name a different file.
        b=Regex.Replace(b,"[<>:\"/\\\\|?*\\x00-\\x1f]","_").Trim().TrimEnd('.',' ');
        // A name that ends up empty, such as "..." or "   ", takes the fallback.
        if(b.Length==0)b=fallback;
        // Reserved device names are prefixed, whatever their extension, so "con.txt" becomes
        // "_con.txt" and is written as a file.
        if(Regex.IsMatch(Path.GetFileNameWithoutExtension(b),"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]|CONIN\\$|CONOUT\\$)$",RegexOptions.IgnoreCase)) b="_"+b;
        // Cut to 150 characters while the extension is kept, e.g. a 200-character name ending
        // ".pdf" keeps 146 characters and then ".pdf".
        if(b.Length>150) b=b.Substring(0,150-Path.GetExtension(b).Length)+Path.GetExtension(b);
        return b;
    }

    // The files attached to a .msg, read out of its compound file, along with how many
    // attachments carry no data of their own (an attached email is stored that way).
    static List<(string Name,byte[] Bytes)> MsgAttachments(CompoundFile cf,List<CompoundFile.Entry> top,out int embedded){
        var got=new List<(string,byte[])>(); embedded=0;
        // Only storages (type 1) named as attachment storages are taken; case is ignored in the
        // prefix.
        foreach(var attach in top.Where(e=>e.Type==1 && e.Name.StartsWith("__attach_version1.0_",StringComparison.OrdinalIgnoreCase))){
            var scope=cf.Children(attach);
            // The long file name, then the short file name, then the display name; "attachment"
            // when none is stored.
            string name=MsgString(cf,scope,"3707")??MsgString(cf,scope,"3704")??MsgString(cf,scope,"3001")??"attachment";
            byte[] b=MsgBinary(cf,scope,"3701"); // PR_ATTACH_DATA_BIN
            if(b==null){ embedded++; continue; } //an email with its own email inside it
            got.Add((name,b));
        }
        return got;
    }

    // The whole of an email out of a .msg as text: one header per line, a blank line,
    // then the body, in the order and with the words a reader of the email itself expects.
    string MsgToText(string path){
        // The whole file is read into memory, and the root entry is always the first in the
        // directory.
        var cf=new CompoundFile(File.ReadAllBytes(path));
        var top=cf.Children(cf.Entries[0]);
        var sb=new System.Text.StringBuilder();
        // The display name stands apart from the address, so both can appear in the FROM line.
        string disp=MsgString(cf,top,"0C1A"), addr=new[]{MsgString(cf,top,"5D01"),MsgString(cf,top,"5D02"),MsgString(cf,top,"0C1F")}.FirstOrDefault(isAddr);
        // of the sender's address properties, take the first that really reads as an
        // e-mail address, rather than calling something else the address
        bool isAddr(string s)=>s!=null && Regex.IsMatch(s.Trim(),@"^[^@\s/<>]+@[^@\s/<>]+\.[^@\s/<>]+$");
        string who=disp??addr;
        // "Name <address>" only when the two differ, so a display name that already is the address
        // is not shown twice.
        if(disp!=null && addr!=null && disp!=addr) who=disp+" <"+addr+">";
        if(who!=null) sb.AppendLine("FROM: "+who);
        string to=MsgString(cf,top,"0E04"), cc=MsgString(cf,top,"0E03");
        if(!string.IsNullOrEmpty(to)) sb.AppendLine("TO: "+to);
        if(!string.IsNullOrEmpty(cc)) sb.AppendLine("CC: "+cc);
        var date=MsgDate(cf,top);
        // Invariant culture keeps the day and month names in English whatever the machine's
        // locale.
        if(date!=null) sb.AppendLine("DATE: "+date.Value.ToString("ddd d MMM yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture));
        sb.AppendLine("SUBJECT: "+(MsgString(cf,top,"0037")??"(no subject)"));
        var atts=MsgAttachments(cf,top,out int embedded);
        // The count includes embedded emails, which have no file names and are listed by a
        // placeholder.
        if(atts.Count>0 || embedded>0) sb.AppendLine($"ATTACHMENTS ({atts.Count+embedded}): "+string.Join(", ",atts.Select(a=>a.Name).Concat(Enumerable.Repeat("(an attached email)",embedded)))+" - right-click saves them");
        sb.AppendLine();
        string body=MsgString(cf,top,"1000");
        // The HTML body is used only when there is no plain-text body.
        if(string.IsNullOrWhiteSpace(body)){
            //the HTML of the email, in its own code page, as stored in PR_BODY_HTML
            byte[] h=MsgBinary(cf,top,"1013");
            var page=System.Text.Encoding.UTF8;
            // The code page property, if present and known, decodes the HTML; an unknown code page
            // throws and UTF-8 stays.
            try{ int cp=MsgInt(cf,top,0x3FDE0003); if(cp>0) page=System.Text.Encoding.GetEncoding(cp); }catch{}
            // Without binary HTML, the property is tried again as a string.
            string html=h!=null?page.GetString(h):MsgString(cf,top,"1013");
            if(!string.IsNullOrWhiteSpace(html)) body=HtmlToText(html);
        }
        sb.Append(string.IsNullOrWhiteSpace(body)
            ?"(the text of this email is only in Outlook's own RTF form, which is not read here)"
            :body.Trim());
        return sb.ToString();
    }

    // the attachments of an email saved into a folder of their own under the downloads
    // folder, each marked as coming from the internet so it gets scanned, and that folder
    // put in the queue without starting anything on its own.
    void SaveEmailAttachments(string path){
        // Returns at once when another document job is running, so two saves never overlap.
        if(!BeginDocJob("attachments","SAVING THE ATTACHMENTS")) return;
        Task.Run(()=>{
            string folder=null, error=null;
            int saved=0, all=0;
            try{
                List<(string Name,byte[] Bytes)> atts;
                string subj;
                if(path.EndsWith(".msg",StringComparison.OrdinalIgnoreCase)){
                    var cf=new CompoundFile(File.ReadAllBytes(path)); var top=cf.Children(cf.Entries[0]);
                    atts=MsgAttachments(cf,top,out _); subj=MsgString(cf,top,"0037");
                } else {
                    // Latin-1 maps each byte to one char, so 8-bit bodies and headers survive and
                    // can be turned back into bytes exactly.
                    var eml=File.ReadAllText(path,System.Text.Encoding.Latin1);
                    atts=EmlAttachments(eml);
                    subj=SplitMime(eml).Item1.TryGetValue("Subject",out var s)?DecodeMimeWords(Raw8Bit(s)):null;
                }
                // Thrown so the empty case reaches the UI as a message through the same path as
                // any failure.
                if(atts.Count==0) throw new Exception("this email has no attachments");
                all=atts.Count;
                string name=SafeName(string.IsNullOrWhiteSpace(subj)?Path.GetFileNameWithoutExtension(path):subj);
                // The minute stamp plus a counter keeps a second save of the same email from
                // landing in the first folder.
                folder=Path.Combine(downloadsDir,$"Attachments from {name} {DateTime.Now:yyyy-MM-dd HHmm}");
                int n=2;
                while(Directory.Exists(folder)) folder=Path.Combine(downloadsDir,$"Attachments from {name} {DateTime.Now:yyyy-MM-dd HHmm} {n++}");
                Directory.CreateDirectory(folder);
                // Case is ignored, as it is by Windows, so "A.pdf" and "a.pdf" cannot overwrite
                // each other.
                var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(var (attName,bytes) in atts){
                    string fileName=SafeFileName(attName,"attachment");
                    string unique=fileName; int m=2;
                    while(!used.Add(unique)) unique=$"{Path.GetFileNameWithoutExtension(fileName)} {m++}{Path.GetExtension(fileName)}";
                    string dest=Path.Combine(folder,unique);
                    File.WriteAllBytes(dest,bytes);
                    // The alternate data stream marks the file as from the internet zone; on
                    // drives without streams this fails and the file is kept anyway.
                    try{ if(Path.DirectorySeparatorChar=='\\') File.WriteAllText(dest+":Zone.Identifier","[ZoneTransfer]\r\nZoneId=3\r\n"); }catch{}
                    saved++;
                }
            }catch(Exception ex){ error=ex.Message; }
            // Copies for the UI callback, which runs later on the UI thread.
            string done=folder; int savedCount=saved, allCount=all;
            // BeginInvoke throws once the form is gone; the result is then dropped.
            try{ BeginInvoke(new Action(()=>{
                EndDocJob();
                // A failure with nothing saved only reports; a part-save still queues the folder.
                if(error!=null && savedCount==0){ AddLog("[ATTACHMENTS] "+error); ShowOverrideMarquee(error.ToUpperInvariant(),5000); return; }
                if(error!=null) AddLog("[ATTACHMENTS] stopped: "+error);
                AddLog($"[ATTACHMENTS] {savedCount} of {allCount} saved to {done}");
                ShowOverrideMarquee(savedCount<allCount?$"ONLY {savedCount} OF {allCount} ATTACHMENTS SAVED - SEE LOG":$"{savedCount} ATTACHMENT(S) SAVED - THEY ARE IN THE QUEUE (DEFENDER CAN SCAN THEM)",6000);
                // A budget of 0 queues the folder without starting playback.
                autoStartBudget=0; QueueUrlOrPath(done);
            })); }catch{}
        });
    }

    // the attachments of an .eml: walk the MIME, past any nested multiparts, to every
    // part that says attachment (or is a named file and not text) and undo its
    // Content-Transfer-Encoding.
    static List<(string,byte[])> EmlAttachments(string eml){
        var atts=new List<(string,byte[])>();
        void Walk(string part,int depth){
            // The depth cap keeps a crafted email from recursing without end.
            if(depth>8) return; // multiparts nested deeper than this are not followed
            var (headers,body)=SplitMime(part);
            string type=headers.TryGetValue("Content-Type",out var ct)?ct:"text/plain";
            string disp=headers.TryGetValue("Content-Disposition",out var cd)?cd:"";
            var boundary=Regex.Match(type,"boundary=\"?([^\";]+)",RegexOptions.IgnoreCase);
            if(type.StartsWith("multipart/",StringComparison.OrdinalIgnoreCase) && boundary.Success){
                // The text before the first boundary is the preamble and is skipped; the part
                // starting "--" follows the closing boundary.
                foreach(var p in body.Split(new[]{"--"+boundary.Groups[1].Value},StringSplitOptions.None).Skip(1).Where(p=>!p.StartsWith("--")))
                    Walk(p.TrimStart('\n','\r'),depth+1);
                return;
            }
            string name=MimeFileName(disp,type);
            // A part is taken when it says attachment, or when it is named and not text, so inline
            // named images count but a named text body does not.
            if(!(disp.StartsWith("attachment",StringComparison.OrdinalIgnoreCase)
                 || (name.Length>0 && !type.StartsWith("text/",StringComparison.OrdinalIgnoreCase)))) return;
            string enc=headers.TryGetValue("Content-Transfer-Encoding",out var e)?e.ToLowerInvariant():"";
            byte[] bytes;
            // Whitespace is stripped because base64 bodies are wrapped across lines.
            try{ bytes=enc=="base64"?Convert.FromBase64String(Regex.Replace(body,@"\s",""))
                      :enc=="quoted-printable"?QuotedPrintable(body)
                      :System.Text.Encoding.Latin1.GetBytes(body); }catch{ return; }
            // Raw8Bit and DecodeMimeWords turn a raw or encoded-word name into readable text.
            atts.Add((DecodeMimeWords(Raw8Bit(name.Length>0?name:"attachment")),bytes));
        }
        Walk(eml,0);
        return atts;
    }
    // the name the sender called the file: the filename* (RFC 5987, with the charset
    // named up front) if there is one, because that is the long and unicode one, and
    // after it a plain filename= or the name= on the content type
    internal static string MimeFileName(string disp,string ctype){
        // Both headers are searched as one string, so Content-Disposition values are met first.
        string both=disp+";"+ctype;
        // The starred pieces are taken from one header only, the disposition's where it has them,
        // so the same name written in both is not joined to itself.
        string starRx=@"(?:file)?name\*(\d+)?\*?=""?([^"";]+)";
        var star=Regex.Matches(disp,starRx,RegexOptions.IgnoreCase).Cast<Match>().ToList();
        if(star.Count==0) star=Regex.Matches(ctype,starRx,RegexOptions.IgnoreCase).Cast<Match>().ToList();
        if(star.Count>0){
            // Continuation pieces such as filename*0, filename*1 are joined in number order; a
            // piece without a number counts as 0.
            string v=string.Concat(star.OrderBy(m=>m.Groups[1].Success?int.Parse(m.Groups[1].Value):0).Select(m=>m.Groups[2].Value));
            // The charset'language'value form, e.g. "utf-8''na%C3%AFve.txt"; an empty charset
            // means UTF-8.
            var parts=Regex.Match(v,@"^([^']*)'[^']*'(.*)$");
            try{ return parts.Success
                ?((parts.Groups[1].Value.Length>0?System.Text.Encoding.GetEncoding(parts.Groups[1].Value):System.Text.Encoding.UTF8)
                    .GetString(System.Web.HttpUtility.UrlDecodeToBytes(parts.Groups[2].Value)))
                :Uri.UnescapeDataString(v); }catch{ return v; }
        }
        // A plain filename= is found before a name= because Content-Disposition comes first in the
        // joined string.
        var m2=Regex.Match(both,@"(?:file)?name=""?([^"";]+)",RegexOptions.IgnoreCase);
        return m2.Success?m2.Groups[1].Value.Trim():"";
    }

    // the bytes of a storage medium (a STGMEDIUM, which may hand over a global memory
    // block, a stream, or a whole storage that is copied into a docfile in memory), up to 500 MB
    static byte[] MediumBytes(System.Runtime.InteropServices.ComTypes.STGMEDIUM med){
        switch(med.tymed){
        case System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL:
            IntPtr p=GlobalLock(med.unionmember);
            // The global block is refused over 500 MB, since its length must fit the int the copy
            // takes.
            try{ long n=(long)GlobalSize(med.unionmember); if(n>500L<<20) throw new InvalidDataException("over 500 MB");
                var b=new byte[n]; System.Runtime.InteropServices.Marshal.Copy(p,b,0,(int)n); return b;
            }finally{ GlobalUnlock(med.unionmember); }
        case System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM:
            var s=(System.Runtime.InteropServices.ComTypes.IStream)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(med.unionmember);
            try{ var ms=new MemoryStream(); var buf=new byte[65536]; nint got=System.Runtime.InteropServices.Marshal.AllocCoTaskMem(4);
                // The byte count comes back through the unmanaged int; 0 means the stream has
                // ended.
                try{ while(true){ s.Read(buf,buf.Length,got); int n=System.Runtime.InteropServices.Marshal.ReadInt32(got); if(n<=0) break;
                        ms.Write(buf,0,n); if(ms.Length>500L<<20) throw new InvalidDataException("over 500 MB"); }
                }finally{ System.Runtime.InteropServices.Marshal.FreeCoTaskMem(got); }
                return ms.ToArray();
            }finally{ System.Runtime.InteropServices.Marshal.ReleaseComObject(s); }
        case System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTORAGE:
            var src=(IStorage)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(med.unionmember);
            ILockBytes lk=null; IStorage dst=null;
            try{ System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(IntPtr.Zero,true,out lk));
                // a new docfile in memory, read-write and not shared, to copy the storage into
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(StgCreateDocfileOnILockBytes(lk,0x1012u,0,out dst));
                // Commit and Flush come before Stat, so the size and bytes read include all of the
                // copy.
                src.CopyTo(0,null,IntPtr.Zero,dst); dst.Commit(0); lk.Flush();
                lk.Stat(out var st,1);
                var b=new byte[st.cbSize]; lk.ReadAt(0,b,b.Length,out _);
                return b;
            }finally{ if(dst!=null) System.Runtime.InteropServices.Marshal.ReleaseComObject(dst);
                if(lk!=null) System.Runtime.InteropServices.Marshal.ReleaseComObject(lk);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(src); }
        }
        // Any other medium type gives null, which the caller skips.
        return null;
    }

    // a drag off something that only exists outside of Explorer (an email, an archive's
    // contents, a download not finished yet) reaches WinForms's DataObject as
    // "FileGroupDescriptorW": a block of fixed-size records, one per file, followed by
    // the contents of each one, fetched by position through the IDataObject the OLE
    // drag hands over, because there are no paths to copy.
    // FILEDESCRIPTOR is 592 bytes: dwFlags 4, clsid 16, sizel 8, pointl 8, dwFileAttributes
    //   4, ftCreationTime/ftLastAccessTime/ftLastWriteTime 8 each, nFileSizeHigh/Low 4 each
    // then cFileName WCHAR[260] (520 bytes).
    bool TryDropVirtualFiles(IDataObject data){
        try{
            if(!data.GetDataPresent("FileGroupDescriptorW")) return false;
            var names=new List<string>(); var sizes=new List<long>();
            if(data.GetData("FileGroupDescriptorW") is MemoryStream desc){
                byte[] b=desc.ToArray();
                // The record count comes first; at most 500 records are read, and a short buffer
                // stops the loop.
                int n=b.Length>=4?BitConverter.ToInt32(b,0):0;
                for(int i=0;i<n && i<500;i++){
                    int o=4+i*592; if(o+592>b.Length) break;
                    string name=System.Text.Encoding.Unicode.GetString(b,o+72,520);
                    int end=name.IndexOf('\0'); names.Add(end>=0?name.Substring(0,end):name);
                    //the file size, when FD_FILESIZE says the descriptor carries one:
                    //nFileSizeHigh and nFileSizeLow at offsets 64 and 68
                    bool has=(BitConverter.ToUInt32(b,o)&0x40u)!=0;
                    // The 64-bit size is high word shifted left 32, OR the low word; -1 means no
                    // size was given.
                    sizes.Add(has?((long)BitConverter.ToUInt32(b,o+64)<<32|BitConverter.ToUInt32(b,o+68)):-1L);
                }
            }
            if(names.Count==0) return false;
            // a link dragged from a browser arrives as .url shortcuts with the link itself
            // beside them; those are left to the URL drop, which takes the link
            if(names.All(n=>n.EndsWith(".url",StringComparison.OrdinalIgnoreCase)) &&
                (data.GetDataPresent("UniformResourceLocatorW") ||
                 data.GetDataPresent("UniformResourceLocator") ||
                 data.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText)))
                return false;
            // each file's contents are taken through the COM IDataObject, saved into a
            // folder of its own under the downloads folder and put in the queue
            var dataRef=data as System.Runtime.InteropServices.ComTypes.IDataObject;
            if(dataRef==null) return false;
            // Seconds in the name keep two drops in the same minute apart.
            string dest=Path.Combine(downloadsDir,$"Dropped {DateTime.Now:yyyy-MM-dd HHmmss}");
            var got=new List<string>();
            // FileContents is a registered clipboard format, so its id comes from
            // DataFormats; lindex picks the file
            short fileContentsFormat=(short)System.Windows.Forms.DataFormats.GetFormat("FileContents").Id;
            for(int i=0;i<names.Count;i++){
                var fmt=new System.Runtime.InteropServices.ComTypes.FORMATETC{
                    cfFormat=fileContentsFormat,
                    dwAspect=System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT,
                    lindex=i, ptd=IntPtr.Zero,
                    tymed=System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL
                        | System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM
                        | System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTORAGE};
                System.Runtime.InteropServices.ComTypes.STGMEDIUM med=default; bool have=false;
                try{
                    // The medium is released only if GetData returned, because a failed call hands
                    // over nothing to free.
                    dataRef.GetData(ref fmt,out med); have=true;
                    byte[] bytes=MediumBytes(med);
                    if(bytes==null) continue;
                    //a memory block can be larger than the file: the descriptor's size cuts it back
                    if(sizes[i]>=0 && sizes[i]<bytes.Length) Array.Resize(ref bytes,(int)sizes[i]);
                    // The folder is created only once a file has content, so a drop that gives
                    // nothing leaves no empty folder.
                    Directory.CreateDirectory(dest);
                    string fileName=SafeFileName(names[i],"dropped item");
                    string path=Path.Combine(dest,fileName);
                    // Files of the same name in one drop get " 2", " 3" added rather than
                    // overwriting.
                    for(int k=2;File.Exists(path);k++) path=Path.Combine(dest,Path.GetFileNameWithoutExtension(fileName)+" "+k+Path.GetExtension(fileName));
                    File.WriteAllBytes(path,bytes);
                    try{ if(Path.DirectorySeparatorChar=='\\') File.WriteAllText(path+":Zone.Identifier","[ZoneTransfer]\r\nZoneId=3\r\n"); }catch{}
                    got.Add(path);
                }catch(Exception ex){ AddLog("[DROP] could not take "+names[i]+" out of the drag: "+ex.Message); }
                finally{ // the medium GetData handed over is released here
                    if(have) ReleaseStgMedium(ref med);
                }
            }
            if(got.Count==0) return false;
            AddLog($"[DROP] {got.Count} item(s) saved from the drag into {dest}");
            // A budget of 1 lets one of the queued items start on its own.
            autoStartBudget=1; foreach(var g in got) QueueUrlOrPath(g);
            return true;
        }catch(Exception ex){ AddLog("[DROP] "+ex.Message); return false; }
    }

    // a URL that looks like a feed: an .rss/.xml/.atom file, a /feed or /rss path,
    // a feed(s). host, an rss path part, or "podcast" anywhere in it
    static bool LooksLikeFeedUrl(string url)=>
        Regex.IsMatch(url??"",@"\.(rss|xml|atom)(\?|#|$)|/(feed|rss)/?(\?|#|$)|//feeds?\.|[/.]rss[/.]|podcast",RegexOptions.IgnoreCase);

    static string WebUrlOrNull(string raw){
        if(!Uri.TryCreate((raw??"").Trim(),UriKind.Absolute,out var u) ||
            (u.Scheme!=Uri.UriSchemeHttp && u.Scheme!=Uri.UriSchemeHttps)) return null;
        return u.AbsoluteUri;
    }

    // what a podcast writes as iTunes' duration: seconds, or minutes:seconds, or hours:
    // minutes:seconds; 0 when it is missing or not made of numbers
    static int ParseItunesDuration(string d){
        if(string.IsNullOrWhiteSpace(d)) return 0;
        int s=0;
        foreach(string p in d.Trim().Split(':')){
            // Any part that is not a number gives 0 for the whole; "1:02:03" gives 3723 seconds.
            if(!int.TryParse(p,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out int n)) return 0;
            s=s*60+n;
        }
        return s;
    }

    // A podcast feed, episode by episode: an `rss` channel whose items each have an
    // `enclosure` whose `url` is the episode, with its title, its pubDate and its
    // `<itunes:duration>` (looked up by the itunes namespace, not the prefix), or an
    // Atom feed whose entries carry the episode in a `link rel="enclosure"`, dated by
    // `published` (or `updated`). Text that is neither gives (null,null); at most 100
    // episodes are taken.
    static (string Title,List<(string Title,string Url,DateTime? Published,int Duration)> Items) ParsePodcastFeed(string body){
        // Only the first 4000 characters are checked for a root tag, so other text is turned away
        // without being parsed.
        if(!Regex.IsMatch(body.Length>4000?body.Substring(0,4000):body,"<(rss|feed)[\\s>]",RegexOptions.IgnoreCase)) return (null,null);
        // DTDs are ignored and no resolver is set, so the feed pulls in no outside entities or
        // files.
        XmlReaderSettings xrs=new XmlReaderSettings(); xrs.DtdProcessing=DtdProcessing.Ignore; xrs.XmlResolver=null;
        System.Xml.Linq.XDocument doc;
        using(var sr=new StringReader(body)) using(var rd=XmlReader.Create(sr,xrs)) doc=System.Xml.Linq.XDocument.Load(rd);
        var itunes=(System.Xml.Linq.XNamespace)"http://www.itunes.com/dtds/podcast-1.0.dtd";
        var atom=(System.Xml.Linq.XNamespace)"http://www.w3.org/2005/Atom";
        var items=new List<(string Title,string Url,DateTime? Published,int Duration)>();
        var root=doc.Root; string title;
        if(root.Name.LocalName=="rss"){
            var ch=root.Element("channel"); title=(string)ch?.Element("title")??"Podcast";
            foreach(var it in (ch?.Elements("item")) ?? Enumerable.Empty<System.Xml.Linq.XElement>()){
                // Items without an http or https enclosure are not episodes and are skipped.
                string u=WebUrlOrNull((string)it.Element("enclosure")?.Attribute("url")); if(u==null) continue;
                // pubDate is RFC 822 ("Sun, 13 Apr 2008 09:46:51 UT"): the day name is taken
                // off and a letter zone turned into its offset (an unknown one into +0000)
                // so DateTime.TryParse reads it
                var date=DateTime.TryParse(Regex.Replace(Regex.Replace((string)it.Element("pubDate")??"",@"^\s*[A-Za-z]{3,9},?\s*",""),@"\s([A-Z]{1,4})$",m=>" "+(RssZones.TryGetValue(m.Groups[1].Value,out var z)?z:"+0000")),
                    System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AdjustToUniversal,out DateTime d)?d:(DateTime?)null;
                items.Add((((string)it.Element("title")??"Episode").Trim(),u.Trim(),date,ParseItunesDuration((string)it.Element(itunes+"duration"))));
                if(items.Count>=100) break;
            }
        } else {
            title=(string)root.Element(atom+"title")??"Podcast";
            foreach(var en in root.Elements(atom+"entry")){
                // Only the first link with rel="enclosure" is used per entry.
                string u=WebUrlOrNull((string)en.Elements(atom+"link").FirstOrDefault(l=>(string)l.Attribute("rel")=="enclosure")?.Attribute("href")); if(u==null) continue;
                var date=DateTime.TryParse((string)en.Element(atom+"published")??(string)en.Element(atom+"updated"),
                    System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AdjustToUniversal,out DateTime d2)?d2:(DateTime?)null;
                // Atom has no duration here, so 0 is used.
                items.Add((((string)en.Element(atom+"title")??"Episode").Trim(),u.Trim(),date,0));
                if(items.Count>=100) break;
            }
        }
        return (title.Trim(),items);
    }
}
}
