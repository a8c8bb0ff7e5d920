/*
 * Platform file services: volume add and remove notifications, factories for open and save
 * dialogs, and calls that reveal or open a file. Neither dialog type returns its outcome.
 * ShowDialog reports through two callbacks instead, one for the chosen result and one for a
 * FileError with a message.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// Handler signature shared by both volume events; it receives the event data of the affected
    /// volume.
    /// </summary>
    public delegate void OnVolumeDeviceChanged(VolumeDeviceEventArgs _volume);

    public interface INativeFileAPI
    {
        event OnVolumeDeviceChanged VolumeDeviceAdded;
        event OnVolumeDeviceChanged VolumeDeviceRemoved;

        IOpenFileDialog CreateOpenFileDialog();
        ISaveFileDialog CreateSaveFileDialog();

        void OpenFileExplorerAtLocation(String _filename);
        void OpenFile(string _filename);
    }

    public interface IOpenFileDialog
    {
        String InitialDirectory { get; set; }
        bool MultiSelect { get; set; }
        bool SelectFolder { get; set; }
        String Title { get; set; }

        bool AppsAsFolder { get; set; }
        bool ShowNewFolder { get; set; }

        List<Tuple<String, String>> Filters { get; set; }

        void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
    }

    public interface ISaveFileDialog
    {
        String InitialDirectory { get; set; }
        String FileName { get; set; }
        List<Tuple<String, String>> Filters { get; set; }
        
        String MessageString { get; set; }

        void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
    }
}
