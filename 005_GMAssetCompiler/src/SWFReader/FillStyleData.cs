/*
 * Base fill style holding only a type tag, eInvalid by default. Matches compares types, and Write
 * emits the type as an integer, which subclasses extend with their own fields.
 */
namespace SWFReader
{
	public class FillStyleData
	{
		private eFillStyleType _type;

		public eFillStyleType type
		{
			get { return _type; }
			set { _type = value; }
		}

		public FillStyleData()
		{
			this.type = eFillStyleType.eInvalid;
		}

		public FillStyleData(FillStyleData _src)
		{
			this.type = _src.type;
		}

		public virtual bool Matches(FillStyleData _src)
		{
			if (_src == null)
				return false;

			if (this.type != _src.type)
				return false;

			return true;
		}

		public virtual void Write(System.IO.Stream _s)
		{
			StreamHelper.WriteInteger(_s, (int)this.type);
		}
	}
}
