namespace GMSCLibrary;

// Attributes that steer the reflective serialiser in SerialisationCompiledCode.Code.

/// <summary>
/// The member is saved as the given link type (a struct built by ExtensionsForWriter.GetSymbolicLink)
/// and resolved back to the object after all files of a load are read.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class GMSCSymbolicLinkAttribute : Attribute
{
	public readonly Type LinkType;
	public GMSCSymbolicLinkAttribute(Type linkType) { LinkType = linkType; }
}

/// <summary>The member names the concrete type of the record it is on.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class GMSCTypeTagAttribute : Attribute { }

/// <summary>The type can be the root record of a file.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class GMSCFileRootAttribute : Attribute { }

/// <summary>
/// The struct stands for another type in files: it has a constructor taking that type and
/// GetTranslation() giving it back.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class GMSCTypeTranslatorAttribute : Attribute { }

/// <summary>The type is written as its single data member, without a record of its own.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class GMSCStepThroughAttribute : Attribute { }

/// <summary>The reader calls NotifyCreated on the deserialiser context for each instance made.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class GMSCNotifyCreatedAttribute : Attribute { }

/// <summary>Instances are pushed on the parentage stack while their members are read.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class GMSCParentNodeAttribute : Attribute { }

/// <summary>Records of this type (and subtypes) are offered to ExtendedParseBodyFields first.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class GMSCRuntimeParserAttribute : Attribute { }

/// <summary>The accessor is replaced by generated code; the reflective serialiser ignores it.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class GMSCMethodReplaceAttribute : Attribute { }
