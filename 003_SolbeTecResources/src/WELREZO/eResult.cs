namespace SolbeTec.Resources.WELREZO
{
    /// <summary>
    /// None and Done are not failures; every other member names the kind of element that failed to
    /// decode. None is zero, so an unset result reads as not a failure.
    /// </summary>
    public enum eResult 
    {
        None, // Not a failure. Used to indicate we are done or we aren't supposed to process this element.
        Crit, // Failed to decode a critical block. Never expected. This is in one of the foundational blocks.
        Init, // Failed to decode a Init block. Never expected. This is in one of the foundational blocks.
        Ptr, // Failed to decode a Ptr block. Never expected. This is in one of the foundational blocks.
        Op,  // Failed to decode an Op.
        Idx, // Failed to decode an object index
        Inst, // Failed to decode an instance.
        Val, // Failed to decode a Value Element.
        Done, // The WELREZO is at the end.
        OK, // Success.
    }
}
