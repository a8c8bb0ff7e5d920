/*
 * Hands out unmanaged memory blocks from Marshal.AllocHGlobal, optionally aligned, and records
 * each block under the pointer given to the caller. Free and Realloc use that record to find the
 * base address that must be released. Initialise must run before Alloc, and Quit frees every block
 * still recorded; the record is guarded by padLock.
 */
using System;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Core.CoreOS.System;

namespace SolbeTec.Core.Utils {
	public class MemoryManagerException : Exception {
		public MemoryManagerException( String _text ) : base( "Error: " + _text ) { }
	}

	/// <summary>
	/// Holds the base pointer from AllocHGlobal, which can differ from the aligned pointer handed
	/// out, together with the requested size and alignment that Realloc reuses.
	/// </summary>
	internal class MemBlock {
		public IntPtr basemem { get; }
		public int alignment { get; }
		public int size { get; }
		public string desc { get; }

		internal MemBlock( IntPtr _basemem, int _size, int _alignment, string _desc ) {
			basemem = _basemem;
			size = _size;
			alignment = _alignment;
			desc = _desc;
		}
	}

	public static class Memory {
		[DllImport( "kernel32.dll", EntryPoint = "RtlMoveMemory" )]
		public static extern void CopyMemory( IntPtr dest, IntPtr src, uint count );

		private static Dictionary<IntPtr, MemBlock> AlignedMemoryBlocks { get; set; }

		public static void Initialise( ) {
			AlignedMemoryBlocks = new Dictionary<IntPtr, MemBlock>( );
		}

		private static readonly object padLock = new object( );

		internal static void Quit( ) {
			foreach( var v in AlignedMemoryBlocks ) {
				Marshal.FreeHGlobal( v.Value.basemem );
			}
			AlignedMemoryBlocks = null;
		}

		/// <summary>
		/// Over-allocates by _alignment bytes and rounds the address up; the mask assumes a
		/// power-of-two alignment. Example: base 0x1003 with alignment 16 gives (0x1003+15)&amp;~15
		/// = 0x1010, using 13 of the 16 spare bytes. With alignment 1 the address is unchanged.
		/// </summary>
		public static IntPtr Alloc( int _size, int _alignment, string _desc ) {
			IntPtr basePointer = Marshal.AllocHGlobal( _size + _alignment );
			// do some flashy math on the address to align it and return it to the caller
			IntPtr resultPointer = new IntPtr( ( basePointer.ToInt64( ) + _alignment - 1 ) & ~( _alignment - 1 ) );
			MemBlock block = new MemBlock( basePointer, _size, _alignment, _desc );
			lock( padLock ) {
				AlignedMemoryBlocks.Add( resultPointer, block );
			}
			return resultPointer;
		}

		public static IntPtr Alloc( int _size, String _desc ) {
			return Alloc( _size, 1, _desc );
		}

		/// <summary>
		/// Returns quietly after Quit has cleared the record, throws MemoryManagerException for an
		/// unrecorded pointer, and releases native memory outside the lock.
		/// </summary>
		public static void Free( IntPtr _pMemory ) {
			MemBlock block;
			lock( padLock ) {
				if( AlignedMemoryBlocks == null ) {
					return;
				}

				if( !AlignedMemoryBlocks.TryGetValue( _pMemory, out block ) ) {
					throw new MemoryManagerException( "Trying to free invalid memory block" );
				}
				AlignedMemoryBlocks.Remove( _pMemory );
			}
			Marshal.FreeHGlobal( block.basemem );
		}

		/// <summary>
		/// Allocates a new block with the old alignment, copies the smaller of the old and new
		/// sizes, then frees the old block. An unrecorded pointer gets alignment 1, nothing is
		/// copied, and the final Free throws.
		/// </summary>
		public static IntPtr Realloc( IntPtr _ptr, int _size, string _desc ) {
			// special case for when both parameters are null
			if( _ptr == IntPtr.Zero && _size == 0 ) {
				return IntPtr.Zero;
			}
			else if( _size == 0 ) {
				//alloc size 0 is same as free
				Free( _ptr );
				return IntPtr.Zero;
			}
			else if( _ptr == IntPtr.Zero ) {
				//realloc pointer can be null - it just does an alloc in that case
				return Alloc( _size, 1, _desc );
			}

			MemBlock block = null;
			IntPtr res;
			int bsize = 0;
			bool found;
			lock( padLock ) {
				found = AlignedMemoryBlocks.TryGetValue( _ptr, out block );
			}
			if( found ) {
				res = Alloc( _size, block.alignment, _desc );
				bsize = block.size;
			} else {
				res = Alloc( _size, 1, _desc );
			}

			// Shrinking a block from 64 to 16 bytes copies 16; growing it copies the original 64.
			if( _size < bsize ) {
				bsize = _size;
			}
			memcpy( res, _ptr, bsize );

			Free( _ptr );
			return res;
		}

		/// <summary>
		/// On Windows this calls RtlMoveMemory; elsewhere it copies eight bytes at a time and then
		/// the remainder, so 13 bytes make one ulong copy and five byte copies.
		/// </summary>
		public unsafe static void memcpy( IntPtr _dest, IntPtr _src, int _size ) {
			if( _size <= 0 ) {
				return;
			}

			if( Platform.OSType == global::Core.CoreOS.eOS_Type.OS_WINDOWS ) {
				CopyMemory( _dest, _src, ( uint )_size );
			} else {
				//too much effort to look up, just re-implement
				int rem = _size & 7;
				ulong* di = ( ulong* )_dest.ToPointer( ), si = ( ulong* )_src.ToPointer( );
				for( int i = ( _size >> 3 ); i > 0; i-- )
					*di++ = *si++;
				byte* db = ( byte* )di, sb = ( byte* )si;
				for( int i = rem; i > 0; i-- )
					*db++ = *sb++;
			}
		}

		/// <summary>
		/// Expects the aligned pointer returned by Alloc, not the base address.
		/// </summary>
		public static Boolean isAllocated( IntPtr _pMemory ) {
			lock( padLock ) {
				return AlignedMemoryBlocks.ContainsKey( _pMemory );
			}
		}
	}
}
