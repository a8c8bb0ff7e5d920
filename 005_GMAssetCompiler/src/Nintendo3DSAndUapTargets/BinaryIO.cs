/*
 * Extension methods that read and write fixed-size values, length-prefixed strings and byte
 * blocks, and back-patched offsets on a Stream. Integer byte order is chosen at each call from the
 * global Program.BigEndian, so whoever writes data and whoever reads it must run with the same
 * setting. The 64-bit and bool readers and writers, and WriteDouble, build on the Int32 routines
 * and so follow that flag too. WritePlaceholder reserves a 4-byte slot that WriteRelativeOffset or
 * WriteAbsoluteOffset fills later, which needs a seekable stream.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using GMAssetCompiler;
using System.IO;

namespace Nintendo3DSAndUapTargets
{
    internal static partial class BinaryIO
    {
        /// <summary>
        /// Combines two bytes according to Program.BigEndian: bytes 12 34 give 0x1234 in big-endian
        /// mode and 0x3412 otherwise.
        /// </summary>
        public static short ReadInt16(this Stream stream)
        {
            int num = stream.ReadByte();
            int num2 = stream.ReadByte();
            short result;
            if (Program.BigEndian)
            {
                result = (short)(num << 8 | num2);
            }
            else
            {
                result = (short)(num | num2 << 8);
            }
            return result;
        }

        /// <summary>
        /// Bytes 01 00 00 00 give 1 in little-endian mode and 16777216 in big-endian mode.
        /// </summary>
        public static int ReadInt32(this Stream stream)
        {
            int num = stream.ReadByte();
            int num2 = stream.ReadByte();
            int num3 = stream.ReadByte();
            int num4 = stream.ReadByte();
            int result;
            if (Program.BigEndian)
            {
                result = (num << 24 | num2 << 16 | num3 << 8 | num4);
            }
            else
            {
                result = (num | num2 << 8 | num3 << 16 | num4 << 24);
            }
            return result;
        }

        public static long ReadInt64(this Stream stream)
        {
            // Each half passes through uint first, so a negative half such as 0x80000000 is not
            // sign-extended into the upper 32 bits before the OR.
            long num = (long)(uint)stream.ReadInt32();
            long num2 = (long)(uint)stream.ReadInt32();
            long result;
            if (Program.BigEndian)
            {
                result = num << 32 | num2;
            }
            else
            {
                result = (num | num2 << 32);
            }
            return result;
        }

        public static bool ReadBool(this Stream stream)
        {
            // Any non-zero 4-byte value counts as true, matching the 1 or 0 that WriteBool writes.
            return stream.ReadInt32() != 0;
        }

        public static string ReadString(this Stream stream)
        {
            // A negative length returns an empty string without reading further; otherwise exactly
            // that many bytes are read one at a time and decoded as UTF-8.
            int num = stream.ReadInt32();
            string result;
            if (num >= 0)
            {
                byte[] array = new byte[num];
                int num2 = 0;
                while (num > 0)
                {
                    array[num2] = (byte)stream.ReadByte();
                    num--;
                    num2++;
                }
                result = Encoding.UTF8.GetString(array);
            }
            else
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Returns null both when the leading flag is false and when the compressed payload has a
        /// negative length or fails to inflate.
        /// </summary>
        public static GMAssetCompiler.TelvoTia ReadImage(this Stream stream)
        {
            GMAssetCompiler.TelvoTia result = null;
            if (stream.ReadBool())
            {
                byte[] array = stream.ReadCompressedBytes();
                if (array != null)
                {
                    result = GMAssetCompiler.TelvoTia.FromStream(new MemoryStream(array));
                }
            }
            return result;
        }

        public static Guid ReadGuid(this Stream stream)
        {
            // Marshal.SizeOf gives 16 for Guid. The bytes use Guid's own array layout, the same
            // one ToByteArray gives WriteGuid, so BigEndian has no effect here.
            int num = Marshal.SizeOf(typeof(Guid));
            byte[] array = new byte[num];
            stream.Read(array, 0, num);
            return new Guid(array);
        }

        public static byte[] ReadCompressedBytes(this Stream stream)
        {
            // The prefix is the compressed length. A negative length returns null without reading;
            // a zlib failure prints an error, sets ExitCode to -1 and returns null.
            int num = stream.ReadInt32();
            byte[] result = null;
            if (num >= 0)
            {
                byte[] array = new byte[num];
                stream.Read(array, 0, num);
                try
                {
                    result = Ionic.Zlib.ZlibStream.UncompressBuffer(array);
                }
                catch (Exception)
                {
                    Program.Out.WriteLine("Error : Compressed stream is corrupt\n");
                    Program.ExitCode = -1;
                }
            }
            return result;
        }

        public static Stream ReadCompressedStream(this Stream stream)
        {
            // A null from ReadCompressedBytes reaches the MemoryStream constructor, which throws
            // ArgumentNullException.
            return new MemoryStream(stream.ReadCompressedBytes());
        }

        /// <summary>
        /// Skips two counted runs of Int32 values around a 256-byte table, then reads an
        /// Int32-length payload and reverses its byte transform in place before wrapping it in a
        /// MemoryStream.
        /// </summary>
        public static Stream ReadPermutedStream(this Stream stream)
        {
            int num = stream.ReadInt32();
            int num2 = stream.ReadInt32();
            for (int i = 1; i <= num; i++)
            {
                stream.ReadInt32();
            }
            byte[] array = new byte[256];
            stream.Read(array, 0, 256);
            for (int i = 1; i <= num2; i++)
            {
                stream.ReadInt32();
            }
            byte[] array2 = new byte[256];
            // Builds the inverse table, so array2[array[i]] == i; this holds for every byte only
            // when the table is a permutation of 0 to 255.
            for (int i = 0; i < 256; i++)
            {
                array2[(int)array[i]] = (byte)i;
            }
            int num5 = stream.ReadInt32();
            byte[] array3 = new byte[num5];
            stream.Read(array3, 0, num5);
            // Runs from the end so that array3[i - 1] still holds the stored byte when position i
            // is undone. Byte subtraction happens in int and % keeps the sign, hence the +256:
            // inverse 5, previous 10 and i 3 give -8, which becomes 248.
            for (int i = num5 - 1; i >= 1; i--)
            {
                int num6 = (int)(array2[(int)array3[i]] - array3[i - 1] - (byte)i) % 256;
                if (num6 < 0)
                {
                    num6 += 256;
                }
                array3[i] = (byte)num6;
            }
            // Swaps each position with the one table[i % 256] places earlier, clamped at 0, going
            // from last to first; the descending order matters because swaps that share a position
            // do not commute.
            for (int i = num5 - 1; i >= 0; i--)
            {
                int num7 = Math.Max(0, i - (int)array[i % 256]);
                byte b = array3[i];
                array3[i] = array3[num7];
                array3[num7] = b;
            }
            return new MemoryStream(array3);
        }

        public static byte[] ReadByteArray(this Stream stream)
        {
            // Zero and negative lengths both give null, not an empty array.
            int num = stream.ReadInt32();
            byte[] array = null;
            if (num > 0)
            {
                array = new byte[num];
                stream.Read(array, 0, num);
            }
            return array;
        }

        /// <summary>
        /// The four bytes reach BitConverter in stream order, so the result follows the machine's
        /// byte order and ignores Program.BigEndian.
        /// </summary>
        public static float ReadSingle(this Stream stream)
        {
            return BitConverter.ToSingle(new byte[]
            {
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte()
            }, 0);
        }

        public static double ReadDouble(this Stream stream)
        {
            // Works like ReadSingle, but with eight bytes.
            return BitConverter.ToDouble(new byte[]
            {
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte(),
                (byte)stream.ReadByte()
            }, 0);
        }

        /// <summary>
        /// 0x01020304 is written as 01 02 03 04 in big-endian mode and as 04 03 02 01 otherwise.
        /// </summary>
        public static void WriteInt32(this Stream stream, int value)
        {
            if (Program.BigEndian)
            {
                stream.WriteByte((byte)(value >> 24 & 255));
                stream.WriteByte((byte)(value >> 16 & 255));
                stream.WriteByte((byte)(value >> 8 & 255));
                stream.WriteByte((byte)(value & 255));
            }
            else
            {
                stream.WriteByte((byte)(value & 255));
                stream.WriteByte((byte)(value >> 8 & 255));
                stream.WriteByte((byte)(value >> 16 & 255));
                stream.WriteByte((byte)(value >> 24 & 255));
            }
        }

        public static void WriteInt16(this Stream stream, short value)
        {
            if (Program.BigEndian)
            {
                stream.WriteByte((byte)(value >> 8 & 255));
                stream.WriteByte((byte)(value & 255));
            }
            else
            {
                stream.WriteByte((byte)(value & 255));
                stream.WriteByte((byte)(value >> 8 & 255));
            }
        }

        public static void WriteGuid(this Stream stream, Guid guid)
        {
            foreach (byte value in guid.ToByteArray())
            {
                stream.WriteByte((byte)value);
            }
        }

        /// <summary>
        /// The low half is masked to 32 bits and each half goes through WriteInt32, so all eight
        /// bytes follow one byte order and ReadInt64 reassembles them.
        /// </summary>
        public static void WriteInt64(this Stream stream, long value)
        {
            if (Program.BigEndian)
            {
                stream.WriteInt32((int)(value >> 32));
                stream.WriteInt32((int)(value & 4294967295L));
            }
            else
            {
                stream.WriteInt32((int)(value & 4294967295L));
                stream.WriteInt32((int)(value >> 32));
            }
        }

        public static void WriteBool(this Stream stream, bool value)
        {
            stream.WriteInt32(value ? 1 : 0);
        }

        /// <summary>
        /// Missing characters become spaces, each char is cut to its low byte, and characters past
        /// the fourth are ignored. Big-endian mode writes the bytes reversed, so ReadInt32 returns
        /// the same integer for a tag in either mode: F,O,R,M versus M,R,O,F.
        /// </summary>
        public static void WriteFourCC(this Stream stream, string fourCC)
        {
            byte b = (byte)((fourCC.Length > 0) ? ((int)fourCC[0]) : 32);
            byte b2 = (byte)((fourCC.Length > 1) ? ((int)fourCC[1]) : 32);
            byte b3 = (byte)((fourCC.Length > 2) ? ((int)fourCC[2]) : 32);
            byte b4 = (byte)((fourCC.Length > 3) ? ((int)fourCC[3]) : 32);
            if (Program.BigEndian)
            {
                stream.WriteByte(b4);
                stream.WriteByte(b3);
                stream.WriteByte(b2);
                stream.WriteByte(b);
            }
            else
            {
                stream.WriteByte(b);
                stream.WriteByte(b2);
                stream.WriteByte(b3);
                stream.WriteByte(b4);
            }
        }

        /// <summary>
        /// Reserves four zero bytes and returns their offset for a later WriteRelativeOffset or
        /// WriteAbsoluteOffset.
        /// </summary>
        public static long WritePlaceholder(this Stream stream)
        {
            long position = stream.Position;
            stream.WriteInt32(0);
            return position;
        }

        public static void WriteRelativeOffset(this Stream stream, long placeholder)
        {
            long position = stream.Position;
            stream.Seek(placeholder, SeekOrigin.Begin);
            // Stores the distance from the end of the 4-byte slot to the current position: a slot
            // at 100 and a position of 140 give 36.
            stream.WriteInt32((int)(position - placeholder - 4L));
            stream.Seek(position, SeekOrigin.Begin);
        }

        public static void WriteAbsoluteOffset(this Stream stream, long site)
        {
            long position = stream.Position;
            stream.Seek(site, SeekOrigin.Begin);
            // Stores the current position itself rather than a distance, then seeks back to it.
            stream.WriteInt32((int)position);
            stream.Seek(position, SeekOrigin.Begin);
        }

        /// <summary>
        /// The prefix counts UTF-8 bytes without the trailing zero: é writes prefix 2, its two
        /// bytes, then 0.
        /// </summary>
        public static void WriteUtf8String(this Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.WriteInt32(bytes.Length);
            byte[] array = bytes;
            for (int i = 0; i < array.Length; i++)
            {
                byte value = array[i];
                stream.WriteByte((byte)value);
            }
            stream.WriteByte(0);
        }

        public static void WriteLatin1String(this Stream stream, string text)
        {
            // Here the prefix includes the trailing zero, unlike WriteUtf8String: ab writes 3, a,
            // b, 0. Characters above U+00FF keep only their low byte.
            stream.WriteInt32(text.Length + 1);
            for (int i = 0; i < text.Length; i++)
            {
                stream.WriteByte((byte)(text[i] & 'ÿ'));
            }
            stream.WriteByte(0);
        }

        public static void WriteDouble(this Stream stream, double value)
        {
            // Routed through WriteInt64, so the double's bits follow Program.BigEndian.
            long bits = BitConverter.DoubleToInt64Bits(value);
            stream.WriteInt64(bits);
        }

        public static void WriteSingle(this Stream stream, float value)
        {
            // BitConverter returns machine order; big-endian mode writes those bytes reversed, and
            // otherwise they are written unchanged.
            byte[] bytes = BitConverter.GetBytes(value);
            if (Program.BigEndian)
            {
                for (int i = bytes.Length - 1; i >= 0; i--)
                {
                    stream.WriteByte(bytes[i]);
                }
            }
            else
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// alignment must be a power of two, since only then is Position &amp; (alignment - 1) the
        /// remainder. Aligning to 4 at position 13 writes 3 zeros to reach 16, and aligning to 1
        /// writes nothing.
        /// </summary>
        public static void AlignStream(this Stream stream, int alignment)
        {
            int num = alignment - 1;
            while ((stream.Position & num) != 0L)
            {
                stream.WriteByte(0);
            }
        }
    }
}
