using System.Threading.Tasks;

namespace Core.CoreOS.Audio
{
    /// <summary>
    /// Provides a audio stream interface for playing audio using an external audio device
    /// </summary>
    public interface IAudioStream
    {
        /// <summary>
        /// Will be true when easy access properties have been loaded
        /// </summary>
        bool HasRetrievedProperties { get; }

        /// <summary>
        /// Will be true when the file has been opened and is ready for playback
        /// </summary>
        bool IsStreamable { get; }

        /// <summary>
        /// Controls whether the stream is streaming for playback by the audio device
        /// </summary>
        bool IsStreaming { get; set; }

        /// <summary>
        /// Gets or sets volume of stream in range 0f..1f
        /// </summary>
        float Volume { get; set; }

        /// <summary>
        /// Gets the total duration of the sample in seconds.
        /// </summary>
        float Duration { get; }

        /// <summary>
        /// Gets the sample rate of the sample
        /// </summary>
        int SampleRate { get; }

        /// <summary>
        /// Gets the number of audio channels of the sample
        /// </summary>
        int Channels { get; }

        /// <summary>
        /// Gets the quality of the sample as bits per sample
        /// </summary>
        int BitsPerSample { get; }

        /// <summary>
        /// Gets the ‘bitrate’ given as (bits per second) / channels / sampling rate
        /// </summary>
        int BitRate { get; }

        /// <summary>
        /// The total audio stream size in bytes or -1 if unknown
        /// </summary>
        int TotalBytes { get; }

        /// <summary>
        /// Gets the current position in the stream in bytes or -1 if unknown
        /// </summary>
        float StreamPosition { get; }

        /// <summary>
        /// The current playing position in the audio stream in seconds or -1 if unknown
        /// </summary>
        float StreamPositionInSeconds { get; }

        /// <summary>
        /// The SDL device never reads this, so any looping must happen inside the stream's own
        /// FillAudioBuffer.
        /// </summary>
        bool IsLooping { get; set; }

        /// <summary>
        /// Probes the supplied file pointed to by path for audio properties for playback.
        /// Will set HasRetrievedProperties.
        /// </summary>
        /// <param name="path">Absolute path to audio file</param>
        Task<bool> RetrieveAudioStreamProperties(string path);

        /// <summary>
        /// Opens the audio stream file pointed to by path.
        /// Will set the IsStreamable property and return true if the file was successfully opened for playback.
        /// Note: This method can be safely used while playing back audio since it will stop/destroy the stream automatically before preparing for playback.
        /// </summary>
        /// <param name="path">Absolute path to audio file to open for streaming</param>
        /// <param name="destroyCache">Whether or not the audio file should be cached for faster startup time next time</param>
        Task<bool> PrepareAudioStream(string path, bool destroyCache = false);

        /// <summary>
        /// The SDL device calls this once per audio callback for each streaming stream and mixes
        /// callback-length bytes from the result. A null result is skipped, so the stream adds
        /// nothing that pass. The buffer should be in the device format, 16-bit stereo at 44100 Hz.
        /// </summary>
        Task<byte[]> FillAudioBuffer();

        /// <summary>
        /// Takes seconds, the same unit as Duration and StreamPositionInSeconds, not a byte offset
        /// like StreamPosition.
        /// </summary>
        void SeekAudioStream(float timeInSeconds);

        /// <summary>
        /// Will tear down playback- and file resources. After calling this method IsStreamable will be false and only HasRetrievedProperties will still be valid for diagnostics.
        /// </summary>
        void StopStream();
    }
}
