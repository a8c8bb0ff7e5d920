using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
	/// <summary>The values of a keyframe, one per channel number.</summary>
	[GMSCStepThrough]
	public class ChannelValueCollection<T> : ResourceDictionary<int, T> where T : IKeyframeData
	{
		public ChannelValueCollection() { }
		public ChannelValueCollection(int capacity) : base(capacity) { }
		public ChannelValueCollection(ChannelValueCollection<T> other) : base(other?.collection ?? new Dictionary<int, T>()) { }

		public ChannelValueCollection(int _channel, T _value)
		{
			collection[_channel] = _value;
		}

		/// <summary>A copy holding clones of the values.</summary>
		public ChannelValueCollection<T> Clone()
		{
			var ret = new ChannelValueCollection<T>(Count);
			foreach (var kp in collection)
				ret.collection[kp.Key] = kp.Value is null ? default : (T)kp.Value.Clone();
			return ret;
		}

		/// <summary>Takes every channel of the other collection, its values winning.</summary>
		public void Merge(ChannelValueCollection<T> _other)
		{
			if (_other == null) return;
			foreach (var kp in _other.collection)
				this[kp.Key] = kp.Value;
		}
	}
}
