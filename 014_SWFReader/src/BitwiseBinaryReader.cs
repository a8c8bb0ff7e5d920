/*
 * Extends BinaryReader with MSB-first bit-field reads, fixed-point conversions, NUL-terminated
 * strings and non-consuming peeks over a seekable stream. The fields buff and currbit hold the
 * byte being consumed and how many of its bits are used. Byte-level reads inherited from
 * BinaryReader ignore that bit state. Callers therefore call Align before switching from bit reads
 * to byte reads. PushState and PopState save and restore both the bit state and the stream
 * position, and PeekUInt builds on them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.IO;

namespace SWFReader
{
    /// <summary>
    /// Snapshot stored by PushState: the partly consumed byte, its bit index and the stream
    /// position.
    /// </summary>
    public class BitwiseBinaryReaderState
    {
        public byte buff;
        public int currbit;
        public long pos;
    }

    public class BitwiseBinaryReader : BinaryReader
    {
        /// <summary>
        /// Last byte fetched for bit reads; only valid while currbit is non-zero.
        /// </summary>
        private byte buff;
        /// <summary>
        /// Number of bits of buff already consumed, 0..7; 0 means the next bit read fetches a new
        /// byte.
        /// </summary>
        private int currbit;

        /// <summary>
        /// LIFO of saved states, so nested PushState/PopState pairs restore in reverse order.
        /// </summary>
        private Stack<BitwiseBinaryReaderState> statestack;

        public BitwiseBinaryReader(Stream _stream) :
        base(_stream)
        {
            statestack = new Stack<BitwiseBinaryReaderState>();
        }

        /// <summary>
        /// Drops any unread bits of the buffered byte, so the next bit read starts on a fresh byte;
        /// it does not move the stream.
        /// </summary>
        public void Align()
        {
            currbit = 0;
        }

        /// <summary>
        /// Example: ReadUInt(4) returns 0b1110 = 14; (14 &lt;&lt; 28) &gt;&gt; 28 is an arithmetic
        /// shift giving -2.
        /// </summary>
        public int ReadSInt(int _numbits)
        {
            //Get the UINT and extend out sign bit instead of padding
            return ((int)ReadUInt(_numbits) << (32 - _numbits)) >> (32 - _numbits);
        }

        /// <summary>
        /// Reads _numbits bits, most significant first, starting at bit currbit of the current
        /// byte. Example: currbit = 3 and buff = 10110110, ReadUInt(3) shifts buff right by 2 to
        /// get 101101, then masks to the low 3 bits, which gives 101 = 5 with currbit left at 6.
        /// </summary>
        public uint ReadUInt(int _numbits)
        {
            int bitsleft = 0;
            uint ret = 0;
            while (bitsleft < _numbits)
            {
                if (currbit == 0)
                {
                    buff = ReadByte();
                }

                int need = (_numbits - bitsleft); //Bits needed to complete value
                int avail = (8 - currbit); //How many bits are in the current byte

                int readbits = Math.Min(avail, need);

                // Only the first chunk can carry already-consumed high bits; they land above bit
                // _numbits and are removed by the mask below.
                uint val = ((uint)buff >> (avail - readbits));

                bitsleft += readbits;
                currbit += readbits;

                // Wrapping to 0 makes the next loop pass, or the next call, fetch a fresh byte.
                if (currbit == 8)
                {
                    currbit = 0;
                }

                ret |= (val << (_numbits - bitsleft));
            }
            //Mask off any additional unwanted data.
            if (_numbits < 32)
            {
                // The arithmetic shift of the sign bit sets the top 32 - _numbits bits, so its
                // complement keeps the low _numbits bits; for 5 bits this is 0x1F.
                int mask = int.MinValue >> (31 - _numbits);
                mask = ~mask;
                ret &= (uint)mask;
            }
            return ret;
        }

        /// <summary>
        /// Convert byte-aligned data into a float
        /// </summary>
        /// <returns></returns>
        public float ReadFixed32()
        {
            Align();
            int ret = ReadInt32();

            // 16.16 fixed point: 0x00018000 = 98304, divided by 65536, is 1.5.
            float divisor = (1 << 16);
            return (float)ret / divisor;
        }

        /// <summary>
        /// Convert bit data into a float
        /// </summary>
        /// <returns></returns>
        public float ReadFixed32(int _numbits)
        {
            // The sign-extended bit field is read as 16.16 fixed point without aligning first.
            int ret = ReadSInt(_numbits);

            float divisor = (1 << 16);
            return (float)ret / divisor;
        }

        /// <summary>
        /// Convert byte-aligned data into a float
        /// </summary>
        /// <returns></returns>
        public float ReadFixed16()
        {
            Align();
            short ret = ReadInt16();

            // 8.8 fixed point: 0x0180 = 384, divided by 256, is 1.5.
            float divisor = (1 << 8);
            return (float)ret / divisor;
        }

        public bool ReadBooleanBit()
        {
            if (ReadUInt(1) == 1)
                return true;
            else
                return false;
        }

        public string ReadUTF8String()
        {
            StringBuilder sb = new StringBuilder();
            char c;
            // Characters are decoded with the reader's encoding, UTF-8 for this constructor, until
            // a NUL character; the NUL is consumed but not kept.
            while ((c = ReadChar()) != 0)
            {
                sb.Append(c);
            }
            return sb.ToString();
        }

        public byte PeekByte()
        {
            byte ret = ReadByte();
            // Stepping back requires a seekable stream; bit state is left untouched.
            BaseStream.Seek(-1, SeekOrigin.Current);
            return ret;
        }

        public UInt16 PeekUInt16()
        {
            UInt16 ret = ReadUInt16();
            BaseStream.Seek(-2, SeekOrigin.Current);
            return ret;
        }

        public UInt32 PeekUInt(int _numbits)
        {
            // Restoring the saved state rewinds both the stream and the partial byte, so the bits
            // are read again by the next call.
            PushState();
            UInt32 ret = ReadUInt(_numbits);
            PopState();
            return ret;
        }

        public void PushState()
        {
            var state = new BitwiseBinaryReaderState();
            state.buff = this.buff;
            state.currbit = this.currbit;
            state.pos = this.BaseStream.Position;
            statestack.Push(state);
        }

        public void PopState()
        {
            // On an empty stack nothing is restored.
            if (statestack.Count > 0)
            {
                var state = statestack.Pop();
                this.buff = state.buff;
                this.currbit = state.currbit;
                BaseStream.Seek(state.pos, SeekOrigin.Begin);
            }
        }
    }
}
