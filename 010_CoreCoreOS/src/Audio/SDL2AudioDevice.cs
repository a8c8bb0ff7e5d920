using SDL2;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Core.CoreOS.Audio
{
    #region Public Classes

    /// <summary>
    /// A native SDL2 audio device
    /// </summary>
    public sealed class SDL2AudioDevice : IAudioDevice
    {
        #region Private Members

        /// <summary>
        /// Collection of streams attached to device
        /// </summary>
        private readonly List<IAudioStream> streams;

        /// <summary>
        /// Collection of removable streams
        /// </summary>
        private readonly List<IAudioStream> toRemove;

        /// <summary>
        /// Id of device
        /// </summary>
        private uint deviceId;

        /// <summary>
        /// Sypported SDL2 spec
        /// </summary>
        private SDL.SDL_AudioSpec spec;

        /// <summary>
        /// Callback to fill audio
        /// </summary>
        private readonly SDL.SDL_AudioCallback deviceAudioCallback;

        /// <summary>
        /// The name of the device
        /// </summary>
        readonly string deviceName;

        /// <summary>
        /// Gets friendly name of device for diagnostic purposes
        /// </summary>        
        public string FriendlyName => deviceName ?? "Default";

        /// <summary>
        /// Lock guarding the stream collections
        /// </summary>
        private readonly object padLock = new object();


        #endregion

        #region Public Methods

        /// <summary>
        /// Only builds the lists and the callback; the native device opens lazily on the first
        /// AttachStream.
        /// </summary>
        public SDL2AudioDevice(string deviceName)
        {
            this.deviceName = deviceName;
            
            streams = new List<IAudioStream>();
            toRemove = new List<IAudioStream>();
            

            // Kept in a field so the garbage collector cannot free the delegate while SDL still
            // calls the native pointer made from it.
            deviceAudioCallback = DeviceAudioCallback;
        }

        /// <summary>
        /// Attach stream to be played by audio device
        /// </summary>
        public bool AttachStream(IAudioStream stream)
        {
            lock (padLock)
            {
                AcquireDeviceIfRequired();
                if (deviceId == 0)
                    return false;
                streams.Add(stream);
            }
            return true;
        }

        /// <summary>
        /// Will remove the stream from the device on the next update cycle after having fully removed the stream from being mixed.
        /// Can be used to with a task to wait until a stream has been removed from the device.
        /// </summary>
        /// <param name="stream">Script stream to detach/remove</param>
        public async Task DetachStream(IAudioStream stream)
        {
            // The audio callback does the removal on its next pass. After that, a further 20000 /
            // 860 = 23 ms (integer division) lets buffered audio play.
            lock (padLock)
            {
                toRemove.Add(stream);
            }
            await Task.Delay(1);

            // Wait untill the stream is removed
            while (true)
            {
                lock (padLock)
                {
                    if (!streams.Contains(stream))
                        break;
                }
                await Task.Delay(1);
            }

            // Wait a bit to allow the audio buffer to play
            await Task.Delay(20000 / 860);
        }

        /// <summary>
        /// Close device and free resources
        /// </summary>
        public void Close()
        {
            lock (padLock)
            {
                streams.Clear();
            }
            ReleaseDevice();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Will aquire and open audio device if not already opened
        /// </summary>
        private void AcquireDeviceIfRequired()
        {
            // Zero means no open device. SDL also returns zero when opening fails, so the next
            // attach tries again.
            if (deviceId != 0)
                return; // Device already open

            // With allowed changes 0, SDL converts internally, so spec matches this request. Each
            // callback then asks for 1024 frames × 2 channels × 2 bytes = 4096 bytes.
            var request = new SDL.SDL_AudioSpec
            {
                freq = 44100,
                format = GetAudioFormat(16),
                channels = 2,
                samples = 1024,
                callback = deviceAudioCallback,
            };

            deviceId = SDL.SDL_OpenAudioDevice(null, 0, ref request, out spec, 0);
            if (deviceId != 0)
            {
                // SDL opens devices paused; callbacks start only after this.
                SDL.SDL_PauseAudioDevice(deviceId, 0);
            }
        }

        /// <summary>
        /// Will release audio device 
        /// </summary>
        private void ReleaseDevice()
        {
            if (deviceId != 0)
            {
                SDL.SDL_CloseAudioDevice(deviceId);
                spec.callback = null;
                deviceId = 0;
            }
        }

        /// <summary>
        /// Fill audio buffer
        /// </summary>
        private void DeviceAudioCallback(IntPtr userData, IntPtr outStream, int length)
        {
            // Starts as zeros, which is silence for signed 16-bit, so with no streams the device
            // plays silence.
            var outBuffer = new byte[length];
            List<IAudioStream> currentStreams;
            lock (padLock)
            {
                currentStreams = new List<IAudioStream>(streams);
            }
            foreach (var inStream in currentStreams)
            {
                if (inStream.IsStreaming)
                {
                    var inBuffer = inStream.FillAudioBuffer().GetAwaiter().GetResult();

                    if (inBuffer != null)
                    {
                        // Volume 0..1 is scaled to SDL's 0..128 mix range, e.g. 0.5 gives 64. The
                        // input buffer must hold at least length bytes in spec.format.
                        SDL.SDL_MixAudioFormat(outBuffer, inBuffer, spec.format, (uint)length, (int)(inStream.Volume * 128));
                    }
                }
            }
            Marshal.Copy(outBuffer, 0, outStream, length);

            lock (padLock)
            {
                // Removals are applied only after mixing, so a stream detached mid-pass is still
                // mixed once. StopStream runs before it leaves the list.
                foreach (var streamToRemove in toRemove)
                {
                    streamToRemove.StopStream();
                    streams.Remove(streamToRemove);
                }
                toRemove.Clear();
            }
        }

        /// <summary>
        /// Will return SDL2 compliant AudioFormat enum
        /// </summary>
        private static ushort GetAudioFormat(int bitsPerSample)
        {
            // 8 maps to unsigned, 16 to signed and 32 to float, in native byte order. Any other
            // width falls back to signed 16-bit little-endian.
            switch (bitsPerSample)
            {
                case 8:
                    return SDL.AUDIO_U8;
                case 16:
                    return SDL.AUDIO_S16SYS;
                case 32:
                    return SDL.AUDIO_F32SYS;
                default:
                    return SDL.AUDIO_S16LSB;
            }
        }

        #endregion
    }

    #endregion
}
