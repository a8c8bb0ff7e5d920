/*
 * Status codes for file operations, and the callback signatures that report completion, progress
 * and errors. Positive codes mean the work is still under way, zero means success and negative
 * codes are failures.
 */
namespace Core.CoreOS.FileAPI
{
    public enum FileError
    {
        Pending         =  2,
        Processing      =  1,
        OK              =  0,
        /// <summary>
        /// NoError shares the value 0 with OK, so a comparison or switch on either one matches
        /// both, and ToString on 0 may return any name that has that value.
        /// </summary>
        NoError         =  0,
        FileNotFound    = -1,
        Locked          = -2,
        DirectoryNotFound = -3,
        PathTooLong     = -4,
        Timeout         = -5,
        Inaccessible    = -6,
        Cancelled       = -7,
        InvalidData     = -8,
        InvalidRequest  = -9,
        UnknownError    = -10,
        ZeroBytes = -11, GeneralRead = -12, IO_ERROR = -13, RequestFailed = -14, OPERATION_FAILED = -15,
        // Other spellings of the values above, as other parts use them.
        NONE = OK, NO_ERROR = OK, FILEERROR_NONE = OK, Success = OK, FILE_NOT_FOUND = FileNotFound, NotFound = FileNotFound,
        PATH_NOT_FOUND = DirectoryNotFound, PATH_TOO_LONG = PathTooLong, AccessDenied = Inaccessible, ACCESS_DENIED = Inaccessible,
        TimedOut = Timeout, INVALID_REQUEST = InvalidRequest, UNKNOWN = UnknownError
    }

    /// <summary>
    /// The result arrives as object, so the callee must cast it to whatever the operation produced.
    /// </summary>
    public delegate void FileOpCompleteCallback(object _result, object _userData);
    public delegate void FileOpUpdateCallback(int _bytesRead, object _userData);
    public delegate void FileOpErrorCallback(FileError _result, string _message, object _userData);
}
