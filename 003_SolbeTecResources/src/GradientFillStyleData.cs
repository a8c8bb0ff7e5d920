/*
 * Describes a gradient fill: a transform matrix, an ordered list of colour stops, coordinate
 * units, and a spread method for ratios outside 0..1. Sample wraps the ratio according to the
 * spread method, finds the pair of stops around it and blends each 8-bit channel linearly.
 * SampleABGR reuses that result with its bytes reversed. Equals compares only the matrix, stops,
 * units and spread method, so the bounds, the inverse matrix and the texture ID don't affect
 * equality.
 */
using System;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GradientFillStyleData : FillStyleData
	{
		public Matrix3d GradientMatrix { get; set; }
		public ResourceList<GradientStop> GradientStops { get; set; }
		public eGradientUnits GradientUnits { get; set; }
		public eGradientSpreadMethod GradientSpreadMethod { get; set; }

		public uint WeightedAverageCol { get; set; }
		public float minX { get; set; }
		public float minY { get; set; }
		public float maxX { get; set; }
		public float maxY {get; set; }

		public Matrix3d InvGradientMatrix;
		public int GradientTextureID;
		
		public GradientFillStyleData() : base() {
			StyleType = eFillStyleType.Gradient;
			GradientStops = new ResourceList<GradientStop>();
			GradientUnits = eGradientUnits.ObjectBoundingBox;
			GradientSpreadMethod = eGradientSpreadMethod.Pad;
			// Bounds start inverted, with the minimum above the maximum, so the box reads as empty
			// until real extents are stored.
			minX = float.MaxValue;
			minY = float.MaxValue;
			maxX = float.MinValue;
			maxY = float.MinValue;
			// The inverse matrix starts as the 3x3 identity.
			InvGradientMatrix.Row0.X = 1;
			InvGradientMatrix.Row0.Y = 0;
			InvGradientMatrix.Row0.Z = 0;
			InvGradientMatrix.Row1.X = 0;
			InvGradientMatrix.Row1.Y = 1;
			InvGradientMatrix.Row1.Z = 0;
			InvGradientMatrix.Row2.X = 0;
			InvGradientMatrix.Row2.Y = 0;
			InvGradientMatrix.Row2.Z = 1;
			GradientTextureID = -1;
		}
		public GradientFillStyleData(GradientFillStyleData _src) : base(_src) {
			GradientMatrix = new Matrix3d(_src.GradientMatrix);
			GradientStops = new ResourceList<GradientStop>();
			// Each stop is rebuilt through GradientStop's copy constructor rather than sharing the
			// source list.
			for (int i=0; i<_src.GradientStops.Count; i++) {
				GradientStops.Add(new GradientStop(_src.GradientStops[i]));
			}
			GradientUnits = _src.GradientUnits;
			GradientSpreadMethod = _src.GradientSpreadMethod;
			minX = _src.minX;
			minY = _src.minY;
			maxX = _src.maxX;
			maxY = _src.maxY;
			InvGradientMatrix = new Matrix3d(_src.InvGradientMatrix);
			GradientTextureID = _src.GradientTextureID;
		}

		public override bool Equals(object obj) {
			if (!base.Equals(obj))
				return false;
			if (!(obj is GradientFillStyleData))
				return false;
			GradientFillStyleData src = (GradientFillStyleData)obj;
			if (GradientMatrix.Row0.X != src.GradientMatrix.Row0.X ||
				GradientMatrix.Row0.Y != src.GradientMatrix.Row0.Y ||
				GradientMatrix.Row0.Z != src.GradientMatrix.Row0.Z ||
				GradientMatrix.Row1.X != src.GradientMatrix.Row1.X ||
				GradientMatrix.Row1.Y != src.GradientMatrix.Row1.Y ||
				GradientMatrix.Row1.Z != src.GradientMatrix.Row1.Z ||
				GradientMatrix.Row2.X != src.GradientMatrix.Row2.X ||
				GradientMatrix.Row2.Y != src.GradientMatrix.Row2.Y ||
				GradientMatrix.Row2.Z != src.GradientMatrix.Row2.Z)
				return false;
			if (GradientStops.Count != src.GradientStops.Count)
				return false;
			// Stops must match pairwise and in order, by exact ratio and colour.
			for (int i=0; i<GradientStops.Count; i++) {
				if (GradientStops[i].ratio != src.GradientStops[i].ratio)
					return false;
				if (GradientStops[i].rgba != src.GradientStops[i].rgba)
					return false;
			}
			if (GradientUnits != src.GradientUnits)
				return false;
			if (GradientSpreadMethod != src.GradientSpreadMethod)
				return false;
			return true;
		}
		public uint Sample(float _ratio) {
			// With no stops there is nothing to blend, so 0 is returned.
			if ((GradientStops == null) || (GradientStops.Count == 0))
				return 0;

			// Repeat and Reflect fold the ratio into 0..1, so 1.25 becomes 0.25 and -0.25 becomes
			// 0.75. _floor keeps the integer part so that Reflect can mirror odd periods: 1.25 has
			// floor 1 and ends as 0.75, while -0.25 has floor -1 and ends as 0.25. Pad skips this
			// step, so out-of-range ratios clamp to the end stops below.
			if ((GradientSpreadMethod == eGradientSpreadMethod.Repeat) || (GradientSpreadMethod == eGradientSpreadMethod.Reflect)) {
				int _floor = (int)Math.Floor(_ratio);
				if (_ratio < 0) {
					_ratio = -_ratio;
					_ratio = 1.0f - (_ratio - (float)Math.Floor(_ratio));
				}
				else {
					_ratio -= (float)Math.Floor(_ratio);
				}

				if ((GradientSpreadMethod == eGradientSpreadMethod.Reflect) && (((_floor) & 1) == 1))
					_ratio = 1.0f - _ratio;
			}
			// Stops are expected in ascending ratio, and any ratio before the first stop takes
			// that stop's colour.
			if (_ratio < GradientStops[0].ratio)
				return GradientStops[0].rgba;
			for (int i=1; i<GradientStops.Count; i++) {
				GradientStop _Stop = GradientStops[i];
				// The first stop at or past the ratio closes the segment. Two stops with identical
				// ratios give a zero-width segment, where the factor stays 0 and the previous
				// colour wins.
				if (!(_Stop.ratio < _ratio)) {
					GradientStop _Prev = GradientStops[i-1];
					float _rangeSizeInv = _Stop.ratio - _Prev.ratio;
					float _factor = 0;
					if (_rangeSizeInv != 0)
						_factor = (_ratio - _Prev.ratio) / _rangeSizeInv;
					float _factorInv = 1.0f - _factor;
					// Each channel blends as stop*factor + prev*(1-factor) and is truncated.
					// Blending 0xFF000000 to 0xFFFFFFFF at factor 0.5 gives 0xFF7F7F7F, since
					// 127.5 drops to 127.
					uint _a = (uint)((float)((_Stop.rgba>>24)&0xFF)*_factor + (float)((_Prev.rgba>>24)&0xFF)*_factorInv);
					uint _r = (uint)((float)((_Stop.rgba>>16)&0xFF)*_factor + (float)((_Prev.rgba>>16)&0xFF)*_factorInv);
					uint _g = (uint)((float)((_Stop.rgba>>8)&0xFF)*_factor + (float)((_Prev.rgba>>8)&0xFF)*_factorInv);
					uint _b = (uint)((float)((_Stop.rgba>>0)&0xFF)*_factor + (float)((_Prev.rgba>>0)&0xFF)*_factorInv);
					return ((_a<<24)|(_r<<16)|(_g<<8)|(_b<<0));
				}
			}
			// A ratio beyond the last stop takes the last stop's colour.
			return GradientStops[GradientStops.Count-1].rgba;
		}
		public uint SampleABGR(float _ratio) {
			uint _col = Sample(_ratio);
			// Reverses the byte order, so 0xAARRGGBB becomes 0xBBGGRRAA.
			return ((_col&0xFF)<<24)|((_col&0xFF00)<<8)|((_col&0xFF0000)>>8)|((_col&0xFF000000)>>24);
		}
	}
}
