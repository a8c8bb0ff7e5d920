/*
 * Describes how a shape is filled: the base type carries only a style tag, and the solid variant
 * adds one packed 32-bit colour. Copy constructors copy field by field, and equality checks the
 * tag first, so fills of different style kinds never compare equal.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
namespace SolbeTec.Resources
{
	[DataContract]
	public class FillStyleData
	{
		[GMSCTypeTag]
		public eFillStyleType StyleType { get; set; }

		public FillStyleData() {
			StyleType = eFillStyleType.Invalid;
		}
		public FillStyleData(FillStyleData _src) {
			StyleType = _src.StyleType;
		}

		public override bool Equals(object obj) {
			if ((obj == null) || (!(obj is FillStyleData)))
				return false;
			return (StyleType==((FillStyleData)obj).StyleType);
		}
	}

	[DataContract]
	public class SolidFillStyleData : FillStyleData
	{
		[DataMember]
		public uint rgba;

		public SolidFillStyleData() : base() {
			StyleType = eFillStyleType.Solid;
			// Defaults to every 8-bit channel set to 255.
			rgba = 0xFFFFFFFF;
		}
		public SolidFillStyleData(SolidFillStyleData _src) : base(_src) {
			rgba = _src.rgba;
		}

		public override bool Equals(object obj) {
			if (!base.Equals(obj))
				return false;
			if (!(obj is SolidFillStyleData))
				return false;
			return (rgba==((SolidFillStyleData)obj).rgba);
		}
	}
}
