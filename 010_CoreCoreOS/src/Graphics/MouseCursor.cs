using System;
using SDL2;
using Core.CoreOS.System;


namespace Core.CoreOS.Graphics
{
	/// <summary>
	/// A system mouse cursor.
	/// </summary>
	public sealed class MouseCursor
	{
		#region Variables

		/// <summary>
		/// Mirrors the Win32 RAWINPUTDEVICELIST layout. Field order and types must match, because
		/// entries are read with PtrToStructure and the marshalled size is used as the stride.
		/// </summary>
		private struct RAWINPUTDEVICELIST
		{
			public IntPtr hDevice;
			public RawInputDeviceType Type;
		}

		/// <summary>
		/// The values follow the Win32 raw input device types; only MOUSE is compared.
		/// </summary>
		private enum RawInputDeviceType : uint
		{
			MOUSE = 0,
			KEYBOARD = 1,
			HID = 2
		}

		#endregion
		#region Public Static Properties

		#region Static Properties

		/// <summary>
		/// An empty cursor.
		/// </summary>
		public static readonly MouseCursor Empty = new MouseCursor(
			0, 0, 16, 16, new byte[16 * 16 * 4]
		);

		/// <summary>
		/// The default system cursor.
		/// </summary>
		public static readonly MouseCursor Default = new MouseCursor(
			SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_ARROW
		);

		/// <summary>
		/// An hourglass indicating to wait.
		/// </summary>
		public static readonly MouseCursor Wait = new MouseCursor(
			SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_WAIT
		);

		/// <summary>
		/// The "text edit" cursor.
		/// </summary>
		public static readonly MouseCursor IBeam = new MouseCursor(
			SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_IBEAM
		);

		#endregion

		#endregion

		#region Public Properties

		#region Accessor Functions

		/// <summary>
		/// The platform-specific cursor handle.
		/// </summary>
		public IntPtr NativeHandle
		{
			get;
			private set;
		}

		#endregion

		#endregion

		#region Public Functions

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="systemCursor">System cursor type.</param>
		public MouseCursor(SDL.SDL_SystemCursor systemCursor)
		{
			NativeHandle = SystemPlatformSDL2.CreateSystemCursor(systemCursor);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="hotx">Cursor hotspot x.</param>
		/// <param name="hoty">Cursor hotspot y.</param>
		/// <param name="width">Cursor width.</param>
		/// <param name="height">Cursor height.</param>
		/// <param name="data">Cursor image data.</param>
		public MouseCursor(int hotx, int hoty, int width, int height, byte[] data)
		{
			// The hotspot must lie inside the image. For a 16x16 cursor, hotx and hoty accept 0 to
			// 15.
			if (hotx < 0 || hotx >= width || hoty < 0 || hoty >= height)
			{
				throw new ArgumentOutOfRangeException();
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			// data is 32-bit colour, width*height*4 bytes, as Empty builds with a 16*16*4 array.
			NativeHandle = Windowing.CreateCursor(data, width, height, hotx, hoty);
		}

		/// <summary>
		/// Query the number of locally attached mice.
		/// </summary>
		/// <returns>The number of connected mouse devices.</returns>
		public static int ConnectedMouseDeviceCount()
		{
			// Off Windows this always reports one mouse without querying any device.
			if (Platform.OSType != ePlatformOSTypes.k_Windows)
			{
				return 1;
			}
			uint dwSize = (uint) global::System.Runtime.InteropServices.Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));

			uint iNumDevices = 0;

			// Allocate device list of uninitialized stuffs.
			IntPtr pRawInputDeviceList = IntPtr.Zero;
			// The first call, with no buffer, only fills iNumDevices with the device count.
			GetRawInputDeviceList(IntPtr.Zero, ref iNumDevices, dwSize);
			global::System.Runtime.InteropServices.Marshal.FreeHGlobal(pRawInputDeviceList);
			// The buffer holds count*stride bytes. For example, 5 devices with a 16-byte entry
			// need 80 bytes.
			pRawInputDeviceList = global::System.Runtime.InteropServices.Marshal.AllocHGlobal((int) (iNumDevices * dwSize));

			//call again
			GetRawInputDeviceList(pRawInputDeviceList, ref iNumDevices, dwSize);

			long pData = pRawInputDeviceList.ToInt64();
			int iNumMice = 0;
			// Entries are contiguous, each dwSize bytes apart.
			for (int i = 0; i < iNumDevices; i++)
			{
				if (((RAWINPUTDEVICELIST) global::System.Runtime.InteropServices.Marshal.PtrToStructure(
					new IntPtr(pData + dwSize * i), typeof(RAWINPUTDEVICELIST)
				)).Type == RawInputDeviceType.MOUSE)
				{
					iNumMice += 1;
				}
			}

			global::System.Runtime.InteropServices.Marshal.FreeHGlobal(pRawInputDeviceList);

			return iNumMice;
		}

		#endregion

		#region Private Functions

		[global::System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		[CLSCompliant(false)]
		private static extern uint GetRawInputDeviceList(
			[global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.Out] IntPtr RawInputDeviceList,
			[global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.Out] ref uint NumDevices,
			uint Size
		);

		#endregion
	}
}
