/*
 * The same bit layout as the FileAPI BlockFlags, kept in the MacOS namespace for native block
 * headers.
 */
using System;

namespace Core.CoreOS.System.MacOS
{
    #region Public Enums

    [Flags]
    public enum BlockFlags
    {
        /// <summary>
        /// The low 16 bits are the reference count; the flag bits begin at bit 24.
        /// </summary>
        BLOCK_REFCOUNT_MASK     = 0xffff,
        BLOCK_NEEDS_FREE        = 1 << 24,
        BLOCK_HAS_COPY_DISPOSE  = 1 << 25,
        BLOCK_HAS_CTOR          = 1 << 26,
        BLOCK_IS_GC             = 1 << 27,
        BLOCK_IS_GLOBAL         = 1 << 28,
        BLOCK_HAS_DESCRIPTOR    = 1 << 29
    }

    #endregion
}
