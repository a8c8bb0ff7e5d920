using System;

namespace SolbeTec.Resources
{
	public static class SequenceUtils
	{
		/// <summary>
		/// Returns a snapped key time.
		/// Uses positive threshold, e.g. a key of 2.1 will snap to 2.0, and 1.9 will snap to 2.0.
		/// </summary>
		/// <param name="_key">Input keytime.</param>
		/// <param name="_threshold">Thereshold to use when snapping</param>
		/// <param name="_snapped">Returns true if snapped, false otherwise.</param>
		public static float SnapToKey( float _key, float _threshold, ref bool _snapped )
		{
			// Math.Sign yields 0 for a key of 0, so the fractional part is 0 and the key is
			// returned unsnapped.
			int sign = Math.Sign(_key);
			float decimalPart = _key*sign - (int)(_key*sign);
			// Works on the magnitude so negative keys snap symmetrically. With the default 0.5
			// threshold, 2.7 gives 3 and -2.7 gives -3 (truncation to -2 plus a sign of -1).
			if ( decimalPart > ( 1.0f - _threshold ) )
			{
				_snapped = true;
				return (int)_key + sign;
			}
			else if ( decimalPart != 0.0f && decimalPart < _threshold )
			{
				_snapped = true;
				return (int)_key;
			}

			_snapped = false;
			return _key;
		}

		/// <summary>
		/// Snaps using KEY_SNAP_THRESHOLD and discards whether a snap happened.
		/// </summary>
		public static float SnapToKey( float _key )
		{
			bool snapped = false;
			return SnapToKey( _key, SequenceConsts.KEY_SNAP_THRESHOLD, ref snapped );
		}
	}
}
