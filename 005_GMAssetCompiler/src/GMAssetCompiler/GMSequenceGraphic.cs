/*
 * Holds one sequence instance placed on a room asset layer: its position, scale, colour split into
 * blend and alpha, playback rate, head position, rotation and ignore flag. It is built either from
 * a parsed dictionary, which looks up the sequence index by GUID and leaves Sequence null, or from
 * a GMRSequenceGraphic item, which keeps the item and looks up by id reference.
 * AssignMissingSequenceIndexes can then fill in any index still -1 from the kept item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GMAssetCompiler.GameMaker;
using GMSequence = GMAssetCompiler.GameMaker.GMSequence;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
	public sealed class GMSequenceGraphic
	{
		public string Name { get; private set; }

		public int Index { get; private set; }

		public int X { get; private set; }

		public int Y { get; private set; }

		public double XScale { get; private set; }

		public double YScale { get; private set; }


		public int Blend { get; private set; }

		public double Alpha { get; private set; }

		public float AnimationFPS { get; private set; }

		public int AnimationSpeedType { get; private set; }

		public float headPosition { get; private set; }

		public float Rotation { get; private set; }

		public bool Ignore { get; private set; }

		public GMRSequenceGraphic Sequence { get; private set; }
		/// <summary>
		/// Walks the asset layers of every room; only instances that kept a Sequence item and still
		/// have Index -1 are looked up again, so dictionary-built instances stay as they are.
		/// </summary>
		public static void AssignMissingSequenceIndexes(GMAssets assets)
		{
			foreach (KeyValuePair<string, GMRoom> keyValuePair in assets.Rooms)
			{
				foreach (GMLayerBase gmlayerBase in keyValuePair.Value.Layers)
				{
					if (gmlayerBase.LayerType == LayerKind.Asset)
					{
						foreach (GMSequenceGraphic gmsequenceGraphic in ((GMAssetLayer)gmlayerBase).Sequences)
						{
							if (gmsequenceGraphic.Sequence != null && gmsequenceGraphic.Index == -1)
								gmsequenceGraphic.Index = GMAssets.FindIndexByIdRef<GMSequence>(gmsequenceGraphic.Sequence.sequenceId, assets.SequencesByIdRef);
						}
					}
				}
			}
		}

		public GMSequenceGraphic(GMAssets _a, Dictionary<string, object> _sprite)
		{
			// Keys other than animationFPS are read with the indexer, so a missing one throws
			// KeyNotFoundException.
			this.Name = (_sprite["name"] as string);
			this.Index = GMAssets.FindIndexByGuid<GMSequence>(new Guid(Convert.ToString(_sprite["sequenceId"])), _a.SequencesById);
			this.X = Convert.ToInt32(_sprite["x"]);
			this.Y = Convert.ToInt32(_sprite["y"]);
			this.XScale = Convert.ToSingle(_sprite["scaleX"], CultureInfo.InvariantCulture.NumberFormat);
			this.YScale = Convert.ToSingle(_sprite["scaleY"], CultureInfo.InvariantCulture.NumberFormat);
			// The top byte of colour is alpha and the low 24 bits are the blend colour; for
			// example 0x80FFFFFF gives Blend 0xFFFFFF and Alpha 128/255, about 0.502.
			uint num = GMAssets.TryConvertToUInt32(_sprite["colour"]);
			this.Blend = (int)(num & 16777215U);
			this.Alpha = (double)(num >> 24) / 255.0;
			// animationFPS is optional and defaults to 30 when absent.
			this.AnimationFPS = (float)(_sprite.ContainsKey("animationFPS") ? Convert.ToSingle(_sprite["animationFPS"], CultureInfo.InvariantCulture.NumberFormat) : 30f);
			this.AnimationSpeedType = 0;
			this.headPosition = Convert.ToSingle(_sprite["headPosition"], CultureInfo.InvariantCulture.NumberFormat);
			this.Rotation = Convert.ToSingle(_sprite["rotation"], CultureInfo.InvariantCulture.NumberFormat);
			this.Ignore = Convert.ToBoolean(_sprite["ignore"]);
		}

		public GMSequenceGraphic(GMAssets _a, GMRItem _item)
		{
			// Keeping the item lets AssignMissingSequenceIndexes repeat the lookup later.
			this.Sequence = (_item as GMRSequenceGraphic);
			this.Name = this.Sequence.name;
			this.Index = GMAssets.FindIndexByIdRef<GMSequence>(this.Sequence.sequenceId, _a.SequencesByIdRef);
			// The int cast truncates toward zero, so 10.7 becomes 10.
			this.X = (int)this.Sequence.x;
			this.Y = (int)this.Sequence.y;
			this.XScale = this.Sequence.scaleX;
			this.YScale = this.Sequence.scaleY;
			uint colour = this.Sequence.colour;
			this.Blend = (int)(colour & 16777215U);
			this.Alpha = (double)(colour >> 24) / 255.0;
			this.AnimationFPS = this.Sequence.animationSpeed;
			this.AnimationSpeedType = 0;
			this.headPosition = this.Sequence.headPosition;
			this.Rotation = this.Sequence.rotation;
			this.Ignore = this.Sequence.ignore;
		}
	}
}
