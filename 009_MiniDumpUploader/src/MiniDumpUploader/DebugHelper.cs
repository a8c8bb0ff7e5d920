/*
 * Prints debug messages to the console while the static Enabled flag is true.
 */
using System;

namespace MiniDumpUploader {
	class DebugHelper
	{
		public static bool Enabled = true;

		public static void Log(String _msg)
		{
			if (!Enabled)
			{
				return;
			}
			Console.WriteLine(_msg);
		}
	}
}
