/*
 * Bit flags for the header of a native block object.
 */
using System;

namespace Core.CoreOS.FileAPI
{
	// https://github.com/apple/darwin-libplatform/blob/master/src/setjmp/arm64/setjmp.h#L33

	[Flags]
	public enum BlockFlags
	{
		/// <summary>
		/// Masks the low 16 bits, which hold the reference count; the other flags start at bit 24,
		/// so they never overlap it.
		/// </summary>
		BLOCK_REFCOUNT_MASK     = 0xffff,
		BLOCK_NEEDS_FREE        = 1 << 24,
		BLOCK_HAS_COPY_DISPOSE  = 1 << 25,
		BLOCK_HAS_CTOR			= 1 << 26, // helpers have C++ code.
		BLOCK_IS_GC				= 1 << 27,
		BLOCK_IS_GLOBAL			= 1 << 28,
		BLOCK_HAS_DESCRIPTOR	= 1 << 29
	}
}
