/*
 * Describes installed fonts as families holding read-only lists of faces, each with names, a file
 * name and raw typeface bytes, plus a static weak event for font changes.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils.SystemFonts
{
    public interface ISystemFontFace
    {
        string FaceName { get; }
        string StyleName { get; }
        string FileName { get; }        
        byte[] LoadTypeFace();
    }

    public interface ISystemFontFamily
    {
        string Family { get; }
        IReadOnlyList<ISystemFontFace> Faces { get; }        
    }

    public delegate void SystemFontChanged();
    public static class SystemFontEvents
    {
        public static WeakEvent<SystemFontChanged> OnSystemFontChanged;
    }
}
