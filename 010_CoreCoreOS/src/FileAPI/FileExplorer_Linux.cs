/*
 * Opens a path in its default desktop handler through a GTK URI launch. OpenLocation first climbs
 * to the nearest existing folder, while OpenFile passes its path unchanged.
 */
using System;
using System.IO;
using Core.CoreOS.System;


namespace Core.CoreOS.FileAPI
{
	public static class FileExplorer_Linux
	{
		public static void OpenLocation(string _path)
		{
			string path = _path;
			// Path.GetDirectoryName returns null above the root, which ends the climb. For
			// example, "/a/gone/x.txt" becomes "/a" if only that folder exists.
			while (!String.IsNullOrEmpty(path) &&
				(File.Exists(path) == false && Directory.Exists(path) == false))
			{
				path = Path.GetDirectoryName(path);
			}

			// Null, empty or wholly missing input opens the user's personal folder.
			if (String.IsNullOrEmpty(path))
			{
				path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
			else if ((File.GetAttributes(path) & FileAttributes.Directory) != FileAttributes.Directory)
			{
				path = Path.GetDirectoryName(path);
			}

			IntPtr err = IntPtr.Zero;
			Gtk.ShowUri(
				Gtk.ScreenGetDefault(),
				"file://" + path,
				0,
				ref err
			);
		}

		public static void OpenFile(string _path)
		{
			IntPtr err = IntPtr.Zero;
			Gtk.ShowUri(
				Gtk.ScreenGetDefault(),
				"file://" + _path,
				0,
				ref err
			);
		}
	}
}
