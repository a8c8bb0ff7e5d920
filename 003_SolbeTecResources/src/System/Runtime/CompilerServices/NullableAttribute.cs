/*
 * Declares two internal attributes that only store byte flags passed to their constructors.
 * NullableAttribute keeps an array of flags, and NullableContextAttribute keeps a single flag.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Event | System.AttributeTargets.Field  |
                    System.AttributeTargets.GenericParameter | System.AttributeTargets.Parameter |
                    System.AttributeTargets.Property | System.AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed partial class NullableAttribute : System.Attribute
    {
        /// <summary>
        /// Holds either a one-element array built from the single byte or the caller's own array
        /// reference, which is stored without being copied.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte a)
        {
            NullableFlags = new[] { a }; // Use this value for all elements
        }

        public NullableAttribute(byte[] a)
        {
            NullableFlags = a;
        }
    }

    [AttributeUsage(System.AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Delegate |
                    AttributeTargets.Interface  | AttributeTargets.Method, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte a)
        {
            Flag = a;
        }
    }
}
