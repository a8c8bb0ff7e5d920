namespace SolbeTec.Resources;

/// <summary>
/// Provides an abstraction around the structural parts of the system's File API so we can mock out these FS concerns in unit tests.
/// We specifically mock these rather than calling this "Abstract File System" because its expensive (as in time consuming) to re-implement all of the laggy
/// Windows FS code that implements virtual drives.  So this way we can intercept and mock this interface to return the bits we need to
/// implement dependency injection support on-top of just serialiser bits (compared to a heavy weight virtual filesystem implementation).
/// </summary>
public interface ISystemIO
{
    bool EntryExists(string path);

    string[] GetEntriesNames(string path);
}
