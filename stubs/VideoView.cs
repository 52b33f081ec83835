// Stand-in for LibVLCSharp.WinForms.VideoView (that package is not served here): a plain
// Control whose own native window is handed to the MediaPlayer (XWindow under X11, Hwnd on
// Windows), so video renders inside it.
using System;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control
    {
        private MediaPlayer mediaPlayer;

        public VideoView()
        {
            BackColor = System.Drawing.Color.Black;
        }

        public MediaPlayer MediaPlayer
        {
            get => mediaPlayer;
            set
            {
                if (ReferenceEquals(mediaPlayer, value)) return;
                Detach();
                mediaPlayer = value;
                if (IsHandleCreated) Attach();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Attach();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Detach();
            base.OnHandleDestroyed(e);
        }

        private void Attach()
        {
            if (mediaPlayer == null || !IsHandleCreated) return;
            if (Environment.OSVersion.Platform == PlatformID.Unix) mediaPlayer.XWindow = (uint)Handle.ToInt64();
            else mediaPlayer.Hwnd = Handle;
        }

        private void Detach()
        {
            if (mediaPlayer == null) return;
            if (Environment.OSVersion.Platform == PlatformID.Unix) mediaPlayer.XWindow = 0;
            else mediaPlayer.Hwnd = IntPtr.Zero;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Detach();
            base.Dispose(disposing);
        }
    }
}
