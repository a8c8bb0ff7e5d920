using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Core.CoreOS.FileAPI;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// Priority values for queued requests; lower numbers run first (the same values as
    /// FileSystem.PRIORITY_HIGH/NORMAL/LOW).
    /// </summary>
    public static class FileOpPriority
    {
        public const int High = -999;
        public const int Normal = 0;
        public const int Low = 999;
    }

    /// <summary>
    /// One queued file operation. FileOperation does the work off the main thread and sets Result
    /// and OnResult; OnResult runs once, either from AsyncQueue.DispatchCompletedRequests or from
    /// wait(), and calls Complete or Error, which hand on to the callbacks given to done().
    /// </summary>
    public class FileRequest : IFileRequest, IAsyncRequest
    {
        private FileOpCompleteCallback m_onComplete;
        private FileOpErrorCallback m_onError;
        private Task m_task;
        private int m_resultDone;
        private readonly object m_lock = new object();

        public FileError Result { get; set; }
        public int Priority { get; set; }
        public FileOperation FileOperation { get; set; }
        public RequestResult OnResult { get; set; }

        public FileRequest(int _priority)
        {
            Priority = _priority;
            Result = FileError.Pending;
        }

        public void done(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            m_onComplete = _oncomplete;
            m_onError = _onerror;
        }

        public void Complete(object _result, object _userData = null)
        {
            if (m_onComplete != null)
                m_onComplete(_result, _userData);
        }

        public void Error(FileError _error, string _message, object _userData)
        {
            if (m_onError != null)
                m_onError(_error, _message, _userData);
        }

        /// <summary>
        /// Starts the operation once; later calls return the same task.
        /// </summary>
        public Task Execute()
        {
            lock (m_lock)
            {
                if (m_task == null)
                {
                    FileOperation op = FileOperation;
                    m_task = (op == null) ? Task.CompletedTask : Task.Run(() => op());
                }
                return m_task;
            }
        }

        /// <summary>
        /// True once the result has been handed to the callbacks.
        /// </summary>
        public bool Dispatched { get { return m_resultDone != 0; } }

        public void ResultOperation()
        {
            if (Interlocked.Exchange(ref m_resultDone, 1) != 0)
                return;
            RequestResult r = OnResult;
            if (r != null)
                r();
        }

        /// <summary>
        /// Runs the operation now if the queue has not started it, waits for it, runs its result
        /// (the callbacks) on this thread and returns Result.
        /// </summary>
        public FileError wait()
        {
            try
            {
                Execute().Wait();
            }
            catch (AggregateException)
            {
                if (Result > FileError.OK)
                    Result = FileError.UnknownError;
            }
            ResultOperation();
            return Result;
        }

        public int CompareTo(IAsyncRequest _other)
        {
            return (_other == null) ? 1 : Priority.CompareTo(_other.Priority);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs queued requests on worker threads, at most a fixed number at once and the most urgent
    /// (lowest Priority) first, and hands finished ones back to the thread that calls
    /// DispatchCompletedRequests.
    /// </summary>
    public class AsyncQueue : IAsyncQueue
    {
        private readonly int m_maxConcurrent;
        private readonly List<IAsyncRequest> m_pending = new List<IAsyncRequest>();
        private readonly Queue<IAsyncRequest> m_completed = new Queue<IAsyncRequest>();
        private readonly object m_lock = new object();
        private int m_running;
        private bool m_disposed;

        public AsyncQueue(int _maxConcurrent)
        {
            m_maxConcurrent = Math.Max(1, _maxConcurrent);
        }

        public int PendingRequestCount
        {
            get { lock (m_lock) { return m_pending.Count + m_running + m_completed.Count; } }
        }

        public void QueueRequest(IAsyncRequest _request)
        {
            lock (m_lock)
            {
                if (m_disposed)
                    return;
                // Stable insert: behind every request of the same or a more urgent priority.
                int i = m_pending.Count;
                while (i > 0 && m_pending[i - 1].CompareTo(_request) > 0)
                    i--;
                m_pending.Insert(i, _request);
            }
            Pump();
        }

        private void Pump()
        {
            while (true)
            {
                IAsyncRequest next;
                lock (m_lock)
                {
                    if (m_disposed || m_running >= m_maxConcurrent || m_pending.Count == 0)
                        return;
                    next = m_pending[0];
                    m_pending.RemoveAt(0);
                    m_running++;
                }

                Task t;
                try
                {
                    t = next.Execute() ?? Task.CompletedTask;
                }
                catch (Exception e)
                {
                    t = Task.FromException(e);
                }
                t.ContinueWith(_t => Finished(next), TaskScheduler.Default);
            }
        }

        private void Finished(IAsyncRequest _request)
        {
            lock (m_lock)
            {
                m_running--;
                if (!m_disposed)
                    m_completed.Enqueue(_request);
            }
            Pump();
        }

        public bool DispatchCompletedRequests(int _amount = -1)
        {
            bool any = false;
            while (_amount != 0)
            {
                IAsyncRequest req;
                lock (m_lock)
                {
                    if (m_completed.Count == 0)
                        break;
                    req = m_completed.Dequeue();
                }
                req.ResultOperation();
                any = true;
                if (_amount > 0)
                    _amount--;
            }
            return any;
        }

        public bool PrioritiseRequest(IAsyncRequest _request)
        {
            lock (m_lock)
            {
                if (!m_pending.Remove(_request))
                    return false;
                _request.Priority = FileOpPriority.High;
                m_pending.Insert(0, _request);
            }
            return true;
        }

        public void Clear()
        {
            lock (m_lock)
            {
                m_pending.Clear();
                m_completed.Clear();
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_disposed = true;
                m_pending.Clear();
                m_completed.Clear();
            }
        }
    }
}
