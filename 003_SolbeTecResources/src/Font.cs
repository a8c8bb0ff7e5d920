/*
 * Serializable data records for font ranges, glyphs, gradient stops, kerning pairs and line
 * styles, plus a 3x3 matrix made of Vector3d rows. Fields are public members marked as
 * DataMembers, and several carry an InspectableLowerBound of 0. GradientStop and LineStyleData
 * both store colour as packed rgba and expose the same bgra conversion.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using EvdaRen.Server.Assets;
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

[DataContract]
public class FontRange
{
	[DataMember, InspectableLowerBound(LowerBound=0)]
	public int lower;
	[DataMember, InspectableLowerBound(LowerBound=0)]
	public int upper;

	public FontRange(int _lower, int _upper)
	{
		lower = _lower;
		upper = _upper;
	}
}

[DataContract]
public class Glyph
{
	[DataMember]
	public int x;
	[DataMember]
	public int y;
	[DataMember, InspectableLowerBound(LowerBound = 0)]
	public int w;
	[DataMember, InspectableLowerBound(LowerBound = 0)]
	public int h;
	[DataMember, InspectableLowerBound(LowerBound = 0)]
	public int character;
	[DataMember]
	public int shift;
	[DataMember]
	public int offset;
}

[DataContract]
public class GradientStop
{
	[DataMember]
	public float ratio;
	[DataMember]
	public uint rgba;

	/// <summary>
	/// Moves the low alpha byte to the top: rgba 0x11223344 gives red 0x11, green 0x22, blue 0x33
	/// and alpha 0x44, and returns 0x44112233.
	/// </summary>
	public uint bgra
	{
		get
		{
			uint red    = (rgba >> 24) & 0xff;
			uint green  = (rgba >> 16) & 0xff;
			uint blue   = (rgba >>  8) & 0xff;
			uint alpha  =  rgba        & 0xff;

			return (alpha << 24) | (red << 16) | (green << 8) | (blue);
		}
	}

	/// <summary>
	/// The default stop sits at ratio 0 with every channel byte set to 0xff.
	/// </summary>
	public GradientStop()
	{
		ratio = 0.0f;
		rgba = 0xffffffff;
	}

	public GradientStop(float _ratio, uint _rgba)
	{
		ratio = _ratio;
		rgba = _rgba;
	}

	public GradientStop(GradientStop _src)
	{
		ratio = _src.ratio;
		rgba = _src.rgba;
	}
}

[DataContract]
public class KerningPair
{
	[DataMember]
	[InspectableLowerBound(LowerBound = 0)]
	public int first;
	[DataMember]
	[InspectableLowerBound(LowerBound = 0)]
	public int second;
	[DataMember]
	public int amount;
}

[DataContract]
public class LineStyleData
{
	[DataMember]
	public uint rgba;
	[DataMember]
	public int width;

	[DataMember]
	public eLineCapStyle StartCapStyle;
	[DataMember]
	public eLineCapStyle EndCapStyle;
	[DataMember]
	public eLineJoinStyle JoinStyle;
	[DataMember]
	public bool NoClose;
	[DataMember]
	public int FillStyle;
	[DataMember]
	public float MiterLimitFactor;

	public uint bgra
	{
		get
		{
			uint red = (rgba >> 24) & 0xff;
			uint green = (rgba >> 16) & 0xff;
			uint blue = (rgba >> 8) & 0xff;
			uint alpha = rgba & 0xff;

			return (alpha << 24) | (red << 16) | (green << 8) | (blue);
		}
	}

	public LineStyleData()
	{
		rgba = 0xffffffff;
		width = 20;
		StartCapStyle = eLineCapStyle.Round;
		EndCapStyle = eLineCapStyle.Round;
		JoinStyle = eLineJoinStyle.Round;
		NoClose = false;
		FillStyle = -1;
		MiterLimitFactor = 0;		
	}

	/// <summary>
	/// Every field is a value type, so the copy shares nothing with _src.
	/// </summary>
	public LineStyleData(LineStyleData _src)
	{
		rgba = _src.rgba;
		width = _src.width;
		StartCapStyle = _src.StartCapStyle;
		EndCapStyle = _src.EndCapStyle;
		JoinStyle = _src.JoinStyle;
		NoClose = _src.NoClose;
		FillStyle = _src.FillStyle;
		MiterLimitFactor = _src.MiterLimitFactor;
	}
}

[DataContract]
public struct Matrix3d
{
	[DataMember]
	public Vector3d Row0;

	[DataMember]
	public Vector3d Row1;

	[DataMember]
	public Vector3d Row2;

	public Matrix3d(Vector3d row0, Vector3d row1, Vector3d row2)
	{
		Row0 = row0;
		Row1 = row1;
		Row2 = row2;
	}

	/// <summary>
	/// Builds each row through Vector3d's copy constructor; since both types are structs, the
	/// result is independent of _rhs.
	/// </summary>
	public Matrix3d(Matrix3d _rhs)
	{
		Row0 = new Vector3d(_rhs.Row0);
		Row1 = new Vector3d(_rhs.Row1);
		Row2 = new Vector3d(_rhs.Row2);
	}
}
