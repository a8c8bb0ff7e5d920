/*
 * Keeps a colour as one 32-bit Value with red in the low byte, then green, then blue, and alpha in
 * the top byte. The integer and float channel properties read and write those byte lanes in place.
 * Every constructor, operator and parser works through them or through Value directly. Equality
 * and hashing use Value alone, and ToString writes the digits in the same order the string
 * constructor reads them, so a colour survives a round trip through text.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolbeTec.Core.Utils
{
	[DataContract]
	public class Colour : ICloneable
	{
		public Colour(Colour _colour)
		{
			this.Value = _colour.Value;
		}

		public Colour(UInt32 _colour)
		{
			this.Value = _colour;
		}

		public Colour(eColour _colour)
		{
			this.Value = (uint) _colour;
		}

		/// <summary>
		/// Construct a colour object BGRA in Hex case insensitive. Supports two hex notions, '#' and '0x'.
		/// </summary>
		/// <param name="_colour_hex"></param>
		public Colour(string _colour_hex)
		{
			// A null or empty string gives a Value of 0.
			if (string.IsNullOrEmpty(_colour_hex))
			{
				Value = 0;
				return;
			}

			// Starting at 1 skips a one-character '#' or '$' prefix.
			int pos = 1;
			// Upper-casing lets lowercase digits match the hex table and lets a lowercase 'x' pass
			// the prefix test.
			_colour_hex = _colour_hex.ToUpper();
			// A string without a recognised prefix leaves Value at its default of 0.
			if (_colour_hex[0] == '#' || _colour_hex[0] == '$' || _colour_hex.Length > 2 && _colour_hex[1] == 'X')
			{
				// Any string longer than two characters with X in its second place is treated as
				// having a two-character prefix.
				if (_colour_hex.Length > 2 && _colour_hex[1] == 'X')
				{
					pos = 2;
				}
				UInt32 retval = 0;
				while (pos < _colour_hex.Length)
				{
					// Each digit moves the total up four bits, so eight digits fill the word and
					// earlier digits beyond eight are shifted out. For example, "#FF0000FF" yields
					// 0xFF0000FF: alpha 255, blue 0, green 0, red 255.
					retval <<= 4;
					// IndexOf returns -1 for a character outside the table, and as a UInt32 that
					// sets every bit of the result.
					UInt32 val = (UInt32)hex.IndexOf(_colour_hex[pos++]);
					retval |= val;
				}
				Value = retval;
			}
		}

		/// <summary>
		/// Uses the same parsing as the string constructor, but reports through the return value
		/// whether a prefix was recognised; when it was not, the output is 0.
		/// </summary>
		public static bool ValueFromString(string _colour_hex, out UInt32 _value)
		{
			if (!string.IsNullOrEmpty(_colour_hex))
			{
				int pos = 1;
				_colour_hex = _colour_hex.ToUpper();
				if (_colour_hex[0] == '#' || _colour_hex[0] == '$' || _colour_hex.Length > 2 && _colour_hex[1] == 'X')
				{
					if (_colour_hex.Length > 2 && _colour_hex[1] == 'X')
					{
						pos = 2;
					}
					UInt32 retval = 0;
					while (pos < _colour_hex.Length)
					{
						retval <<= 4;
						UInt32 val = (UInt32)hex.IndexOf(_colour_hex[pos++]);
						retval |= val;
					}
					_value = retval;
					return true;
				}
			}
			_value = 0;
			return false;
		}

		/// <summary>
		/// Each argument keeps only its low 8 bits, so 300 becomes 44 and 256 becomes 0.
		/// </summary>
		public Colour(Int32 _red, Int32 _green, Int32 _blue, Int32 _alpha)
		{
			this.red = (byte)(_red & 0xff);
			this.green = (byte)(_green & 0xff);
			this.blue = (byte)(_blue & 0xff);
			this.alpha = (byte)(_alpha & 0xff);
		}

		/// <summary>
		/// The float setters scale by 255 and truncate, so 0.5 stores 127.
		/// </summary>
		public Colour(float _red, float _green, float _blue, float _alpha)
		{
			this.redf = _red;
			this.greenf = _green;
			this.bluef = _blue;
			this.alphaf = _alpha;
		}

		/// <summary>
		/// The clone gets a new instance holding the same Value, so changing one does not affect
		/// the other.
		/// </summary>
		object ICloneable.Clone()
		{
			Colour ret = new Colour(this);
			return ret;
		}

		/// <summary>
		/// The Window's paint.NET / Microsoft format for ARBG notations. BGRA as a 32 bit broken into: 8 8 8 8
		/// </summary>
		[DataMember]
		[DefaultValue(-1)]
		public UInt32 Value;

        /// <summary>
        /// Each of these properties builds a new instance on every read, so a caller may change the
        /// result without affecting later reads.
        /// </summary>
        public static Colour Red { get { return new Colour(eColour.Red); } }
        public static Colour Green
        {
            get { return new Colour(eColour.Green); }
        }
        public static Colour Blue
        {
            get { return new Colour(eColour.Blue); }
        }
        public static Colour Cyan
        {
            get { return new Colour(eColour.Cyan); }
        }
		public static Colour Purple
		{
			get { return new Colour(eColour.Purple); }
		}
		public static Colour LightBlue
		{
			get { return new Colour(eColour.LightBlue); }
		}
		public static Colour Orange
		{
			get { return new Colour(eColour.Orange); }
		}
		public static Colour Yellow
		{
			get { return new Colour(eColour.Yellow); }
		}
        public static Colour White
        {
            get { return new Colour(0xFFFFFFFF); }
        }
        public static Colour LightGray
        {
            get { return new Colour(eColour.LightGray); }
        }
        public static Colour Gray
        {
            get { return new Colour(eColour.Gray); }
        }
        public static Colour DarkGray
        {
            get { return new Colour(eColour.DarkGray); }
        }
        public static Colour Black
        {
            get { return new Colour(eColour.Black); }
        }
        public static Colour DarkRed
        {
            get { return new Colour(eColour.DarkRed); }
        }
        public static Colour DarkGreen
        {
            get { return new Colour(eColour.DarkGreen); }
        }
        public static Colour DarkBlue
        {
            get { return new Colour(eColour.DarkBlue); }
        }
        public static Colour DarkCyan
        {
            get { return new Colour(eColour.DarkCyan); }
        }
        public static Colour DarkPurple
        {
            get { return new Colour(eColour.DarkPurple); }
        }
        public static Colour DarkYellow
        {
            get { return new Colour(eColour.DarkYellow); }
        }
        public static Colour NOALPHA_Red
        {
            get { return new Colour(eColour.NOALPHA_Red); }
        }
        public static Colour NOALPHA_Green
        {
            get { return new Colour(eColour.NOALPHA_Green); }
        }
        public static Colour NOALPHA_Blue
        {
            get { return new Colour(eColour.NOALPHA_Blue); }
        }
        public static Colour NOALPHA_Cyan
        {
            get { return new Colour(eColour.NOALPHA_Cyan); }
        }
        public static Colour NOALPHA_Purple
        {
            get { return new Colour(eColour.NOALPHA_Purple); }
        }
        public static Colour NOALPHA_Yellow
        {
            get { return new Colour(eColour.NOALPHA_Yellow); }
        }
        public static Colour NOALPHA_White
        {
            get { return new Colour(eColour.NOALPHA_White); }
        }
        public static Colour NOALPHA_LightGray
        {
            get { return new Colour(eColour.NOALPHA_LightGray); }
        }
        public static Colour NOALPHA_Gray
        {
            get { return new Colour(eColour.NOALPHA_Gray); }
        }
        public static Colour NOALPHA_DarkGray
        {
            get { return new Colour(eColour.NOALPHA_DarkGray); }
        }
        public static Colour NOALPHA_Black
        {
            get { return new Colour(eColour.NOALPHA_Black); }
        }
        public static Colour NOALPHA_DarkRed
        {
            get { return new Colour(eColour.NOALPHA_DarkRed); }
        }
        public static Colour NOALPHA_DarkGreen
        {
            get { return new Colour(eColour.NOALPHA_DarkGreen); }
        }
        public static Colour NOALPHA_DarkBlue
        {
            get { return new Colour(eColour.NOALPHA_DarkBlue); }
        }
        public static Colour NOALPHA_DarkCyan
        {
            get { return new Colour(eColour.NOALPHA_DarkCyan); }
        }
        public static Colour NOALPHA_DarkPurple
        {
            get { return new Colour(eColour.NOALPHA_DarkPurple); }
        }
        public static Colour NOALPHA_DarkYellow
        {
            get { return new Colour(eColour.NOALPHA_DarkYellow); }
        }
        public static Colour HALFALPHA_White
        {
            get { return new Colour(eColour.HALFALPHA_White); }
        }
		public static Colour SlateGrey
		{
			get { return new Colour(eColour.SlateGrey); }
		}

		/// <summary>
		/// Packs blue, green and red into the same positions they hold in Value, leaving the alpha
		/// byte zero.
		/// </summary>
		public int NOALPHA_Value
		{
			get { return (blue << 16) + (green << 8) + red; }
		}

		// This is how Windows stores colour and could be important for serialisation.
		public Int32 blue
		{
			// Blue occupies bits 16 to 23.
			get { return (Int32)((Value >> 16) & 0xFF); }
			// The setter clears its own lane and then ORs in the new value masked to one byte, so
			// out-of-range input wraps instead of spilling into neighbouring channels.
			set { Value = (Value & 0xFF00FFFF) | (UInt32)((value << 16) & 0xFF0000); }
		}
		public Int32 green
		{
			get { return (Int32)((Value >> 8) & 0xFF); }
			set { Value = (Value & 0xFFFF00FF) | (UInt32)((value << 8) & 0xFF00); }
		}
		public Int32 red
		{
			get { return (Int32)((Value) & 0xFF); }
			set { Value = (Value & 0xFFFFFF00) | (UInt32)(value & 0xFF); }
		}
		public Int32 alpha
		{
			// Alpha occupies the top byte, bits 24 to 31.
			get { return (Int32)((Value >> 24) & 0xFF); }
			set { Value = (Value & 0x00FFFFFF) | (UInt32)((value << 24) & 0xFF000000); }
		}

		// This is how Windows stores colour and could be important for serialisation.
		public float bluef
		{
			get { return (Int32)((Value >> 16) & 0xFF) / 255.0f; }
			// The cast binds before the shift and the mask, so the scaled value is truncated to an
			// integer first and then confined to its lane. For example, 2.0 gives 510, which keeps
			// 0xFE.
			set { Value = (Value & 0xFF00FFFF) | (UInt32)(value * 255) << 16 & 0xFF0000; }
		}
		public float greenf
		{
			get { return (Int32)((Value >> 8) & 0xFF) / 255.0f; }
			set { Value = (Value & 0xFFFF00FF) | (UInt32)(value * 255) << 8 & 0xFF00; }
		}
		public float redf
		{
			get { return (Int32)((Value) & 0xFF) / 255.0f; }
			// Red is the low byte, so no shift is needed.
			set { Value = (Value & 0xFFFFFF00) | (UInt32)((value * 255)) & 0xFF; }
		}
		public float alphaf
		{
			get { return (Int32)((Value >> 24) & 0xFF) / 255.0f; }
			set { Value = (Value & 0x00FFFFFF) | (UInt32)(value * 255) << 24 & 0xFF000000; }
		}

		/// <summary>
		/// Only the colour channels are flipped; alpha keeps its value.
		/// </summary>
		public void Invert()
		{
			red = 255 - red;
			blue = 255 - blue;
			green = 255 - green;
		}

		/// <summary>
		/// Two nulls compare equal and a single null compares unequal; otherwise only Value
		/// decides.
		/// </summary>
		public static bool operator== (Colour _a, Colour _b)
		{
			if (ReferenceEquals(_a, null) && ReferenceEquals(_b, null))
				return true;

			if (ReferenceEquals(_a, null) || ReferenceEquals(_b, null))
				return false;

			if (_a.Value == _b.Value)
				return true;

			return false;
		}

		public static bool operator!= (Colour _a, Colour _b)
		{
			if (ReferenceEquals(_a, null) && ReferenceEquals(_b, null))
				return false;

			if (ReferenceEquals(_a, null) || ReferenceEquals(_b, null))
				return true;

			if (_a.Value != _b.Value)
				return true;

			return false;
		}

		/// <summary>
		/// Channels are multiplied as fractions from 0 to 1, so the product never exceeds either
		/// input channel.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Colour operator * (Colour _a, Colour _b)
		{
			Colour ret = new Colour(_a.Value);

			ret.redf = ret.redf * _b.redf;
			ret.greenf = ret.greenf * _b.greenf;
			ret.bluef = ret.bluef * _b.bluef;
			ret.alphaf = ret.alphaf * _b.alphaf;

			return ret;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Colour operator + (Colour _a, Colour _b)
		{
			Colour ret = new Colour(_a.Value);

			// Each sum is clamped to the range 0 to 1, so 200 plus 100 saturates at 255 instead of
			// wrapping.
			ret.redf = Math.Min(1, Math.Max(0, ret.redf + _b.redf));
			ret.greenf = Math.Min(1, Math.Max(0, ret.greenf + _b.greenf));
			ret.bluef = Math.Min(1, Math.Max(0, ret.bluef + _b.bluef));
			ret.alphaf = Math.Min(1, Math.Max(0, ret.alphaf + _b.alphaf));

			return ret;
		}

		/// <summary>
		/// There is no clamp here, so a factor above 1 can push a channel past 255, where the
		/// setter's mask wraps it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Colour operator * (Colour _a, float _b)
		{
			Colour ret = new Colour(_a.Value);

			ret.redf = ret.redf * _b;
			ret.greenf = ret.greenf * _b;
			ret.bluef = ret.bluef * _b;
			ret.alphaf = ret.alphaf * _b;

			return ret;
		}

		/// <summary>
		/// The same offset goes to alpha as well as to the colour channels, and each result is
		/// clamped.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Colour operator + (Colour _a, float _b)
		{
			Colour ret = new Colour(_a.Value);

			ret.redf = Math.Min(1, Math.Max(0, ret.redf + _b));
			ret.greenf = Math.Min(1, Math.Max(0, ret.greenf + _b));
			ret.bluef = Math.Min(1, Math.Max(0, ret.bluef + _b));
			ret.alphaf = Math.Min(1, Math.Max(0, ret.alphaf + _b));

			return ret;
		}

		/// <summary>
		/// A non-Colour argument makes the cast throw, and that is reported as false. A null
		/// argument casts cleanly and then compares unequal to this non-null instance.
		/// </summary>
		public override bool Equals (object o)
		{
			try
			{
				return this == (Colour)o;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The hash is taken from Value, which matches equality by Value.
		/// </summary>
		public override int GetHashCode ()
		{
			return (int)this.Value;
		}

		/// <summary>
		/// A constructor exception becomes null, while a null or empty string still yields a colour
		/// with Value 0.
		/// </summary>
		public static implicit operator Colour (string _hexColor)
		{
			try
			{
				return new Colour(_hexColor);
			} catch
			{
				return null;
			}
		}

		/// <summary>
		/// The output is alpha, blue, green, red, the order of Value's bytes from most to least
		/// significant, so the string constructor reads it back to the same Value.
		/// </summary>
		public override string ToString()
		{
			string va = string.Format("{0:X}", alpha);
			string vb = string.Format("{0:X}", blue);
			string vg = string.Format("{0:X}", green);
			string vr = string.Format("{0:X}", red);

			// Each part is padded to two digits so that every channel keeps its position in the
			// string.
			if (va.Length == 1)
				va = "0" + va;

			if (vb.Length == 1)
				vb = "0" + vb;

			if (vg.Length == 1)
				vg = "0" + vg;

			if (vr.Length == 1)
				vr = "0" + vr;

			string rv = "#" + va + vb + vg + vr;

			return rv;
		}

		/// <summary>
		/// A character's index in this table is its digit value.
		/// </summary>
		private static string hex = "0123456789ABCDEF";
	}
}
