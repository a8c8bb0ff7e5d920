namespace Core.CoreOS.Graphics
{
	/// <summary>
	/// A dummy IDisplayDpi implementation for when there are no displays.
	/// </summary>
	internal sealed class NullDisplayDpi : IDisplayDpi
	{
		#region Public Properties

		/// <summary>
		/// Report the width of the null display.
		/// </summary>
		public int Width
		{
			get
			{
				// The null display always reports 1920x1080 at 96 DPI, so callers get usable
				// nonzero sizes and DPI when no display exists.
				return 1920;
			}
		}

		/// <summary>
		/// Report the height of the null display.
		/// </summary>
		public int Height
		{
			get
			{
				return 1080;
			}
		}

		/// <summary>
		/// Report the horizontal DPI of the null display.
		/// </summary>
		public int NativeDpiX
		{
			get
			{
				return 96;
			}
		}

		/// <summary>
		/// Report the vertical DPI of the null display.
		/// </summary>
		public int NativeDpiY
		{
			get
			{
				return 96;
			}
		}

		#endregion
	}
}
