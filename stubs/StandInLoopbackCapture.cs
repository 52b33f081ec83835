// Stand-in for NAudio's WasapiLoopbackCapture (the sound card's loopback, Windows only): delivers
// silence in WASAPI's shared-mode format (48 kHz stereo IEEE float) in real time, in 100 ms blocks.
using System;
using System.Threading;
using NAudio.Wave;

namespace WinampEverything
{
    public sealed class StandInLoopbackCapture : IWaveIn
    {
        private volatile bool running;
        private Thread thread;

        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            running = true;
            thread = new Thread(() =>
            {
                // Only silence: the block is never filled and the same array is sent every time,
                // unlike NAudio's loopback capture, which delivers the audio being played.
                var block = new byte[WaveFormat.AverageBytesPerSecond / 10];
                var next = DateTime.UtcNow;
                while (running)
                {
                    next = next.AddMilliseconds(100);
                    var wait = next - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(block, block.Length));
                }
                RecordingStopped?.Invoke(this, new StoppedEventArgs());
            }) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording() => running = false;

        public void Dispose() => running = false;
    }
}
