/*
 * Static front end for the platform layer. Initialise runs OS-specific setup (a prctl call on
 * Unix, Cocoa setup on macOS) and then starts SDL2, while Shutdown and Update forward straight to
 * SystemPlatformSDL2. Every event property stores nothing itself: each one reads and writes the
 * matching field on SystemPlatformSDL2, so a handler assigned here is the one the SDL2 layer and
 * the Windows drop target invoke. Renderer details and logging callbacks live in shared static
 * fields that callers fill in.
 */
using System;
using System.Runtime.InteropServices;
using SDL2;

using Core.CoreOS.System.MacOS;
using Core.CoreOS.Input;
using Core.CoreOS.Graphics;

namespace Core.CoreOS.System
{
	public static class SystemPlatform
	{
//
// Rendering Info
//
		public class RendererInfoClass
		{
			/// <summary>
			/// Plain mutable fields with no validation; the constructor's placeholders remain until
			/// something overwrites them.
			/// </summary>
			public string Driver;
			public string Version;
			public string Vendor;
			public string Adapter;
			public Int32 MaxTextureWidth;
			public Int32 MaxTextureHeight;

			/// <summary>
			/// Every text field defaults to "Unknown" and both texture limits to 16384, so a report
			/// made before the renderer is set up still has values.
			/// </summary>
			public RendererInfoClass()
			{
				Driver = "Unknown";
				Version = "Unknown";
				Vendor = "Unknown";
				Adapter = "Unknown";
				MaxTextureWidth = 16384;
				MaxTextureHeight = 16384;
			}

			public string GetDetailString()
			{
				// With the defaults this yields "Unknown, Unknown, Unknown, Unknown"; the texture
				// limits are not included.
				string ReportString = Driver + ", " + Version + ", " + Vendor + ", " + Adapter;
				return ReportString;
			}
		};
		/// <summary>
		/// A single instance shared by all callers, created with the defaults above; nothing in
		/// this class replaces or resets it.
		/// </summary>
		public static RendererInfoClass RendererInfo = new RendererInfoClass();

		/// <summary>
		/// prctl option that sets the calling thread's name.
		/// </summary>
		const int PR_SET_NAME = 15;

		/// <summary>
		/// Bound to libc and called only on Unix, with the name passed as raw ASCII bytes.
		/// </summary>
		[DllImport("libc")]
		private static extern int prctl(int option, byte[] arg2, nint arg3, nint arg4, nint arg5);

		public delegate void Renderer_LogInfoDelegate(string _message);
		public delegate void Renderer_LogWarningDelegate(string _message);
		public delegate void Renderer_LogErrorDelegate(string _message);

		/// <summary>
		/// Replaces all three callbacks together, so passing null for one of them clears it.
		/// </summary>
		public static void SetLoggingFunctions(
			Renderer_LogInfoDelegate _info,
			Renderer_LogWarningDelegate _warning,
			Renderer_LogErrorDelegate _error
		)
		{
			Renderer_LogInfo = _info;
			Renderer_LogWarning = _warning;
			Renderer_LogError = _error;
		}
		/// <summary>
		/// These hold no handler until SetLoggingFunctions runs.
		/// </summary>
		internal static Renderer_LogInfoDelegate Renderer_LogInfo = null;
		internal static Renderer_LogWarningDelegate Renderer_LogWarning = null;
		internal static Renderer_LogErrorDelegate Renderer_LogError = null;

		/// <summary>Used to force a specific renderer backend. Set before calling SystemPlatform.Initialise().</summary>
		public static string ForceRenderer { get; set; } = null;

		/// <summary>To enable debug output on renderer initialisation</summary>
		public static bool DebugRenderer { get; set; } = false;

		/// <summary>Updated when the window renderer is initialised</summary>
		public static string Renderer { get; set; }

//
// Initialisation
//

		public static void Initialise()
		{
			// On Unix this renames the calling thread through prctl before SDL is started.
			if (Platform.OSType == GMS2_OS_TYPE.Unix)
			{
				prctl(PR_SET_NAME, global::System.Text.Encoding.ASCII.GetBytes("GameMakerStudio2"), global::System.IntPtr.Zero, global::System.IntPtr.Zero, global::System.IntPtr.Zero);
			}

			// Cocoa setup runs on macOS before SDL2 initialisation.
			if (GMS2_OS_TYPE.MacOSX == Platform.OSType)
			{
				Cocoa.Initialize();
			}

			// Runs on every OS, after the OS-specific steps.
			SystemPlatformSDL2.Initialise();
		}

		/// <summary>
		/// Only forwards to SDL2; none of the Unix or macOS steps from Initialise are undone here.
		/// </summary>
		public static void Shutdown()
		{
			SystemPlatformSDL2.Shutdown();
		}

		public static void Update()
		{
			SystemPlatformSDL2.Update();
		}

//
// Event delegate hookup
//

		public delegate void OnQuitDelegate();
		/// <summary>
		/// Like every event property below, the getter and setter go straight to the SDL2 field. So
		/// += reads the current delegate there, combines it and writes it back, while a plain =
		/// replaces every earlier handler.
		/// </summary>
		public static OnQuitDelegate OnQuit { get { return SystemPlatformSDL2.OnQuit; } set { SystemPlatformSDL2.OnQuit = value; } }

		public delegate void OnMouseMotionDelegate(int _window, int _x, int _y);
		public static OnMouseMotionDelegate OnMouseMotion { get { return SystemPlatformSDL2.OnMouseMotion; } set { SystemPlatformSDL2.OnMouseMotion = value; } }

		public delegate void OnMouseButtonDownDelegate(int _window, int _x, int _y, int _button);
		public static OnMouseButtonDownDelegate OnMouseButtonDown { get { return SystemPlatformSDL2.OnMouseButtonDown; } set { SystemPlatformSDL2.OnMouseButtonDown = value; } }

		public delegate void OnMouseButtonUpDelegate(int _window, int _x, int _y, int _button);
		public static OnMouseButtonUpDelegate OnMouseButtonUp { get { return SystemPlatformSDL2.OnMouseButtonUp; } set { SystemPlatformSDL2.OnMouseButtonUp = value; } }

		public delegate void OnMouseWheelDelegate(int _window, int _x, int _y, int _direction);
		public static OnMouseWheelDelegate OnMouseWheel { get { return SystemPlatformSDL2.OnMouseWheel; } set { SystemPlatformSDL2.OnMouseWheel = value; } }

		public delegate void OnKeyboardDownDelegate(int _window, KeyModifiers _mod, UInt32 _scancode, Key _sym, Boolean _isRepeat, UInt32 _unicode);
		public static OnKeyboardDownDelegate OnKeyboardDown { get { return SystemPlatformSDL2.OnKeyboardDown; } set { SystemPlatformSDL2.OnKeyboardDown = value; } }

		public delegate void OnKeyboardUpDelegate(int _window, KeyModifiers _mod, UInt32 _scancode, Key _sym, Boolean _isRepeat, UInt32 _unicode);
		public static OnKeyboardUpDelegate OnKeyboardUp { get { return SystemPlatformSDL2.OnKeyboardUp; } set { SystemPlatformSDL2.OnKeyboardUp = value; } }

		public delegate void OnWindowResizeDelegate(int _window, int _width, int _height);
		public static OnWindowResizeDelegate OnWindowResize { get { return SystemPlatformSDL2.OnWindowResize; } set { SystemPlatformSDL2.OnWindowResize = value; } }

		public delegate void OnWindowCloseDelegate(int _window);
		public static OnWindowCloseDelegate OnWindowClose { get { return SystemPlatformSDL2.OnWindowClose; } set { SystemPlatformSDL2.OnWindowClose = value; } }

		public delegate void OnWindowFocusedChangeDelegate(int _window, bool isFocused);
		public static OnWindowFocusedChangeDelegate OnWindowFocusedChange { get { return SystemPlatformSDL2.OnWindowFocusedChange; } set { SystemPlatformSDL2.OnWindowFocusedChange = value; } }

		public delegate void OnWindowStateChangeDelegate(int _window, WindowState newState);
		public static OnWindowStateChangeDelegate OnWindowStateChange { get { return SystemPlatformSDL2.OnWindowStateChange; } set { SystemPlatformSDL2.OnWindowStateChange = value; } }

		public delegate void OnWindowMouseHoverChangeDelegate(int _window, bool isHovering);
		public static OnWindowMouseHoverChangeDelegate OnWindowMouseHoverChange { get { return SystemPlatformSDL2.OnWindowMouseHoverChange; } set { SystemPlatformSDL2.OnWindowMouseHoverChange = value; } }

		public delegate void OnTextInputDelegate(int _window, int _timestamp, string _text);
		public static OnTextInputDelegate OnTextInput { get { return SystemPlatformSDL2.OnTextInput; } set { SystemPlatformSDL2.OnTextInput = value; } }

		public delegate void OnIMETextInputDelegate(int _window, int _timestamp, string _text, int _start, int _length);
		public static OnIMETextInputDelegate OnIMETextInput { get { return SystemPlatformSDL2.OnIMETextInput; } set { SystemPlatformSDL2.OnIMETextInput = value; } }

		public delegate void OnDragDropDelegate(int window, OSDndEventArgs args);
		/// <summary>
		/// Win32DropTarget invokes this same SDL2 field directly with its window id and
		/// OSDndEventArgs, so a handler set here receives those native events.
		/// </summary>
		public static OnDragDropDelegate OnDragDrop { get { return SystemPlatformSDL2.OnDragDrop; } set { SystemPlatformSDL2.OnDragDrop = value; } }

		public delegate void OnAudioDeviceStateChangedDelegate(int _timestamp, bool _connectedDisconnected, string _deviceName, bool _isCapture);
		public static OnAudioDeviceStateChangedDelegate OnAudioDeviceStateChanged { get { return SystemPlatformSDL2.OnAudioDeviceStateChanged; } set { SystemPlatformSDL2.OnAudioDeviceStateChanged = value; } }
	}
}
