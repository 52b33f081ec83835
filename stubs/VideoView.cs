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
                if (mediaPlayer != null) { mediaPlayer.Vout -= OnVout; mediaPlayer.Stopped -= OnStopped; }
                mediaPlayer = value;
                if (mediaPlayer != null) { mediaPlayer.Vout += OnVout; mediaPlayer.Stopped += OnStopped; }
                if (IsHandleCreated) Attach();
            }
        }

        // Mono puts back the control's own bounds when Dock returns to None (leaving fullscreen)
        // but leaves its X window at the docked size; a nudge makes it resize the window.
        protected override void OnDockChanged(EventArgs e)
        {
            base.OnDockChanged(e);
            if (Dock != DockStyle.None || !IsHandleCreated || Type.GetType("Mono.Runtime") == null) return;
            var b = Bounds;
            base.SetBoundsCore(b.X, b.Y, b.Width + 1, b.Height, BoundsSpecified.All);
            base.SetBoundsCore(b.X, b.Y, b.Width, b.Height, BoundsSpecified.All);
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

        // The player leaves its last picture on the window when its video output closes; the
        // control paints itself black again (libvlc raises these on its own thread).
        private void OnVout(object sender, MediaPlayerVoutEventArgs e) { if (e.Count == 0) Repaint(); }
        private void OnStopped(object sender, EventArgs e) => Repaint();
        private void Repaint()
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Invalidate)); } catch (InvalidOperationException) { }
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
