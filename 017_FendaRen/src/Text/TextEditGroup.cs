/*
 * Pairs an edit's info with its operations; EditOps stays null until it is assigned.
 */
namespace FendaRen.Text
{
    public class TextEditGroup
    {
        public TextEditInfo EditInfo;
        public TextEditOp[] EditOps;

        public TextEditGroup(TextEditInfo _info)
        {
            EditInfo = _info;
        }
    }
}
