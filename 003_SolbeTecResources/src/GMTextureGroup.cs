/*
 * Holds the settings of one texture group: scaling, compression format, load type, cropping,
 * border, mip count and an optional parent group. Each setting reads through GetConfigValue and
 * writes through SetConfigValueAndThrowChange, except the parent, which uses
 * UpdateConfigResourceReference. Its path is just its name, and its directory is the fixed
 * texturegroups folder.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMTextureGroup : GMBaseGroup, IAmPrefabbable
    {
        public static string DefaultGroupName = "Default";
        public static string DirectoryName = "texturegroups";

        // New texture group config wrappers
        private bool mIsScaled = true;
        private string mCompressFormat = "bz2";
        private string mCustomOptions = "";
        private string mLoadType = "default";
        private string mDirectory = "";
        private bool mAutocrop = true;
        private int mBorder = 2;
        private int mMipsToGenerate;
        private GMTextureGroup mGroupParent;

        /// <summary>
        /// A group named Default cannot be picked for prefabs; any other name can.
        /// </summary>
        public bool isPrefabSelectable => name != DefaultGroupName;

        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

        [DataMember]
        public bool isScaled
        {
            get { return GetConfigValue(mIsScaled); }
            set { SetConfigValueAndThrowChange(value, ref mIsScaled); }
        }

        [DataMember]
        public string compressFormat
        {
            get { return GetConfigValue(mCompressFormat); }
            set { SetConfigValueAndThrowChange(value, ref mCompressFormat); }
        }

        [DataMember]
        public string customOptions
        {
            get { return GetConfigValue(mCustomOptions); }
            set { SetConfigValueAndThrowChange(value, ref mCustomOptions); }
        }

        [DataMember]
        public string loadType
        {
            get { return GetConfigValue(mLoadType); }
            set { SetConfigValueAndThrowChange(value, ref mLoadType); }
        }

        [DataMember]
        public string directory
        {
            get { return GetConfigValue(mDirectory); }
            set { SetConfigValueAndThrowChange(value, ref mDirectory); }
        }

        [DataMember]
        public bool autocrop
        {
            get { return GetConfigValue(mAutocrop); }
            set { SetConfigValueAndThrowChange(value, ref mAutocrop); }
        }

        [DataMember]
        public int border
        {
            get { return GetConfigValue(mBorder); }
            set { SetConfigValueAndThrowChange(value, ref mBorder); }
        }

        /// <summary>
        /// The lower bound of 0 comes from an inspector attribute; the setter itself performs no
        /// check.
        /// </summary>
        [DataMember]
        [InspectableLowerBound(LowerBound = 0)]
        public int mipsToGenerate
        {
            get { return GetConfigValue(mMipsToGenerate); }
            set { SetConfigValueAndThrowChange(value, ref mMipsToGenerate); }
        }

        [DataMember]
        [GMSCSymbolicLink(typeof(TextureGroupsSymbolicLink))]
        public GMTextureGroup groupParent
        {
            get { return GetConfigValue(mGroupParent); }
            set { UpdateConfigResourceReference(value, ref mGroupParent); }
        }

        public GMTextureGroup() : base() { }

        /// <summary>
        /// Returns the bare name with no directory; the directory comes separately from
        /// GetDirectory.
        /// </summary>
        public override string GetPath(string _name = null)
        {
            return _name ?? name;
        }

        /// <summary>
        /// Ignores the argument, so every texture group shares this directory.
        /// </summary>
        public override string GetDirectory(string _name = null)
        {
            return DirectoryName;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // Runs after the base step. A group that is its own parent is cut loose by clearing
            // the backing field directly, which skips the UpdateConfigResourceReference call in
            // the groupParent setter.
            if (this == groupParent)
                mGroupParent = null;
        }
    }
}
