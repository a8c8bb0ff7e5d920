using System;
using SDL2;
using Core.CoreOS.System;


namespace Core.CoreOS.Graphics
{
	/// <summary>
	/// Methods for manipulating system windows.
	/// </summary>
	public static class Windowing
	{
		#region Public Static Properties

		/// <summary>
		/// Primary window details.
		/// </summary>
		public static Graphics.WindowDetails PrimaryWindowDetails
		{
			get;
			set;
		}

		#endregion

		#region Public Static Functions

		/// <summary>
		/// Constructs a native window.
		/// </summary>
		/// <returns>The window details output.</returns>
		/// <param name="_title">Title for the window.</param>
		/// <param name="_width">Width for the window.</param>
		/// <param name="_height">Height for the window.</param>
		/// <param name="initialState">Initial state of the window.</param>
		public static WindowDetails CreateWindow(
			string _title,
			int _width,
			int _height,
			WindowState initialState
		) {
			// WindowDetails throws ArgumentNullException if the platform returns no details.
			return new WindowDetails(
				SystemPlatformSDL2.CreateWindow(
					_title,
					_width,
					_height,
					initialState
				)
			);
		}

		/// <summary>
		/// Destroys a (non-primary) window.
		/// </summary>
		/// <param name="_details">The window details to destroy.</param>
		public static void DestroyWindow(WindowDetails _details)
		{
			// Order matters: the native destroy needs the handles before DestroyWindow clears the
			// window handle.
			SystemPlatformSDL2.DestroyWindow(_details.Renderer, _details.Window);
			_details.DestroyWindow();
		}

		/// <summary>
		/// Gets the visibility state of a window.
		/// </summary>
		/// <returns>The window's visibility state.</returns>
		/// <param name="details">The window details to query.</param>
		public static WindowState GetWindowState(WindowDetails details)
		{
			// Every query here passes details.Window, which is zero once the window is destroyed.
			return SystemPlatformSDL2.GetWindowState(details.Window);
		}

		/// <summary>
		/// Modifies the visibility of a window.
		/// </summary>
		/// <param name="details">The window details to modify.</param>
		/// <param name="state">The window visibility state.</param>
		public static void SetWindowState(WindowDetails details, WindowState state)
		{
			SystemPlatformSDL2.SetWindowState(details.Window, state);
		}

		/// <summary>
		/// Modifies the window location.
		/// </summary>
		/// <param name="_details">The window details to modify.</param>
		/// <param name="_x">The screen relative x-position.</param>
		/// <param name="_y">The screen relative y-position.</param>
		public static void SetPosition(WindowDetails _details, int _x, int _y)
		{
			SystemPlatformSDL2.SetWindowPosition(_details.Window, _x, _y);
		}

		/// <summary>
		/// Retrieves the window location.
		/// </summary>
		/// <param name="details">The window details to query.</param>
		/// <param name="x">The screen relative x-position to set.</param>
		/// <param name="y">The screen relative y-position to set.</param>
		public static void GetPosition(WindowDetails details, out int x, out int y)
		{
			SystemPlatformSDL2.GetWindowPosition(details.Window, out x, out y);
		}

		/// <summary>
		/// Modifies the window size.
		/// </summary>
		/// <param name="_details">The window details to modify.</param>
		/// <param name="_w">The new window width.</param>
		/// <param name="_h">The new window height.</param>
		public static void SetSize(WindowDetails _details, int _w, int _h)
		{
			SystemPlatformSDL2.SetWindowSize(_details.Window, _w, _h);
		}

		/// <summary>
		/// Retrieves the window size.
		/// </summary>
		/// <param name="details">The window details to query.</param>
		/// <param name="w">The new window width to set.</param>
		/// <param name="h">The new window height to set.</param>
		public static void GetSize(WindowDetails details, out int w, out int h)
		{
			SystemPlatformSDL2.GetWindowSize(details.Window, out w, out h);
		}

		/// <summary>
		/// Query the backbuffer coordinate system scaling factor.
		/// </summary>
		/// <param name="details">Details.</param>
		/// <param name="sx">The X component of the scaling factor.</param>
		/// <param name="sy">The Y component of the scaling factor.</param>
		public static void GetBackBufferScalingFactor(
			WindowDetails details,
			out float sx,
			out float sy
		) {
			SystemPlatformSDL2.GetBackBufferScalingFactor(details.Window, out sx, out sy);
		}

		/// <summary>
		/// Queries the visibility of the window.
		/// </summary>
		/// <returns>The window visibility state.</returns>
		/// <param name="details">The window details to query.</param>
		public static bool GetWindowVisible(WindowDetails details)
		{
			return SystemPlatformSDL2.GetWindowVisible(details.Window);
		}

		/// <summary>
		/// Modifies the visibility of the window.
		/// </summary>
		/// <param name="details">The window details to modify.</param>
		/// <param name="isShown">The window visibility state.</param>
		public static void SetWindowVisible(WindowDetails details, bool isShown)
		{
			SystemPlatformSDL2.SetWindowVisible(details.Window, isShown);
		}

		/// <summary>
		/// Queries the DPI of the display that contains the window.
		/// </summary>
		/// <param name="details">The window details to query.</param>
		/// <param name="hdpi">The horizontal dpi to set.</param>
		/// <param name="vdpi">The vertical dpi to set.</param>
		public static void GetWindowDPI(WindowDetails details, out float hdpi, out float vdpi)
		{
			SystemPlatformSDL2.GetWindowDPI(details.Window, out hdpi, out vdpi);
		}

		/// <summary>
		/// Queries the dimensions of the display that contains the window.
		/// </summary>
		/// <param name="details">The window details to query.</param>
		/// <param name="width">The width of the display.</param>
		/// <param name="height">The height of the display.</param>
		public static void GetDisplaySize(
			WindowDetails details,
			out int width,
			out int height
		) {
			SystemPlatformSDL2.GetDisplaySize(details.Window, out width, out height);
		}

		/// <summary>
		/// Modifies the window decoration title.
		/// </summary>
		/// <param name="_details">The window details to modify.</param>
		/// <param name="_title">The new window title to display.</param>
		public static void SetTitle(WindowDetails _details, string _title)
		{
			SystemPlatformSDL2.SetWindowTitle(_details.Window, _title);
		}

		/// <summary>
		/// Raises a window above other windows and sets the input focus.
		/// </summary>
		/// <param name="details">The window details to modify.</param>
		public static void RaiseWindow(WindowDetails details)
		{
			SystemPlatformSDL2.RaiseWindow(details.Window);
		}

		/// <summary>
		/// Creates an OS-level mouse cursor.
		/// </summary>
		/// <param name="colorData">The 32-bit color data to turn into a cursor.</param>
		/// <param name="w">The width of the cursor picture.</param>
		/// <param name="h">The height of the cursor picture.</param>
		/// <param name="hotX">Where the X-position of the "mouse" cursor is within the image.</param>
		/// <param name="hotY">Where the Y-position of the "mouse" cursor is within the image.</param>
		public static IntPtr CreateCursor(
			byte[] colorData,
			int w,
			int h,
			int hotX,
			int hotY
		) {
			return SystemPlatformSDL2.CreateCursor(colorData, w, h, hotX, hotY);
		}

		/// <summary>
		/// Destroys an OS-level mouse cursor.
		/// </summary>
		/// <param name="cursor">The OS cursor handle.</param>
		public static void FreeCursor(IntPtr cursor)
		{
			SystemPlatformSDL2.FreeCursor(cursor);
		}

		/// <summary>
		/// Sets the active OS cursor.
		/// </summary>
		/// <param name="cursor">The OS cursor handle.</param>
		public static void SetCursor(IntPtr cursor)
		{
			SystemPlatformSDL2.SetCursor(cursor);
		}

		/// <summary>
		/// Modifies the window-relative cursor position.
		/// </summary>
		/// <param name="relativeToWindow">The window to modify relative to.</param>
		/// <param name="x">X-position to set to.</param>
		/// <param name="y">Y-position to set to.</param>
		public static void SetCursorPosition(IntPtr relativeToWindow, int x, int y)
		{
			// Takes a raw window handle, unlike the other calls that take WindowDetails.
			SystemPlatformSDL2.SetCursorPosition(relativeToWindow, x, y);
		}

		/// <summary>
		/// Query the mouse position with respect to the entire screen.
		/// </summary>
		/// <param name="x">The x output.</param>
		/// <param name="y">The y outupt.</param>
		public static void GetScreenMousePosition(out int x, out int y)
		{
			SystemPlatformSDL2.GetScreenMousePosition(out x, out y);
		}

		/// <summary>
		/// Enables or disables global OS mouse movement and focus information.
		/// </summary>
		/// <param name="enabled">Whether to capture the mouse.</param>
		public static void SetGlobalMouseCapture(bool enabled)
		{
			SystemPlatformSDL2.SetGlobalMouseCapture(enabled);
		}

		/// <summary>
		/// Modifies the position of the IME candidate window.
		/// </summary>
		/// <param name="x">The X position of the candidate window.</param>
		/// <param name="y">The Y position of the candidate window.</param>
		public static void SetIMECandidateWindowPosition(int x, int y)
		{
			SystemPlatformSDL2.SetIMECandidateWindowPosition(x, y);
		}

		/// <summary>
		/// Queries if the current IME candidate window, if any, is open.
		/// </summary>
		/// <returns>True if the window is open, false otherwise.</returns>
		public static bool IsIMECandidateWindowOpen()
		{
			return SystemPlatformSDL2.IsIMECandidateWindowOpen();
		}

		/// <summary>
		/// Closes the current IME context or candidate window.
		/// </summary>
		public static void DismissIME()
		{
			// Clears the composition through SDL directly, not through the platform layer.
			SDL.SDL_ClearComposition();
		}

		#endregion
	}
}
