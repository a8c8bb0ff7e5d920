/*
 * Contract for objects that hold a list of sections and accept new ones.
 */
using System.Collections.Generic;

namespace DnDMaker.DnD
{
    internal interface ISectionOwner
    {
        void AddSection(DnDSection _section);
        IList<DnDSection> GetSections();
    }
}
