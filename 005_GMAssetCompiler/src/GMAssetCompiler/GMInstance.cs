/*
 * Builds the in-memory form of a room instance from five sources: an XML node, a room-resource
 * record, a loose key/value dictionary, or a binary stream in either of two layouts. Each
 * constructor maps the instance name to its numeric id in the project constants. The record and
 * dictionary constructors also enter the instance into a shared static lookup, keyed by
 * IdReference or GUID. After loading, ResolveAllOverrides walks those lookups to copy creation
 * code and property overrides down each parent chain. BuildPreCreateCode then turns the overrides
 * into pre-create source, so inherited overrides reach it only if the resolve pass ran first.
 */
using System;
using Nintendo3DSAndUapTargets;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
	public sealed class GMInstance : GMResource
	{
		/// <summary>
		/// Filled only by the dictionary constructor. The first instance registered for a GUID
		/// wins, and later duplicates are logged and left out.
		/// </summary>
		public static Dictionary<Guid, GMInstance> instancesByGuid;

		/// <summary>
		/// Filled only by the room-record constructor, with the same first-wins rule as the GUID
		/// lookup.
		/// </summary>
		public static Dictionary<IdReference, GMInstance> instancesByIdRef;

		/// <summary>
		/// Guid.Empty marks the end of the parent chain in ResolveAllOverrides.
		/// </summary>
		private Guid parentGuid;

		/// <summary>
		/// Null marks the end of the parent chain in the IdReference pass.
		/// </summary>
		private IdReference parentId;

		private bool inheritCode;

		private int x;

		private int y;

		private int id;

		private int index;

		private IdReference objectId;

		private GMRoom roomOwner;

		private string code;

		private string preCreateCode;

		private double scaleX;

		private double scaleY;

		private int imageIndex;

		/// <summary>
		/// Keeps its default of 1 for the XML and binary paths, and for dictionaries that have no
		/// "imageSpeed" key.
		/// </summary>
		private float imageSpeed = 1f;

		private uint colour;

		private double rotation;

		/// <summary>
		/// Every constructor sets this and CompiledPreCreateIndex to -1, so -1 means not yet
		/// compiled.
		/// </summary>
		private int compiledIndex;

		private int compiledPreCreateIndex;

		/// <summary>
		/// Null after the XML and binary constructors, and after a dictionary with no usable
		/// "properties" list. The resolve pass creates the list if a parent has overrides to copy.
		/// </summary>
		private List<GMOverriddenProperty> propertyOverrides;

		private bool ignore;

		public Guid ParentGUID
		{
			get
			{
				return this.parentGuid;
			}
			private set
			{
				this.parentGuid = value;
			}
		}

		public IdReference ParentId
		{
			get
			{
				return this.parentId;
			}
			private set
			{
				this.parentId = value;
			}
		}

		public bool InheritCode
		{
			get
			{
				return this.inheritCode;
			}
			private set
			{
				this.inheritCode = value;
			}
		}

		public int X
		{
			get
			{
				return this.x;
			}
			private set
			{
				this.x = value;
			}
		}

		public int Y
		{
			get
			{
				return this.y;
			}
			private set
			{
				this.y = value;
			}
		}

		public int Id
		{
			get
			{
				return this.id;
			}
			private set
			{
				this.id = value;
			}
		}

		public int Index
		{
			get
			{
				return this.index;
			}
			private set
			{
				this.index = value;
			}
		}

		public IdReference ObjectId
		{
			get
			{
				return this.objectId;
			}
			private set
			{
				this.objectId = value;
			}
		}

		public GMRoom RoomOwner
		{
			get
			{
				return this.roomOwner;
			}
			private set
			{
				this.roomOwner = value;
			}
		}

		public string Code
		{
			get
			{
				return this.code;
			}
			set
			{
				this.code = value;
			}
		}

		public string PreCreateCode
		{
			get
			{
				return this.preCreateCode;
			}
			set
			{
				this.preCreateCode = value;
			}
		}

		public double ScaleX
		{
			get
			{
				return this.scaleX;
			}
			private set
			{
				this.scaleX = value;
			}
		}

		public double ScaleY
		{
			get
			{
				return this.scaleY;
			}
			private set
			{
				this.scaleY = value;
			}
		}

		public int ImageIndex
		{
			get
			{
				return this.imageIndex;
			}
			private set
			{
				this.imageIndex = value;
			}
		}

		public float ImageSpeed
		{
			get
			{
				return this.imageSpeed;
			}
			private set
			{
				this.imageSpeed = value;
			}
		}

		public uint Colour
		{
			get
			{
				return this.colour;
			}
			private set
			{
				this.colour = value;
			}
		}

		public double Rotation
		{
			get
			{
				return this.rotation;
			}
			private set
			{
				this.rotation = value;
			}
		}

		public int CompiledIndex
		{
			get
			{
				return this.compiledIndex;
			}
			set
			{
				this.compiledIndex = value;
			}
		}

		public int CompiledPreCreateIndex
		{
			get
			{
				return this.compiledPreCreateIndex;
			}
			set
			{
				this.compiledPreCreateIndex = value;
			}
		}

		public List<GMOverriddenProperty> PropertyOverrides
		{
			get
			{
				return this.propertyOverrides;
			}
			private set
			{
				this.propertyOverrides = value;
			}
		}

		public bool Ignore
		{
			get
			{
				return this.ignore;
			}
			private set
			{
				this.ignore = value;
			}
		}

		public GMInstance(GMAssets _a, XmlNode _n, int _id)
		{
			this.Ignore = false;
			this.Id = _id;
			// Resolves the object by its name. The other sources resolve it by GUID or IdReference
			// instead.
			this.Index = GMAssets.FindIndexByName<GMObject>(_n.Attributes["objName"].Value, _a.Objects);
			this.X = Convert.ToInt32(_n.Attributes["x"].Value);
			this.Y = Convert.ToInt32(_n.Attributes["y"].Value);
			this.ScaleX = Convert.ToDouble(_n.Attributes["scaleX"].Value, NumberFormatInfo.InvariantInfo);
			this.ScaleY = Convert.ToDouble(_n.Attributes["scaleY"].Value, NumberFormatInfo.InvariantInfo);
			this.Rotation = Convert.ToDouble(_n.Attributes["rotation"].Value, NumberFormatInfo.InvariantInfo);
			// Parsed as Int64 and then cast, so a value up to 0xFFFFFFFF fits even though it would
			// overflow Int32.
			this.Colour = (uint)Convert.ToInt64(_n.Attributes["colour"].Value);
			this.Code = _n.Attributes["code"].Value;
			this.Name = _n.Attributes["name"].Value;
			this.CompiledIndex = -1;
			this.CompiledPreCreateIndex = -1;
			// Maps the instance name to its id so code can refer to the instance by name. If a
			// name repeats, the first id is kept.
			if (!_a.Options.Constants.ContainsKey(this.Name))
			{
				_a.Options.Constants.Add(this.Name, this.Id.ToString());
			}
		}

		public GMInstance(GMAssets _a, GMRInstance _instance, int _id, string _roomDirectory, GMRoom _room)
		{
			this.Id = _id;
			this.IdRef = _instance.id;
			this.ObjectId = GMAssets.RefOf(_instance.objectId);
			this.RoomOwner = _room;
			this.Index = GMAssets.FindIndexByIdRef(_instance.objectId, _a.ObjectsByIdRef);
			this.X = (int)_instance.x;
			this.Y = (int)_instance.y;
			this.ScaleX = _instance.scaleX;
			this.ScaleY = _instance.scaleY;
			this.Rotation = _instance.rotation;
			this.Colour = _instance.colour;
			// Keeps alpha and green and swaps the low and high colour bytes. For example,
			// 0xFF112233 becomes 0xFF002200 | 0x11 | 0x330000, which is 0xFF332211.
			this.Colour = ((_instance.colour & 4278255360u) | ((_instance.colour & 16711680u) >> 16) | ((_instance.colour & 255u) << 16));
			this.Name = _instance.name;
			this.ParentId = GMAssets.RefOf(_instance.inheritedItemId);
			this.InheritCode = _instance.inheritCode;
			this.Ignore = _instance.ignore;
			this.ImageSpeed = _instance.imageSpeed;
			this.ImageIndex = _instance.imageIndex;
			// Creation code is read from a file next to the room only when the instance does not
			// inherit it. Inherited code is filled in later by InheritCreationCode.
			if (!this.InheritCode)
			{
				string path = "InstanceCreationCode_" + this.Name + ((Program.DefaultCodeKind == eScriptKind.JavaScript) ? ".js" : ".gml");
				string text = Path.Combine(_roomDirectory, path);
				if (File.Exists(text))
				{
					this.Code = File.ReadAllText(text);
					// Registers the code under a name built from the cleaned instance name and the
					// object index. For index 3 this is gml_RoomCC_<cleaned name>_3_Create.
					GMLCompile.AddZeusScriptCode(this.Code, "gml_RoomCC_" + HTML5Saver.CleanCodeName(this.Name) + "_" + this.Index.ToString() + "_Create", text);
				}
			}
			// This path always creates the list, even when the record has no properties, so
			// BuildPreCreateCode's null check never trips for these instances.
			this.PropertyOverrides = new List<GMOverriddenProperty>();
			foreach (SolbeTec.Resources.GMOverriddenProperty sourceProperty in _instance.properties)
			{
				GMOverriddenProperty item = new GMOverriddenProperty(sourceProperty.id);
				this.PropertyOverrides.Add(item);
			}
			this.CompiledIndex = -1;
			this.CompiledPreCreateIndex = -1;
			if (!_a.Options.Constants.ContainsKey(this.Name))
			{
				_a.Options.Constants.Add(this.Name, this.Id.ToString());
			}
			// A repeated id leaves this object out of the lookup. The resolve and report passes
			// therefore never visit it.
			if (!GMInstance.instancesByIdRef.ContainsKey(_instance.id))
			{
				GMInstance.instancesByIdRef.Add(_instance.id, this);
				return;
			}
			Program.Out.WriteLine("Already added instance");
		}

		public GMInstance(GMAssets _a, Dictionary<string, object> _instance, int _id, string _roomDirectory)
		{
			this.Id = _id;
			// new Guid throws FormatException if the stored id is not a valid GUID string. The
			// same applies to objId and m_originalParentID.
			this.GUID = new Guid(Convert.ToString(_instance["id"]));
			this.Index = GMAssets.FindIndexByGuid<GMObject>(new Guid(Convert.ToString(_instance["objId"])), _a.ObjectsById);
			this.X = Convert.ToInt32(_instance["x"]);
			this.Y = Convert.ToInt32(_instance["y"]);
			this.ScaleX = Convert.ToDouble(_instance["scaleX"], NumberFormatInfo.InvariantInfo);
			this.ScaleY = Convert.ToDouble(_instance["scaleY"], NumberFormatInfo.InvariantInfo);
			this.Rotation = Convert.ToDouble(_instance["rotation"], NumberFormatInfo.InvariantInfo);
			this.Colour = GMAssets.TryConvertToUInt32(_instance["colour"]);
			this.Colour = ((this.Colour & 4278255360u) | ((this.Colour & 16711680u) >> 16) | ((this.Colour & 255u) << 16));
			this.Name = Convert.ToString(_instance["name"]);
			this.ParentGUID = new Guid(Convert.ToString(_instance["m_originalParentID"]));
			this.InheritCode = Convert.ToBoolean(_instance["inheritCode"]);
			this.Ignore = Convert.ToBoolean(_instance["ignore"]);
			// imageSpeed and imageIndex are optional keys. When either is missing, the field keeps
			// its default.
			if (_instance.ContainsKey("imageSpeed"))
			{
				this.ImageSpeed = Convert.ToSingle(_instance["imageSpeed"], NumberFormatInfo.InvariantInfo);
			}
			if (_instance.ContainsKey("imageIndex"))
			{
				this.ImageIndex = Convert.ToInt32(_instance["imageIndex"]);
			}
			if (!this.InheritCode)
			{
				string path = "InstanceCreationCode_" + this.Name + ((Program.DefaultCodeKind == eScriptKind.JavaScript) ? ".js" : ".gml");
				string text = Path.Combine(_roomDirectory, path);
				if (File.Exists(text))
				{
					this.Code = File.ReadAllText(text);
					GMLCompile.AddZeusScriptCode(this.Code, "gml_RoomCC_" + HTML5Saver.CleanCodeName(this.Name) + "_" + this.Index.ToString() + "_Create", text);
				}
			}
			if (_instance.ContainsKey("properties"))
			{
				// Each entry must be a Dictionary<string, object>, or the cast below throws. A
				// value that is not a List<object> leaves PropertyOverrides null.
				List<object> list = _instance["properties"] as List<object>;
				if (list != null)
				{
					this.PropertyOverrides = new List<GMOverriddenProperty>();
					foreach (object obj in list)
					{
						GMOverriddenProperty item = new GMOverriddenProperty((Dictionary<string, object>)obj);
						this.PropertyOverrides.Add(item);
					}
				}
			}
			this.CompiledIndex = -1;
			this.CompiledPreCreateIndex = -1;
			if (!_a.Options.Constants.ContainsKey(this.Name))
			{
				_a.Options.Constants.Add(this.Name, this.Id.ToString());
			}
			if (!GMInstance.instancesByGuid.ContainsKey(this.GUID))
			{
				GMInstance.instancesByGuid.Add(this.GUID, this);
				return;
			}
			Program.Out.WriteLine("Already added instance");
		}

		/// <summary>
		/// Reads X, Y, Index, Id and Code in that order. Later fields depend on the format version:
		/// 810 and above adds scale and colour, and 811 and above adds rotation. For example,
		/// version 810 reads scale and colour but leaves rotation at 0.
		/// </summary>
		public GMInstance(Stream _stream, int _version)
		{
			this.Ignore = false;
			this.CompiledIndex = -1;
			this.CompiledPreCreateIndex = -1;
			this.X = BinaryIO.ReadInt32(_stream);
			this.Y = BinaryIO.ReadInt32(_stream);
			this.Index = BinaryIO.ReadInt32(_stream);
			this.Id = BinaryIO.ReadInt32(_stream);
			this.Code = BinaryIO.ReadString(_stream);
			if (_version >= 810)
			{
				this.ScaleX = BinaryIO.ReadDouble(_stream);
				this.ScaleY = BinaryIO.ReadDouble(_stream);
				this.Colour = (uint)BinaryIO.ReadInt32(_stream);
			}
			else
			{
				this.ScaleX = 1.0;
				this.ScaleY = 1.0;
				// uint.MaxValue stands in for the colour when the stream predates colour data.
				this.Colour = uint.MaxValue;
			}
			if (_version >= 811)
			{
				this.Rotation = BinaryIO.ReadDouble(_stream);
				return;
			}
			this.Rotation = 0.0;
		}

		public GMInstance(Stream _stream, bool _gmk)
		{
			this.Ignore = false;
			this.X = BinaryIO.ReadInt32(_stream);
			this.Y = BinaryIO.ReadInt32(_stream);
			this.Index = BinaryIO.ReadInt32(_stream);
			this.Id = BinaryIO.ReadInt32(_stream);
			this.Code = BinaryIO.ReadString(_stream);
			// The flag is read and discarded. It still has to be consumed so that the next record
			// starts at the right stream position.
			BinaryIO.ReadBool(_stream);
			this.ScaleX = 1.0;
			this.ScaleY = 1.0;
			this.Colour = uint.MaxValue;
			this.Rotation = 0.0;
			this.CompiledIndex = -1;
			this.CompiledPreCreateIndex = -1;
		}

		/// <summary>
		/// Produces pre-create source only for overrides whose property is declared or overridden
		/// somewhere on the object's parent chain and can be resolved by GetProperty. If none
		/// qualify, PreCreateCode keeps its previous value.
		/// </summary>
		public void BuildPreCreateCode(GMAssets assets)
		{
			if (this.PropertyOverrides != null && this.PropertyOverrides.Count != 0)
			{
				StringBuilder stringBuilder = new StringBuilder(128);
				GMRoom roomOwner = this.RoomOwner;
				List<string> list = new List<string>();
				foreach (GMOverriddenProperty overriddenProperty in this.PropertyOverrides)
				{
					if (GMInstance.IsPropertyDefined(assets, this, overriddenProperty))
					{
						GMObjectProperty property = overriddenProperty.GetProperty(assets);
						if (property != null)
						{
							GMObject.AppendPrecreateVariable(stringBuilder, property.name, property.type, overriddenProperty.value, property.multiselect, this.Name, property, roomOwner.Name);
							list.Add(property.name);
						}
					}
				}
				if (list.Count == 0)
				{
					return;
				}
				// An index of -1 means no owning object was found. In that case, only the
				// assignments are emitted, without the re-evaluation code.
				if (this.Index > -1)
				{
					GMObject owningObject = assets.ObjectsByIdRef[this.Index].Value;
					GMObject.GenerateReevaluateVariables(stringBuilder, assets, owningObject, list);
				}
				this.PreCreateCode = stringBuilder.ToString();
			}
		}

		/// <summary>
		/// Walks from the instance's object up through its parents. It returns true as soon as any
		/// level either overrides the same propertyIdRef or declares a property with that IdRef. It
		/// returns false when it reaches an object with no ParentId.
		/// </summary>
		private static bool IsPropertyDefined(GMAssets assets, GMInstance instance, GMOverriddenProperty targetOverride)
		{
			GMObject owningObject = assets.ObjectsByIdRef[instance.Index].Value;
			while (owningObject != null)
			{
				List<GMOverriddenProperty> propertyOverrides = owningObject.PropertyOverrides;
				if (propertyOverrides != null && propertyOverrides.Any((GMOverriddenProperty other) => targetOverride.propertyIdRef == other.propertyIdRef))
				{
					return true;
				}
				List<GMObjectProperty> properties = owningObject.Properties;
				if (properties != null && properties.Any((GMObjectProperty objectProperty) => targetOverride.propertyIdRef == objectProperty.IdRef))
				{
					return true;
				}
				if (owningObject.ParentId == null)
				{
					return false;
				}
				owningObject = assets.ObjectsByIdRef[owningObject.Parent].Value;
			}
			return false;
		}

		/// <summary>
		/// Copies the list while holding the same lock that ResolveAllOverrides takes when adding
		/// to it. Iterating the copy therefore cannot clash with another thread appending to this
		/// list as its own target.
		/// </summary>
		private static List<GMOverriddenProperty> SnapshotOverrides(List<GMOverriddenProperty> overrides)
		{
			lock (overrides)
			{
				return new List<GMOverriddenProperty>(overrides);
			}
		}

		public static void ResolveAllOverrides(GMAssets assets)
		{
			// Both passes run in parallel; a parent's PropertyOverrides is copied under a lock
			// before it is read, and InheritCreationCode may write a parent's Code from several
			// threads.
			Parallel.ForEach<GMInstance>(GMInstance.instancesByGuid.Values, delegate(GMInstance instance, ParallelLoopState loopState)
			{
				// Resolves creation code before walking overrides, and does so for every instance,
				// including those without a parent.
				GMInstance.InheritCreationCode(instance);
				// Visits the parent, then the grandparent, and so on. Indexing the lookup directly
				// in the step is reached only after TryGetValue found that GUID.
				for (Guid parentGUID = instance.ParentGUID; parentGUID != Guid.Empty; parentGUID = GMInstance.instancesByGuid[parentGUID].ParentGUID)
				{
					GMInstance parent;
					if (!GMInstance.instancesByGuid.TryGetValue(parentGUID, out parent))
					{
						break;
					}
					if (parent.PropertyOverrides != null)
					{
						if (instance.PropertyOverrides == null)
						{
							instance.PropertyOverrides = new List<GMOverriddenProperty>();
						}
						using (List<GMOverriddenProperty>.Enumerator enumerator = GMInstance.SnapshotOverrides(parent.PropertyOverrides).GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								GMOverriddenProperty overriddenProperty = enumerator.Current;
								// Copies a parent override only if the parent's object chain
								// defines the property and the instance has no override for that
								// propertyId yet. Nearer ancestors are visited first, so they win.
								// For example, if the parent sets P to 5 and the grandparent sets
								// P to 7, the instance gets 5.
								if (GMInstance.IsPropertyDefined(assets, parent, overriddenProperty) && instance.PropertyOverrides.All((GMOverriddenProperty other) => other.propertyId != overriddenProperty.propertyId))
								{
									lock (instance.PropertyOverrides)
									{
										instance.PropertyOverrides.Add(overriddenProperty);
									}
								}
							}
						}
					}
				}
			});
			Parallel.ForEach<GMInstance>(GMInstance.instancesByIdRef.Values, delegate(GMInstance instance)
			{
				GMInstance.InheritCreationCode(instance);
				for (IdReference parentId = instance.ParentId; parentId != null; parentId = GMInstance.instancesByIdRef[parentId].ParentId)
				{
					GMInstance parent;
					if (!GMInstance.instancesByIdRef.TryGetValue(parentId, out parent))
					{
						break;
					}
					if (parent.PropertyOverrides != null)
					{
						if (instance.PropertyOverrides == null)
						{
							instance.PropertyOverrides = new List<GMOverriddenProperty>();
						}
						using (List<GMOverriddenProperty>.Enumerator enumerator = GMInstance.SnapshotOverrides(parent.PropertyOverrides).GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								GMOverriddenProperty overriddenProperty = enumerator.Current;
								// Unlike the GUID pass, this pass compares by propertyIdRef and
								// copies the override without checking IsPropertyDefined.
								if (instance.PropertyOverrides.All((GMOverriddenProperty other) => other.propertyIdRef != overriddenProperty.propertyIdRef))
								{
									lock (instance.PropertyOverrides)
									{
										instance.PropertyOverrides.Add(overriddenProperty);
									}
								}
							}
						}
					}
				}
			});
		}

		/// <summary>
		/// Runs only for Zeus projects with no preprocess path set. It skips ignored instances,
		/// instances without an object, and instances without overrides. Each unknown name found in
		/// a formatted override value is reported once through InternalError.
		/// </summary>
		public static void ReportAllUndefinedVariables(GMAssets assets)
		{
			Parallel.ForEach<GMInstance>(GMInstance.instancesByGuid.Values, delegate(GMInstance instance)
			{
				if (Program.ZeusProject && string.IsNullOrEmpty(Program.PreProcessPathName) && instance.Index != -1 && instance.PropertyOverrides != null && instance.PropertyOverrides.Count > 0 && !instance.Ignore)
				{
					// GUID-keyed instances carry no RoomOwner, so the room is found by scanning
					// every room for one that contains this instance. The first match is used.
					GMRoom room = (from pair in assets.RoomsById
					where pair.Value.Instances.Contains(instance)
					select pair).FirstOrDefault<KeyValuePair<Guid, GMRoom>>().Value;
					GMObject owningObject = assets.ObjectsById[instance.Index].Value;
					foreach (GMOverriddenProperty overriddenProperty in instance.PropertyOverrides)
					{
						if (GMInstance.IsPropertyDefined(assets, instance, overriddenProperty))
						{
							GMObjectProperty property = overriddenProperty.GetProperty(assets);
							if (property != null)
							{
								// A null result means the value produced no text to check, so
								// nothing is reported for it.
								string text = GMObject.FormatVariableValue(property.type, property.multiselect, overriddenProperty.value, instance.Name, property, room.Name);
								if (text != null)
								{
									foreach (string arg in GMObject.GetUndefinedVariables(assets, owningObject, null, text))
									{
										// The format places the variable at {0}, the instance at
										// {1}, the room at {2} and the property name at {3}, which
										// matches the array order.
										Program.InternalError("Undefined variable '{0}' referenced in room {2} in instance {1}'s variable '{3}'", new object[]
										{
											arg,
											instance.Name,
											room.Name,
											property.name
										});
									}
								}
							}
						}
					}
				}
			});
			Parallel.ForEach<GMInstance>(GMInstance.instancesByIdRef.Values, delegate(GMInstance instance)
			{
				if (Program.ZeusProject && string.IsNullOrEmpty(Program.PreProcessPathName) && instance.Index != -1 && instance.PropertyOverrides != null && instance.PropertyOverrides.Count > 0 && !instance.Ignore)
				{
					GMRoom roomOwner = instance.RoomOwner;
					GMObject owningObject = assets.ObjectsByIdRef[instance.Index].Value;
					foreach (GMOverriddenProperty overriddenProperty in instance.PropertyOverrides)
					{
						// This pass does not filter with IsPropertyDefined. Every override that
						// resolves to a property is checked.
						GMObjectProperty property = overriddenProperty.GetProperty(assets);
						if (property != null)
						{
							string text = GMObject.FormatVariableValue(property.type, property.multiselect, overriddenProperty.value, instance.Name, property, roomOwner.Name);
							if (text != null)
							{
								foreach (string arg in GMObject.GetUndefinedVariables(assets, owningObject, null, text))
								{
									Program.InternalError("Undefined variable '{0}' referenced in room {2} in instance {1}'s variable '{3}'", new object[]
									{
										arg,
										instance.Name,
										roomOwner.Name,
										property.name
									});
								}
							}
						}
					}
				}
			});
		}

		/// <summary>
		/// Acts only when the instance inherits code and has none of its own. An empty parent is
		/// resolved first by recursion, so for a chain A→B→C where only C has code, B gets C's code
		/// and then A gets B's. The IdReference lookup runs after the GUID lookup, so if both find
		/// a parent, the IdReference parent's code is the one kept.
		/// </summary>
		private static void InheritCreationCode(GMInstance instance)
		{
			if (instance.InheritCode && string.IsNullOrEmpty(instance.Code))
			{
				GMInstance parent;
				if (GMInstance.instancesByGuid.TryGetValue(instance.ParentGUID, out parent))
				{
					if (string.IsNullOrEmpty(parent.Code))
					{
						GMInstance.InheritCreationCode(parent);
					}
					instance.Code = parent.Code;
				}
				if (null != instance.ParentId && GMInstance.instancesByIdRef.TryGetValue(instance.ParentId, out parent))
				{
					if (string.IsNullOrEmpty(parent.Code))
					{
						GMInstance.InheritCreationCode(parent);
					}
					instance.Code = parent.Code;
				}
				// Clearing the flag when no code was found makes later calls return at once
				// instead of searching the chain again.
				if (string.IsNullOrEmpty(instance.Code))
				{
					instance.InheritCode = false;
				}
			}
		}

		/// <summary>
		/// Both lookups are created once per process and shared by all instances. Nothing here
		/// clears them between loads.
		/// </summary>
		static GMInstance()
		{
			GMInstance.instancesByGuid = new Dictionary<Guid, GMInstance>();
			GMInstance.instancesByIdRef = new Dictionary<IdReference, GMInstance>();
		}
	}
}
