/*
 * Builds sprite frames, their composite images and named points from either a SolbeTec resource
 * object or a parsed JSON dictionary. The sprite type decides whether a frame's composite is a
 * bitmap or a vector image. Each JSON reader walks its keys, stores the ones it knows, skips a
 * fixed set of bookkeeping keys and writes every other key to Program.Out. Image parsing runs
 * through a virtual Parse, where subclasses try the base keys first.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using GMAssetCompiler.GameMaker;

namespace GMAssetCompiler
{
	public sealed class GMSpritePoint
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public UInt32 Color { get; set; }
		public float X { get; set; }
		public float Y { get; set; }

		/// <summary>
		/// Keys are matched case-sensitively. "id" and the bookkeeping keys are read and discarded,
		/// so a point keeps no identity of its own.
		/// </summary>
		public void SetFromJson(GMAssets _a, Dictionary<string, object> _json)
		{
			foreach (var kvp in _json)
			{
				switch (kvp.Key)
				{
					case "x":
					{
						X = Convert.ToSingle(kvp.Value);
						break;
					}
					case "y":
					{
						Y = Convert.ToSingle(kvp.Value);
						break;
					}
					case "id":
					{
						break;
					}
					case "description":
					{
						Description = Convert.ToString(kvp.Value);
						break;
					}
					case "name":
					{
						Name = Convert.ToString(kvp.Value);
						break;
					}
					case "color":
					{
						Color = GMAssets.TryConvertToUInt32(kvp.Value);
						break;
					}
					case "mvc":
					case "resourceType":
					case "resourcePath":
					case "modelName":
					case "ResourceTreePath":
					case "ResourceTreeIndex":
					{
						break;
					}
					default:
					{
						Program.Out.WriteLine("GMSpritePoint - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
						break;
					}
				}
			}
		}
	}

	public sealed class GMSpriteFrame : GMResource
	{
		public String Id;
		public IList<GMSpritePoint> Points { get; set; }
		public GMSpriteImage Composite { get; set; }

		/// <summary>
		/// Only Bitmap and Vector create a composite. For any other type, Composite keeps whatever
		/// it held, and it is filled only when it is non-null.
		/// </summary>
		public void SetFromResource(GMAssets _assets, eGMSpriteType _type, SolbeTec.Resources.GMSpriteFrame _frame)
		{
			Id = _frame.name;

			switch (_type)
			{
				case eGMSpriteType.Bitmap:
				{
					Composite = new GMSpriteBitmapImage();
					break;
				}
				case eGMSpriteType.Vector:
				{
					Composite = new GMSpriteVectorImage();
					break;
				}
			}

			if (Composite != null)
			{
				Composite.SetFromResource(_assets, _frame.compositeImage);
			}
		}

		public void SetFromJson(GMAssets _a, eGMSpriteType _type, Dictionary<string, object> _json)
		{
			foreach (var kvp in _json)
			{
				switch (kvp.Key)
				{
					case "id":
					{
						// Id is set to the Guid's canonical string, not the raw JSON text. A value
						// that is not a GUID string makes the Guid constructor throw.
						GUID = new Guid(Convert.ToString(kvp.Value));
						Id = GUID.ToString();
						break;
					}
					case "compositeImage":
					{
						switch (_type)
						{
							case eGMSpriteType.Bitmap:
							{
								Composite = new GMSpriteBitmapImage();
								break;
							}
							case eGMSpriteType.Vector:
							{
								Composite = new GMSpriteVectorImage();
								break;
							}
							default:
							{
								// This continue applies to the enclosing foreach. For other sprite
								// types it moves to the next key, leaving Composite unchanged and
								// not parsing the image.
								continue;
							}
						}
						Composite.SetFromJson(_a, (Dictionary<string, object>) kvp.Value);
						break;
					}
					case "points":
					{
						// The value must be a List<object> of Dictionary<string, object> entries,
						// or the casts throw. Points is created on the first point, so an empty
						// array leaves it null.
						foreach (var obj in ((List<object>) kvp.Value))
						{
							var point = new GMSpritePoint();
							point.SetFromJson(_a, (Dictionary<string, object>) obj);
							if (Points == null)
							{
								Points = new List<GMSpritePoint>();
							}
							Points.Add(point);
						}
						break;
					}
					case "SpriteId":
					case "images":
					{
						break;
					}
					case "mvc":
					case "resourceType":
					case "resourcePath":
					case "modelName":
					case "ResourceTreePath":
					case "ResourceTreeIndex":
					{
						break;
					}
					default:
					{
						Program.Out.WriteLine("GMShape - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
						break;
					}
				}
			}
		}
	}

	public class GMSpriteImage : GMResource
	{
		/// <summary>
		/// Copies only the name. Vector shape data and the GUID are set only by the JSON path.
		/// </summary>
		public void SetFromResource(GMAssets _assets, SolbeTec.Resources.GMSpriteImage _image)
		{
			Name = _image.name;
		}

		public void SetFromJson(GMAssets _a, Dictionary<string, object> _json)
		{
			// The boolean from Parse is ignored here. Reporting of unknown keys depends entirely
			// on the override.
			foreach (var kvp in _json)
			{
				Parse(_a, kvp);
			}
		}

		/// <summary>
		/// Returns true when the key is handled here. Every handled key except "id" is ignored.
		/// Subclasses rely on this result to decide whether to try their own keys.
		/// </summary>
		protected virtual bool Parse(GMAssets _a, KeyValuePair<String, object> kvp)
		{
			switch (kvp.Key)
			{
				case "FrameId":
				case "LayerId":
				case "__type":
				case "ResourceTreeIndex":
				case "ResourceTreePath":
				case "SpriteId":
				case "images":
				case "mvc":
				case "modelName":
				case "resourceType":
				case "resourcePath":
				{
					return true;
				}
				
				case "id":
				{
					GUID = new Guid(Convert.ToString(kvp.Value));
					return true;
				}
			}
			return false;
		}
	}

	public sealed class GMSpriteBitmapImage : GMSpriteImage
	{
		/// <summary>
		/// Adds no keys of its own, so any key the base does not handle is logged and reported as
		/// unhandled.
		/// </summary>
		protected override bool Parse(GMAssets _a, KeyValuePair<String, Object> kvp)
		{
			if (base.Parse(_a, kvp) == true)
			{
				return true;
			}
			switch (kvp.Key)
			{
				default:
				{
					Program.Out.WriteLine("GMSpriteBitmapImage - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
					break;
				}
			}
			return false;
		}
	}

	public sealed class GMSpriteVectorImage : GMSpriteImage
	{
		public GMShape Shape { get; set; }

		/// <summary>
		/// "shape" is parsed into a new GMShape that replaces any earlier one. The line and
		/// triangle keys are accepted but their data is not kept.
		/// </summary>
		protected override bool Parse(GMAssets _a, KeyValuePair<String, Object> kvp)
		{
			if (base.Parse(_a, kvp) == true)
			{
				return true;
			}
			switch (kvp.Key)
			{
				case "shape":
				{
					var shape = new GMShape();
					shape.SetFromJson(_a, (Dictionary<string, object>) kvp.Value);
					Shape = shape;
					return true;
				}
				case "lines":
				case "tris":
				case "lineTris":
				case "linePoints":
				{
					return true;
				}
				default:
				{
					Program.Out.WriteLine("GMSpriteVectorImage - Unable to parse json entry - {0} - text - {1}", kvp.Key, kvp.Value);
					break;
				}
			}
			return false;
		}
	}
}
