using System;
using Core.CoreOS.System;


namespace Core.CoreOS.Graphics
{
	/// <summary>
	/// Track information about a window.
	/// </summary>
	public sealed class WindowDetails
	{
		#region Public Properties

		/// <summary>
		/// Handle to the window information.
		/// </summary>
		public IntPtr Window
		{
			get
			{
				return Details.Window;
			}
		}

		/// <summary>
		/// The system-unique numeric identifier for this window.
		/// </summary>
		public uint WindowId
		{
			get;
			private set;
		}

		/// <summary>
		/// Handle to the renderer interface.
		/// </summary>
		public IntPtr Renderer
		{
			get
			{
				return Details.Renderer;
			}
		}

		/// <summary>
		/// The implementation-specific window details.
		/// </summary>
		internal SystemPlatformSDL2.SDL2WindowDetails Details
		{
			get;
			private set;
		}

		#endregion

		#region Internal Constructor

		/// <summary>
		/// The ID is read once here and stays set after DestroyWindow.
		/// </summary>
		internal WindowDetails(SystemPlatformSDL2.SDL2WindowDetails details)
		{
			if (details == null)
			{
				throw new ArgumentNullException("details");
			}
			Details = details;
			WindowId = SystemPlatformSDL2.GetWindowID(Window);
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Invalidate this window for destruction.
		/// </summary>
		public void DestroyWindow()
		{
			// Only the window handle is cleared; Renderer and WindowId keep their values, and
			// Window then returns zero.
			Details.Window = IntPtr.Zero;
		}

		#endregion
	}
}
