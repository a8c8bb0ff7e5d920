/*
 * Maps each symbol kind to what the editor shows for it. GetTypeName builds a localisation key
 * from the enum's type name and the member's name, then looks that key up through Language.
 * GetColourType picks the syntax-colour category for a kind, with PlainText as the fallback.
 */
using SolbeTec.Core.Utils;

namespace FendaRen.Config
{
    public static class SymbolTypeExtensions
    {
        public static string GetTypeName(this eSymbolType _type)
        {
            var type = _type.GetType();
            // Indexing GetNames by the numeric value assumes the members are numbered
            // consecutively from zero, so value 2 picks the third name.
            return Language.GetString($"ListBoxEnum_{type.Name}_{System.Enum.GetNames(type)[(int)_type]}");
        }

        public static eColourType GetColourType(this eSymbolType _type)
        {
            // Any kind without a case below stays PlainText.
            eColourType ret = eColourType.PlainText;

            switch (_type)
            {
                case eSymbolType.eConstant: ret = eColourType.Constant; break;
                case eSymbolType.eFunction: ret = eColourType.Function; break;
                case eSymbolType.eKeyword: ret = eColourType.Keyword; break;
                // Region keywords share the ordinary keyword colour rather than having their own.
                case eSymbolType.eRegionKeyword: ret = eColourType.Keyword; break;
                case eSymbolType.eVariable: ret = eColourType.Variable; break;
                case eSymbolType.eBuiltInVariable: ret = eColourType.BuiltInVariable; break;
                case eSymbolType.eScript: ret = eColourType.Script; break;
                case eSymbolType.eResource: ret = eColourType.Resource; break;
                case eSymbolType.eEnum: ret = eColourType.Enum; break;
                case eSymbolType.eEnumEntry: ret = eColourType.EnumEntry; break;
                case eSymbolType.eMacro: ret = eColourType.Macro; break;
                case eSymbolType.eLocal: ret = eColourType.LocalVariable; break;
                case eSymbolType.eStatic: ret = eColourType.StaticVariable; break;
                case eSymbolType.eGlobal: ret = eColourType.GlobalVariable; break;
                case eSymbolType.eObsolete: ret = eColourType.ObsoleteSymbol; break;
                case eSymbolType.eStructMember: ret = eColourType.StructMember; break;
            }

            return ret;
        }
    }
}
