/*
 * Marker attached to a line, naming a fold region by Id and whether the line starts that region
 * (true) or ends it.
 */
using SolbeTec.Core.Utils;
using PTR_HandlesRecord = System.IntPtr;

using System;

namespace FendaRen.Text {
	public class FoldInfo {
		public FoldInfo(int _id, bool _regionStart) {
			Id = _id;
			RegionStart = _regionStart;
		}

		public	int		Id;
		public	bool	RegionStart;
	}
}
