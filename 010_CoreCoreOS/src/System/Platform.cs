/*
 * Detects the host operating system once and builds a readable version string. The first read of
 * OSType runs DetectPlatform, which sets OSType and OSVersionNumber. On Linux it extends the
 * version from the ChromeOS milestone file or from lsb_release output, and falls back to the uname
 * system name that IsRunningOnMac recorded.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace Core.CoreOS.System
{
	public static class Platform
	{
		static string os_name;

		/// <summary>
		/// -1 means not yet detected; OSVersionNumber also stays null until OSType is first read.
		/// </summary>
		static int m_osType = -1;
		public static int OSType
		{
			get
			{
				if (m_osType == -1)
				{
					DetectPlatform();
				}
				return m_osType;
			}

			private set
			{
				m_osType = value;
			}
		}

        public static string OSVersionNumber { get; private set; }

		public static string OSTypeName
		{
			get
			{
				switch (OSType)
				{
					case Windows: return "win";
					case macOS: return "mac";
					case Linux: return "linux";
					default: return null;
				}
			}
		}


		public const int Windows = 0;
		public const int macOS = 1;
		public const int Linux = 2;

		[DllImport("libc")]
		static extern int uname(IntPtr buf);

		private static void DetectPlatform()
		{
            PlatformID p = Environment.OSVersion.Platform;
            switch (p)
			{
				case PlatformID.MacOSX:
					OSType = macOS;
					break;
				case PlatformID.Unix:
				// Treated like Unix, with uname deciding between macOS and Linux.
				case (PlatformID)128:
					OSType = (IsRunningOnMac()) ? macOS : Linux;
					break;
				default:
					OSType = Windows;
					break;
			}
            var versionInfo = Environment.OSVersion.Version;
            OSVersionNumber = String.Format("{0}.{1}.{2}.{3}",versionInfo.Major,versionInfo.Minor,
                versionInfo.Build,versionInfo.Revision);

			// Get OS details for linuxy types
            switch (OSType)
			{
				case Windows:
				case macOS:
					return;
				case Linux:
					break;
			}

			if (File.Exists("/dev/.cros_milestone"))
            {
                // The whole file text is inserted untrimmed, ahead of the kernel version.
                string text = File.ReadAllText("/dev/.cros_milestone");
                OSVersionNumber = string.Format("ChromeOS {0} kernel {1}",text,OSVersionNumber);
                return;
            }

			// exitCode stays -1 if lsb_release cannot be started, which selects the uname fallback
			// below.
			int exitCode = -1;
			string res = String.Empty;
			try
			{
				Process process = new Process()
				{
					StartInfo = new ProcessStartInfo
					{
						FileName = "lsb_release",
						Arguments = "--all",
						UseShellExecute = false,
						RedirectStandardOutput = true,
						CreateNoWindow = true
					}
				};
				process.Start();
				res = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
			}
			catch
			{
			}

			if (exitCode == 0)
			{
				using (StringReader r = new StringReader(res))
				{
					string line = r.ReadLine();
					while (line != null)
					{
						string[] s = line.Split(new char[] { ':' });
						if (s.Length > 1)
						{
							String varStr = s[0].Trim();

							switch (varStr)
							{
								case "Description":
                                    OSVersionNumber = string.Format("{0} kernel {1}",s[1].Trim(),OSVersionNumber);
									break;
							}
						}
						line = r.ReadLine();
					}
				}
			}
			else
			{
				// os_name is the uname system name stored by IsRunningOnMac; if uname failed it is
				// null and the result starts with " kernel".
				OSVersionNumber = string.Format("{0} kernel {1}",os_name,OSVersionNumber);
			}
		}

		static bool IsRunningOnMac()
		{
			IntPtr buf = IntPtr.Zero;
            try
            {
				// sysname is the first field of the utsname struct, so reading the buffer start as
				// an ANSI string yields it; 8192 bytes leaves room for the whole struct.
				buf = Marshal.AllocHGlobal(8192);
				if (uname(buf) == 0)
				{
					os_name = Marshal.PtrToStringAnsi (buf);
					if (os_name == "Darwin")
                    {
						return true;
                    }
				}
			}
			catch
			{
			}
			finally
			{
				if (buf != IntPtr.Zero)
					Marshal.FreeHGlobal(buf);
			}
			return false;
		}
	}
}
