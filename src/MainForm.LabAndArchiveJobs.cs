using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace WinampEverything
{
    public partial class MainForm : Form
    {
        // ============================================================
        // IMAGE LAB + ARCHIVE DECK
        // ------------------------------------------------------------
        // IMAGE LAB: loads a still, applies the raster filter, exports
        //            a fresh raster without metadata.
        //
        // ARCHIVE DECK: packs files AND folders (zip or tar.gz), or
        //            extracts an archive into a new folder.
        // ============================================================

        /// <summary>Image Lab job: filter the pixels, export with NO EXIF.</summary>
        private void RunImageLabJob(QueueItem item)
        {
            activeJobId = item.Id; jobCancelled = false;
            playState = "PLAY";
            livePhase = "IMAGE DSP";
            livePercent = 25;
            item.Status = "WORKING";
            string fmt = imageFormats[imageFmtIdx];
            System.IO.Path.GetFileNameWithoutExtension(item.Url);
            string outPath = UniqueOut(BaseWithoutOurSuffix(item.Url), "EQ", fmt);
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    // A previous output, when present, is filtered instead of the original, so
                    // repeated runs stack on the last result rather than the source.
                    string src = (!string.IsNullOrEmpty(item.OutputFilePath) && System.IO.File.Exists(item.OutputFilePath)) ? item.OutputFilePath : item.Url;
                    using (Bitmap bmp = LoadOrientedBitmap(src))
                    {
                        int pct = GetImgScalePct();
                        // Integer math truncates before the 16-pixel floor: 1000 px at 33 percent
                        // gives 330, while 40 px at 10 percent gives 4 and is raised to 16.
                        int tw = Math.Max(16, bmp.Width * pct / 100);
                        int th = Math.Max(16, bmp.Height * pct / 100);  // resize is always aspect-locked
                        bool isIco = fmt == "ico";
                        // ICO scales the longer side to exactly 256 so the frame fits the 256
                        // square it is centred on; a 512x256 source becomes 256x128, and the scale
                        // percentage is ignored.
                        if (isIco) { double r = 256.0 / Math.Max(bmp.Width, bmp.Height); tw = Math.Max(1, (int)Math.Round(bmp.Width * r)); th = Math.Max(1, (int)Math.Round(bmp.Height * r)); }
                        using (Bitmap filtered = RenderFilteredExport(bmp, tw, th))
                        using (Bitmap final = isIco ? CenterOnSquare(filtered, 256) : ((Bitmap)filtered.Clone()))
                        {
                            // Re-encode pixels ONLY; the .Save() call drops every metadata
                            // item (EXIF / GPS / ICC / creator tags). That IS the strip.
                            if (fmt == "png" || fmt == "webp")
                                final.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);   // GDI+ has no WebP encoder; the PNG is converted below
                            else if (fmt == "jpg")
                            {
                                System.Drawing.Imaging.ImageCodecInfo jpegC = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                                using (var ep = new System.Drawing.Imaging.EncoderParameters(1)) { ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)GetImgQuality()); final.Save(outPath, jpegC, ep); }
                            }
                            else if (fmt == "bmp")
                                final.Save(outPath, System.Drawing.Imaging.ImageFormat.Bmp);
                            else if (fmt == "gif")
                                final.Save(outPath, System.Drawing.Imaging.ImageFormat.Gif);
                            else if (fmt == "ico")
                                SaveBitmapAsValidIco(final, outPath);   // ICO = one PNG entry in an icon container
                        }
                    }
                    if (fmt == "webp")   // real WebP via FFmpeg; only on failure does PNG stand in
                    {
                        // FFmpeg reads the PNG from a temp name so the final WebP path is free for
                        // it to write; the temp is removed on both success and failure paths.
                        string tmp = outPath + ".tmp.png"; System.IO.File.Move(outPath, tmp);
                        var tsi = new ProcessStartInfo("ffmpeg") { CreateNoWindow = true, UseShellExecute = false };
                        foreach (string a in new[] { "-y", "-i", tmp, "-quality", GetImgQuality().ToString(), outPath }) tsi.ArgumentList.Add(a);
                        RunWithTimeout(tsi, 60000, out string wLog, out bool wHung);
                        // An exit code is not trusted here; only a non-empty file at the target
                        // counts as a real WebP, which also covers a run killed by the one-minute
                        // timeout.
                        bool webpOk = File.Exists(outPath) && new FileInfo(outPath).Length > 0;
                        if (!webpOk)
                        {
                            // Never claim the WebP format when no real WebP came
                            // out. The PNG stand-in lands under a .png NAME so a WebP
                            // filter sees it for exactly what it is — a file never keeps
                            // an extension that lies about what's inside it.
                            try { File.Delete(outPath); } catch { }
                            string pngPath = System.IO.Path.ChangeExtension(outPath, ".png");
                            int n = 2;
                            while (File.Exists(pngPath)) pngPath = System.IO.Path.ChangeExtension(outPath, null) + " " + (n++) + ".png";
                            File.Move(tmp, pngPath);
                            AddLog("[IMAGE] WebP encode failed" + (wHung ? " (over a minute)" : "") + "; kept it as PNG: " + LastLine(wLog));
                            outPath = pngPath;
                        }
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                    item.Status = "READY";
                    item.Progress = 100;
                    livePercent = 100;
                    // The queue is a UI-bound list, so the new entry is added on the form thread;
                    // the rest of this job still runs on the worker.
                    BeginInvoke(new Action(delegate
                    {
                        var newItem = new QueueItem { Title = System.IO.Path.GetFileName(outPath), Url = outPath, OutputFilePath = outPath, IsLocal = true, Category = DeckCategory.Image, Status = "READY", Progress = 100 };
                        // The result lands right after its source item; Math.Min keeps the index
                        // in range, and if the source was removed IndexOf gives -1 so it lands at
                        // the top.
                        queue.Insert(Math.Min(queue.Count, queue.IndexOf(item) + 1), newItem);
                        SelectQueueItem(queue.IndexOf(newItem));
                    }));
                    System.Media.SystemSounds.Asterisk.Play();
                    AddLog("[IMAGE SAVED] " + System.IO.Path.GetFileName(outPath) + " (EXIF stripped — fresh raster)");
                    ShowOverrideMarquee("EXPORTED (NO EXIF): " + System.IO.Path.GetFileName(outPath), 3000);
                }
                catch (Exception ex)
                {
                    item.Status = "ERROR";
                    AddLog("[IMAGE ERR] " + ex.Message);
                }
                finally
                {
                    // Cleared in finally so a failed export still frees the deck for the next job.
                    activeJobId = null;
                    playState = "STOP";
                }
            });
        }
        private void SaveBitmapAsValidIco(Bitmap bmp, string icoPath)
        {
            using (var ms = new MemoryStream())
            {
                // The PNG is built in memory first because its length has to be written into the
                // directory entry before the payload.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] pngBytes = ms.ToArray();
                using (var fs = new FileStream(icoPath, FileMode.Create))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write((short)0);      // Reserved
                    bw.Write((short)1);      // Type (1 = ICON)
                    bw.Write((short)1);      // One entry
                    // A zero byte means 256 in the icon format, which is why ICO exports are
                    // forced to a 256 square.
                    bw.Write((byte)0);       // Width (0 = 256)
                    bw.Write((byte)0);       // Height (0 = 256)
                    bw.Write((byte)0);       // Color Count
                    bw.Write((byte)0);       // Reserved
                    bw.Write((short)1);      // Color Planes
                    bw.Write((short)32);     // Bits Per Pixel
                    bw.Write(pngBytes.Length); // Size of the PNG payload
                    // The 22 counts the 6-byte header plus one 16-byte directory entry; adding a
                    // second entry would shift the payload and this offset must grow by 16 per
                    // entry.
                    bw.Write(22);            // Offset (6 bytes header + 16 bytes directory entry = 22)
                    bw.Write(pngBytes);      // Write raw PNG data inside the ICO container
                }
            }
        }
        private void RunArchiveJob(QueueItem item)
        {
            activeJobId = item.Id;
            playState = "PLAY";
            livePhase = "ARCHIVE IO";
            livePercent = 30;
            item.Status = "WORKING";
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    string fmt = archiveFormats[archiveFmtIdx];

                    // EXTRACT: an archive item unpacks into a fresh folder in the
                    // downloads folder instead of being packed again.
                    if (fmt == "extract" && File.Exists(item.Url))
                    {
                        // Trailing separators are trimmed so a folder path still yields its own
                        // name rather than an empty one.
                        string extractName = System.IO.Path.GetFileNameWithoutExtension(item.Url.TrimEnd(new[] { '\\', '/' }));
                        string dest = System.IO.Path.Combine(downloadsDir, extractName + "_Extracted");
                        int en = 2;
                        while (Directory.Exists(dest) || File.Exists(dest)) dest = System.IO.Path.Combine(downloadsDir, extractName + "_Extracted " + (en++));
                        Directory.CreateDirectory(dest);
                        string eErr = ExtractArchive(item.Url, dest, true);
                        // ExtractArchive reports failure by returning a message rather than
                        // throwing; turning it into an exception routes it to the ERROR status
                        // below.
                        if (eErr != null) throw new Exception(eErr);
                        item.OutputFilePath = dest;
                        item.Status = "READY";
                        AddLog("[EXTRACTED] -> " + dest);
                        ShowOverrideMarquee("EXTRACTED TO: " + System.IO.Path.GetFileName(dest), 3000);
                        // The seventh archive setting acts as an on/off switch, with 0.5 as the
                        // threshold between off and on.
                        if (archiveEq[6] >= 0.5f) ShowInExplorer(dest);
                    }
                    else
                    {
                    string rawBase = System.IO.Path.GetFileNameWithoutExtension(item.Url.TrimEnd(new[] { '\\', '/' }));
                    string ext = fmt == "tar.gz" ? "tar.gz" : "zip";
                    string outPath = System.IO.Path.Combine(downloadsDir, rawBase + "." + ext);
                    int n = 2;
                    // The same uniqueness rule as extraction: "song.zip" taken becomes "song
                    // 2.zip", then "song 3.zip".
                    while (File.Exists(outPath) || Directory.Exists(outPath)) { outPath = System.IO.Path.Combine(downloadsDir, $"{rawBase} {n}.{ext}"); n++; }

                    // The 0 to 9 level folds into three tiers: 0 stores, 1 to 6 is Optimal, 7 and
                    // up is SmallestSize. The level is not passed to tar.
                    CompressionLevel level = GetZipLevel() == 0 ? CompressionLevel.NoCompression : (GetZipLevel() < 7 ? CompressionLevel.Optimal : CompressionLevel.SmallestSize);
                    if (fmt == "tar.gz")
                    {
                        string parent = System.IO.Path.GetDirectoryName(item.Url.TrimEnd(new[] { '\\', '/' }));
                        string folderName = System.IO.Path.GetFileName(item.Url.TrimEnd(new[] { '\\', '/' }));
                        // The system tar, found the way the other tools are (tools folder, then PATH).
                        var tarStart = new ProcessStartInfo(TarExe() ?? "tar") { CreateNoWindow = true, UseShellExecute = false };
                        // Using -C on the parent packs the item under its own name only, without
                        // the full source path inside the archive.
                        foreach (string a in new[] { "-czf", outPath, "-C", parent, folderName }) tarStart.ArgumentList.Add(a);
                        using (Process tp = Process.Start(tarStart))
                        {
                            // Publishing the process lets StopActiveJob kill it; it is cleared
                            // after exit so a later STOP does not target a finished process.
                            activeProcess = tp;            // lets STOP kill the packer
                            tp.WaitForExit();
                            activeProcess = null;
                            if (tp.ExitCode != 0 || !File.Exists(outPath))
                            {
                                try { File.Delete(outPath); } catch { }   // never leave a half-written archive to masquerade as finished
                                // A non-zero exit after STOP is reported as "stopped" rather than
                                // as a tar failure.
                                throw new Exception(jobCancelled ? "stopped" : $"tar could not pack it (exit {tp.ExitCode})");
                            }
                        }
                    }
                    else
                    {
                        // Folder zips leave out the base folder, so entries sit at the archive
                        // root; a single file becomes one entry under its own name. A path that is
                        // neither leaves no archive, and the item goes to ERROR.
                        if (Directory.Exists(item.Url))
                            ZipFile.CreateFromDirectory(item.Url, outPath, level, includeBaseDirectory: false);
                        else if (File.Exists(item.Url))
                            using (var za = ZipFile.Open(outPath, ZipArchiveMode.Create))
                                za.CreateEntryFromFile(item.Url, System.IO.Path.GetFileName(item.Url), level);
                        else throw new FileNotFoundException("nothing to pack at " + item.Url);
                    }

                    item.OutputFilePath = outPath;
                    item.Status = "READY";
                    AddLog("[ARCHIVED] Created " + System.IO.Path.GetFileName(outPath));
                    ShowOverrideMarquee("CREATED ARCHIVE: " + System.IO.Path.GetFileName(outPath), 3000);
                    }

                    livePercent = 100;
                    System.Media.SystemSounds.Asterisk.Play();
                }
                catch (Exception ex)
                {
                    item.Status = "ERROR";
                    AddLog("[ARCHIVE ERR] " + ex.Message);
                }
                finally
                {
                    activeJobId = null;
                    playState = "STOP";
                }
            });
        }



        private void StopActiveJob(bool pauseOnly)
        {
            // Order matters: recording, then USB writing, then a child process, then a flagged
            // job; only the first active kind is stopped per press.
            if (recCapture != null) { StopLoopbackRecording(); return; }
            if (isoFlashing)
            {
                // The stick write is stopped through a .stop file beside its
                // progress file; it cannot be paused.
                if (pauseOnly) { ShowOverrideMarquee("A USB WRITE CAN'T PAUSE - STOP ENDS IT", 3000); return; }
                // The writer runs out of process and polls for this marker file, so the stop takes
                // effect at its next step, not immediately.
                try { if (!string.IsNullOrEmpty(isoFlashProgressPath)) File.WriteAllText(isoFlashProgressPath + ".stop", "stop"); } catch { }
                AddLog("[USB] Stopping the stick write at its next step...");
                ShowOverrideMarquee("STOPPING THE USB WRITE...", 4000);
                return;
            }
            // A running child process is killed; a job without a child
            // process is flagged cancelled.
            // A local copy: the job's worker may clear the field while this runs
            var proc = activeProcess;
            if (proc != null && !proc.HasExited)
            {
                // On a finish-mode conversion the STOP first asks FFmpeg to
                // quit on its own instead of killing it.
                if (stopIsFinish && TryQuitFfmpeg(proc)) return;
                // Flags are set before the kill so the job's failure path sees the cancel and
                // reports it as stopped.
                jobCancelled = true;
                jobPaused = pauseOnly;
                if (Environment.OSVersion.Platform == PlatformID.Unix) { try { proc.Kill(true); } catch { } return; }  // no taskkill: pkill -P, then the process
                // The /T switch kills the whole process tree so helpers the converter spawned do
                // not outlive it; the wait is capped at two seconds so the UI does not hang.
                try { var tk = new ProcessStartInfo(SysTool("taskkill.exe"), $"/PID {proc.Id} /T /F") { CreateNoWindow = true, UseShellExecute = false }; Process.Start(tk)?.WaitForExit(2000); } catch { }
            }
            else if (activeJobId != null)
            {
                // No process to kill — let it return on its own.
                jobCancelled = true;
            }
        }
    }
}
