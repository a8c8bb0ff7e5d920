/*
 * Lists the code languages that can be targeted: GML and JS.
 */
namespace DnDMaker.DnD
{
    public enum CodeLang
    {
        GML,
        JS
    }
}
