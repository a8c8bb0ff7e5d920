/*
 * Fill style data types built on GradientFillStyleData or FillStyleData: a linear gradient given
 * by x1, y1, x2 and y2, a radial gradient given by cx, cy, r, fx, fy and fr, and a bitmap fill.
 * Each gradient coordinate has its own flag marking it as a percentage. Every class sets its
 * StyleType in the default constructor and copies all of its fields in a copy constructor that
 * runs the base copy constructor first. Each Equals override requires base equality, the same
 * subclass, and exact equality of every field the subclass adds.
 */
using System;
using System.Runtime.Serialization;

namespace SolbeTec.Resources;

[DataContract]
public class LinearGradientFillStyleData : GradientFillStyleData
{
	public float x1 { get; set; }
	public float y1 { get; set; }
	public float x2 { get; set; }
	public float y2 { get; set; }
	
	public bool x1_ispercent { get; set; }
	public bool y1_ispercent { get; set; }
	public bool x2_ispercent { get; set; }
	public bool y2_ispercent { get; set; }

	/// <summary>
	/// By default the first point is 0,0 and the second is 100,0, all flagged as percentages, so
	/// the two points differ only in x.
	/// </summary>
	public LinearGradientFillStyleData()
	{
		StyleType = eFillStyleType.LinearGradient;
		x1 = 0.0f;
		y1 = 0.0f;
		x2 = 100.0f;
		y2 = 0.0f;
		x1_ispercent = true;
		y1_ispercent = true;
		x2_ispercent = true;
		y2_ispercent = true;
	}

	public LinearGradientFillStyleData(LinearGradientFillStyleData _src)
		: base(_src)
	{
		x1 = _src.x1;
		y1 = _src.y1;
		x2 = _src.x2;
		y2 = _src.y2;
		
		x1_ispercent = _src.x1_ispercent;
		y1_ispercent = _src.y1_ispercent;
		x2_ispercent = _src.x2_ispercent;
		y2_ispercent = _src.y2_ispercent;
	}

	/// <summary>
	/// Floats are compared with !=, so values must match bit for bit after rounding to float; no
	/// tolerance is applied.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (!base.Equals(obj))
			return false;
		if (!(obj is LinearGradientFillStyleData))
			return false;

		LinearGradientFillStyleData other = (LinearGradientFillStyleData)obj;

		if (x1 != other.x1 || y1 != other.y1 || x2 != other.x2 || y2 != other.y2
			|| x1_ispercent != other.x1_ispercent
			|| y1_ispercent != other.y1_ispercent
			|| x2_ispercent != other.x2_ispercent
			|| y2_ispercent != other.y2_ispercent)
			return false;

		return true;
	}
}

[DataContract]
public class RadialGradientFillStyleData : GradientFillStyleData
{
	public float cx { get; set; }
	public float cy { get; set; }
	public float r { get; set; }
	public float fx { get; set; }
	public float fy { get; set; }
	public float fr { get; set; }

	public bool cx_ispercent { get; set; }
	public bool cy_ispercent { get; set; }
	public bool r_ispercent { get; set; }
	public bool fx_ispercent { get; set; }
	public bool fy_ispercent { get; set; }
	public bool fr_ispercent { get; set; }

	/// <summary>
	/// fx and fy read cx and cy, and their flags read the cx and cy flags, so those assignments
	/// must stay after cx and cy are set. Otherwise they would copy 0 and false.
	/// </summary>
	public RadialGradientFillStyleData()
	{
		StyleType = eFillStyleType.RadialGradient;
		
		cx = 50.0f;
		cy = 50.0f;
		r  = 50.0f;
		fx = cx;
		fy = cy;
		fr = 0.0f;

		cx_ispercent = true;
		cy_ispercent = true;
		r_ispercent  = true;
		fx_ispercent = cx_ispercent;
		fy_ispercent = cy_ispercent;
		fr_ispercent = true;
	}

	public RadialGradientFillStyleData(RadialGradientFillStyleData _src)
		: base(_src)
	{
		cx = _src.cx;
		cy = _src.cy;
		r  = _src.r;
		fx = _src.fx;
		fy = _src.fy;
		fr = _src.fr;

		cx_ispercent = _src.cx_ispercent;
		cy_ispercent = _src.cy_ispercent;
		r_ispercent  = _src.r_ispercent;
		fx_ispercent = _src.fx_ispercent;
		fy_ispercent = _src.fy_ispercent;
		fr_ispercent = _src.fr_ispercent;
	}

	public override bool Equals(object obj)
	{
		if (!base.Equals(obj))
			return false;
		if (!(obj is RadialGradientFillStyleData))
			return false;

		RadialGradientFillStyleData other = (RadialGradientFillStyleData)obj;

		if (cx != other.cx || cy != other.cy || r != other.r
			||fx != other.fx || fy != other.fy || fr != other.fr
			|| cx_ispercent != other.cx_ispercent
			|| cy_ispercent != other.cy_ispercent
			|| r_ispercent  != other.r_ispercent
			|| fx_ispercent != other.fx_ispercent
			|| fy_ispercent != other.fy_ispercent
			|| fr_ispercent != other.fr_ispercent)
			return false;

		return true;
	}
}

/// <summary>
/// FillType defaults to Repeat, while CharId and BitmapMatrix keep their default values, 0 and a
/// matrix whose components are all 0.
/// </summary>
[DataContract]
public class BitmapFillStyleData : FillStyleData
{
	[DataMember]
	public eBitmapFillType FillType
	{
		get;
		set;
	}

	[DataMember]
	public int CharId
	{
		get;
		set;
	}

	[DataMember]
	public Matrix3d BitmapMatrix
	{
		get;
		set;
	}

	public BitmapFillStyleData()
	{
		StyleType = eFillStyleType.Bitmap;
		FillType = eBitmapFillType.Repeat;
	}

	public BitmapFillStyleData(BitmapFillStyleData _src)
	: base(_src)
	{
		FillType = _src.FillType;
		CharId = _src.CharId;

		// Matrix3d is a struct, so plain assignment would already copy it; the copy constructor
		// also rebuilds each row.
		BitmapMatrix = new Matrix3d(_src.BitmapMatrix);
	}

	public override bool Equals(object obj)
	{
		if (!base.Equals(obj))
			return false;
		if (!(obj is BitmapFillStyleData))
			return false;

		BitmapFillStyleData other = (BitmapFillStyleData)obj;

		if (FillType != other.FillType)
			return false;

		if (CharId != other.CharId)
			return false;

		// Matrix3d defines no Equals override, so all nine components are compared one by one,
		// with exact double equality.
		if (BitmapMatrix.Row0.X != other.BitmapMatrix.Row0.X || BitmapMatrix.Row0.Y != other.BitmapMatrix.Row0.Y || BitmapMatrix.Row0.Z != other.BitmapMatrix.Row0.Z
		 || BitmapMatrix.Row1.X != other.BitmapMatrix.Row1.X || BitmapMatrix.Row1.Y != other.BitmapMatrix.Row1.Y || BitmapMatrix.Row1.Z != other.BitmapMatrix.Row1.Z
		 || BitmapMatrix.Row2.X != other.BitmapMatrix.Row2.X || BitmapMatrix.Row2.Y != other.BitmapMatrix.Row2.Y || BitmapMatrix.Row2.Z != other.BitmapMatrix.Row2.Z)
			return false;

		return true;
	}
}
