/*
 * Holds a track view's frame rate and its start and end frames, filled from a parsed JSON object.
 */
using System;
using System.Collections.Generic;

namespace GMAssetCompiler
{
	/// <summary>A track view's clock: frames per second and the playback range.</summary>
	public sealed class GMTrackViewFrameClock
	{
		public float FramesPerSecond;
		public int StartFrame;
		public int EndFrame;

		public void SetFromJson(Dictionary<string, object> _clock)
		{
			if (_clock == null)
				return;
			// Short and long key names both work, and unknown keys are ignored. When both
			// spellings appear, the one enumerated last wins.
			foreach (KeyValuePair<string, object> current in _clock)
			{
				switch (current.Key)
				{
				case "fps":
				case "framesPerSecond":
					FramesPerSecond = Convert.ToSingle(current.Value, System.Globalization.CultureInfo.InvariantCulture);
					break;
				case "start":
				case "startFrame":
					StartFrame = Convert.ToInt32(current.Value);
					break;
				case "end":
				case "endFrame":
					EndFrame = Convert.ToInt32(current.Value);
					break;
				}
			}
		}
	}
}
