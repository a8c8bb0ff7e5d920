namespace SolbeTec.Resources.YYPSerialiser
{
    // Pass a callback like this to the serialiser ctor to get to decide if you want to get an exception or not.
    public delegate bool ChooseExceptionOverNullDelegate(LookupFailDecisionMessage message);

    /// <summary>
    /// Generic over the loaded type so success callbacks receive a typed result.
    /// </summary>
    public delegate void SerialisationLoadSuccessDelegate<T>(SerialisationLoadSuccess<T> loadSuccess);
    public delegate void SerialisationLoadFailureDelegate(SerialisationLoadFailure loadFailure);
}
