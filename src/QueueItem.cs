using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading;
using System.Web;
using LibVLCSharp.Shared;
using NAudio.Wave;
using Timer = System.Windows.Forms.Timer;
using SpeechSynthesizer = System.Speech.Synthesis.SpeechSynthesizer;
using ZXing.Common;
using ZXing.Rendering;

namespace WinampEverything
{
    public class QueueItem
    {
        /// <summary>
        /// Generated once per instance as 32 hex digits with no dashes, so each queued item keeps a
        /// distinct key even when two items share a title or URL.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Title = "";
        public string Url = "";
        public bool TitleIsNote;
        public bool IsLocal;
        public bool IsDirectory;
        public bool IsBuiltin;
        /// <summary>
        /// A new item falls into the Interstitial category unless one is assigned.
        /// </summary>
        public DeckCategory Category = DeckCategory.Interstitial;
        /// <summary>
        /// A new item defaults to 1080 and 320 kbps until something else assigns a height and
        /// bitrate.
        /// </summary>
        public int Height = 1080;
        public int BitrateKbps = 320;
        /// <summary>
        /// Every item starts as QUEUED; the status is a free-form string, so any comparison against
        /// it must match this exact casing.
        /// </summary>
        public string Status = "QUEUED";
        public int DurationSec;
        public long FileSizeBytes;
        /// <summary>
        /// Starts at 0 for every new item; the shown code sets no upper limit on it.
        /// </summary>
        public double Progress = 0;
        public string OutputFilePath = "";
        public string SourceUrl = "";
        /// <summary>
        /// A value of -1 means no clip bound is set; any value of zero or more marks a start point
        /// in the source.
        /// </summary>
        public double ClipStart = -1;
        /// <summary>
        /// Same -1 sentinel as ClipStart, so a clip may set a start without an end, or an end
        /// without a start.
        /// </summary>
        public double ClipEnd = -1;
        public List<string> Links;
        public bool AutoStart;
        public bool IsEpisode;
        public bool IsFileLink;
        public string FromFolder;
        public List<PuckGame> PuckGames;
        public string OriginalPath;
        public string CueSheet;
    }

    public class SkinPalette
    {
        public string Name;
        public Color BgMain, BgPanel, BgDark;
        public Color BevelLight, BevelMid, BevelDark;
        public Color TitleStart, TitleMid, TitleEnd;
        /// <summary>
        /// LedDim is a very dark shade of the LedBright hue in every preset.
        /// </summary>
        public Color LedBright, LedDim;
        public Color PlSelected;

        /// <summary>
        /// Holds four presets in a fixed order, so index 0 is the base look; reordering them
        /// changes what any stored preset index points to.
        /// </summary>
        public static SkinPalette[] Presets = new[] {
            new SkinPalette {
                // Each TitleStart, TitleMid, TitleEnd triple runs dark, then bright, then mid,
                // giving one bright band in the middle of the title colours.
                Name = "Winamp 2.91 Base",
                BgMain = Color.FromArgb(41, 41, 57),
                BgPanel = Color.FromArgb(56, 56, 78),
                BgDark = Color.FromArgb(24, 24, 34),
                BevelLight = Color.FromArgb(115, 115, 148),
                BevelMid = Color.FromArgb(74, 74, 99),
                BevelDark = Color.FromArgb(14, 14, 20),
                TitleStart = Color.FromArgb(92, 67, 20),
                TitleMid = Color.FromArgb(230, 198, 101),
                TitleEnd = Color.FromArgb(140, 105, 38),
                LedBright = Color.FromArgb(0, 255, 0),
                LedDim = Color.FromArgb(0, 52, 0),
                PlSelected = Color.FromArgb(0, 0, 198)
            },
            new SkinPalette {
                Name = "Nucleo Matrix Green",
                BgMain = Color.FromArgb(16, 32, 20),
                BgPanel = Color.FromArgb(24, 48, 30),
                BgDark = Color.FromArgb(9, 18, 11),
                BevelLight = Color.FromArgb(58, 118, 75),
                BevelMid = Color.FromArgb(34, 72, 46),
                BevelDark = Color.FromArgb(6, 12, 8),
                TitleStart = Color.FromArgb(10, 65, 25),
                TitleMid = Color.FromArgb(57, 255, 100),
                TitleEnd = Color.FromArgb(18, 110, 42),
                LedBright = Color.FromArgb(57, 255, 20),
                LedDim = Color.FromArgb(0, 55, 15),
                PlSelected = Color.FromArgb(0, 95, 30)
            },
            new SkinPalette {
                Name = "CRT Amber Phosphor",
                BgMain = Color.FromArgb(38, 32, 24),
                BgPanel = Color.FromArgb(54, 45, 34),
                BgDark = Color.FromArgb(22, 18, 13),
                BevelLight = Color.FromArgb(118, 99, 75),
                BevelMid = Color.FromArgb(77, 64, 48),
                BevelDark = Color.FromArgb(15, 12, 8),
                TitleStart = Color.FromArgb(79, 50, 0),
                TitleMid = Color.FromArgb(255, 176, 0),
                TitleEnd = Color.FromArgb(145, 95, 0),
                LedBright = Color.FromArgb(255, 176, 0),
                LedDim = Color.FromArgb(56, 36, 0),
                PlSelected = Color.FromArgb(128, 77, 0)
            },
            new SkinPalette {
                Name = "Crimson Cyber 1999",
                BgMain = Color.FromArgb(43, 20, 24),
                BgPanel = Color.FromArgb(61, 28, 34),
                BgDark = Color.FromArgb(23, 9, 12),
                BevelLight = Color.FromArgb(128, 60, 72),
                BevelMid = Color.FromArgb(84, 36, 45),
                BevelDark = Color.FromArgb(16, 6, 8),
                TitleStart = Color.FromArgb(77, 9, 16),
                TitleMid = Color.FromArgb(255, 85, 102),
                TitleEnd = Color.FromArgb(145, 24, 36),
                LedBright = Color.FromArgb(255, 55, 70),
                LedDim = Color.FromArgb(60, 8, 14),
                PlSelected = Color.FromArgb(136, 0, 24)
            }
        };

    }
}
