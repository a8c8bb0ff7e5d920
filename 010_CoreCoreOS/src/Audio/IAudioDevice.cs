using System.Threading.Tasks;

namespace Core.CoreOS.Audio
{
    /// <summary>
    /// Provides a simple audio device interface for open audio library implementations (Linux, OSX...)
    /// </summary>
    public interface IAudioDevice
    {
        /// <summary>
        /// For diagnostics only; the SDL device reports "Default" when it was given no name.
        /// </summary>
        string FriendlyName { get; }
        /// <summary>
        /// Attach stream to be played by audio device
        /// </summary>
        bool AttachStream(IAudioStream stream);

        /// <summary>
        /// Will remove the stream from the device on the next update cycle after having fully removed the stream from being mixed.
        /// Can be used to with a task to wait untill a stream has been removed from the device.
        /// </summary>
        /// <param name="stream">Script stream to detach/remove</param>
        Task DetachStream(IAudioStream stream);

        /// <summary>
        /// Close device and free resources
        /// </summary>
        void Close();
    }
}
