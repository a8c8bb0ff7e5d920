using System;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// Handed to OnVolumeDeviceChanged when volumes appear or go away; Drives holds the
    /// upper-case drive letters (or root initials) of the volumes concerned.
    /// </summary>
    public class VolumeDeviceEventArgs : EventArgs
    {
        public char[] Drives { get; private set; }

        public VolumeDeviceEventArgs(char[] _drives)
        {
            Drives = _drives ?? new char[0];
        }
    }
}
