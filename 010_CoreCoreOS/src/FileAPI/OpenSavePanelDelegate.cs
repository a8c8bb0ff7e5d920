using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
	/// <summary>
	/// This class is the delegate for NSOpenSavePanel that validates output.
	/// This filters dialog output based on file extensions.
	/// </summary>
	public class OpenSavePanelDelegate : IDisposable
	{
		static int UniqueId;
		bool disposed;

		List<string> FileFilters { get; set; }
		ShouldEnableURLDelegate ShouldEnableURLHandler { get; set; }
		IntPtr DelegateClass { get; set; }
		internal IntPtr DelegateObjectPtr { get; private set; }

		public OpenSavePanelDelegate(List<string> _fileFilters)
		{
			DelegateObjectPtr = IntPtr.Zero;
			FileFilters = new List<string> (_fileFilters); // copy

			// deferred creation of our delegate class with the ObjC runtime
			int uniqueAppend = global::System.Threading.Interlocked.Increment (ref UniqueId);
			// Each instance registers its own class, and the runtime needs a distinct class name,
			// hence the counter suffix.
			DelegateClass = Class.AllocateClass("OpenTK_OpenSavePanelDelegate"+uniqueAppend, "NSObject");

			// Held in a property so the delegate is not collected while the native runtime still
			// calls through its function pointer.
			ShouldEnableURLHandler = ShouldEnableURL;

			// connect our C# methods to the ObjC methods of our delegate class
			Class.RegisterMethod(DelegateClass, ShouldEnableURLHandler, "panel:shouldEnableURL:", "b@:@@");

			// register our newly defined class in the runtime
			Class.RegisterClass(DelegateClass);

			// create an instance
			IntPtr ns_obj = Cocoa.SendIntPtr(DelegateClass, Selector.Alloc);
			DelegateObjectPtr = Cocoa.SendIntPtr(ns_obj, Selector.Get("init"));
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate bool ShouldEnableURLDelegate(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr url);
		public bool ShouldEnableURL(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr url)
		{
			string path = Cocoa.FromNSString (Cocoa.SendIntPtr (url, Selector.Get("path")));
			// Folders always stay enabled so the user can browse into them.
			if (Directory.Exists (path)) {
				return true;
			}
			foreach (string filter in FileFilters) {
				if ((filter == "*") || (filter == "*.*")) {
					return true;
				}
				// Filters carry no leading dot, so "png" matches "/a/b.png"; the comparison is
				// case-sensitive, so "PNG" does not.
				if (path.EndsWith("."+filter, StringComparison.InvariantCulture)) {
					return true;
				}
			}
			return false;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (DelegateObjectPtr != IntPtr.Zero) {
						Cocoa.SendIntPtr(DelegateObjectPtr, Selector.Get("release"));
						DelegateObjectPtr = IntPtr.Zero;

						// The class is disposed only after its instance is released.
						Class.DisposeClass (DelegateClass);
					}
				}

				disposed = true;
			}
		}

		~OpenSavePanelDelegate()
		{
			Dispose(false);
		}
	}
}
