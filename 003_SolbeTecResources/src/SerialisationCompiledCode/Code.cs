using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using GMSCLibrary;
using SolbeTec.Resources;

namespace SerialisationCompiledCode;

/// <summary>
/// The file serialiser of the model, by reflection over [DataContract]/[DataMember] and the GMSC
/// attributes: a type with a [GMSCTypeTag] member is written as a record headed "$Type":"vN"
/// (N its GMSCVersion); [GMSCSymbolicLink] members are written as link records and resolved
/// after the whole file set is read (DeferredLinkAction); [GMSCStepThrough] types are written
/// as their one data member; [GMSCTypeTranslator] structs stand in for the types they translate.
/// </summary>
public static class Code
{
	const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

	#region Parse, one overload per root type

	public static void Parse(GMSCJsonReader rdr, out GMSCFileParseResult<ResourceBase> result) => result = ParseRoot<ResourceBase>(rdr);
	public static void Parse(GMSCJsonReader rdr, out GMSCFileParseResult<GMResourceOrderFile> result) => result = ParseRoot<GMResourceOrderFile>(rdr);
	public static void Parse(GMSCJsonReader rdr, out GMSCFileParseResult<PrefabMetadata> result) => result = ParseRoot<PrefabMetadata>(rdr);
	public static void Parse(GMSCJsonReader rdr, out GMSCFileParseResult<GMAIChat> result) => result = ParseRoot<GMAIChat>(rdr);
	public static void Parse(GMSCJsonReader rdr, out GMSCFileParseResult<GMAIChatContent> result) => result = ParseRoot<GMAIChatContent>(rdr);

	static GMSCFileParseResult<T> ParseRoot<T>(GMSCJsonReader rdr) where T : class
	{
		var tree = rdr.ParseDocument();
		var state = new ReadState(rdr);
		var root = (T)state.Read(tree, typeof(T));
		return new GMSCFileParseResult<T>(root, rdr.Context, state.Notes, state.Links);
	}

	sealed class ReadState
	{
		readonly GMSCJsonReader mReader;
		public readonly List<object> Notes = new();
		public readonly List<DeferredLinkAction> Links = new();
		readonly List<object> mParentage = new();

		public ReadState(GMSCJsonReader reader) { mReader = reader; }

		GMSCDeserialiserBase Context => mReader.Context ?? new GMSCDeserialiserBase();

		public object Read(GMNode node, Type type)
		{
			if (node is GMNull) return null;
			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null) type = underlying;

			if (type == typeof(string)) return node.String.Value;
			if (type == typeof(bool)) return node.Bool;
			if (type.IsEnum) return node is GMString es ? Enum.Parse(type, es.Value) : Enum.ToObject(type, Number(node, Enum.GetUnderlyingType(type)));
			if (type.IsPrimitive || type == typeof(decimal)) return Number(node, type);
			if (type == typeof(Guid)) return Guid.Parse(node.String.Value);
			if (type == typeof(object)) return node switch { GMString str => str.Value, GMNumber num => num.Value, GMBool b => b.Value, _ => node.ToString() };

			var translator = FindTranslator(type);
			if (translator != null)
			{
				object t = Read(node, translator);
				return Invoke(translator.GetMethod("GetTranslation"), t, null);
			}

			if (type.IsArray)
			{
				var elements = node.Array.Select(e => Read(e, type.GetElementType())).ToArray();
				var array = Array.CreateInstance(type.GetElementType(), elements.Length);
				for (int i = 0; i < elements.Length; i++) array.SetValue(elements[i], i);
				return array;
			}

			if (IsStepThrough(type))
			{
				var instance = Create(type);
				var member = DataMembers(type).Single();
				SetValue(member, instance, Read(node, MemberType(member)));
				return instance;
			}

			if (typeof(IDictionary).IsAssignableFrom(type) && type.IsGenericType)
			{
				var args = type.GetGenericArguments();
				var dict = (IDictionary)Create(type);
				foreach (var f in node.Record)
				{
					object key = args[0] == typeof(string) ? f.Name : Convert.ChangeType(f.Name, args[0], System.Globalization.CultureInfo.InvariantCulture);
					dict[key] = Read(f.Node, args[1]);
				}
				return dict;
			}

			if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
			{
				var elementType = type.GetGenericArguments()[0];
				var list = (IList)Create(type);
				foreach (var e in node.Array) list.Add(Read(e, elementType));
				return list;
			}

			return ReadRecord(node.Record, type);
		}

		/// <summary>A number as the type wants it; whole-number types are read from the text, so large values stay exact.</summary>
		static object Number(GMNode node, Type type)
		{
			var invariant = System.Globalization.CultureInfo.InvariantCulture;
			if (type == typeof(double) || type == typeof(float) || node is not GMNumber n)
				return Convert.ChangeType(node.Number, type, invariant);
			return Convert.ChangeType(decimal.Parse(n.Text, System.Globalization.NumberStyles.Float, invariant), type, invariant);
		}

		object ReadRecord(GMRecord record, Type declared)
		{
			var type = ConcreteType(record, declared);

			int fileVersion = 0;
			if (record.IsClassAndVersionTagPresent(out string cls, out string ver))
			{
				fileVersion = TypeAndVersion.ParseVersionString(ver);
				int codeVersion = TypeAndVersion.VersionOfType(type);
				if (fileVersion != codeVersion)
					throw new GMSCFastReaderRecordVersionMismatchException(cls.Substring(1), fileVersion, codeVersion, mReader.FilePath);
			}

			// Records of runtime-parsed types are offered first to the registered body parsers,
			// which read the record from the reader set at its start.
			if (type.IsDefined(typeof(GMSCRuntimeParserAttribute), true) && ExtensionsForReader.ExtendedParserFunctions.Count > 0)
			{
				mReader.Position = record.SourcePosition;
				var parsed = ExtensionsForReader.ExtendedParseBodyFields(Context, new RecordHeader(type.Name, fileVersion, record.SourcePosition), mReader, declared);
				if (parsed != null) return parsed;
			}

			var instance = Create(type);

			bool isParent = type.IsDefined(typeof(GMSCParentNodeAttribute), true);
			if (isParent) mParentage.Add(instance);
			try
			{
				foreach (var member in DataMembers(type))
				{
					if (!record.TryFindValueOf(FieldName(member), out var value)) continue;
					var link = member.GetCustomAttribute<GMSCSymbolicLinkAttribute>(true);
					try
					{
						if (link != null) ReadLink(instance, member, link.LinkType, value);
						else if (CanWrite(member)) SetValue(member, instance, Read(value, MemberType(member)));
					}
					catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException or KeyNotFoundException or ArgumentException)
					{
						// A value of the wrong kind is reported at the place of the record holding it.
						throw new GMSCJsonReaderException(mReader.FilePath, mReader.FileImage, Math.Max(0, value.SourcePosition >= 0 ? value.SourcePosition : record.SourcePosition),
							$"Field '{FieldName(member)}' of {type.Name}: {ex.Message}");
					}
				}
			}
			finally
			{
				if (isParent) mParentage.RemoveAt(mParentage.Count - 1);
			}

			if (type.IsDefined(typeof(GMSCNotifyCreatedAttribute), true))
			{
				var note = Notify(instance);
				if (note != null) Notes.Add(note);
			}
			return instance;
		}

		object Notify(object instance)
		{
			var args = new object[] { Context, instance, new List<object>(mParentage) };
			var method = typeof(ExtensionsForReader).GetMethods()
				.FirstOrDefault(m => m.Name == "NotifyCreated" && m.GetParameters()[1].ParameterType.IsInstanceOfType(instance));
			return method == null ? null : Invoke(method, null, args);
		}

		void ReadLink(object instance, MemberInfo member, Type linkType, GMNode value)
		{
			long position = value.SourcePosition >= 0 ? value.SourcePosition : mReader.Position;
			if (value is GMNull)
			{
				SetValue(member, instance, null);
				return;
			}
			if (linkType.IsGenericType && typeof(IList).IsAssignableFrom(linkType))
			{
				var elementLinkType = linkType.GetGenericArguments()[0];
				var links = value.Array.Select(e => Read(e, elementLinkType)).ToArray();
				foreach (var l in links) NoteLink(l);
				var memberType = MemberType(member);
				Links.Add(new DeferredLinkAction(linker =>
				{
					var list = (IList)Create(memberType);
					foreach (var l in links) list.Add(Resolve(l, instance, linker));
					SetValue(member, instance, list);
				}, position));
				return;
			}
			var link = Read(value, linkType);
			NoteLink(link);
			Links.Add(new DeferredLinkAction(linker => SetValue(member, instance, Resolve(link, instance, linker)), position));
		}

		void NoteLink(object link)
		{
			if (link is SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink rsl && !rsl.IsNull)
				Notes.Add(ExtensionsForReader.NotifyCreated(Context, ref rsl, mParentage));
		}

		object Resolve(object link, object referrer, object linker)
		{
			var method = typeof(ExtensionsForReader).GetMethods()
				.First(m => m.Name == "Resolve" && m.GetParameters()[1].ParameterType == link.GetType());
			return Invoke(method, null, new[] { Context, link, referrer, linker });
		}
	}

	#endregion

	#region Write

	public static byte[] ToJsonUtf8FileImage(object root) => ToTree(root, root).ToUtf8JsonFileImage();

	public static GMNode ToTree(object value, object fileRoot)
	{
		switch (value)
		{
			case null: return GMNull.Instance;
			case string s: return GMString.Of(s);
			case bool b: return GMBool.Of(b);
			case Enum e:
				object number = Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()));
				return new GMNumber(Convert.ToDouble(number), Convert.ToString(number, System.Globalization.CultureInfo.InvariantCulture));
			case char c: return GMString.Of(c.ToString());
			case float f: return GMNumber.Of(f);
			case double d: return GMNumber.Of(d);
			case decimal m: return GMNumber.Of((double)m);
			case Guid g: return GMString.Of(g.ToString());
		}
		var type = value.GetType();
		if (type.IsPrimitive && type != typeof(char))
			return new GMNumber(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));

		var translator = FindTranslator(type);
		if (translator != null) return ToTree(Activator.CreateInstance(translator, value), fileRoot);

		if (IsStepThrough(type)) return ToTree(GetValue(DataMembers(type).Single(), value), fileRoot);

		if (value is IDictionary dict)
		{
			var r = new GMRecord();
			foreach (DictionaryEntry kv in dict) r.Add(Convert.ToString(kv.Key, System.Globalization.CultureInfo.InvariantCulture), ToTree(kv.Value, fileRoot));
			return r;
		}
		if (value is IEnumerable list && !IsRecordType(type))
			return GMArray.From(list.Cast<object>().Select(o => ToTree(o, fileRoot)));

		var record = new GMRecord();
		if (HasTypeTag(type))
			record.Add("$" + type.Name, GMString.Of(TypeAndVersion.VersionString(TypeAndVersion.VersionOfType(type))));
		if (ExtensionsForWriter.ExtendedWriteBodyFields(value, new GMSCJsonWriter(record))) return record;

		foreach (var member in DataMembers(type))
		{
			string fieldName = FieldName(member);
			if (!ShouldSerialize(type, member, value) || record.ContainsFieldName(fieldName)) continue;
			var memberValue = GetValue(member, value);
			var link = member.GetCustomAttribute<GMSCSymbolicLinkAttribute>(true);
			if (link != null) record.Add(fieldName, LinkTree(memberValue, link.LinkType, fileRoot));
			else record.Add(fieldName, ToTree(memberValue, fileRoot));
		}
		return record;
	}

	static GMNode LinkTree(object target, Type linkType, object fileRoot)
	{
		if (target == null) return GMNull.Instance;
		if (linkType.IsGenericType && typeof(IList).IsAssignableFrom(linkType))
			return GMArray.From(((IEnumerable)target).Cast<object>().Select(t => LinkTree(t, linkType.GetGenericArguments()[0], fileRoot)));
		var method = typeof(ExtensionsForWriter).GetMethods()
			.First(m => m.Name == "GetSymbolicLink" && !m.IsGenericMethod && m.GetParameters()[2].ParameterType.GetElementType() == linkType);
		var args = new object[] { fileRoot, target, null };
		Invoke(method, null, args);
		return ToTree(args[2], fileRoot);
	}

	static bool ShouldSerialize(Type type, MemberInfo member, object value)
	{
		var method = type.GetMethod("ShouldSerialize" + member.Name, InstanceMembers, Type.EmptyTypes);
		if (method != null && method.ReturnType == typeof(bool)) return (bool)Invoke(method, value, null);
		var property = type.GetProperty("ShouldSerialize" + member.Name, InstanceMembers);
		if (property != null && property.PropertyType == typeof(bool)) return (bool)Invoke(property.GetMethod, value, null);
		return true;
	}

	#endregion

	#region Reflection helpers

	static readonly Dictionary<Type, List<MemberInfo>> sMembers = new();
	static readonly Dictionary<Type, Type> sTranslators = new();
	static Type[] sModelTypes;

	static Type[] ModelTypes => sModelTypes ??= typeof(ResourceBase).Assembly.GetTypes();

	/// <summary>
	/// The [DataMember] fields and properties in data contract order: base class members first,
	/// then per class those without an Order alphabetically, then those with an Order by it.
	/// </summary>
	static List<MemberInfo> DataMembers(Type type)
	{
		lock (sMembers)
		{
			if (sMembers.TryGetValue(type, out var cached)) return cached;
			var chain = new List<Type>();
			for (var t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
			var members = new List<MemberInfo>();
			foreach (var t in chain)
			{
				var declared = t.GetMembers(InstanceMembers | BindingFlags.DeclaredOnly)
					.Where(m => m is FieldInfo or PropertyInfo)
					.Where(m => m.IsDefined(typeof(DataMemberAttribute), true) && !m.IsDefined(typeof(GMSCMethodReplaceAttribute), true))
					.Where(m => m is not PropertyInfo p || p.GetIndexParameters().Length == 0)
					.OrderBy(m => m.GetCustomAttribute<DataMemberAttribute>(true).Order)
					.ThenBy(FieldName, StringComparer.Ordinal);
				foreach (var m in declared)
				{
					members.RemoveAll(x => x.Name == m.Name || FieldName(x) == FieldName(m));
					members.Add(m);
				}
			}
			return sMembers[type] = members;
		}
	}

	/// <summary>The field name in files: the [DataMember] Name when given, else the member's name.</summary>
	static string FieldName(MemberInfo m) => m.GetCustomAttribute<DataMemberAttribute>(true)?.Name ?? m.Name;

	static Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
	static object GetValue(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : Invoke(((PropertyInfo)m).GetMethod, o, null);
	static bool CanWrite(MemberInfo m) => m is FieldInfo || ((PropertyInfo)m).CanWrite;
	static void SetValue(MemberInfo m, object o, object v)
	{
		if (m is FieldInfo f) f.SetValue(o, v);
		else Invoke(((PropertyInfo)m).SetMethod, o, new[] { v });
	}

	static object Create(Type type) => Activator.CreateInstance(type, nonPublic: true);

	/// <summary>Calls a method by reflection, letting its own exception through (not the reflection wrapper).</summary>
	static object Invoke(MethodInfo method, object target, object[] args)
	{
		try
		{
			return method.Invoke(target, args);
		}
		catch (TargetInvocationException ex) when (ex.InnerException != null)
		{
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			throw;
		}
	}

	static bool IsStepThrough(Type type) => type.IsDefined(typeof(GMSCStepThroughAttribute), true) && !type.IsDefined(typeof(GMSCTypeTranslatorAttribute), false);

	static bool IsRecordType(Type type) => type.IsDefined(typeof(DataContractAttribute), false) && !typeof(IList).IsAssignableFrom(type);

	static bool HasTypeTag(Type type) => TypeVersionList.IsSerialisationTypeWithTag(type);

	/// <summary>The [GMSCTypeTranslator] struct whose GetTranslation gives the type, if any.</summary>
	static Type FindTranslator(Type type)
	{
		lock (sTranslators)
		{
			if (sTranslators.TryGetValue(type, out var t)) return t;
			t = ModelTypes.FirstOrDefault(x => x.IsDefined(typeof(GMSCTypeTranslatorAttribute), false)
				&& x.GetMethod("GetTranslation", Type.EmptyTypes)?.ReturnType == type);
			return sTranslators[type] = t;
		}
	}

	/// <summary>The type a record names ("$Type" tag, else a resourceType field), else the declared one.</summary>
	static Type ConcreteType(GMRecord record, Type declared)
	{
		string name = null;
		if (record.IsClassAndVersionTagPresent(out string cls, out _)) name = cls.Substring(1);
		else if (record.TryFindValueOf("resourceType", out var rt) && rt is GMString s) name = s.Value;
		if (name == null || name == declared.Name) return declared;
		var found = ModelTypes.FirstOrDefault(t => t.Name == name && declared.IsAssignableFrom(t) && !t.IsAbstract);
		if (found != null) return found;
		if (declared.IsAbstract || declared.IsInterface)
			throw new InvalidDataException($"Unknown record type '{name}' where a {declared.Name} is expected.");
		return declared;
	}

	#endregion
}
