/*
 * Checks that an SDL2 audio device pulls buffers only from attached streams that are streaming,
 * and stops pulling from a stream once it is detached. A counting fake records every fill and
 * whether it was stopped. The device fills on its own thread while the test polls those counters,
 * so the fill count is incremented atomically.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS.Audio;
using Xunit;

namespace CoreCoreOS.Tests
{
    [Collection("Platform")]
    public sealed class AudioTests
    {
        /// <summary>
        /// The fake has fixed properties (44100 Hz, two channels, 16 bits). Each fill counts the
        /// call and hands back a fresh 4096-byte buffer of zeros.
        /// </summary>
        sealed class CountingStream : IAudioStream
        {
            public int Fills;
            public bool Stopped;
            public bool HasRetrievedProperties => true;
            public bool IsStreamable => true;
            public bool IsStreaming { get; set; } = true;
            public float Volume { get; set; } = 1.0f;
            public float Duration => 0;
            public int SampleRate => 44100;
            public int Channels => 2;
            public int BitsPerSample => 16;
            public int BitRate => 0;
            public int TotalBytes => 0;
            public float StreamPosition => 0;
            public float StreamPositionInSeconds => 0;
            public bool IsLooping { get; set; }
            public Task<bool> RetrieveAudioStreamProperties(string path) => Task.FromResult(true);
            public Task<bool> PrepareAudioStream(string path, bool destroyCache = false) => Task.FromResult(true);
            public void SeekAudioStream(float timeInSeconds) { }
            public void StopStream() { Stopped = true; }
            public Task<byte[]> FillAudioBuffer() { Interlocked.Increment(ref Fills); return Task.FromResult(new byte[4096]); }
        }

        /// <summary>
        /// Polls every 10 ms for at most 200 tries, about two seconds, then returns the condition's
        /// final value, so a stalled device fails the assert instead of hanging.
        /// </summary>
        static bool WaitFor(Func<bool> _condition)
        {
            for (int i = 0; i < 200 && !_condition(); i++)
                Thread.Sleep(10);
            return _condition();
        }

        [Fact]
        public void DeviceMixesAttachedStreamUntilDetached()
        {
            var device = new SDL2AudioDevice(null);
            var playing = new CountingStream();
            var paused = new CountingStream { IsStreaming = false };
            device.AttachStream(playing);
            device.AttachStream(paused);
            Assert.True(WaitFor(() => playing.Fills > 2));

            // The count is read only after the detach task has finished. The 100 ms sleep gives
            // any later fill time to show up as a mismatch below.
            device.DetachStream(playing).Wait();
            int fills = playing.Fills;
            Thread.Sleep(100);
            device.Close();

            Assert.True(playing.Stopped);
            Assert.Equal(fills, playing.Fills);
            Assert.Equal(0, paused.Fills);
        }
    }
}
