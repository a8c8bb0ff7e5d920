using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Core.CoreOS.System;
using Core.CoreOS.System.MacOS;

namespace SolbeTec.Core.Utils.SystemFonts {
	public static class SystemFonts {
		#region Windows specific stuff

		public enum FontType {
			Unknown = 1,
			TrueType = 4,
			PostScript = 2
		};

		/// <summary>
		/// The style type of Font installed
		/// </summary>
		public enum FontWeight {
			FW_DONTCARE = 0,
			FW_THIN = 100,
			FW_EXTRALIGHT = 200,
			FW_LIGHT = 300,
			FW_NORMAL = 400,
			FW_MEDIUM = 500,
			FW_SEMIBOLD = 600,
			FW_BOLD = 700,
			FW_EXTRABOLD = 800,
			FW_HEAVY = 900
		};

		// ReSharper disable InconsistentNaming
		[Flags]
		public enum FontPitchAndFamily : byte {
			DEFAULT_PITCH = 0,
			FIXED_PITCH = 1,
			VARIABLE_PITCH = 2,
			FF_DONTCARE = 0,
			FF_ROMAN = 16,
			FF_SWISS = 32,
			FF_MODERN = 48,
			FF_SCRIPT = 64,
			FF_DECORATIVE = 80
		}

		public enum FontCharSet : byte {
			#region Western (iso-8859-1
			ANSI_CHARSET = 0x00000000,
			#endregion

			#region Western alternative
			DEFAULT_CHARSET = 0x00000001,
			#endregion

			#region Symbol
			SYMBOL_CHARSET = 0x00000002,
			#endregion

			#region Japanese (shift-jis)
			SHIFTJIS_CHARSET = 0x00000080,
			#endregion

			#region Korean (ks-c-5601)
			HANGEUL_CHARSET = 0x00000081,
			HANGUL_CHARSET = 0x00000081,
			#endregion

			#region Chinese Simplified (gb2312)
			GB2312_CHARSET = 0x00000086,
			#endregion

			#region Chinese Traditional (big-5)
			CHINESEBIG5_CHARSET = 0x00000088,
			#endregion

			#region Miscellaneous
			OEM_CHARSET = 0x000000FF,
			JOHAB_CHARSET = 0x00000082,
			HEBREW_CHARSET = 0x000000B1,
			ARABIC_CHARSET = 0x000000B2,
			GREEK_CHARSET = 0x000000A1,
			TURKISH_CHARSET = 0x000000A2,
			VIETNAMESE_CHARSET = 0x000000A3,
			THAI_CHARSET = 0x000000DE,
			EASTEUROPE_CHARSET = 0x000000EE,
			RUSSIAN_CHARSET = 0x000000CC,
			MAC_CHARSET = 0x0000004D,
			BALTIC_CHARSET = 0x000000BA,
			#endregion
		}

		public enum FontQuality : byte {
			/// <summary>
			/// Appearance of the font does not matter.
			/// </summary>
			DEFAULT_QUALITY = 0x00,

			/// <summary>
			/// Appearance of the font does less matter than PROOF_QUALITY.
			/// Font is not bold or italic unless actually specified.
			/// Uses raster font when possible.
			/// </summary>
			DRAFT_QUALITY = 0x01,

			/// <summary>
			/// Character quality of the font is more important than exact matching.
			/// </summary>
			PROOF_QUALITY = 0x02,

			/// <summary>
			/// Font is never anti-aliased.
			/// </summary>
			NONANTIALIASED_QUALITY = 0x03,

			/// <summary>
			/// Font is always anti-aliased if possible.
			/// Ignores the system setting in Control Panel.
			/// </summary>
			ANTIALIASED_QUALITY = 0x04,

			/// <summary>
			/// If set, text is rendered (when possible)
			/// using ClearType anti-aliasing method.
			/// </summary>
			CLEARTYPE_QUALITY = 0x05,

			/// <summary>
			/// If set, text is rendered (when possible)
			/// using ClearType anti-aliasing with their natural
			/// look as opposed to GDI look.
			/// </summary>
			CLEARTYPE_NATURAL_QUALITY = 0x06
		}

		public enum FontPrecision : byte {
			/// <summary>The default font mapper behavior is used.</summary>
			OUT_DEFAULT_PRECIS = 0x00,

			/// <summary>
			/// When there are multiple fonts with the same name,
			/// a font of the specified size is selected even if it is a bitmap font.
			/// </summary>
			OUT_STRING_PRECIS = 0x01,

			/// <summary>
			/// When there are multiple fonts with the same name,
			/// a font that uses the character set selected is selected even if it is not a TrueType font.
			/// 
			/// Please note: Versions of Windows earlier than Windows 2000 always use this value as a default.
			/// </summary>
			OUT_CHARACTER_PRECIS = 0x02,

			/// <summary>
			/// When there are multiple fonts with the same name, and when more than one type of font (screen and printer)
			/// matches the specified font, a TrueType font is selected even if a font of the same name or a device font is present.
			/// </summary>
			OUT_STROKE_PRECIS = 0x03,

			/// <summary>
			/// When there are multiple fonts with the same name, and when more than one type of font (screen and printer)
			/// matches the specified font, a TrueType font is selected.
			/// </summary>
			OUT_TT_PRECIS = 0x04,

			/// <summary>
			/// When there are multiple fonts with the same name,
			/// a font that consists of device fonts is selected.
			/// </summary>
			OUT_DEVICE_PRECIS = 0x05,

			/// <summary>
			/// When there are multiple fonts with the same name, if any raster fonts are present,
			/// the font mapper selects a raster-based font.
			/// If raster fonts do not exist, the font mapper then selects a device font.
			/// If no device font exists, then the font mapper selects a TrueType font.
			/// </summary>
			OUT_RASTER_PRECIS = 0x06,

			/// <summary>
			/// When there are multiple fonts with the same name, the font mapper selects a TrueType font.
			/// If there are no TrueType fonts, the font mapper selects a device font.
			/// </summary>
			OUT_TT_ONLY_PRECIS = 0x07,

			/// <summary>
			/// Not supported by Microsoft(R) Windows(R).
			/// </summary>
			OUT_OUTLINE_PRECIS = 0x08,

			/// <summary>Not supported by Microsoft(R) Windows(R).</summary>
			OUT_SCREEN_OUTLINE_PRECIS = 0x09,

			/// <summary>Not supported by Microsoft(R) Windows(R).</summary>
			OUT_PS_ONLY_PRECIS = 0x0A
		}

		public enum FontClipPrecision : byte {
			/// <summary>
			/// Default clipping behavior is used.
			/// </summary>
			CLIP_DEFAULT_PRECIS = 0x00,

			/// <summary>
			/// Not used.
			/// </summary>
			CLIP_CHARACTER_PRECIS = 0x01,

			/// <summary>
			/// Not used.
			/// </summary>
			CLIP_STROKE_PRECIS = 0x02,

			/// <summary>
			/// Not used.
			/// </summary>
			CLIP_MASK = 0x0f,

			/// <summary>
			/// Not used.
			/// </summary>
			CLIP_LH_ANGLES = 0x10,

			/// <summary>
			/// If this value is specified, a TrueType font can be clipped
			/// if it is partially outside the clipping region.
			/// Otherwise, regardless of whether or not
			/// any part of the TrueType font is outside the clipping region,
			/// none of the TrueType font is clipped.
			/// </summary>
			CLIP_TT_ALWAYS = 0x20,

			/// <summary>
			/// Not used.
			/// </summary>
			CLIP_DFA_DISABLE = 0x40,

			/// <summary>
			/// You must set this flag to use embedded read-only fonts.
			/// </summary>
			CLIP_EMBEDDED = 0x80
		}

		/// <summary>
		/// This is a class rather than a struct, so it is passed by reference to
		/// CreateFontIndirect. The field order and sizes must match the native LOGFONT exactly.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public class LOGFONT {
			public int lfHeight;
			public int lfWidth;
			public int lfEscapement;
			public int lfOrientation;
			public FontWeight lfWeight;

			[MarshalAs(UnmanagedType.U1)]
			public bool lfItalic;

			[MarshalAs(UnmanagedType.U1)]
			public bool lfUnderline;

			[MarshalAs(UnmanagedType.U1)]
			public bool lfStrikeOut;

			public FontCharSet lfCharSet;
			public FontPrecision lfOutPrecision;
			public FontClipPrecision lfClipPrecision;
			public FontQuality lfQuality;
			public FontPitchAndFamily lfPitchAndFamily;

			/// <summary>
			/// The face name is a fixed buffer of 32 characters, including the terminator.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string lfFaceName;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct NEWTEXTMETRIC {
			public int tmHeight;
			public int tmAscent;
			public int tmDescent;
			public int tmInternalLeading;
			public int tmExternalLeading;
			public int tmAveCharWidth;
			public int tmMaxCharWidth;
			public int tmWeight;
			public int tmOverhang;
			public int tmDigitizedAspectX;
			public int tmDigitizedAspectY;
			public char tmFirstChar;
			public char tmLastChar;
			public char tmDefaultChar;
			public char tmBreakChar;
			public byte tmItalic;
			public byte tmUnderlined;
			public byte tmStruckOut;
			public byte tmPitchAndFamily;
			public byte tmCharSet;
			/// <summary>
			/// The private fields are still marshalled. They keep the struct the same size as the
			/// native one, so the fields after them stay in place.
			/// </summary>
			int ntmFlags;
			int ntmSizeEM;
			int ntmCellHeight;
			int ntmAvgWidth;
		};

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct ENUMLOGFONT {
			public LOGFONT elfLogFont;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string elfFullName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string elfStyle;
		};

		/// <summary>
		/// The layout must match GDI's callback: the font and metrics come by reference, and
		/// returning 0 stops the enumeration.
		/// </summary>
		internal delegate int EnumFontDelegate(
				ref ENUMLOGFONT _font,
				ref NEWTEXTMETRIC _metrics,
				int FontType,
				int lParam
		);

		private class WinSystemFontFamily : ISystemFontFamily {
			public string Family {
				get;
			}

			IList<ISystemFontFace> m_faces;

			public IReadOnlyList<ISystemFontFace> Faces {
				get {
					return new ReadOnlyCollection<ISystemFontFace>(m_faces);
				}
			}

			public WinSystemFontFamily(string _family, IntPtr _hdc) {
				Family = _family;
				m_hdc = _hdc;
			}

			public bool Loadable(LOGFONT _font) {
				return __Loadable(m_hdc, _font, ref m_byteSize);
			}

			uint m_byteSize;

			public int GetTypeFaces() {
				// The delegate must stay alive until EnumFontFamilies returns, because GDI calls
				// back through it.
				var del = new EnumFontDelegate(GetTypeFaces);
				var nativestr = Marshal.StringToHGlobalUni(Family);
				try {
					EnumFontFamilies(
							m_hdc,
							nativestr,
							del,
							IntPtr.Zero
					);
				}
				catch {
					Console.WriteLine("GetSystemFonts(): Failed to enumerate font families");
					// When the enumeration throws, the faces collected so far are dropped, so
					// Faces then has nothing to list.
					m_faces = null;
				}
				// The unmanaged copy of the family name is freed on both the normal and the
				// exception path.
				Marshal.FreeHGlobal(nativestr);
				// The count is 0 when the callback never ran and m_faces is still null.
				return Faces?.Count ?? 0;
			}

			/// <summary>
			/// Called once for each style of the family. Only styles whose file data can be read
			/// are kept. A failure on one style is logged and does not end the enumeration.
			/// </summary>
			int GetTypeFaces(ref ENUMLOGFONT _font, ref NEWTEXTMETRIC _metrics, int _fontType, int lParam) {
				try {
					if (m_faces == null)
						m_faces = new List<ISystemFontFace>(8);

					WinSystemFontFace face = new WinSystemFontFace(
							_font.elfLogFont.lfFaceName,
							_font.elfStyle,
							m_hdc,
							_font.elfLogFont
					);
					if (face.Loadable(_font.elfLogFont))
						m_faces.Add(face);
				}
				catch (Exception) {
					Console.WriteLine(
							"GetTypeFaces(hdc): Failed to verify type face '" +
							_font.elfFullName +
							" " +
							_font.elfStyle +
							" " +
							_font.elfLogFont.lfFaceName +
							"'"
					);
				}
				// Always returning 1 lets the enumeration go on past a face that failed.
				return (1);
			}

			IntPtr m_hdc;

			/// <summary>
			/// Selects the font into the DC and asks how many bytes its file data holds. The font
			/// counts as loadable only when that size is known and non-zero. The size is written
			/// through _byteSize so a face can size its buffer later; it is reset to 0 when no font
			/// handle can be created.
			/// </summary>
			internal static bool __Loadable(IntPtr hdc, LOGFONT _font, ref uint _byteSize) {
				IntPtr hFont = CreateFontIndirect(_font);
				_byteSize = 0;
				if (hFont != IntPtr.Zero) {
					IntPtr hOldFont = SelectObject(hdc, hFont);
					// A null buffer with size zero asks GDI only for the size of the whole font
					// file (table 0, offset 0); no data is copied.
					_byteSize = GetFontData(hdc, 0, 0, null, 0);
					// The previous object goes back into the DC before the font is deleted, so the
					// shared DC never holds a deleted font.
					SelectObject(hdc, hOldFont);
					DeleteObject(hFont);
				}
				// GDI_ERROR is 0xFFFFFFFF, so a failed query is a huge count, not zero; both
				// checks are needed to treat it as unloadable.
				return (_byteSize > 0) && (_byteSize != GDI_ERROR);
			}
		}

		private class WinSystemFontFace : ISystemFontFace {
			public string FaceName {
				get;
			}

			public string StyleName {
				get;
			}

			public string FileName {
				get;
			}

			public WinSystemFontFace(
					string _facename,
					string _stylename,
					IntPtr _hdc,
					LOGFONT _font
			) {
				FaceName = _facename;
				StyleName = _stylename;
				m_font = _font;
				m_hdc = _hdc;
			}

			uint m_byteSize;
			readonly LOGFONT m_font;
			IntPtr m_hdc;

			public bool Loadable(LOGFONT _font) {
				return WinSystemFontFamily.__Loadable(m_hdc, _font, ref m_byteSize);
			}

			/// <summary>
			/// Returns the whole font file for this face, or null when there is no DC, the font
			/// cannot be created or the read comes up short. It uses the shared DC, so calls must
			/// not run at the same time as an enumeration on that DC.
			/// </summary>
			public byte[] LoadTypeFace() {
				if (m_hdc == IntPtr.Zero)
					return null;

				byte[] buffer = null;
				IntPtr hFont = CreateFontIndirect(m_font);
				if (hFont != IntPtr.Zero) {
					IntPtr hOldFont = SelectObject(m_hdc, hFont);
					// m_byteSize was set by the last Loadable call on this face. A face whose
					// Loadable call never ran would get an empty buffer here.
					buffer = new byte[m_byteSize];

					// GetFontData returns how many bytes it copied. Any other count, GDI_ERROR
					// included, means the buffer holds no whole font, so null is returned.
					if (GetFontData(m_hdc, 0, 0, buffer, m_byteSize) != m_byteSize)
						buffer = null;

					SelectObject(m_hdc, hOldFont);
					DeleteObject(hFont);
				}

				return buffer;
			}
		}

		[DllImport("gdi32.dll", EntryPoint = "GetStockObject", SetLastError = true)]
		internal static extern IntPtr GetStockObject(int index);

		[DllImport("gdi32.dll")]
		internal static extern IntPtr SelectObject([In] IntPtr hdc, [In] IntPtr hgdiobj);

		internal const uint GDI_ERROR = 0xFFFFFFFF;

		[DllImport("gdi32.dll")]
		internal static extern uint GetFontData(
				IntPtr hdc,
				uint dwTable,
				uint dwOffset,
				[Out] byte[] lpvBuffer,
				uint cbData
		);

		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		internal static extern int EnumFontFamilies(IntPtr hdc, [In] IntPtr lpLogfont, EnumFontDelegate _lpEnumFontFamProc, IntPtr lParam);

		[DllImport("gdi32.dll", CharSet = CharSet.Auto)]
		internal static extern IntPtr CreateFontIndirect(
				[In, MarshalAs(UnmanagedType.LPStruct)]
				LOGFONT lplf
		);

		[DllImport("gdi32.dll", SetLastError = true)]
		internal static extern IntPtr CreateCompatibleDC([In] IntPtr hdc);

		[DllImport("gdi32.dll")]
		internal static extern bool DeleteDC([In] IntPtr hdc);

		[DllImport("gdi32.dll")]
		internal static extern bool DeleteObject(IntPtr hObject);

		#endregion

		#region MacOSX

		[DllImport("/System/Library/Frameworks/CoreText.framework/CoreText", EntryPoint = "CTFontCollectionCreateFromAvailableFonts")]
		extern static IntPtr CTFontCollectionCreateFromAvailableFonts(IntPtr _options);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFNumberCreate")]
		extern static IntPtr CFNumberCreate(IntPtr _allocator, IntPtr _theType, ref int _value);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionaryCreate")]
		extern static IntPtr CFDictionaryCreate(IntPtr _allocator, IntPtr[] _keys, IntPtr[] _values, IntPtr _numValues, IntPtr _keyCallBacks, IntPtr _valueCallBacks);

		[DllImport("/System/Library/Frameworks/CoreText.framework/CoreText", EntryPoint = "CTFontCollectionCreateMatchingFontDescriptors")]
		extern static IntPtr CTFontCollectionCreateMatchingFontDescriptors(IntPtr _options);

		[DllImport("/System/Library/Frameworks/CoreText.framework/CoreText", EntryPoint = "CTFontDescriptorCopyAttribute")]
		extern static IntPtr CTFontDescriptorCopyAttribute(IntPtr _descriptor, IntPtr _attributeName);

		// Values taken from CoreText
		enum CTFontFormat {
			Unrecognized = 0,
			OpenTypePostScript = 1,
			OpenTypeTrueType = 2,
			TrueType = 3,
			PostScript = 4,
			Bitmap = 5
		};

		static IntPtr
				noDuplicatesAttribute = IntPtr.Zero,
				enabledAttribute = IntPtr.Zero,
				familyNameAttribute = IntPtr.Zero,
				styleNameAttribute = IntPtr.Zero,
				formatAttribute = IntPtr.Zero,
				filePathAttribute = IntPtr.Zero;

		private enum CFNumberType {
			kCFNumberSInt8Type = 1,
			kCFNumberSInt16Type = 2,
			kCFNumberSInt32Type = 3,
			kCFNumberSInt64Type = 4,
			kCFNumberFloat32Type = 5,
			kCFNumberFloat64Type = 6,
			kCFNumberCharType = 7,
			kCFNumberShortType = 8,
			kCFNumberIntType = 9,
			kCFNumberLongType = 10,
			kCFNumberLongLongType = 11,
			kCFNumberFloatType = 12,
			kCFNumberDoubleType = 13
		};

		private enum CFURLPathStyle {
			CFURLPosixPathStyle = 0,

			[Obsolete]
			CFURLHfsPathStyle = 1,

			CFURLWindowsPathStyle = 2
		};

		class MacSystemFontFamily : ISystemFontFamily {
			public string Family {
				get;
			}

			public IReadOnlyList<ISystemFontFace> Faces {
				get {
					return new ReadOnlyCollection<ISystemFontFace>(m_faces);
				}
			}

			readonly IList<ISystemFontFace> m_faces = new List<ISystemFontFace>(2);

			public MacSystemFontFamily(string _family) {
				Family = _family;
			}

			public void AddFace(MacSystemFontFace _face) {
				m_faces.Add(_face);
			}
		}

		class MacSystemFontFace : ISystemFontFace {
			public string FaceName {
				get;
			}

			public string StyleName {
				get;
			}

			public string FileName {
				get;
			}

			public MacSystemFontFace(string _filename, string _facename, string _stylename) {
				FileName = _filename;
				FaceName = _facename;
				StyleName = _stylename;
			}

			/// <summary>
			/// Font data is not read on this system, so callers always get null.
			/// </summary>
			public byte[] LoadTypeFace() {
				return null;
			}
		}

		public static IList<ISystemFontFamily> GetSystemFonts() {
			switch (Platform.OSType) {
				case OSType.Windows:
					return GetWindowsSystemFonts();

				case OSType.MacOSX:
					return GetMacOSSystemFonts();

				case OSType.Linux:
					return GetLinuxSystemFonts();
			}
			// Any other OS type gives null rather than an empty list.
			return null;
		}

		static IList<ISystemFontFamily> GetLinuxSystemFonts() {
			return new List<ISystemFontFamily>();
		}

		/// <summary>
		/// Groups the enabled CoreText fonts into families by family name. A font that fails any
		/// step is skipped, and an exception is logged per font.
		/// </summary>
		static IList<ISystemFontFamily> GetMacOSSystemFonts() {
			// The attribute-name constants are looked up once and cached in statics. The first
			// field serves as the "already loaded" flag.
			if (noDuplicatesAttribute == IntPtr.Zero) {
				noDuplicatesAttribute = Cocoa.GetStringConstant(Cocoa.FoundationLibrary, "kCTFontCollectionRemoveDuplicatesOption");
				familyNameAttribute = Cocoa.GetStringConstant(Cocoa.FoundationLibrary, "kCTFontFamilyNameAttribute");
				styleNameAttribute = Cocoa.GetStringConstant(Cocoa.FoundationLibrary, "kCTFontStyleNameAttribute");
				formatAttribute = Cocoa.GetStringConstant(Cocoa.FoundationLibrary, "kCTFontFormatAttribute");
				enabledAttribute = Cocoa.GetStringConstant(Cocoa.FoundationLibrary, "kCTFontEnabledAttribute");
				filePathAttribute = Cocoa.GetStringConstant(Cocoa.FoundationLibrary, "kCTFontURLAttribute");
			}

			IDictionary<string, ISystemFontFamily> fontMap = new Dictionary<string, ISystemFontFamily>();

			int removeDuplicates = 1;
			IntPtr dupValue = CFNumberCreate(IntPtr.Zero, (IntPtr)(int)CFNumberType.kCFNumberIntType, ref removeDuplicates);
			IntPtr options = CFDictionaryCreate(IntPtr.Zero, new[] { noDuplicatesAttribute }, new[] { dupValue }, (IntPtr)1, IntPtr.Zero, IntPtr.Zero);
			IntPtr system = CTFontCollectionCreateFromAvailableFonts(options);
			if (options != IntPtr.Zero)
				Cocoa.CFRelease(options);
			if (dupValue != IntPtr.Zero)
				Cocoa.CFRelease(dupValue);
			IntPtr fontDescriptors = CTFontCollectionCreateMatchingFontDescriptors(system);
			int count = Cocoa.CFArrayGetCount(fontDescriptors);

			for (int i = 0; i < count; i++) {
				try {
					IntPtr descriptor = Cocoa.CFArrayGetValueAtIndex(fontDescriptors, i);

					// Each Copy call returns an owned object, and each one is released right after
					// it is read. An object taken just before a continue or an exception is not
					// released.
					IntPtr boolatt = CTFontDescriptorCopyAttribute(descriptor, enabledAttribute);
					if (boolatt == IntPtr.Zero)
						continue;
					bool isEnabled = Cocoa.CFBooleanGetValue(boolatt);
					Cocoa.CFRelease(boolatt);
					if (!isEnabled)
						continue;

					// Get the family name
					IntPtr family = CTFontDescriptorCopyAttribute(descriptor, familyNameAttribute);
					if (family == IntPtr.Zero)
						continue;
					string familyName = Cocoa.CFStringToString(family);
					Cocoa.CFRelease(family);

					// Get the format, if it isn't truetype or opentype, skip
					IntPtr format = CTFontDescriptorCopyAttribute(descriptor, formatAttribute);
					if (format == IntPtr.Zero)
						continue;
					int fmtValue = 0;
					// 9 is kCFNumberIntType, so the format is read into a 32-bit int.
					bool r = Cocoa.CFNumberGetValue(format, 9, ref fmtValue);
					Cocoa.CFRelease(format);
					if (!r)
						continue;

					// Every known format is accepted. Only Unrecognized or values outside the enum
					// are skipped.
					switch (fmtValue) {
						case (int)CTFontFormat.OpenTypePostScript:
						case (int)CTFontFormat.OpenTypeTrueType:
						case (int)CTFontFormat.TrueType:
						case (int)CTFontFormat.PostScript:
						case (int)CTFontFormat.Bitmap:

							// These are the ones that can be used.
							break;

						default:
							// These are the ones we can't use.
							continue;
					}

					// Get the font file path
					IntPtr path = CTFontDescriptorCopyAttribute(descriptor, filePathAttribute);
					if (path == IntPtr.Zero)
						continue;
					IntPtr urlStr = Cocoa.CFURLCopyFileSystemPath(path, (int)CFURLPathStyle.CFURLPosixPathStyle);
					Cocoa.CFRelease(path);
					string fileName = Cocoa.CFStringToString(urlStr);
					Cocoa.CFRelease(urlStr);

					if (string.IsNullOrEmpty(fileName))
						continue;

					// Get the style (bold/italic and the like)
					IntPtr style = CTFontDescriptorCopyAttribute(descriptor, styleNameAttribute);
					if (style == IntPtr.Zero)
						continue;
					string styleName = Cocoa.CFStringToString(style);
					Cocoa.CFRelease(style);

					// Find the family in our list, or create a new family for this font
					ISystemFontFamily lsfam;
					if (!fontMap.TryGetValue(familyName, out lsfam))
						fontMap.Add(familyName, lsfam = new MacSystemFontFamily(familyName));

					MacSystemFontFace lsface = new MacSystemFontFace(fileName, familyName, styleName);
					((MacSystemFontFamily)lsfam).AddFace(lsface);
				}
				catch (Exception e) {
					Console.WriteLine("Exception while iterating over system fonts... {0}", e.ToString());
				}
			}

			Cocoa.CFRelease(fontDescriptors);
			Cocoa.CFRelease(system);

			// Only families with at least one face are returned. The order follows the dictionary
			// and is not sorted.
			return fontMap.Values.Where(f => f.Faces?.Count > 0).ToList();
		}

		#endregion

		/// <summary>
		/// Lists loadable families through GDI. Returns an empty list when no DC can be made, and
		/// whatever was gathered so far when the enumeration throws.
		/// </summary>
		static IList<ISystemFontFamily> GetWindowsSystemFonts() {
			HashSet<string> addedFonts = new HashSet<string>();

			IList<ISystemFontFamily> fonts = new List<ISystemFontFamily>();

			// The memory DC is made once and kept for the life of the process. Faces keep this
			// handle to read font data later, so it is never deleted here.
			if (m_hdc == IntPtr.Zero)
				m_hdc = CreateCompatibleDC(IntPtr.Zero);
			if (m_hdc == IntPtr.Zero) {
				Console.WriteLine("GetSystemFonts(): Failed to create hardware device context");
				return new List<ISystemFontFamily>(0);
			}

			// The delegate is kept in a local for the whole native call so it is not collected
			// while GDI still calls it back.
			EnumFontDelegate callBack = delegate(ref ENUMLOGFONT _font, ref NEWTEXTMETRIC _metrics, int _fontType, int lParam) {
				try {
					// Returning 1 tells EnumFontFamilies to go on. Any return path that gave 0
					// would stop the enumeration early.
					if (_fontType == (int)FontType.Unknown) // Returned if there is no type-information for this font;
                        return 1;

					// Ignore vertical faces
					string family = _font.elfLogFont.lfFaceName;
					// Names that start with '@' are the vertical-writing copies of a family.
					// Skipping them keeps one entry per family.
					if (family[0] == '@')
						return (1);

					// A family can be reported once per character set. The set keeps only the
					// first report, so each family appears in the list once.
					if (addedFonts.Contains(family))
						return (1);

					WinSystemFontFamily lsfont = new WinSystemFontFamily(family, m_hdc);
					if (lsfont.Loadable(_font.elfLogFont)) {
						// A family whose faces all fail the load check is dropped, and it is not
						// marked as added. A later report of the same name can try it again.
						if (lsfont.GetTypeFaces() == 0)
							return (1);

						fonts.Add(lsfont);
						addedFonts.Add(lsfont.Family);
					}
				}
				catch (Exception) {
					Console.WriteLine(
							"GetSystemFonts(): Failed to verify font '" +
							_font.elfFullName +
							" " +
							_font.elfStyle +
							"'"
					);
				}
				return (1);
			};
			try {
				EnumFontFamilies(
						m_hdc,
						IntPtr.Zero,
						callBack,
						IntPtr.Zero
				);
			}
			catch {
				Console.WriteLine("GetSystemFonts(): Failed to enumerate font families");
			}

			return fonts;
		}

		static IntPtr m_hdc = IntPtr.Zero;
	}
}
