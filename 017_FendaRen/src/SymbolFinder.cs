/*
 * Adjusts the symbol type that the document's code definition reports. Obsolete symbols become
 * plain unless the document shows obsoletes, and the #region and #endregion keywords get their own
 * type. Names that the client resolves to a resource type become script or resource types, but
 * only when the surrounding context would offer scripts or resources in code completion.
 */
using System;
using FendaRen.Config;

namespace FendaRen
{
    internal class SymbolFinder
    {
        public static eSymbolType GetSymbolType(
            string _name,
            string _context,
            Document _doc,
            int _indexStart,
            int _lineNum)
        {
            eSymbolType symbType = _doc.CodeDef.GetSymbolType(_name, _context, _doc, _indexStart, _lineNum);

            if (symbType == eSymbolType.eObsolete && !_doc.Options.ShowObsoletes)
                symbType = eSymbolType.eNone;

            if (symbType == eSymbolType.eKeyword && (_name.Equals("#region") || _name.Equals("#endregion")))
                symbType = eSymbolType.eRegionKeyword;

            bool bResourceContext   = _doc.CodeDef.ShouldCodeCompleteOfferResources(_context);
            bool bScriptContext     = _doc.CodeDef.ShouldCodeCompleteOfferScripts(_context);


            switch (symbType)
            {
                case eSymbolType.eNone:
                case eSymbolType.eObsolete:
                case eSymbolType.eVariable:
                case eSymbolType.eFunction:
                
                    // Only untyped, obsolete, variable and function names are looked up; a name
                    // with no resource type keeps its earlier type.
                    Type resourceType = _doc.Client.FindResourceType(_name);
                    if (resourceType == null)
                        break;


                    if (resourceType == typeof(SolbeTec.Resources.GMScript))
                    {
                        symbType = bScriptContext ? eSymbolType.eScript : symbType;
                    }
                    else
                    {
                        symbType = bResourceContext ? eSymbolType.eResource : symbType;
                    }
                    break;

                default:
                    break;
            }
            return symbType;
        }
   }
}
