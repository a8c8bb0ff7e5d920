/*
 * Gives the stream helpers the other names that other parts of the compiler call them by, each as
 * a Stream extension method that forwards to a single helper and adds no logic of its own.
 */
using System.IO;

namespace Nintendo3DSAndUapTargets
{
    /// <summary>The names other parts of the compiler call the stream helpers by.</summary>
    internal static partial class BinaryIO
    {
        /// <summary>
        /// Returns a whole Int32, not one byte; a call with no arguments binds here because none of
        /// Stream's own Read overloads takes zero arguments.
        /// </summary>
        public static int Read(this Stream stream) => stream.ReadInt32();
        public static int ReadInt(this Stream stream) => stream.ReadInt32();
        public static int ReadInteger(this Stream stream) => stream.ReadInt32();
        public static int ReadPreVer(this Stream stream) => stream.ReadInt32();
        public static float ReadFloat(this Stream stream) => stream.ReadSingle();
        public static string ReadStr(this Stream stream) => stream.ReadString();
        public static byte[] ReadBytes(this Stream stream) => stream.ReadByteArray();
        /// <summary>
        /// Reads exactly as ReadBytes and ReadEmbedded do.
        /// </summary>
        public static byte[] ReadByteArrayPreAlloc(this Stream stream) => stream.ReadByteArray();
        public static byte[] ReadEmbedded(this Stream stream) => stream.ReadByteArray();
        public static void WriteInt(this Stream stream, int value) => stream.WriteInt32(value);
        public static void WriteFloat(this Stream stream, float value) => stream.WriteSingle(value);
        public static void WriteBoolean(this Stream stream, bool value) => stream.WriteBool(value);
        public static void WriteChars(this Stream stream, string fourCC) => stream.WriteFourCC(fourCC);
        /// <summary>
        /// Use as a pair: the position this returns is the argument WriteSize needs once the sized
        /// data has been written.
        /// </summary>
        public static long WriteSizePlaceholder(this Stream stream) => stream.WritePlaceholder();
        public static void WriteSize(this Stream stream, long placeholder) => stream.WriteRelativeOffset(placeholder);
        public static void WriteUInt32Position(this Stream stream, long site) => stream.WriteAbsoluteOffset(site);
        public static bool ReadBoolean(this Stream stream) => stream.ReadBool();
        public static byte[] ReadZlibCompressed(this Stream stream) => stream.ReadCompressedBytes();

        /// <summary>QOI-packed images of the binary project format: not supported.</summary>
        public static byte[] ReadZlibCompressedQOI(this Stream stream)
        {
            // Throws before touching the stream, so the stream's position is left unchanged.
            throw new System.NotSupportedException("QOI-packed images of the binary project format are not supported.");
        }

        /// <summary>
        /// The alignment is narrowed to int because AlignStream takes an int.
        /// </summary>
        public static void Align(this Stream stream, long alignment) => stream.AlignStream((int)alignment);
    }
}
