using System;

namespace DnDMaker.Annotations
{
    /// <summary>
    /// The condition an asserted parameter is expected to meet.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>Marked parameter should be evaluated to true.</summary>
        IS_TRUE = 0,
        
        /// <summary>Marked parameter should be evaluated to false.</summary>
        IS_FALSE = 1,
        
        /// <summary>Marked parameter should be evaluated to null value.</summary>
        IS_NULL = 2,
        
        /// <summary>Marked parameter should be evaluated to not null value.</summary>
        IS_NOT_NULL = 3,
    }
    
    /// <summary>
    /// Bit flags that can be combined. Default sets Access, Assign and fixed-signature
    /// instantiation, which gives 1|2|4 = 7.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        
        /// <summary>Only entity marked with attribute considered used.</summary>
        Access = 1, // 0b0000 0001
        
        /// <summary>Indicates implicit assignment to a member.</summary>
        Assign = 2, // 0b0000 0010 
        
        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters will not be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4, // 0b0000 0100
        
        /// <summary> Indicates implicit instantiation of a type.</summary>
        InstantiatedNoFixedConstructorSignature = 8, // 0b0000 1000
    }
    
    /// <summary>
    /// Default is Itself. WithMembers is 1|2 = 3.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1, // 0b0000 0001
        
        /// <summary>Members of entity marked with attribute are considered used.</summary>
        Members = 2, // 0b0000 0010 
        
        /// <summary> Entity marked with attribute and all its members considered used.</summary>
        WithMembers = Itself | Members // 0b0000 0011
    }

    /// <summary>
    /// UpdatedContent includes the ModifyExistingContent bit, so its value is 0x4|0x2 = 0x6.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        None = 0x00000000,

        Read = 0x00000001,

        ModifyExistingContent = 0x00000002,

        UpdatedContent = 0x00000004 | ModifyExistingContent,
    }
}
