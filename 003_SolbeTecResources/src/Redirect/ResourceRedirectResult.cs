/*
 * A three-way result that a redirect callback returns: Skip, SetTo carrying a replacement
 * resource, or Note carrying an arbitrary notes object.
 */
using GMSCLibrary;

namespace SolbeTec.Resources.Redirect;


public struct ResourceRedirectResult
{
    public static ResourceRedirectResult Skip()
    {
        return new(0, null, null);
    }

    public static ResourceRedirectResult SetTo(ResourceBase updatedResource)
    {
        return new(1, updatedResource, null);
    }

    public static ResourceRedirectResult Note(object userDefinedNotes)
    {
        return new(2, null, userDefinedNotes);
    }

    /// <summary>
    /// 0 is Skip, with both fields null; 1 is SetTo, where only UpdatedResource is set; 2 is Note,
    /// where only UserDefinedNotes is set.
    /// </summary>
    public readonly int Case;
    public readonly ResourceBase? UpdatedResource;
    public readonly object? UserDefinedNotes;

    // discriminated union... 

    private ResourceRedirectResult(int caseNumber, ResourceBase? updatedResource, object? userDefinedNotes)
    {
        this.Case = caseNumber;
        this.UpdatedResource = updatedResource;
        this.UserDefinedNotes = userDefinedNotes;
    }
}
