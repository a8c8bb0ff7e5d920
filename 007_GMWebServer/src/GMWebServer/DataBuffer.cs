/*
 * Pairs a managed byte array with an unmanaged memory block of the same size. The pair is used to
 * marshal structures to and from raw bytes and to read little-endian values one after another.
 * Tell is a cursor that every read without an offset argument advances, while the offset overloads
 * leave it unchanged. Both constructors call Resize before anything else, and the finalizer frees
 * the unmanaged block. Strings and blocks are read as a 32-bit length prefix followed by data
 * padded to a four-byte boundary.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GMWebServer
{
    public class DataBuffer
    {
        private const int BUFFER_DEFAULT_SIZE = 1024 * 1024;
        public int BufferSize { get;private set; }
        /// <summary>
        /// Unmanaged block of BufferSize bytes, allocated with AllocHGlobal and used as scratch
        /// space for structure marshalling.
        /// </summary>
        public IntPtr Raw { get; set; }
        public byte[] StorageBuffer { get; private set; }
        public int Tell { get; set; }
        public int Position
        {
            get
            {
                return Tell;
            }
            set
            {
                Tell = value;
            }
        }
        public DataBuffer()
        {
            BufferSize = 0;
            Raw = IntPtr.Zero;
            StorageBuffer = null;
            Resize(BUFFER_DEFAULT_SIZE);
            Tell = 0;
        }
        public DataBuffer(int _size)
        {
            BufferSize = 0;
            Raw = IntPtr.Zero;
            StorageBuffer = null;
            Resize(_size);
            Tell = 0;
        }

        ~DataBuffer()
        {
            if (Raw != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Raw);
                Raw = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Replaces both the array and the unmanaged block with new ones of exactly _size bytes, so
        /// earlier contents are lost whether the buffer grows or shrinks.
        /// </summary>
        public void Resize(int _size)
        {
            if (_size > BufferSize)
            {
                if (Raw != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Raw);
                    Raw = IntPtr.Zero;
                }
                StorageBuffer = null;
            }
            BufferSize = _size;
            StorageBuffer = new byte[BufferSize];
            if (Raw != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Raw);
            }
            Raw = Marshal.AllocHGlobal(BufferSize);
        }
        /// <summary>
        /// Marshals the structure into Raw, then copies its SizeOf bytes to the start of
        /// StorageBuffer and returns the whole array; bytes past that size keep their old values.
        /// </summary>
        public byte[] CopyStructure(object _struct)
        {
            int _size = Marshal.SizeOf(_struct);
            Marshal.StructureToPtr(_struct, Raw, true);
            Marshal.Copy(Raw, StorageBuffer, 0, _size);
            return StorageBuffer;
        }

        public byte this[int _index]
        {
            get
            {
                return StorageBuffer[_index];
            }
            set
            {
                StorageBuffer[_index] = value;
            }
        }

        /// <summary>
        /// Copies the first SizeOf(_type) bytes of _buff into Raw and unmarshals them from there,
        /// so _buff and BufferSize must both hold at least that many bytes.
        /// </summary>
        public object GetStructure(byte[] _buff,Type _type)
        {
            int _size = Marshal.SizeOf(_type);
            Marshal.Copy(_buff, 0, Raw, _size);
            return Marshal.PtrToStructure(Raw, _type);
        }
        public object GetStructure(Type _type)
        {
            return GetStructure(StorageBuffer, _type);
        }

        /// <summary>
        /// Little-endian: the bytes 01 02 00 00 give 0x0201, which is 513.
        /// </summary>
        public UInt32 ReadU32()
        {
            UInt32 tt = 0;
            tt += ((UInt32)StorageBuffer[Tell]);
            tt += ((UInt32)StorageBuffer[Tell + 1] <<8);
            tt += ((UInt32)StorageBuffer[Tell + 2] <<16);
            tt += ((UInt32)StorageBuffer[Tell + 3] <<24);
            Tell += 4;
            return tt;
        }

        public UInt32 ReadU32(int _offset)
        {
            UInt32 tt = 0;
            tt += ((UInt32)StorageBuffer[_offset]);
            tt += ((UInt32)StorageBuffer[_offset + 1] << 8);
            tt += ((UInt32)StorageBuffer[_offset + 2] << 16);
            tt += ((UInt32)StorageBuffer[_offset + 3] << 24);
            return tt;
        }

        public Int32 ReadS32()
        {
            return (Int32)ReadU32();
        }

        public Boolean ReadBool()
        {
            if (ReadU32() == 0) return false;
            return true;
        }

        public Int32 ReadS32(int _offset)
        {
            return (Int32)ReadU32(_offset);
        }
        public Int32 ReadInteger()
        {
            return ReadS32();
        }

        public byte ReadU8()
        {
            return StorageBuffer[Tell++];
        }

        /// <summary>
        /// The low 32 bits come first, then the high 32 bits.
        /// </summary>
        public Int64 ReadLong()
        {
            ulong tt = ReadU32();
            tt += ((ulong)ReadU32() << 32);
            return (Int64)tt;
        }

        /// <summary>
        /// Reinterprets the eight little-endian bytes as IEEE 754 bits rather than converting the
        /// number.
        /// </summary>
        public unsafe double ReadDouble()
        {
            ulong tt = ReadU32();
            tt += ((ulong)ReadU32() << 32);
            UInt64* tt2 = &tt;
            double* tt3 = (double*)tt2;
            return *tt3;
        }

        public unsafe Single ReadSingle()
        {
            uint tt = ReadU32();
            uint* tt2 = &tt;
            Single* tt3 = (Single*)tt2;
            return *tt3;
        }

        public String ReadString()
        {
            // The length counts a trailing terminator byte, so "abcd" arrives as 5.
            Int32 len = (Int32)ReadU32();
            // Bytes to skip after the characters: with len 5, the padded size is 8 and len2 is 8 -
            // 5 + 1 = 4, which covers the terminator and three padding bytes.
            Int32 len2 = ((len + 3) & (~3)) - len + 1;
            String re = "";
            len--;
            while (len > 0)
            {
                // Each byte becomes one char with the same code, with no text decoding.
                re += ((char)(ReadU8() & 0xff)).ToString();
                len--;
            }
            Tell += len2;
            return re;
        }

        public DataBuffer ReadBlock()
        {
            Int32 len = (Int32)ReadU32();
            // Rejects a negative length or one that runs past the end of this buffer before any
            // copying starts.
            if (len < 0 || len > BufferSize - Tell)
            {
                throw new IndexOutOfRangeException();
            }
            DataBuffer re = new DataBuffer(len);
            // Padding that follows the data: for len 6 this gives 8 - 6 = 2.
            Int32 len2 = (((len) + 3) & (~3)) - len;
            for (Int32 us = 0; us < len; us++)
            {
                re.StorageBuffer[us] = StorageBuffer[Tell++];
            }
            Tell += len2;
            return re;
        }
    }
}
