/*
 * Declares the contracts for background file work. Requests are comparable to one another, carry a
 * settable Priority, run Execute as a task followed by ResultOperation, and are disposable. A
 * disposable queue accepts, prioritises, clears and dispatches them, and file requests carry a
 * FileError result with completion callbacks and a wait method.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using SolbeTec.Core.Utils;

using Core.CoreOS.FileAPI;

namespace SolbeTec.FileAPI
{
    #region Interfaces

    public delegate Task FileOperation();
    public delegate void FilesChangedCallback(IReadOnlyList<string> _changed, IReadOnlyList<string> _deleted);

    public interface IAsyncQueue: IDisposable
    {
        void Clear();
        void QueueRequest(IAsyncRequest _request);
        bool DispatchCompletedRequests( int _amount=-1 );
        bool PrioritiseRequest( IAsyncRequest _request );
    }

    public interface IAsyncRequest: IComparable<IAsyncRequest>, IDisposable
    {
        int Priority { get; set; }

        // Background operation
        Task Execute();

        // Do this operation on the main thread once the background operation is complete
        void ResultOperation();
    }

	public interface IFileRequest
    {
        FileError Result { get; set; }
        void done(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
        FileError wait();
    };

    #endregion Interfaces
}
