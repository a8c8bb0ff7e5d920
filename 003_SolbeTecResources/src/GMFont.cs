using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMFont : ResourceBase, IAmPrefabbable
	{
		private string mFontName = "";
		private string mStyleName = "Regular";
		private eAntiAliasMode mAntiAlias = eAntiAliasMode.Normal;
		private string mSampleText = "abcdef ABCDEF\n0123456789 .,<>\"\'&!?\nthe quick brown fox jumps over the lazy dog\nTHE QUICK BROWN FOX JUMPS OVER THE LAZY DOG\nDefault character: ▯ (9647)";
		private eFontHinting mHinting;
		private eGlyphOperations mGlyphOperations;
		private eFontInterpreter mInterpreter;
		private eFixedPointRounding mPointRounding;
		private eApplyKerning mApplyKerning;
		private String mTTFName = "";
		private float mSize;
		private bool mBold;
		private bool mItalic;
		private int mCharset;
		private int mFirst;
		private int mLast;
		private bool mIncludeTTF;
		private GMTextureGroup mTextureGroup;
		private int mAscenderOffset;
		private int mAscender;
		private int mLineHeight;
		private int mSDFSpread = 8;
		private bool mUsesSDF;
		private ResourceDictionary<int, Glyph> mGlyphs = new ResourceDictionary<int, Glyph>();
		private ResourceList<KerningPair> mKerningPairs = new ResourceList<KerningPair>();
		private ResourceList<FontRange> mRanges = new ResourceList<FontRange>();
		private bool mRegenerateBitmap;
		private bool mMaintainGms1Font;
		private bool mCanGenerateBitmap = true;

		public bool isImporting = false;

		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		/// <summary>
		/// Return the path for the font's spritesheet texture
		/// </summary>
		public string GetFullFontTexturePath(String _name = null)
		{
			// With no override the path resolves inside the originator (possibly a prefab source);
			// an explicit name builds a path under the project folder from the font directory,
			// which itself ignores the override.
			return _name == null
				? this.ResFS_GetPathWithinOriginator(GetFontTexturePath(_name))
				: FileIO.PathCombine(project.pathToProjectFolder, GetDirectory(), GetFontTexturePath(_name));
		}

		/// <summary>
		/// Inserts ".old" before the extension, e.g. "fonts/f/f.png" becomes "fonts/f/f.old.png";
		/// with no extension the suffix is just appended.
		/// </summary>
		public static string GetFontBackupFilename(string _path)
		{
			string extension = Path.GetExtension(_path);
			return _path.Remove(_path.Length - extension.Length) + ".old" + extension;
		}
		/// <summary>
		/// Same shape as the backup name but with ".gms1", e.g. "f.yy" becomes "f.gms1.yy".
		/// </summary>
		public static string GetGMS1FontBackupFilename(string _path)
		{
			string extension = Path.GetExtension(_path);
			return _path.Remove(_path.Length - extension.Length) + ".gms1" + extension;
		}

		/// <summary>
		/// How to hint the font rendering
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_options_hintingalg", "fonteditor_options_hintingalg_tooltip", 112, Category = "Inspector_Category_FontOptions", Order = 400, AutoExpand = false)]
		public eFontHinting hinting { get { return GetValue(mHinting); } set { SetValueAndThrowChange(value, ref mHinting); } }
		/// <summary>
		/// How to load the glyphs from the FreeType font face
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_options_glyphop", "fonteditor_options_glyphop_tooltip", 123, Category = "Inspector_Category_FontOptions", Order = 410, CustomLayout = "Inspector_FontGlyphOptions")]
		public eGlyphOperations glyphOperations { get { return GetValue(mGlyphOperations); } set { SetValueAndThrowChange(value, ref mGlyphOperations); } }
		/// <summary>
		/// How to interpret the fixed point conversion for various non-glyph properties
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_options_intepreter", "fonteditor_options_intepreter_tooltip", 134, Category = "Inspector_Category_FontOptions", Order = 420)]
		public eFontInterpreter interpreter { get { return GetValue(mInterpreter); } set { SetValueAndThrowChange(value, ref mInterpreter); } }
		/// <summary>
		/// How to round numbers during fixed point conversion
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_options_conversion", "fonteditor_options_conversion_tooltip", 145, Category = "Inspector_Category_FontOptions", Order = 430)]
		public eFixedPointRounding pointRounding { get { return GetValue(mPointRounding); } set { SetValueAndThrowChange(value, ref mPointRounding); } }
		/// <summary>
		/// Whether to apply kerning values to all of the glyphs before rasterisation
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_options_apply_kerning", "fonteditor_options_apply_kerning_tooltip", 156, Category = "Inspector_Category_FontOptions", Order = 440)]
		public eApplyKerning applyKerning { get { return GetValue(mApplyKerning); } set { SetValueAndThrowChange(value, ref mApplyKerning); } }
		/// <summary>
		/// The name of the font to use from the TTF file
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_font", null, 168, Category = "Inspector_Category_Properties", Order = 100, CustomLayout = "Inspector_FontName", PrefabProp = true)]
		public string fontName { get { return GetValue(mFontName); } set { SetValueAndThrowChange(value, ref mFontName); } }
		/// <summary>
		/// Subfonts, such as "bold" or "italic"
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_stylename", null, 179, Category = "Inspector_Category_Presets", Order = 200, CustomLayout = "Inspector_FontStyle", PrefabProp = true)]
		public string styleName
		{
			get { return GetValue(mStyleName); }
			set
			{
				// Bold and italic are derived from the style name only for live resources and real
				// changes, so loading saved data keeps the stored flags untouched.
				if (ResourceState.Active == State && value != mStyleName)
				{
					// Match is case-insensitive and by substring, so "Bold Italic" sets both flags
					// and a null style clears both.
					italic = value != null && value.ToLower().Contains("italic");
					bold = value != null && value.ToLower().Contains("bold");
				}

				// Set after the flags so listeners see the new style with its flags already
				// updated.
				SetValueAndThrowChange(value, ref mStyleName);
			}
		}
		/// <summary>
		/// Requested size of the font face
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_size", null, 197, Category = "Inspector_Category_Presets", Order = 210, PrefabProp = true)]
		public float size { get { return GetValue(mSize); } set { SetValueAndThrowChange(value, ref mSize); } }
		/// <summary>
		/// Bold style flag
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		[UndoDisable]
		public bool bold { get { return GetValue(mBold); } set { SetValueAndThrowChange(value, ref mBold); } }                //bool - bold font style flag
		/// <summary>
		/// Italic style flag
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		[UndoDisable]
		public bool italic { get { return GetValue(mItalic); } set { SetValueAndThrowChange(value, ref mItalic); } }            //bool - italic font style flag
		[DataMember]
		[InspectableIgnore]
		public int charset { get { return GetValue(mCharset); } set { SetValueAndThrowChange(value, ref mCharset); } }

		/// <summary>
		/// Antialiasing rendering settings
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_render_mode", null, 243, Category = "Inspector_Category_Presets", Order = 220, PrefabProp = true)]
		public eAntiAliasMode AntiAlias
		{
			get { return GetValue(mAntiAlias); }
			set { SetValueAndThrowChange(value, ref mAntiAlias); }
		}

		/// <summary>
		/// The first character of the range of characters to generate the font with
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public int first { get { return GetValue(mFirst); } set { SetValueAndThrowChange(value, ref mFirst); } }
		/// <summary>
		/// The last character of the range of characters to generate the font with
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public int last { get { return GetValue(mLast); } set { SetValueAndThrowChange(value, ref mLast); } }

		/// <summary>
		/// Text to show as an example of the font in the editor
		/// </summary>
		[DataMember]
		public string sampleText { get { return GetValue(mSampleText); } set { SetValueAndThrowChange(value, ref mSampleText); } }

		/// <summary>
		/// Whether to include the TTF in the final file
		/// </summary>
		[DataMember]
		[Inspectable("fonteditor_includettf", "fonteditor_includettf_tooltip", 286, Category = "Inspector_Category_Properties", Order = 120, CustomLayout = "Inspector_FontIncludeTTF")]
		public bool includeTTF { get { return GetValue(mIncludeTTF); } set { SetValueAndThrowChange(value, ref mIncludeTTF); } }
		/// <summary>
		/// Name of the TTF
		/// </summary>
		[DataMember]
		public string TTFName { get { return GetValue(mTTFName); } set { SetValueAndThrowChange(value, ref mTTFName); } }
		/// <summary>
		/// Texture group
		/// </summary>
		[DataMember]
		[Inspectable("SpriteEditor_TextureGroup", null, 308, Category = "Inspector_Category_Properties", Order = 110, CustomLayout = "Inspector_TexGroupGadget", GhostEdit = true)]
		[GMSCSymbolicLink(typeof(TextureGroupsSymbolicLink))]
		public GMTextureGroup textureGroupId { get { return GetConfigValue(mTextureGroup); } set { SetConfigValueAndThrowChange(value, ref mTextureGroup); } }
		/// <summary>
		/// Added to auto-centering of glyphs to add a constant adjustment on the vertical axis, rather than centering all glyphs based on their bounds.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public int ascenderOffset { get { return GetValue(mAscenderOffset); } set { SetValueAndThrowChange(value, ref mAscenderOffset); } }
		/// <summary>
		/// Offset required for Gamemaker 1 font compatibility. Should no longer be necessary.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public int ascender { get { return GetValue(mAscender); } set { SetValueAndThrowChange(value, ref mAscender); } }
		/// <summary>
		/// Offset required for Gamemaker 1 font compatibility. Should no longer be necessary.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public int lineHeight { get { return GetValue(mLineHeight); } set { SetValueAndThrowChange(value, ref mLineHeight); } }
		[DataMember]
		[Inspectable("fonteditor_enablesdf", "fonteditor_enablesdf_tooltip", 355, Category = "Inspector_Category_Properties", Order = 140, PrefabProp = true)]
		[UndoDisable]
		public bool usesSDF
		{
			get { return GetValue(mUsesSDF); }
			set
			{
				// A change of SDF mode invalidates the rendered texture; an unchanged value leaves
				// the flag alone.
				if (value != mUsesSDF)
				{
					regenerateBitmap = true;
				}
				SetValueAndThrowChange(value, ref mUsesSDF);
			}
		}
		[DataMember]
		[Inspectable("fonteditor_sdfspread", "fonteditor_sdfspread_tooltip", 374, Category = "Inspector_Category_Properties", Order = 160, PrefabProp = true)]
		[UndoDisable]
		public int sdfSpread
		{
			get { return GetValue(mSDFSpread); }
			set
			{
				// Spread is clamped to 2..32, e.g. 40 is stored as 32 and 0 as 2; compare happens
				// after clamping so an out-of-range repeat of the limit raises no regeneration.
				if (value < 2)
				{
					value = 2;
				}
				else if (value > 32)
				{
					value = 32;
				}
				if (value != mSDFSpread)
				{
					regenerateBitmap = true;
				}
				SetValueAndThrowChange(value, ref mSDFSpread);
			}
		}
		
		/// <summary>
		/// Glyphs available to this font
		/// </summary>
		[DataMember]
		[UndoDisable]
		public ResourceDictionary<int, Glyph> glyphs { get { return GetValue(mGlyphs); } set { SetValueAndAlwaysThrowChange(value, ref mGlyphs); } }

		/// <summary>
		/// Kerning between specific glyphs in the font
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		[UndoDisable]
		public ResourceList<KerningPair> kerningPairs { get { return GetValue(mKerningPairs); } set { SetValueAndAlwaysThrowChange(value, ref mKerningPairs); } }

		/// <summary>
		/// Ranges of characters to use for making glyphs
		/// </summary>
		[DataMember]
		[Inspectable("", null, 425, Category = "Inspector_Category_Glyphs", Order = 300, CustomLayout = "Inspector_FontGlyphRange", AutoExpand = false, AllowCoalesce = false)]

		public ResourceList<FontRange> ranges { get { return GetValue(mRanges); } set { SetValueAndAlwaysThrowChange(value, ref mRanges); } }

		/// <summary>
		/// Whether the font's bitmap needs regenerating, because some properties of the font have changed.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		[UndoDisable]
		public bool regenerateBitmap { get { return GetValue(mRegenerateBitmap); } set { SetValueAndThrowChange(value, ref mRegenerateBitmap); } }

		/// <summary>
		/// Whether this font (and it's texture) can be generated.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		[UndoDisable]
		public bool canGenerateBitmap { get { return GetValue(mCanGenerateBitmap); } set { SetValueAndThrowChange(value, ref mCanGenerateBitmap); } }
		
		/// <summary>
		/// Whether to maintain Gamemaker 1 font compatibility
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		[UndoDisable]
		public bool maintainGms1Font { get { return GetValue(mMaintainGms1Font); } set { SetValueAndThrowChange(value, ref mMaintainGms1Font); } }

		/// <summary>
		/// Get the directory within which this font's source directory is saved
		/// </summary>
		/// <param name="_name"> For overridding the name used</param>
		/// <returns>The full path to the directory</returns>
		public override string GetDirectory(String _name = null)
		{
			// A null name gives just "fonts" so callers never get a null path.
			return FileIO.PathCombine("fonts", _name ?? name ?? string.Empty);
		}

		public string GetFontTexturePath(string _name = null)
		{
			// Unlike the directory, a null name here yields ".png".
			return (_name ?? name) + ".png";
		}

		public override List<string> GetAllFilePaths()
		{
			// The texture path is relative to the font directory, not a full path.
			List<string> toReturn = [GetPath(), GetFontTexturePath()];
			// The TTF is only listed as a resource file when it is bundled.
			if (includeTTF)
			{
				toReturn.Add(TTFName);
			}
			return toReturn;
		}

		protected override bool Rename(string _newName)
		{
			// Read-only projects report success without touching files so callers proceed as if
			// renamed.
			if (IsActive && (project?.isReadOnly ?? false))
				return true; // Can't change anything - we're read only

			// Captured before the base rename, which replaces the name.
			string oldName = name;
			string oldPathToProject = project.pathToProjectFolder;

			if (base.Rename(_newName))
			{
				string oldSprData = GetFontTexturePath(oldName);
				string newSprData = GetFontTexturePath(_newName);

				// The texture file is renamed only after the base rename succeeded; a failure here
				// returns false after the base rename has already happened.
				if (!RenameResourceFile(_newName, oldSprData, newSprData)) { return false; }

				return true;
			}

			return false;
		}

		public override bool RenameAssociatedFiles(string _oldName, string _newName)
		{
			string oldSprData = GetFontTexturePath(_oldName);
			string newSprData = GetFontTexturePath(_newName);

			if (!RenameResourceFile(_newName, oldSprData, newSprData)) { return false; }

			return true;
		}

		public override void PostDeserialise2(GMProject _project)
		{
			// A font always needs a texture group; falls back to the project's first one, which
			// may still be null if the project has none.
			if (textureGroupId == null)
			{
				MessageIO.ShowInfo("TextureGroup missing for Font - " + name + " - resetting to Default Texture Group");
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				SetDirty();
			}
			else if (textureGroupId.project != _project && !_project.IsPrefabProject())
			{
				// A group from another project is swapped for the current project's first group,
				// except when loading into a prefab project, which may keep foreign groups.
				textureGroupId = ProjectInfo.Current?.TextureGroups.FirstOrDefault();
				SetDirty();
			}

			// Registered after any replacement so only the final group holds the reference.
			textureGroupId?.AddReference(this);
			base.PostDeserialise2(_project);
			// Set on the field directly to avoid raising a change notification during load.
			mCanGenerateBitmap = true;
		}

		public override void PostImport(GMProject _project)
		{
			base.PostImport(_project);

			// Also true when the group is null, so imports without a group get the first one.
			if (textureGroupId?.project != _project)
			{
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				textureGroupId?.AddReference(this);
				SetDirty();
			}
		}

		protected override void SetIChangeableOwners()
		{
			// Collections may be null after deserialisation, so ownership is set only where
			// present.
			if (glyphs != null) glyphs.Owner = this;
			if (kerningPairs != null) kerningPairs.Owner = this;
			if (ranges != null) ranges.Owner = this;
		}
	}

}
